/*
 * Plain data holders: WorldEntry pairs a world name with its owner and slot, and HostEntry
 * describes a host, which it can turn into JSON text and rebuild from that text.
 */
using Newtonsoft.Json;

namespace Shared {
    public class WorldEntry
    {
        public string name;
        public string owner;
        public int slot;

        public WorldEntry() {

        }
        public WorldEntry(string owner, string name, int slot) {
            this.name = name;
            this.owner = owner;
            this.slot = slot;
        }
    }

    public class HostEntry
    {
        public string host;
        public string user;
        public int slot;
        public string type;
        public string name;

        public HostEntry() {
        }
        public HostEntry(string name, string host, string type, string user, int slot) {
            this.name = name;
            this.type = type;
            this.host = host;
            this.user = user;
            this.slot = slot;
        }

        /// <summary>
        /// Serializes the public fields by name, so FromString on this text rebuilds an entry with
        /// the same five values.
        /// </summary>
        public override string ToString() {
            return JsonConvert.SerializeObject(this);
        }

        public static HostEntry FromString(string s) {
            return JsonConvert.DeserializeObject<HostEntry>(s);
        }

    }
}
