using System.Collections.Generic;
using Newtonsoft.Json;

namespace balls.server
{
    /// <summary>
    /// The list of a world's stories the client shows in its story menus. The server builds it from
    /// Stories and sends it as JSON in the "stories" line; the client reads it back with fromjson.
    /// </summary>
    public class Details
    {
        public List<Detail> list = new List<Detail>();

        public Details()
        {
        }

        public static Details fromjson(string json)
        {
            return JsonConvert.DeserializeObject<Details>(json);
        }

        public string tojson()
        {
            lock (list)
                return JsonConvert.SerializeObject(this);
        }

        public void add(Story s)
        {
            lock (list)
                list.Add(new Detail(s));
        }

        public void clear()
        {
            lock (list)
                list.Clear();
        }

        public List<Detail> get_list()
        {
            lock (list)
                return new List<Detail>(list);
        }
    }
}
