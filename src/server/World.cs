using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using OpenTK;
using JalranoLib;
using balls;
using balls.server;
using balls.world;

namespace balls.server
{
    /// <summary>
    /// The game world. On the server (isserver) it holds the authority: chunks on disk under the
    /// world slot, players and bags, stories, the world clock, and a tick thread that runs the
    /// simulation; every send_* queues lines for the connected users (UserQue.add_send). On the
    /// client (Reality.world) it is the replica the server fills in, moved and drawn each frame.
    /// Realms other than 0 are further server worlds sharing the slot (witch).
    /// </summary>
    public class World
    {
        public const int USEDSZ = 64;
        /// <summary>
        /// Size in blocks of one usedplaces cell, so the grid covers USEDSZ*USEDCELL blocks around 0,0.
        /// </summary>
        const int USEDCELL = 32;
        public static World world_server;
        static List<World> realms = new List<World>();
        static bool mixing_done = false;

        public Chunks chunks;
        public WorldSettings wset;
        public WorldAcl acl = new WorldAcl();
        public Details details = new Details();
        public Stories stories = new Stories();
        public Game game;
        public bool isserver;
        public bool safemode;
        public int realm;
        public float world_time;
        public float day_length = 1200;
        public float gravity = 1;
        public int mline;
        public int viewdistance = Reality.VIEWDISTANCE;
        public Random rand = new Random();
        public Vall vall;
        public bool[,] usedplaces = new bool[USEDSZ, USEDSZ];
        public List<Player> lclplayers = new List<Player>();
        public List<Bag> blackholes = new List<Bag>();
        public int wline;
        public int gateman_next;
        public int screamer_total;
        public int fishbot_total;
        public int duckbot_total;
        public float last_fishbot;
        public float last_duckbot;
        public float last_screamer;
        public int monster_recent;
        public int monster_total;

        string slot;
        bool exit;
        Thread thread;
        List<Bag> bags = new List<Bag>();
        List<UserQue> users = new List<UserQue>();
        Dictionary<string, Wifi> wifis = new Dictionary<string, Wifi>();
        Vthing vbags;
        Vthing vlate;
        Vthing vme;

        static string[] monsters = { "lurker", "throwman", "lavaman", "icequeen", "screamer", "shadowman", "gateman" };

        /// <summary>
        /// A bare world; its owner fills in chunks and wset.
        /// </summary>
        public World()
        {
        }

        World(WorldSettings wset, string slot, bool isserver, int realm)
        {
            this.wset = wset;
            this.slot = slot;
            this.isserver = isserver;
            this.realm = realm;
            chunks = new Chunks();
            chunks.world = this;
            chunks.isserver = isserver;
            if (isserver)
                chunks.diskpath = path();
            set_seed();
        }

        void set_seed()
        {
            int seed = clib.atoi(wset.seed);
            chunks.seedx = seed % 10007;
            chunks.seedz = (seed / 10007) % 10007;
        }

        #region world slots and opening

        public static World world_open_server(string name, string slot, bool isserver, string s3, string s4, int realm)
        {
            if (slot == null || slot.Length == 0)
                slot = name;
            WorldSettings ws = new WorldSettings();
            ws.name = name;
            if (!isserver)
                return new World(ws, slot, false, realm);
            return open(ws, slot, realm);
        }

        public static World world_open_server(WorldSettings wset, string slot, bool isserver)
        {
            if (!isserver)
                return new World(wset, slot, false, 0);
            return open(wset, slot, 0);
        }

        /// <summary>
        /// Opens the world already unpacked into the slot (cloud download), or makes it new from wset.
        /// </summary>
        public static World makeonly(WorldSettings wset, string slot, bool isserver)
        {
            return world_open_server(wset, slot, isserver);
        }

        /// <summary>
        /// Closes any open server world, then opens the slot: world.dat and stories.dat when they exist,
        /// otherwise a new world from ws that is written out at once. The tick thread is started and
        /// the world becomes world_server.
        /// </summary>
        static World open(WorldSettings ws, string slot, int realm)
        {
            close_all();
            if (Reality.isserver && !mixing_done)
            {
                Mixing.init();
                mixing_done = true;
            }
            Quest.load();
            World w = new World(ws, slot, true, realm);
            Loger.log("world: opening {0} slot {1} at {2}", ws.name, slot, w.path());
            if (WorldDisk.load_disk(w))
            {
                Loger.log("world: loaded world.dat name={0} time={1}", w.wset.name, w.world_time);
                w.set_seed();
            }
            else
            {
                Loger.log("world: new world {0}", ws.name);
                w.world_save();
            }
            w.stories.loadstories(w);
            // A game world (its story names the game) runs the game.
            if (w.wset.story.ToLower() == "thrones")
            {
                w.game = new balls.game.Thrones(w);
                w.game.onstart();
            }
            lock (realms)
                realms.Add(w);
            world_server = w;
            w.start();
            return w;
        }

        void start()
        {
            thread = new Thread(run);
            thread.IsBackground = true;
            thread.Start();
            Loger.log("world: {0} realm {1} is ready", wset.name, realm);
        }

        /// <summary>
        /// The server world for a realm, opened on first use with the slot and settings of realm 0.
        /// </summary>
        public static World witch(int realm)
        {
            lock (realms)
            {
                foreach (World w in realms)
                    if (w.realm == realm)
                        return w;
                World first = world_server;
                World nw = new World(first.wset, first.slot, true, realm);
                nw.acl = first.acl;
                nw.safemode = first.safemode;
                nw.world_time = first.world_time;
                realms.Add(nw);
                nw.start();
                return nw;
            }
        }

        public static void close_all()
        {
            List<World> all;
            lock (realms)
            {
                all = new List<World>(realms);
                realms.Clear();
            }
            foreach (World w in all)
            {
                w.exit = true;
                if (w.thread != null && w.thread != Thread.CurrentThread)
                    w.thread.Join(2000);
                w.world_save();
                foreach (Player p in w.players_list())
                    p.save_disk();
                Loger.log("world: closed {0} realm {1}", w.wset.name, w.realm);
            }
            world_server = null;
        }

        public static void flush()
        {
            List<World> all;
            lock (realms)
                all = new List<World>(realms);
            foreach (World w in all)
            {
                w.world_save();
                foreach (Player p in w.players_list())
                    p.save_disk();
            }
        }

        /// <summary>
        /// world_server is set once the world is loaded (open).
        /// </summary>
        public static bool isready()
        {
            return world_server != null;
        }

        public static int players_total()
        {
            int n = 0;
            lock (realms)
                foreach (World w in realms)
                    n += w.players_list().Count;
            return n;
        }

        public static string mapname()
        {
            World w = world_server;
            if (w == null)
                return "";
            return w.wset.name;
        }

        public static string pathslot(string slot)
        {
            return Reality.path(Path.Combine("worlds", slot));
        }

        public static string backupslot(string slot)
        {
            return Reality.path(Path.Combine("backups", slot));
        }

