using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using balls.server;

namespace balls.world
{
    /// <summary>
    /// The client's list of worlds (worlds.dat). Added servers and saved shared worlds are kept in
    /// the file. Local worlds are not stored there but found again by scan() from the world
    /// folders, so a deleted or renamed folder drops out of the list on the next load; LAN servers
    /// are found again by their broadcasts.
    /// </summary>
    public class Worlds
    {
        public List<WorldInfo> list = new List<WorldInfo>();
        [JsonIgnore]
        string fname;

        public static Worlds load(string fname)
        {
            Worlds w = new Worlds();
            if (File.Exists(fname))
                w = JsonConvert.DeserializeObject<Worlds>(File.ReadAllText(fname));
            w.fname = fname;
            return w;
        }

        void save()
        {
            if (fname == null)
                return;
            Worlds keep = new Worlds();
            lock (list)
                keep.list = list.FindAll(x => !x.islocal && !x.islan);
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
            if (!islocal && !islan)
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
