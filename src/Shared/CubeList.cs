using System.Collections.Generic;
using Newtonsoft.Json;

namespace Shared
{
    /// <summary>
    /// JSON list of CubeEntry records (cuboid search results from the web service).
    /// </summary>
    public class CubeList
    {
        public List<CubeEntry> list = new List<CubeEntry>();

        public static CubeList FromString(string s)
        {
            return JsonConvert.DeserializeObject<CubeList>(s);
        }
    }
}