        /// <summary>
        /// Before a local world is played: the first time its folder is kept as backup .0 (the
        /// original), and every time backup .1 moves to .2 and the folder is copied to .1. Each backup
        /// holds a Backupinfo record (backup.dat).
        /// </summary>
        public static void auto_backup(WorldInfo wi)
        {
            string src = pathslot(slot_of(wi));
            if (!Directory.Exists(src))
                return;
            string b0 = backupslot(wi.worldname + ".0");
            string b1 = backupslot(wi.worldname + ".1");
            string b2 = backupslot(wi.worldname + ".2");
            if (!Directory.Exists(b0))
                backup_copy(src, b0, 0);
            if (Directory.Exists(b2))
                Directory.Delete(b2, true);
            if (Directory.Exists(b1))
            {
                Directory.Move(b1, b2);
                write_backupinfo(b2, 2);
            }
            backup_copy(src, b1, 1);
            Loger.log("world: backup of {0} written to {1}", wi.worldname, b1);
        }

        /// <summary>
        /// A local world's folder; entries made by the menus may leave the slot empty.
        /// </summary>
        static string slot_of(WorldInfo wi)
        {
            if (wi.slot == null || wi.slot.Length == 0)
                return wi.worldname;
            return wi.slot;
        }

        static void backup_copy(string src, string dest, int n)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            Util.CopyDirectory(src, dest);
            write_backupinfo(dest, n);
        }

        static void write_backupinfo(string dest, int n)
        {
            Backupinfo bi = new Backupinfo();
            bi.n = n;
            bi.when = DateTime.UtcNow;
            File.WriteAllText(Path.Combine(dest, "backup.dat"), bi.tojson());
        }

        public static void auto_restore(WorldInfo wi, int restoreindex)
        {
            string src = backupslot(string.Format("{0}.{1}", wi.worldname, restoreindex));
            if (!Directory.Exists(src))
            {
                Loger.log("world: no backup {0}", src);
                return;
            }
            string dest = pathslot(slot_of(wi));
            if (Directory.Exists(dest))
                Directory.Delete(dest, true);
            Util.CopyDirectory(src, dest);
            File.Delete(Path.Combine(dest, "backup.dat"));
            Loger.log("world: restored {0} from {1}", dest, src);
        }

        public static void delete(string worldname)
        {
            string dir = pathslot(worldname);
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Loger.log("world: deleted {0}", dir);
        }

        /// <summary>
        /// Moves the world folder and its backups to the new name and puts the name into world.dat.
        /// </summary>
        public static bool rename(string worldname, string newname, out string reason)
        {
            newname = newname.Trim();
            string src = pathslot(worldname);
            string dest = pathslot(newname);
            if (newname.Length == 0 || newname.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                reason = "invalid name";
                return false;
            }
            if (!Directory.Exists(src))
            {
                reason = "world not found";
                return false;
            }
            if (Directory.Exists(dest))
            {
                reason = "a world with that name already exists";
                return false;
            }
            Directory.Move(src, dest);
            WorldDisk wd = WorldDisk.load_disk(dest);
            if (wd != null && wd.wset != null)
            {
                wd.wset.name = newname;
                wd.save_disk(dest);
            }
            for (int i = 0; i < 3; i++)
            {
                string b = backupslot(string.Format("{0}.{1}", worldname, i));
                string nb = backupslot(string.Format("{0}.{1}", newname, i));
                if (Directory.Exists(b) && !Directory.Exists(nb))
                    Directory.Move(b, nb);
            }
            reason = "ok";
            return true;
        }

        public string path()
        {
            return pathslot(slot);
        }

        public void world_save()
        {
            if (!isserver)
                return;
            chunks.todisk();
            if (realm != 0)
                return;
            new WorldDisk(this).save_disk(this);
            stories.save_disk(this);
        }

        public void log(string fmt, params object[] args)
        {
            Loger.log("world {0}: {1}", wset.name, string.Format(fmt, args));
        }

        public void clear()
        {
            lock (bags)
                bags.Clear();
            lock (lclplayers)
                lclplayers.Clear();
            blackholes.Clear();
        }

        public bool get_exit()
        {
            return exit;
        }

        public void set_exit()
        {
            exit = true;
        }

        public bool peaceful_get()
        {
            return wset.ispeaceful;
        }

        /// <summary>
        /// On the client the change goes to the server as a Settings event, which saves it.
        /// </summary>
        public void peaceful_set(bool peaceful)
        {
            setting("ispeaceful", peaceful);
            if (peaceful && isserver)
                remove_monsters();
        }

        public void set_tutorial(bool tutorial)
        {
            setting("istutorial", tutorial);
        }

        void setting(string key, bool on)
        {
            wset.myset_bool(key, on);
            if (isserver)
                world_save();
            else
                View.client.send_eventbag(new EventBag(EventID.Settings, key + " " + (on ? "true" : "false")));
        }

        #endregion

        #region time

        public float time_seconds()
        {
            return world_time;
        }

        public int time_secondsi()
        {
            return (int)world_time;
        }

        /// <summary>
        /// 0 to 1 over one day; the day half runs from 0 to 0.5 with noon at 0.25.
        /// </summary>
        public float timeofday()
        {
            return (world_time % day_length) / day_length;
        }

        public bool isday()
        {
            return timeofday() < 0.5f;
        }

        /// <summary>
        /// Sunlight strength: 1 at noon, 0.55 at dawn and dusk, 0.1 at midnight.
        /// </summary>
        public float light_level()
        {
            if (inspace())
                return 1;
            return 0.55f + 0.45f * (float)Math.Sin(timeofday() * Math.PI * 2);
        }

        public void set_time(double t)
        {
            world_time = (float)t;
        }

        public bool inspace()
        {
            return realm == 1;
        }

        /// <summary>
        /// Monster waves come in the first tenth of each night.
        /// </summary>
        public bool iswave()
        {
            float t = timeofday();
            return t > 0.5f && t < 0.6f;
        }

        #endregion

        #region ticks

        /// <summary>
        /// The server tick thread: the simulation runs about 20 times a second until the world closes.
        /// </summary>
        void run()
        {
            DateTime last = DateTime.UtcNow;
            try
            {
                while (!exit && !clib.is_exit())
                {
                    Thread.Sleep(50);
                    DateTime now = DateTime.UtcNow;
                    double elap = now.Subtract(last).TotalSeconds;
                    last = now;
                    onupdateframe(elap);
                }
            }
            catch (Exception ex)
            {
                Util.crash(ex, "world tick");
            }
            Loger.log("world: tick thread ended {0} realm {1}", wset.name, realm);
        }

        float tick_100;
        float tick_200;
        float tick_1000;
        float tick_log;
        float tick_bags;
        int recent_seconds;

        public void onupdateframe(double elap)
        {
            float e = (float)elap;
            world_time += e;
            if (!isserver)
            {
                client_update(e);
                return;
            }
            chunks.frame++;
            tick_100 += e;
            tick_200 += e;
            tick_1000 += e;
            tick_log += e;
            tick_bags += e;
            bags_tick(e);
            stories.tick();
            if (tick_100 >= 0.1f)
            {
                tick_100 = 0;
                foreach (Chunk c in active_list())
                    c.tick();
            }
            if (tick_200 >= 0.2f)
            {
                tick_200 = 0;
                foreach (Chunk c in active_list())
                    c.tick_200ms();
            }
            if (tick_1000 >= 1)
            {
                tick_1000 = 0;
                second_tick();
            }
            if (tick_log >= 10)
            {
                tick_log = 0;
                log("time {0:0.0} day {1} players {2} bags {3} chunks {4}", world_time, isday() ? "yes" : "no", players_list().Count, bags_list().Count, active_list().Count);
            }
        }

