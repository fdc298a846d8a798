using System.Collections.Generic;
using Newtonsoft.Json;

namespace Shared
{
    /// <summary>
    /// JSON list of WorldEntry records, as the web service sends it.
    /// </summary>
    public class WorldList
    {
        public List<WorldEntry> list = new List<WorldEntry>();

        public WorldList()
        {
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static WorldList FromString(string s)
        {
            return JsonConvert.DeserializeObject<WorldList>(s);
        }
    }
}
