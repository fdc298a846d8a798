using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace balls.world
{
    /// <summary>
    /// The client's settings file (settings.dat), a JSON table of strings saved on every change.
    /// </summary>
    public class GlobSettings
    {
        public Dictionary<string, string> settings = new Dictionary<string, string>();
        [JsonIgnore]
        string fname;

        public static GlobSettings load(string fname)
        {
            GlobSettings g = new GlobSettings();
            if (File.Exists(fname))
                g = JsonConvert.DeserializeObject<GlobSettings>(File.ReadAllText(fname));
            g.fname = fname;
            return g;
        }

        /// <summary>
        /// null when the key was never set.
        /// </summary>
        public string settings_get(string key)
        {
            string v;
            lock (settings)
                if (settings.TryGetValue(key, out v))
                    return v;
            return null;
        }

        public void settings_set(string key, string value)
        {
            string js;
            lock (settings)
            {
                settings[key] = value;
                js = JsonConvert.SerializeObject(this);
            }
            File.WriteAllText(fname, js);
        }
    }
}