        /// <summary>
        /// The loaded chunks within view of a player: the ones the simulation runs on.
        /// </summary>
        List<Chunk> active_list()
        {
            List<Chunk> near = new List<Chunk>();
            List<Player> pl = players_list();
            foreach (Chunk c in chunks.getlist())
            {
                if (!c.isbuilt)
                    continue;
                foreach (Player p in pl)
                    if (p.distance(c.basex + Con.Csize / 2, c.basez + Con.Csize / 2) < viewdistance)
                    {
                        near.Add(c);
                        break;
                    }
            }
            return near;
        }

        internal List<Bag> bags_list()
        {
            lock (bags)
                return new List<Bag>(bags);
        }

        void bags_tick(float elap)
        {
            bool send = tick_bags >= 0.25f;
            if (send)
                tick_bags = 0;
            foreach (Bag b in bags_list())
            {
                if (b.toy != null)
                {
                    b.toy.domotion(elap, "world");
                    b.toy.tick();
                }
                b.tick(elap);
                if (b.deleted)
                    remove_bag_server(b, "deleted");
                else if (send)
                    send_bag(null, b, "tick");
            }
        }

        void second_tick()
        {
            int mt = 0, st = 0, ft = 0, dt = 0;
            List<Bag> holes = new List<Bag>();
            foreach (Bag b in bags_list())
            {
                b.tick_second();
                b.doexpire();
                if (b.deleted)
                {
                    remove_bag_server(b, "expired");
                    continue;
                }
                if (monsters.Contains(b.vname)) mt++;
                if (b.vname == "screamer") st++;
                if (b.vname == "fishbot") ft++;
                if (b.vname == "duckbot" || b.vname == "springray") dt++;
                if (b.vname == "blackhole") holes.Add(b);
            }
            monster_total = mt;
            screamer_total = st;
            fishbot_total = ft;
            duckbot_total = dt;
            blackholes = holes;
            if (++recent_seconds >= 60)
            {
                recent_seconds = 0;
                monster_recent = 0;
            }
            foreach (Player p in players_list())
            {
                p.player_tick();
                stories.player_tick(p);
                // A player standing on a transporter pad goes where its text says; off the pads,
                // the next pad works again.
                Extra pad = chunks.get_eblock(new Vector3i(p.motion.at, true));
                if (pad == null || pad.bid != Blockid.Transporter)
                    pad = chunks.get_eblock(new Vector3i(p.motion.at - new Vector3(0, 0.5f, 0), true));
                if (pad != null && pad.bid == Blockid.Transporter)
                    p.transport(pad);
                else
                    p.intransport = false;
            }
            stories.world_second();
            if (game != null)
                game.second_tick();
            foreach (Chunk c in active_list())
                c.tick_1000ms();
            lock (wifis)
                foreach (Wifi w in wifis.Values)
                    if (w.ison && w.reset_time < world_time)
                        w.ison = false;
        }

        float tick_later;

        void client_update(float elap)
        {
            // Chunks put off until they could be smoothed go back to the update queue each second.
            tick_later += elap;
            if (tick_later >= 1)
            {
                tick_later = 0;
                foreach (Chunk c in chunks.updates_later.getlist())
                {
                    chunks.updates_later.remove(c);
                    chunks.updates.addup(c, "later");
                }
            }
            if (vbags == null)
            {
                vbags = new Vthing("bags");
                vlate = new Vthing("bags_late");
                vme = new Vthing("me");
            }
            vbags.init();
            vlate.init();
            vme.init();
            foreach (Bag b in bags_list())
            {
                if (b.toy == null)
                    continue;
                b.face_step();
                b.toy.domotion(elap, "client");
                b.toy.tick();
                b.toy.onupdate(elap, b.toy.istranslucent ? vlate : vbags);
            }
            foreach (Player p in players_list())
            {
                if (p.toy == null)
                    continue;
                p.face_step();
                // the window's own player is moved by View.OnUpdatePlayer
                if (p != Reality.me)
                    p.toy.domotion(elap, "client");
                p.toy.tick();
                p.toy.onupdate(elap, p == Reality.me ? vme : vbags);
            }
            vbags.upload();
            vlate.upload();
            vme.upload();
        }

        public void render()
        {
            if (vbags != null)
                vbags.render();
        }

        public void render_late()
        {
            if (vlate != null)
                vlate.render();
        }

        public void render_me()
        {
            if (vme != null)
                vme.render();
        }

        public void touch_textures()
        {
            if (vbags == null)
                return;
            vbags.touch_textures();
            vlate.touch_textures();
            vme.touch_textures();
        }

        #endregion

        #region monsters and creatures

        /// <summary>
        /// How many monsters may have spawned within the current minute: ten per player, at most
        /// MONSTERMAX.
        /// </summary>
        public int monster_max()
        {
            return Math.Min(Reality.MONSTERMAX, 10 * Math.Max(1, players_list().Count));
        }

        public int monster_count(Vector3 at, int radius)
        {
            int n = 0;
            foreach (Bag b in bags_list())
                if (monsters.Contains(b.vname) && (b.motion.at - at).Length < radius)
                    n++;
            return n;
        }

        public int monster_count2d(int x, int z, int radius)
        {
            int n = 0;
            foreach (Bag b in bags_list())
                if (monsters.Contains(b.vname) && b.distance2d(new Vector3(x, 0, z)) < radius)
                    n++;
            return n;
        }

        public void spawn_monster(Vector3 at, string vname)
        {
            if (wset.ispeaceful)
                return;
            Motion m = new Motion();
            m.at = at;
            create_thing_send(m, vname, false, false);
            monster_total++;
            monster_recent++;
            log("spawned {0} at {1}", vname, at);
        }

        public void spawn_creature(Vector3 at, string vname)
        {
            Motion m = new Motion();
            m.at = at;
            create_thing_send(m, vname, false, false);
        }

        public void remove_monsters()
        {
            foreach (Bag b in bags_list())
                if (monsters.Contains(b.vname))
                    remove_bag_server(b, "peaceful");
            monster_total = 0;
        }

        /// <summary>
        /// Makes a bag on the server, puts it in the world and sends it to every user.
        /// </summary>
        public Bag create_thing_send(Motion m, string vname, bool isbaby, bool isnpc, string npcname = null)
        {
            Bag b = new Bag(vname, 1, !isserver, this, null);
            b.set_motion(new Motion(m));
            b.isbaby = isbaby;
            if (isnpc)
            {
                b.isnpc = true;
                b.life_left = 0;
                b.expires = 0;
                b.npcname = npcname ?? "";
            }
            bag_insert(b, true);
            return b;
        }

        public void drop_thing(Motion m, string vname)
        {
            Motion d = new Motion(m);
            d.at_sety(chunks.find_groundf(d.at) + 1);
            create_thing_send(d, vname, false, false);
        }

