using System.Collections.Generic;
using Newtonsoft.Json;

namespace Shared
{
    /// <summary>
    /// JSON list of HostEntry records, as the web service sends it.
    /// </summary>
    public class HostList
    {
        public List<HostEntry> list = new List<HostEntry>();

        public HostList()
        {
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static HostList FromString(string s)
        {
            return JsonConvert.DeserializeObject<HostList>(s);
        }
    }
}
