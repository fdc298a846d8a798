/*
 * A count and a timestamp that tojson and fromjson convert to and from JSON through
 * Newtonsoft.Json's default handling of the public fields.
 */
using System;

using Newtonsoft.Json;

namespace balls.server
{
    public class Backupinfo
    {
        public int n;
        public DateTime when;

        public Backupinfo(){}

        public string tojson()
        {
            string json = JsonConvert.SerializeObject(this);
            return json;
        }

        public static Backupinfo fromjson(string s)
        {
            Backupinfo wi = JsonConvert.DeserializeObject<Backupinfo>(s);
            return wi;
        }
    }
}