        /// <summary>
        /// Bag names are lower case; hatching eggs pass the block name ("Lavaman").
        /// </summary>
        public void drop_thing_here(Motion m, string vname)
        {
            create_thing_send(m, vname.ToLower(), false, false);
        }

        public void create_floating(Vector3 at, Vector3 look, Vector3 force, string vname, int n, Item item, int duration = 0)
        {
            Bag b = new Bag(vname, n, !isserver, this, item);
            b.nstack = n;
            b.motion.at = at + look;
            b.motion.speed = force;
            if (vname == "guidewraith")
                b.target = stories.guide(b.motion.at);
            if (duration > 0)
                b.life_left = duration;
            bag_insert(b, true);
        }

        static string gifts = "coin,fluorite,light,diamond,gold,copper";

        /// <summary>
        /// A wishstone gift: n blocks picked at random, thrown up from the stone.
        /// </summary>
        public void create_gift(Vector3 at, double n)
        {
            string[] g = gifts.Split(',');
            for (int i = 0; i < (int)n; i++)
            {
                Vector3 up = new Vector3((float)(rand.NextDouble() - 0.5), 1, (float)(rand.NextDouble() - 0.5));
                create_floating(at, up, up * 3, "block_" + g[rand.Next(g.Length)], 1, null);
            }
            send_sound(at, "sounds/floop.wav");
        }

        public void create_flash(Vec3 at)
        {
            Motion m = new Motion();
            m.at = at.vector3();
            Reality.particles_add(new TFlash(m, false, this));
        }

        public Bag find_nearest_creature(Bag me, Vector3 at, string vname)
        {
            return nearest(bags_list(), at, b => b != me && b.vname == vname && !b.deleted);
        }

        public Bag find_nearest_npc(Vector3 at)
        {
            return nearest(bags_list(), at, b => b.isnpc && !b.deleted);
        }

        #endregion

        #region players

        public void add_user(UserQue userque)
        {
            lock (users)
                if (!users.Contains(userque))
                    users.Add(userque);
            lock (lclplayers)
                if (!lclplayers.Contains(userque.player))
                    lclplayers.Add(userque.player);
            userque.add_send(new ProCmd("eventbag", new EventBag(EventID.WorldDisk, new WorldDisk(this)).ToString()));
            send_misc();
            foreach (Bag b in bags_list())
                send_bag_to(userque, b);
            // the user's own player first: the window takes the first player it gets as its own (Reality.setup_me2)
            userque.add_send(new ProCmd("player", userque.player.ToString()));
            foreach (Player p in players_list())
                if (p != userque.player)
                    userque.add_send(new ProCmd("player", p.ToString()));
            if (game != null)
                game.onjoin(userque.player);
        }

        /// <summary>
        /// Drops the user's earlier link to this world (a second login); its player is kept for the
        /// new one.
        /// </summary>
        public void logoff(string user)
        {
            List<UserQue> gone = new List<UserQue>();
            lock (users)
            {
                foreach (UserQue uq in users)
                    if (uq.player != null && uq.player.username == user)
                        gone.Add(uq);
                foreach (UserQue uq in gone)
                    users.Remove(uq);
            }
            foreach (UserQue uq in gone)
                if (uq.parent != null)
                    uq.parent.close_duplicate();
        }

        public Player player_find(string uid)
        {
            lock (lclplayers)
                foreach (Player p in lclplayers)
                    if (p.uid == uid || p.username == uid)
                        return p;
            return null;
        }

        /// <summary>
        /// The client's copy of a player sent by the server; a new one gets a toy so it can be drawn.
        /// </summary>
        public Player player_findadd(Player p)
        {
            lock (lclplayers)
            {
                foreach (Player q in lclplayers)
                    if (q.username == p.username)
                        return q;
                p.world = this;
                if (p.toy == null && !isserver)
                {
                    p.toy = new Person(1.0f, p.motion, false, p);
                    p.toy.isplayer = true;
                }
                lclplayers.Add(p);
                return p;
            }
        }

        /// <summary>
        /// The server's player for a user, read from players/USER.dat when it is not in the world yet.
        /// </summary>
        public Player player_findadd(string user)
        {
            lock (lclplayers)
            {
                foreach (Player q in lclplayers)
                    if (q.username == user)
                        return q;
            }
            Player p = new Player(this, user);
            // its toy takes its hits (Toy.hit), as the server's bags have
            p.toy = new Person(1.0f, p.motion, true, p);
            lock (lclplayers)
                lclplayers.Add(p);
            log("player {0} added at {1}", user, p.motion.at);
            return p;
        }

        public void player_remove(Player p)
        {
            if (game != null)
                game.ondisconnect(p);
            player_remove_realm(p, true);
        }

        /// <summary>
        /// Saves the player and takes it and its link out of this world; the others get it marked
        /// deleted when tell is set.
        /// </summary>
        public void player_remove_realm(Player p, bool tell)
        {
            if (p == null)
                return;
            if (isserver)
                p.save_disk();
            lock (lclplayers)
                lclplayers.Remove(p);
            lock (users)
                users.RemoveAll(uq => uq.player == p);
            if (isserver && tell)
            {
                p.deleted = true;
                send_player(p, false, "removed");
                p.deleted = false;
            }
            log("player {0} removed", p.username);
        }

        public void player_move_others(Player p)
        {
            MotionUser mu = new MotionUser();
            mu.user = p.username;
            mu.motion = p.motion;
            send_others(new ProCmd("moveuser", mu.ToString()), p);
        }

        public void force_player_move(Player p)
        {
            send_to(p, new ProCmd("move", p.motion.ToString()));
        }

        /// <summary>
        /// Client: another player moved.
        /// </summary>
        public void moveuser(string user, Motion motion)
        {
            Player p = player_find(user);
            if (p == null || p == Reality.me)
                return;
            p.motion.apply_client(motion);
            if (p.toy != null)
                p.toy.motion = p.motion;
        }

        public List<Player> players_list()
        {
            lock (lclplayers)
                return new List<Player>(lclplayers);
        }

        public List<Player> players_alive()
        {
            return players_list().FindAll(p => !p.dead);
        }

        public List<Player> players_list_safe()
        {
            return players_list();
        }

        public void players_show()
        {
            foreach (Player p in players_list())
                log("player {0} uid {1} at {2} dead={3}", p.username, p.uid, p.motion.at, p.dead);
        }

        public Player find_nearest_player(Vector3 at)
        {
            return nearest(players_list(), at, p => !p.dead);
        }

        /// <summary>
        /// The one of list nearest to at among those take accepts; the first of equals; null for none.
        /// </summary>
        static T nearest<T>(List<T> list, Vector3 at, Func<T, bool> take) where T : Bag
        {
            T best = null;
            float bd = float.MaxValue;
            foreach (T b in list)
            {
                if (!take(b))
                    continue;
                float d = (b.motion.at - at).Length;
                if (d < bd)
                {
                    bd = d;
                    best = b;
                }
            }
            return best;
        }

        public void ondead(Player p)
        {
            log("player {0} died", p.username);
            send_event(new EventBag(EventID.ScrollText, string.Format("{0} died", p.username)));
            if (game != null)
                game.ondead(p);
        }

        public void speak_player(string msg, Player p)
        {
            send_event(new EventBag(EventID.ScrollText, msg), p);
        }

