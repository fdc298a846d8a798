using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using balls.server;

namespace balls.world
{
    /// <summary>
    /// The client's list of worlds (worlds.dat). Servers, LAN servers and shared worlds are kept in
    /// the file; local worlds are not stored there but found again by scan() from the world
    /// folders, so a deleted or renamed folder drops out of the list on the next load.
    /// </summary>
    public class Worlds
    {
        public List<WorldInfo> list = new List<WorldInfo>();
        [JsonIgnore]
        string fname;

        public static Worlds load(string fname)
        {
            Worlds w = null;
            if (File.Exists(fname))
            {
                try
                {
                    w = JsonConvert.DeserializeObject<Worlds>(File.ReadAllText(fname));
                }
                catch (Exception e)
                {
                    Loger.log("worlds: cannot read {0} {1}", fname, e.Message);
                }
            }
            if (w == null)
                w = new Worlds();
            if (w.list == null)
                w.list = new List<WorldInfo>();
            w.list.RemoveAll(x => x.islocal);
            w.fname = fname;
            return w;
        }

        void save()
        {
            if (fname == null)
                return;
            Worlds keep = new Worlds();
            lock (list)
                keep.list = list.FindAll(x => !x.islocal);
            File.WriteAllText(fname, JsonConvert.SerializeObject(keep));
        }

        public void add(string worldname, string user, string ipaddress, bool islocal, bool isvirtual, string slot, bool islan)
        {
            WorldInfo wi = new WorldInfo();
            wi.worldname = worldname;
            wi.user = user;
            wi.ipaddress = ipaddress;
            wi.islocal = islocal;
            wi.isvirtual = isvirtual;
            wi.slot = slot;
            wi.islan = islan;
            lock (list)
                list.Add(wi);
            if (!islocal)
                save();
        }

        public void del(WorldInfo wi)
        {
            lock (list)
                list.Remove(wi);
            save();
        }

        public WorldInfo find(string name)
        {
            lock (list)
                foreach (WorldInfo wi in list)
                    if (wi.uid() == name)
                        return wi;
            return null;
        }

        public WorldInfo findname(string name)
        {
            lock (list)
                foreach (WorldInfo wi in list)
                    if (wi.worldname == name)
                        return wi;
            return null;
        }

        /// <summary>
        /// Adds every world folder (one holding world.dat) that is not yet listed as local.
        /// </summary>
        public void scan()
        {
            string root = World.pathslot("");
            if (!Directory.Exists(root))
                return;
            foreach (string dir in Directory.GetDirectories(root))
            {
                string slot = Path.GetFileName(dir);
                if (!File.Exists(Path.Combine(dir, "world.dat")))
                    continue;
                WorldInfo wi = findname(slot);
                if (wi != null && wi.islocal)
                    continue;
                add(slot, "", "", true, false, slot, false);
            }
        }
    }
}