        /// <summary>
        /// A right click the client leaves to the server: the invisibility item hides the player, a
        /// creature item is placed as that creature in front of them, a projectile is fired.
        /// </summary>
        public void serverclick(Player p)
        {
            Item it = p.current_action();
            if (it == null)
                return;
            if (it.blockid == Blockid.Invisibility)
            {
                p.set_flag(Player.Pflags.invisible, true);
                send_player(p, true, "invisible");
                return;
            }
            string name = Blockdb.name(it.blockid);
            if (Blockdb.isprojectile(it.blockid))
            {
                create_floating(p.motion.eyepnt(), p.motion.look * 2, p.motion.look * 14, name, 1, null);
                return;
            }
            if (!Blockdb.iscreature(it.blockid))
                return;
            Motion m = new Motion();
            m.at = p.motion.eyepnt() + p.motion.look * 2;
            create_thing_send(m, name, false, false);
            if (!p.iscreative)
            {
                p.current_useup(1);
                send_inventory_touser(p);
            }
        }

        public void story_action(Player p, string data)
        {
            stories.run_action(p, data);
        }

        public void action_spell(Aspell spell, Player p)
        {
            if (!p.spell_used(spell))
            {
                send_event(new EventBag(EventID.ScrollText, "Not enough magic"), p);
                return;
            }
            send_inventory_touser(p);
            if (spell.result == null || spell.result.Length == 0)
                return;
            create_floating(p.motion.eyepnt(), p.motion.look * 2, p.motion.look * 10, spell.result, spell.nresult, null);
        }

        /// <summary>
        /// Hits every bag and other player within 2.5 of the point the sword reaches.
        /// </summary>
        public void swing_sword(Player p, Vec3 at, Vec3 dir)
        {
            Vector3 a = at.vector3();
            Vector3 d = dir.vector3();
            bool hit = false;
            foreach (Bag b in bags_list())
                if ((b.motion.at - a).Length < 2.5f)
                {
                    b.hit(0.25f, d, Hit.sword, p);
                    hit = true;
                }
            foreach (Player o in players_list())
                if (o != p && (o.motion.at - a).Length < 2.5f)
                {
                    o.hit(0.25f, d, Hit.sword, p);
                    hit = true;
                }
            // a hit sends the swing itself (Bag.hit)
            if (!hit)
                send_event(new EventBag(EventID.Swing, p.uid));
        }

        /// <summary>
        /// The feather lifts the block it touches: it becomes a floating item.
        /// </summary>
        public void magicfeather(Vec3 at, Player p)
        {
            Vector3i v = new Vector3i(at);
            Blockid bid = chunks.get_blockid(v);
            if (bid == Blockid.Air || !WorldAcl.can_destroy_blocks(p.acl))
                return;
            set_block(v, Blockid.Air, 0);
            create_floating(v.tovec3() + new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0, 0.5f, 0), new Vector3(0, 2, 0), "block_" + Blockdb.name(bid), 1, null);
        }

        public bool radius_exceeded(Vector3 at, float extra)
        {
            int radius = clib.atoi(wset.myget("radius"));
            if (radius <= 0)
                return false;
            return Math.Sqrt(at.X * at.X + at.Z * at.Z) > radius + extra;
        }

        /// <summary>
        /// Inside the world radius; worlds without one are safe everywhere.
        /// </summary>
        public bool wayward_safe(int x, int z)
        {
            return !radius_exceeded(new Vector3(x, 0, z), -2);
        }

        /// <summary>
        /// A player got through the edge of a safe world: they are put back inside.
        /// </summary>
        public void wayward_wall_broken(Vector3i at)
        {
            Player p = find_nearest_player(at.tovec3());
            if (p == null)
                return;
            Vector3 back = new Vector3(at.X, 0, at.Z);
            back *= 0.9f;
            back.Y = ground_height(back.X, 255, back.Z) + 1;
            log("wall broken at {0}, {1} moved back", at, p.username);
            p.teleport(back);
        }

        /// <summary>
        /// Terrain beyond the world radius sinks to sea level over 32 blocks.
        /// </summary>
        public float wayward_smooth(int x, int z, float ground)
        {
            int radius = clib.atoi(wset.myget("radius"));
            if (radius <= 0)
                return ground;
            double d = Math.Sqrt((double)x * x + (double)z * z) - radius;
            if (d <= 0)
                return ground;
            float f = (float)Math.Min(1.0, d / 32.0);
            return ground + (Con.SeaLevel - ground) * f;
        }

        #endregion

        #region bags

        public Bag bag_find(string uid)
        {
            lock (bags)
                foreach (Bag b in bags)
                    if (b.uid == uid)
                        return b;
            // a window also finds the players it shows (their swings)
            return isserver ? null : player_find(uid);
        }

        public Bag bag_find_anywhere(string uid)
        {
            Bag b = bag_find(uid);
            if (b != null)
                return b;
            lock (realms)
                foreach (World w in realms)
                    if (w != this && (b = w.bag_find(uid)) != null)
                        return b;
            return null;
        }

        public Bag bag_findadd(Bag b)
        {
            Bag f = bag_find(b.uid);
            if (f != null)
                return f;
            b.world = this;
            lock (bags)
                bags.Add(b);
            return b;
        }

        public void bag_insert(Bag b, bool send)
        {
            b.world = this;
            lock (bags)
                if (!bags.Contains(b))
                    bags.Add(b);
            if (send && isserver)
                send_bag(null, b, "insert");
        }

        /// <summary>
        /// Client: the server removed the bag.
        /// </summary>
        public void remove_bag(Bag b, string why)
        {
            lock (bags)
                bags.Remove(b);
        }

        /// <summary>
        /// Takes the bag out of the world and tells the users it is deleted.
        /// </summary>
        public void remove_bag_server(Bag b, string why)
        {
            bool had;
            lock (bags)
                had = bags.Remove(b);
            if (!had)
                return;
            if (b.health <= 0 || b.dead)
                b.ondeath();
            b.deleted = true;
            send_bag(null, b, why);
        }

        #endregion

        #region blocks

        public void set_block(Vector3i at, Blockid bid, int dir)
        {
            chunks.set_block(at, new Extra(bid, null, null, dir, 0, false), false);
        }

        /// <summary>
        /// A block line: from a user on the server, or from the server on a client. The chunk
        /// applies it (Chunk.set_block(Blocksend)), which also hands a cauldron the server changed
        /// to the open cauldron screen (Reality.extra_modified).
        /// </summary>
        public void set_block(Blocksend bs, bool fromserver)
        {
            Chunk c = isserver ? chunks.load_chunk(bs.at.X, bs.at.Z, "set_block") : chunks.get_chunk(bs.at.X, bs.at.Z, "set_block");
            if (c != null && (isserver || c.isbuilt))
                c.set_block(bs, fromserver, false);
        }

        public void set_block_far(Vector3i at, Blockid bid, int dir)
        {
            chunks.set_block_far(at, bid, dir);
        }

        /// <summary>
        /// A user placed a block: it is set, and the bags, stories and quests waiting for placements hear of it.
        /// The client reports the used item itself (EventID.Used). The client uploads the block too, with
        /// its text (a linked transporter pad), so a block already there is left as it came.
        /// </summary>
        public void place_block(Player p, Vector3i at, Blockid bid, int dir)
        {
            if (chunks.get_blockid(at) != bid)
                set_block(at, bid, dir);
            foreach (Bag b in bags_list())
                b.place_block(p, at, bid, dir);
            stories.place_block(p, at, bid, dir);
            p.uquest.run_event(p, this, "place", Blockdb.name(bid));
        }

        public void destroy_block(Vec3 at, Blockid bid, Player p)
        {
            destroy_block(new Vector3i(at), bid, p);
        }

        /// <summary>
        /// Digs the block out; what it drops (Blockdb.seed, else the block itself) floats there to
        /// be picked up. Liquids drop nothing.
        /// </summary>
        public void destroy_block(Vector3i at, Blockid bid, Player p)
        {
            Blockid was = chunks.get_blockid(at);
            if (was == Blockid.Air || was == Blockid.NotLoaded)
                return;
            set_block(at, Blockid.Air, 0);
            if (Blockdb.iswater(was) || Blockdb.islava(was))
                return;
            int n;
            Blockid drop = Blockdb.seed(was, out n);
            if (drop == Blockid.Air)
            {
                drop = Blockdb.unsmooth(was);
                n = 1;
            }
            create_floating(at.tovec3() + new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0, 0, 0), new Vector3(0, 1, 0), "block_" + Blockdb.name(drop), n, null);
        }

        /// <summary>
        /// Client: an edited special block (sign, wifi text) goes to the server like any block change.
        /// </summary>
        public void upload_block(Extra e)
        {
            chunks.set_block(new Vector3i(e.x + e.basex, e.y, e.z + e.basez), e, false);
        }

        /// <summary>
        /// Sets every block of the box from a to b (either order, the greater corner outside the box
        /// as in Area and ChunkDisk) to bid; when was is not Air only blocks that are was change (replace).
        /// </summary>
        public void fill_cube(Vector3i a, Vector3i b, Blockid bid, Blockid was)
        {
            for (int x = Math.Min(a.X, b.X); x < Math.Max(a.X, b.X); x++)
                for (int y = Math.Min(a.Y, b.Y); y < Math.Max(a.Y, b.Y); y++)
                    for (int z = Math.Min(a.Z, b.Z); z < Math.Max(a.Z, b.Z); z++)
                    {
                        Vector3i v = new Vector3i(x, y, z);
                        if (was != Blockid.Air && chunks.get_blockid(v) != was)
                            continue;
                        set_block(v, bid, 0);
                    }
        }

        public void cuboid_erase(Area a)
        {
            fill_cube(a.start, a.end, Blockid.Air, Blockid.Air);
        }

        public void cuboid_load(string name, Vector3i at, int dir)
        {
            Cuboid c = Cuboid.load_file(name);
            if (c == null)
            {
                log("cuboid {0} not found", name);
                return;
            }
            c.paste(this, at, dir, true);
        }

        public int blocks_count(Vector3i at, int radius, Blockid bid)
        {
            int n = 0;
            for (int x = -radius; x <= radius; x++)
                for (int y = -radius; y <= radius; y++)
                    for (int z = -radius; z <= radius; z++)
                        if (at.Y + y >= 0 && at.Y + y < Con.Maxy && chunks.get_blockid(at.X + x, at.Y + y, at.Z + z) == bid)
                            n++;
            return n;
        }

        /// <summary>
        /// Blocks of one kind in the loaded and decorated chunks (a chunk only read so far takes no
        /// blocks yet); with a radius, only those within it (2d) of a player.
        /// </summary>
        public List<Vector3i> find_blocks(Blockid bid, int radius = 0)
        {
            List<Vector3i> found = new List<Vector3i>();
            List<Player> pl = players_list();
            foreach (Chunk c in chunks.getlist())
            {
                if (!c.isbuilt || !c.decorated)
                    continue;
                for (int x = 0; x < Con.Csize; x++)
                    for (int z = 0; z < Con.Csize; z++)
                    {
                        int ax = c.basex + x, az = c.basez + z;
                        if (radius > 0 && !pl.Exists(p => p.distance(ax, az) <= radius))
                            continue;
                        for (int y = 0; y < Con.Maxy; y++)
                            if (c.abs_blockid(ax, y, az) == bid)
                                found.Add(new Vector3i(ax, y, az));
                    }
            }
            return found;
        }

        /// <summary>
        /// The first bag or block along the player's look within near; for a bag (a floating block, an
        /// NPC) p1 is its corner and p2 its size (Bag.corner, Toy.tsize), for a block p1 is its cell, (0,0,0) when none.
        /// </summary>
        public Gcube find_block_looking_at2(Player p, bool b, float near)
        {
            Vector3 look = p.motion.look;
            look.Normalize();
            Vector3 eye = p.motion.eyepnt();
            List<Bag> near_bags = bags_list();
            for (float d = 0.2f; d < near; d += 0.1f)
            {
                Vector3 v = eye + look * d;
                foreach (Bag bag in near_bags)
                {
                    if (bag.toy == null)
                        continue;
                    Vector3 c = bag.corner(), s = bag.toy.tsize;
                    if (v.X >= c.X && v.X < c.X + s.X && v.Y >= c.Y && v.Y < c.Y + s.Y && v.Z >= c.Z && v.Z < c.Z + s.Z)
                        return new Gcube(c, s, v, d, bag);
                }
                Vector3 cell = new Vector3((float)Math.Floor(v.X), (float)Math.Floor(v.Y), (float)Math.Floor(v.Z));
                Blockid bid = chunks.get_blockid(cell);
                // A smooth top is there only below its surface (a dug hole's floor may be flat at its foot).
                if (bid != Blockid.Air && !(Blockdb.issmooth(bid) && v.Y >= chunks.find_groundf(v)))
                    return new Gcube(cell, v, 1, d);
            }
            return new Gcube(new Vector3(0, 0, 0), eye, 1, 0);
        }

        /// <summary>
        /// The cell just in front of block v along the player's look (where a new block goes); pos
        /// is where the look enters v. Y 0 when the look does not reach v within reach.
        /// </summary>
        public Vector3 intersect_block(Player p, Vector3 v, Vector3 size, out Vector3 pos, float reach)
        {
            Vector3 look = p.motion.look;
            look.Normalize();
            Vector3 eye = p.motion.eyepnt();
            Vector3 last = new Vector3(0, 0, 0);
            pos = eye;
            for (float d = 0.1f; d < reach; d += 0.05f)
            {
                Vector3 q = eye + look * d;
                if (q.X >= v.X && q.X < v.X + size.X && q.Y >= v.Y && q.Y < v.Y + size.Y && q.Z >= v.Z && q.Z < v.Z + size.Z)
                {
                    pos = q;
                    return last;
                }
                last = new Vector3((float)Math.Floor(q.X), (float)Math.Floor(q.Y), (float)Math.Floor(q.Z));
            }
            return new Vector3(0, 0, 0);
        }

        public float ground_height(Vector3i at)
        {
            return ground_height(at.X, 255, at.Z);
        }

        public float ground_height(float x, float y, float z)
        {
            return new Create(chunks).ground_height(x, y, z);
        }

        public Vec3 ground_normal(float x, float y, float z)
        {
            return new Create(chunks).ground_normal_xxx(x, y, z);
        }

        public void ground_smooth(Vector3 at)
        {
            new Create(chunks).ground_smooth(this, (int)at.X - 8, (int)at.Z - 8, 16, 16, Blockid.Grass);
        }

        /// <summary>
        /// The smooth tool: the column at the point gets a smooth top again.
        /// </summary>
        public void smoothclick(Vector3i at)
        {
            Chunk c = chunks.load_get_chunk(at.X, at.Z, "smoothclick");
            if (c == null || !c.decorated)
                return;
            c.smoothpile(at.X, at.Z);
        }

        /// <summary>
        /// Gives each column of a decorated server chunk its smooth top. A client chunk comes from
        /// the server already smoothed.
        /// </summary>
        public bool smooth_grass(Chunk c, string why)
        {
            if (!isserver)
            {
                c.issmoothed = true;
                return true;
            }
            if (!c.decorated)
                return false;
            for (int x = 0; x < Con.Csize; x++)
                for (int z = 0; z < Con.Csize; z++)
                    c.smoothpile(c.basex + x, c.basez + z);
            c.issmoothed = true;
            c.needsmooth = false;
            return true;
        }

        /// <summary>
        /// Finishes a newly generated server chunk: trees on some grass tops (placed the same way for
        /// the same chunk), then the chunk may take block changes.
        /// </summary>
        public void decorate(Chunk c)
        {
            if (c.decorated || c.decorating)
                return;
            c.decorating = true;
            if (!wset.isflat && !inspace())
            {
                Random r = new Random(c.basex * 7919 + c.basez * 104729 + clib.atoi(wset.seed));
                int ntrees = r.Next(0, 3);
                for (int i = 0; i < ntrees; i++)
                {
                    int x = c.basex + r.Next(2, Con.Csize - 2);
                    int z = c.basez + r.Next(2, Con.Csize - 2);
                    int y = (int)c.find_ground(x, 255, z);
                    Blockid top = c.abs_blockid(x, y - 1, z);
                    if (y > 2 && y < Con.Maxy - 16 && (top == Blockid.Grass || top == Blockid.GrassSm))
                        Create.grow_leaves(chunks, x, y, z, r.Next(2) == 0 ? "oak" : "elm");
                }
            }
            c.decorated = true;
            c.decorating = false;
        }

        public void create_tree(Vector3i at, Blockid bid, string treetype)
        {
            log("growing {0} tree at {1}", treetype, at);
            set_block(at, Blockid.Air, 0);
            Create.grow_leaves(chunks, at.X, at.Y, at.Z, treetype);
        }

        /// <summary>
        /// Client: break particles of the dug block. Server: the blocks round it go too.
        /// </summary>
        public void dig_explosion(Vector3 at, Blockid bid)
        {
            if (!isserver)
            {
                for (int i = 0; i < 8; i++)
                {
                    Motion m = new Motion();
                    m.at = at + new Vector3(0.5f, 0.5f, 0.5f);
                    m.speed = new Vector3((float)rand.NextDouble() - 0.5f, (float)rand.NextDouble(), (float)rand.NextDouble() - 0.5f) * 4;
                    Reality.particles_add(new TParticle(m, false, this));
                }
                return;
            }
            Vector3i c = new Vector3i(at, true);
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    for (int z = -1; z <= 1; z++)
                    {
                        Vector3i v = new Vector3i(c.X + x, c.Y + y, c.Z + z);
                        if (v.Y > 1 && chunks.get_blockid(v) == bid)
                            set_block(v, Blockid.Air, 0);
                    }
            send_event(new EventBag(EventID.Explosion, at, bid));
        }

        /// <summary>
        /// Digs a tunnel width wide and high and length long along look.
        /// </summary>
        public void tool_tunnel(Vector3 at, Vector3 look, int width, int length)
        {
            look.Y = 0;
            look.Normalize();
            Vector3 side = new Vector3(-look.Z, 0, look.X);
            for (int d = 1; d <= length; d++)
                for (int w = -width / 2; w <= width / 2; w++)
                    for (int h = 0; h < width; h++)
                    {
                        Vector3 p = at + look * d + side * w + new Vector3(0, h, 0);
                        Vector3i v = new Vector3i(p, true);
                        if (v.Y > 1 && chunks.get_blockid(v) != Blockid.Air)
                            set_block(v, Blockid.Air, 0);
                    }
        }

        /// <summary>
        /// Turns a smoothable block into its smooth form and a smooth block back.
        /// </summary>
        public void transmog(Vector3 at)
        {
            if (!isserver)
            {
                View.client.send_eventbag(new EventBag(EventID.Transmog, new Vector3i(at, true), Blockid.Transmog));
                return;
            }
            Vector3i v = new Vector3i(at, true);
            Blockid bid = chunks.get_blockid(v);
            if (Blockdb.issmooth(bid))
                set_block(v, Blockdb.unsmooth(bid), 0);
            else if (Blockdb.issmoothable(bid))
                set_block(v, Blockdb.tosmooth(bid), 0);
        }

        /// <summary>
        /// A quest mine: a shaft 3 wide going down 20 blocks from at, ore in its walls.
        /// </summary>
        public void make_mine(Vector3 at)
        {
            Vector3i top = new Vector3i(at, true);
            Random r = new Random(top.X * 31 + top.Z);
            for (int y = 0; y < 20; y++)
                for (int x = -1; x <= 1; x++)
                    for (int z = -1; z <= 1; z++)
                    {
                        Vector3i v = new Vector3i(top.X + x, top.Y - y, top.Z + z);
                        if (v.Y < 3)
                            continue;
                        set_block(v, Blockid.Air, 0);
                        if (r.Next(6) == 0)
                            set_block(new Vector3i(v.X + x * 2, v.Y, v.Z + z * 2), r.Next(3) == 0 ? Blockid.Copper_ore : Blockid.Iron_ore, 0);
                    }
        }

        /// <summary>
        /// A place for a quest or story building: a free usedplaces cell, near ones within the middle
        /// quarter of the grid, far ones outside it. The cell is marked used.
        /// </summary>
        public Vector3i random_place(bool near, string name)
        {
            for (int tries = 0; tries < 1000; tries++)
            {
                int gx = rand.Next(USEDSZ), gz = rand.Next(USEDSZ);
                int dx = Math.Abs(gx - USEDSZ / 2), dz = Math.Abs(gz - USEDSZ / 2);
                bool isnear = dx < USEDSZ / 8 && dz < USEDSZ / 8;
                if (isnear != near || usedplaces[gx, gz])
                    continue;
                Vector3i at = new Vector3i((gx - USEDSZ / 2) * USEDCELL, 0, (gz - USEDSZ / 2) * USEDCELL);
                at.Y = (int)ground_height(at);
                random_used(at, near);
                log("random_place for {0} at {1}", name, at);
                return at;
            }
            return new Vector3i(0, (int)ground_height(new Vector3i(0, 0, 0)), 0);
        }

        /// <summary>
        /// Marks the usedplaces cell holding at, so random_place does not hand it out again.
        /// </summary>
        public void random_used(Vector3i at, bool near)
        {
            int gx = at.X / USEDCELL + USEDSZ / 2;
            int gz = at.Z / USEDCELL + USEDSZ / 2;
            if (gx < 0 || gz < 0 || gx >= USEDSZ || gz >= USEDSZ)
                return;
            usedplaces[gx, gz] = true;
        }

        public bool find_portal(Vector3 at)
        {
            return blocks_count(new Vector3i(at, true), 8, Blockid.Transporter) > 0;
        }

        /// <summary>
        /// A transporter pad at the ground under at, its sign text the destination (e.g. "realm 0").
        /// </summary>
        public void build_portal(Vector3 at, string name)
        {
            Vector3i v = new Vector3i(at, true);
            Chunk c = chunks.load_get_chunk(v.X, v.Z, "portal");
            if (c != null && !c.decorated)
                decorate(c);
            v.Y = (int)ground_height(v);
            Extra e = new Extra(Blockid.Transporter, null, null, 0, 0, false);
            e.sign_set_text(name);
            chunks.set_block(v, e, false);
        }

        #endregion

        #region scripts and wifi

        string script_at(Vector3 at)
        {
            Extra e = chunks.get_eblock(at);
            if (e == null)
                return null;
            return e.sign_get_text();
        }

        public void script_run(Vector3 at)
        {
            string s = script_at(at);
            if (!string.IsNullOrEmpty(s))
                stories.run(new Vector3i(at, true), s, this);
        }

        public void script_stop(Vector3 at)
        {
            stories.stop(new Vector3i(at, true));
        }

        /// <summary>
        /// A script block near a player (Chunk.do_wires): its script runs once per world; a block with
        /// no text yet waits until its text comes.
        /// </summary>
        public void script_auto(Vector3 at)
        {
            string s = script_at(at);
            if (!string.IsNullOrEmpty(s))
                stories.run_once(new Vector3i(at, true), s, this);
        }

        /// <summary>
        /// A story ended its quest: the players in tutorial worlds go on to their next one.
        /// </summary>
        public void script_end_event()
        {
            foreach (Player p in players_list())
                if (p.uquest != null)
                    p.uquest.force_next_quest();
        }

        public bool wifi_get(string name)
        {
            Wifi w;
            lock (wifis)
                if (wifis.TryGetValue(name, out w))
                    return w.ison;
            return false;
        }

        /// <summary>
        /// Turns a wifi channel on or off; on, it goes off again after f seconds.
        /// </summary>
        public void wifi_set(string text, bool on, float f)
        {
            lock (wifis)
            {
                Wifi w;
                if (!wifis.TryGetValue(text, out w))
                {
                    w = new Wifi();
                    wifis[text] = w;
                }
                w.ison = on;
                w.reset_time = world_time + f;
            }
        }

        #endregion

        #region sending to users

        List<UserQue> users_list()
        {
            lock (users)
                return new List<UserQue>(users);
        }

        void send_all(ProCmd pc)
        {
            foreach (UserQue uq in users_list())
                uq.add_send(pc);
        }

        void send_to(Player p, ProCmd pc)
        {
            foreach (UserQue uq in users_list())
                if (uq.player == p)
                    uq.add_send(pc);
        }

        void send_others(ProCmd pc, Player except)
        {
            foreach (UserQue uq in users_list())
                if (uq.player != except)
                    uq.add_send(pc);
        }

        void send_near(ProCmd pc, Vector3 at, float radius)
        {
            foreach (UserQue uq in users_list())
                if (uq.player != null && (uq.player.motion.at - at).Length < radius)
                    uq.add_send(pc);
        }

        static ProCmd evcmd(EventBag ev)
        {
            return new ProCmd("eventbag", ev.ToString());
        }

        public void send_event(EventBag ev, Player p = null)
        {
            if (p == null)
                send_all(evcmd(ev));
            else
                send_to(p, evcmd(ev));
        }

        public void send_event_near(Vector3 at, EventBag ev)
        {
            send_near(evcmd(ev), at, 30);
        }

        public void send_event_others(EventBag ev, Player except)
        {
            send_others(evcmd(ev), except);
        }

        void send_bag_to(UserQue uq, Bag b)
        {
            if (b.isplayer)
                uq.add_send(new ProCmd("player", b.ToString()));
            else
                uq.add_send(new ProCmd("bag", b.ToString()));
        }

        /// <summary>
        /// To every user but uq (the one it came from); null sends to all.
        /// </summary>
        public void send_bag(UserQue uq, Bag b, string why)
        {
            if (!isserver)
                return;
            ProCmd pc = new ProCmd("bag", b.ToString());
            foreach (UserQue u in users_list())
                if (u != uq)
                    u.add_send(pc);
        }

        public void send_bagorplayer(Bag b, string why)
        {
            if (b.isplayer)
                send_player((Player)b, true, why);
            else
                send_bag(null, b, why);
        }

        /// <summary>
        /// The player to every user; its own user too when tome is set.
        /// </summary>
        public void send_player(Player p, bool tome, string why)
        {
            if (!isserver)
                return;
            ProCmd pc = new ProCmd("player", p.ToString());
            if (tome)
                send_all(pc);
            else
                send_others(pc, p);
        }

        public void send_player_speed(Player p)
        {
            send_to(p, new ProCmd("speed", p.motion.ToString()));
        }

        public void send_player_tome(Player p)
        {
            send_to(p, new ProCmd("player", p.ToString()));
        }

        public void send_inventory_item(Player p, int idx)
        {
            send_inventory_touser(p);
        }

        public void send_inventory_tome(Player p)
        {
            send_inventory_touser(p);
        }

        public void send_inventory_toothers(Player p, bool b)
        {
            send_others(new ProCmd("inventory", p.ToString()), p);
        }

        public void send_inventory_touser(Player p)
        {
            send_to(p, new ProCmd("inventory", p.ToString()));
        }

        public void send_sound(Vector3 at, string sound)
        {
            if (sound == null || sound.Length == 0)
                return;
            send_event_near(at, new EventBag(EventID.Sound, at, sound));
        }

        public void send_speak_near(string msg, Vector3 at, int radius)
        {
            send_near(evcmd(new EventBag(EventID.ScrollText, msg)), at, radius);
        }

        public void send_stories(Player p)
        {
            ProCmd pc = new ProCmd("stories", stories.details.tojson());
            if (p == null)
                send_all(pc);
            else
                send_to(p, pc);
        }

        public void send_time(Player p = null)
        {
            ProCmd pc = new ProCmd("time", world_time.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (p == null)
                send_all(pc);
            else
                send_to(p, pc);
        }

        /// <summary>
        /// Called by every user's sender: the blocks changed since the last call go to all users.
        /// </summary>
        public void send_tousers()
        {
            List<Vector3i> poss = new List<Vector3i>();
            lock (chunks.changes)
            {
                poss.AddRange(chunks.changes);
                chunks.changes.Clear();
            }
            foreach (Vector3i v in poss)
            {
                Extra e = chunks.get_eblock(v.X, v.Y, v.Z);
                if (e != null)
                    send_all(new ProCmd("block", new Blocksend(e).ToString()));
            }
        }

        public void send_misc()
        {
            send_event(new EventBag(EventID.Gravity, gravity.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        #endregion
    }
}
