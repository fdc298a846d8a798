/*
 * Runs the server's scripted stories: each Story is parsed from a text script into named functions
 * and stepped by a small interpreter, and Stories holds the running set for one world. Scripts
 * come from zipped folders unpacked at startup, from block scripts keyed by their position, and
 * from the world's default story; together with the done list they are saved to and restored from
 * stories.dat as JSON. The world's per-second call drops finished stories, tops up the default
 * story and sends a rebuilt summary, while per-frame calls step interpreters and test area,
 * holding and block events. loadstories must run first, since it sets the world and the loaded
 * flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using JalranoLib;
using OpenTK;
using balls;

namespace balls.server
    {

    /// <summary>
    /// Owns every running Story of a world plus the ids of block scripts that have already run
    /// once. Only public fields are written to JSON, so slist and sdone persist while need_send and
    /// MIN_ACTIVE keep their initial values after loading.
    /// </summary>
    public class Stories
        {
        /// <summary>
        /// Set whenever the story list changes; world_second then rebuilds details and sends the
        /// stories once, so several changes within a second cause a single send.
        /// </summary>
        bool need_send;
        public List<Story> slist = new List<Story>();
        /// <summary>
        /// Ids of run_once block scripts that have started; kept so such a script never starts
        /// again, even after a save and reload.
        /// </summary>
        public List<string> sdone = new List<string>();

        public Stories()
            {
            }

        /// <summary>
        /// Gives each story's interpreter one time slice, under the slist lock so that run and
        /// run_once cannot add stories during the pass.
        /// </summary>
        public void tick()
            {

            lock (slist)
                {
                foreach (Story s in slist)
                    {
                    s.tick();
                    }
                }
            }

        public List<string> names()
            {
            List<string> names = new List<string>();
            foreach (Story s in slist)
                names.Add(s.sid);
            return names;
            }

        /// <summary>
        /// Clears isguide on every story before setting it on the match, so at most one story is
        /// the guide. An unknown sid leaves none set.
        /// </summary>
        public void set_guide(string sid)
            {
            lock (slist)
                {
                foreach (Story s in slist)
                    s.isguide = false;
                }
            Story ss = this.find(sid);
            if (ss != null)
                ss.isguide = true;
            }

        /// <summary>
        /// A globalname match anywhere in the list wins over an sid match. A story with no
        /// globalname line keeps the default "global", so find("global") returns the first of
        /// those. Misses are logged and return null.
        /// </summary>
        public Story find(string sid)
            {
            foreach (Story s in slist)
                {
                // look for story based on its globalname first
                if (s.globalname == sid)
                    return s;
                }

            foreach (Story s in slist)
                {
                if (s.sid == sid)
                    return s;
                }

            Loger.log("story: Could not find that story {0} ", sid);
            return null;
            }

        [JsonIgnoreAttribute]
        public bool loaded = false;

        [JsonIgnoreAttribute]
        public Details details = new Details();

        [JsonIgnoreAttribute]
        List<string> snames = new List<string>();
        /// <summary>
        /// Unpacks each zip in root into its own story folder. Matching is on the lowercased path
        /// and cuts at the first ".zip", so the folder name is lowercase while the original path is
        /// used for unzipping. A failed unzip is only logged; any exception, such as a missing root
        /// directory, ends the scan with a log line.
        /// </summary>
        public void loadnames(string root)
            {
            Loger.log("story: loadnames starting");
            try
                {
                string[] ff = System.IO.Directory.GetFiles(root);
                foreach (string ent in ff)
                    {
                    string name = ent.ToLower();
                    if (name.Contains(".zip"))
                        {
                        int pos = name.IndexOf(".zip");
                        string n = name.Substring(0, pos);
                        n = n.file_only();
                        snames.Add(n);
                        string sname = ent;
                        string sdest = Story.story_path(n, "");
                        Loger.log("story:  Stories: Loading {0} dest={1} nameonly={2}", sname, sdest, n);
                        if (!Directory.Exists(sdest))
                            Directory.CreateDirectory(sdest);
                        Loger.log("story: Loading Unzipping {0} to {1}", sname, n);
                        string error;
                        if (!Util.unzip_blocks(sname, sdest, out error))
                            {
                            Loger.log("story: UNZIP FAILED {0}", error);
                            }
                        }
                    }
                }
            catch (Exception e)
                {
                Loger.log("story: loadnames {0} failed {1}", root, e.Message);
                }
            }

        /// <summary>
        /// Linear search under the sdone lock; duplicates are harmless because only presence
        /// matters.
        /// </summary>
        public bool isdone(string sid)
            {

            lock (sdone)
                {
                foreach (string s in sdone)
                    {
                    if (s == sid)
                        return true;
                    }
                }
            return false;
            }

        void done_cuboid(string sid)
            {
            lock (sdone)
                {
                sdone.Add(sid);
                }
            }

        /// <summary>
        /// Block stories are keyed as at_X_Y_Z, so a block at (4,-2,7) maps to "at_4_-2_7". Setting
        /// theend does not stop the story here; world_second cleans it up and removes it later.
        /// </summary>
        public void stop(Vector3i at)
            {
            string sid = string.Format("at_{0}_{1}_{2}", at.X, at.Y, at.Z);
            Story s = this.find(sid);
            if (s == null)
                return; // the block may have been destroyed and placed again. should be ok
            // run story until end;
            Loger.log("story: stop event occuring {0}", s.globalname);
            s.theend = true;
            }

        /// <summary>
        /// Same as run, except the sid is recorded in sdone when the script is first loaded, so
        /// later calls return at the isdone check even after the story has finished and been
        /// removed.
        /// </summary>
        public void run_once(Vector3i at, string script, World world)
            {
            string sid = string.Format("at_{0}_{1}_{2}", at.X, at.Y, at.Z);
            if (isdone(sid))
                return;
            // Find, add and start happen under one lock so two calls for the same block cannot
            // both load the script.
            lock (slist)
                {
                Story s = this.find(sid);
                if (s == null)
                    {
                    Loger.log("story: loading script {0}", sid);
                    s = Story.load_string(sid, script);
                    s.world = world;
                    slist.Add(s);
                    done_cuboid(sid);
                    // The story's origin is the block position, and the nearest player to that
                    // block becomes the acting player for main.onload.
                    s.run_onload_at(world, world.find_nearest_player(at.tovec3()), at);
                    }
                else
                    Loger.log("story:  stories.run, block script is already loaded sorry {0}\n", sid);
                }
            }

        /// <summary>
        /// Loads a block's script and starts it unless a story with that position's sid is still in
        /// the list. Once it has ended and been removed, the same block can start it again.
        /// </summary>
        public void run(Vector3i at, string script, World world)
            {
            string sid = string.Format("at_{0}_{1}_{2}", at.X, at.Y, at.Z);
            lock (slist)
                {
                Story s = this.find(sid);
                if (s == null)
                    {
                    Loger.log("story: loading script {0}", sid);
                    s = Story.load_string(sid, script);
                    s.world = world;
                    slist.Add(s);
                    s.run_onload_at(world, world.find_nearest_player(at.tovec3()), at);
                    }
                else
                    Loger.log("story: stories.run, block script is already loaded sorry {0}\n", sid);
                }
            }

        /// <summary>
        /// Upper bound on running stories before startsome stops trying to add one.
        /// </summary>
        int MIN_ACTIVE = 3;
        /// <summary>
        /// Starts the world's default story only when loaded is true, fewer than MIN_ACTIVE stories
        /// run, the world names a story, and the list is empty. With any other story running,
        /// nothing new starts here.
        /// </summary>
        public void startsome(World world)
            {
            if (loaded == false)
                return;

            lock (slist)
                {
                // stories only get started in the server. Need to check that.

                // we always want one story in the mix for the deault world at least.

                if (slist.Count() >= MIN_ACTIVE)
                    return;

                if (world.wset.story != null && world.wset.story.Length > 0)
                    {
                    if (slist.Count() == 0)
                        {
                        Loger.log("story: startsome: starting based on world settings??? {0}", world.wset.story);

                        Story s = Story.load(world.wset.story);
                        if (s == null)
                            {
                            Loger.log("story: Unable to load worlds story {0}", world.wset.story);
                            return;
                            }
                        slist.Add(s);
                        need_send = true;
                        // The default story runs with a fixed origin and the local player; see
                        // Story.run_onload.
                        s.run_onload(world, Reality.me);
                        }
                    }
                else
                    return;
                }
            }

        /// <summary>
        /// Starts a named story from its folder unless one with that name or globalname is already
        /// found in the world's Stories. It depends on the world field set in loadstories.
        /// </summary>
        public void start_story(string name)
            {
            Loger.log("story: start {0}", name);
            Story s = this.world.stories.find(name);
            if (s != null)   // already running
                return;
            s = Story.load(name);
            if (s == null)
                return;
            slist.Add(s);
            s.run_onload(this.world, Reality.me);
            this.need_send = true;
            }

        /// <summary>
        /// Only the server writes stories.dat. showevents just logs each event area, and
        /// Story.todisk has an empty body, so the JSON of this object is all that gets saved.
        /// </summary>
        public void save_disk(World w)
            {
            if (w.isserver == false)
                return;

            foreach (Story s in slist)
                s.showevents("save_disk");

            foreach (Story s in slist)
                s.todisk();

            string stuff = tojson();

            if (!Directory.Exists(w.path()))
                Directory.CreateDirectory(w.path());
            System.IO.File.WriteAllText(w.path() + "/stories.dat", stuff);
            }

        public void player_tick(Player pp)
            {
            foreach (Story s in slist)
                {
                s.player_tick(pp);
                }
            }

        [JsonIgnoreAttribute]
        World world;

        /// <summary>
        /// Called once a second. At most one finished story is removed per call: the loop breaks
        /// right after Remove, because changing a List inside its foreach makes the next step of
        /// the enumerator throw. Other finished stories wait for later calls.
        /// </summary>
        public void world_second()
            {
            lock (slist)
                {
                foreach (Story s in slist)
                    {
                    if (s.theend)
                        {
                        Loger.log("story: Story has completed {0}", s.sid);
                        s.cleanup();
                        slist.Remove(s);
                        need_send = true;
                        break; // foreach
                        }
                    }
                }


            // Runs after the removal so a finished default story can be replaced in the same
            // second.
            if (this.world != null)
                {
                this.startsome(this.world);
                }


            // The flag is cleared before sending, so a change made during the send is picked up on
            // the next second.
            if (this.need_send)
                {
                this.need_send = false;
                this.build_details(this.world);
                this.world.send_stories(null);
                }
            }

        public void reloaded()
            {
            foreach (Story s in slist)
                {
                s.reloaded();
                }
            }

        // this gets called for a world being loaded
        public Boolean load_disk(World w)
            {
            Loger.log("Loading stories");
            if (!System.IO.File.Exists(w.path() + "/stories.dat"))
                return false;

            string stuff = System.IO.File.ReadAllText(w.path() + "/stories.dat");
            Stories temp = fromjson(stuff);
            this.slist = temp.slist;
            this.sdone = temp.sdone;
            foreach (Story s in slist)
                s.world = w;
            foreach (Story s in slist)
                s.showevents("load_disk");

            return true;
            }

        public string tojson()
            {
            string stuff = JsonConvert.SerializeObject(this);
            return stuff;
            }

        /// <summary>
        /// Builds a new Stories instance; callers copy its fields across rather than replacing this
        /// object.
        /// </summary>
        public Stories fromjson(string s)
            {
            return JsonConvert.DeserializeObject<Stories>(s);
            }

        /// <summary>
        /// Rebuilds the summary from scratch so removed stories drop out.
        /// </summary>
        public void build_details(World world)
            {
            Loger.log("story: build_details running count={0}", snames.Count());
            this.details.clear();
            foreach (Story s in slist)
                details.add(s);
            }

        /// <summary>
        /// Server-only startup. Order matters: zips are unpacked from the local then the common
        /// stories folder before any load, saved stories are restored before reloaded re-links
        /// their character bags, and startsome only runs once a list exists. loaded is set last,
        /// after the first startsome call, so that call returns straight away and the default story
        /// can start on a later world_second.
        /// </summary>
        public void loadstories(World world)
            {
            if (world.isserver == false)
                return;

            this.world = world;	// might want to think about not being able to load them all but just one. needs a thought

            loadnames("stories");
            loadnames(Util.commonpath("stories"));
            load_disk(world);
            reloaded();

            startsome(world);

            build_details(world);
            this.loaded = true; // allow list building
            Loger.log("story: build_details finished for world {0}", world.isserver);
            }

        /// <summary>
        /// Picks the guide target in order: the story marked as guide (its guide point, else its
        /// origin), then the first story with a guide bag, then the NPC nearest the player.
        /// </summary>
        public Vec3 guide(Vector3 playerat)
            {
            foreach (Story s in slist)
                if (s.isguide == true)
                    return (s.guide != null) ? new Vec3(s.guide) : new Vec3(s.at);


            foreach (Story s in slist)
                if (s.guide_bag != null)
                    return new Vec3(s.guide_bag.motion.at);


            Bag b = world.find_nearest_npc(playerat);
            if (b == null)
                return new Vec3(0, 100, 0); // Show a guide at 0,100,0 by default
            return new Vec3(b.motion.at);
            }

        public void place_block(Player player, Vector3i at, Blockid bid, int dir)
            {
            foreach (Story s in slist)
                s.place_block(player, at, bid, dir);
            }

        /// <summary>
        /// An action of the form "sid:rest" is sent only to that story, e.g. "intro:main.talk" runs
        /// "main.talk" in story intro. Without a colon it goes to every running story.
        /// </summary>
        public void run_action(Player player, string action)
            {
            Loger.log("story: run_action {0}", action);
            if (action.Contains(":"))
                {
                string rest;
                string sid = Story.split(action, out rest);
                Story s = this.find(sid);
                if (s != null)
                    s.run_action(player, rest);
                else
                    Loger.log("story: Unable to find action sid {0}", sid);
                return;
                }
            foreach (Story s in slist)
                s.run_action(player, action);
            }

        /// <summary>
        /// Routes a dying bag's action string to the story named before its first colon, with no
        /// player, so that story falls back to its saved player.
        /// </summary>
        public void ondeath(Bag b)
            {
            string rest;
            string sid = Story.split(b.story_ondeath, out rest);
            Story s = this.find(sid);
            if (s != null)
                s.run_action(null, rest);
            }
        }


    /// <summary>
    /// One parsed script: its functions live in prog, its characters and pasted cuboids give names
    /// for positions, and a fixed-size frame stack lets function calls and waits span many ticks.
    /// </summary>
    public class Story
        {
        public string title = "";
        public string globalname = "global";
        public Vector3i at = new Vector3i();
        public List<Character> characters = new List<Character>();

        public Prog prog = new Prog();
        /// <summary>
        /// Once set, Stories.world_second cleans the story up and removes it.
        /// </summary>
        public bool theend = false;        
        public List<Cuboid> cuboids = new List<Cuboid>();
        string prefix = "main";
        Vector3i lastplaceat = new Vector3i();
        Character curchar = null;
        Player save_player = null;
        /// <summary>
        /// For block scripts this is the at_X_Y_Z key, for file stories the folder name.
        /// </summary>
        public string sid = ""; //name only
        
        // actually these would be better as a triple of key,extra,action with multiple triples
        // under an overall area name. complicated, simple first.
        public List<AnEvent> events = new List<AnEvent>();

        public Vector3i guide;
        public bool isguide = false;

        [JsonIgnoreAttribute]
        public Bag guide_bag;

        [JsonIgnoreAttribute]
        public World world;

        public List<Sentry> queue = new List<Sentry>();


        /// <summary>
        /// Nothing shown here reads this flag.
        /// </summary>
        public bool next_quest; // when set the story will automatically be added to the done list

        Blockid lastplacebid;
        int lastplacedir;
        public bool isactive=false;

	// this intepretter stack allows the script to paint a cuboid at
	// a location, wait for the bag to be painted, and then continue
	// long running activities
        static int MAXSTATE=10;
        /// <summary>
        /// Private, so not saved; after loading, stk is -1 and no function is in progress.
        /// </summary>
        Tstate[] stack = new Tstate[MAXSTATE];
        int stk=-1;

        // each of these is tried (time slice) a number of times per second
        public void tick_call(Fn fn, Player p, Character c)
            {
            stk++;
            stack[stk] = new Tstate();
            Tstate t = stack[stk];
            t.fn = fn;
            t.player = p;
            t.character = c;
            t.waiting = false;
            t.at = 0;
            Loger.log("story: tick_call pushing function onto stack [{0}] at={1}", stk, t.at);
            }


        /// <summary>
        /// The callback passed to run_token. It always releases the top frame, which may differ
        /// from the frame that issued the waiting token if a call was pushed in between.
        /// </summary>
        public void tick_done()
            {
            Loger.log("story: tick_done called (callback) {0}", stk);
            if (stk>=0)
                stack[stk].waiting = false;
            }

        // run a tick of an interpreter function or 3
        public void tick()
            {
            if (stk<0)
                return;
            if (stk>=MAXSTATE)
                throw new Exception("bad stk exceeded in story");
            Tstate t = stack[stk];
            Loger.log("story: Tick stk={0} waiting={1} at={2}",stk,t.waiting, t.at);
            if (t.waiting && t.wakeup < DateTime.Now)
                {
                Loger.log("story: Wakeup because wakeup time has occurred!!!");
                t.waiting = false;
                }
            if (t.waiting)
                return;
            if (t.fn == null)
                return;
            do
                {
                if (t.at >= t.fn.code.Count())
                    {
                    t.fn = null;
                    if (stk>=0)
                        stk--;
                    if (stk>=0)
                        stack[stk].waiting = false;
                    return;
                    }
                Tokens tok = t.fn.code[t.at++];
                // Set before each token so a token that completes at once must clear it through
                // the callback; otherwise the loop stops and this frame waits.
                t.waiting = true;
                prog.run_token(this, t, t.fn, tok, t.character, t.player, tick_done);

                } while (t.waiting == false);

            Loger.log("story: tick() waiting on function/thing to complete");
            }


        // whereas this is a bag used for dialog only e.g. a cat
        public void create_character_bag(Character ch)
            {
            Motion m = new Motion();
            if (ch.create_at != null)
                m.at = ch.create_at.vector3();

            Loger.log("story: create_character_bag: at {0} ", ch.create_at);

            string bname = ch.name + "_" + this.sid;

            Bag b = this.world.create_thing_send(m, "person", false, true, bname);
            b.npcname = ch.name;

            b.ishostile = false;

            if (ch.face != null)
                {
                b.fface = ch.face;
                Loger.log("Bag face {0}", ch.face);
                }
            if (ch.skin != null)
                {
                b.sskin = ch.skin;
                Loger.log("Bag skin {0}", ch.skin);
                }

            // remember the bag and its uid for this character.
            ch.bag = b;
            ch.baguid = b.uid;

            }


        /// <summary>
        /// Resolves a script place name. Area names are tried first and placed on the ground;
        /// "nearplayer" is offset (3,3,3) from the local player; "x,y,z" is an offset from the
        /// story origin, e.g. at (10,80,10) with "2,0,-3" gives (12,80,7). Anything else, or a
        /// numeric string without three parts, returns the origin raised by one.
        /// </summary>
        public Vector3 position(string name)
            {
            Vector3 pos = new Vector3();

            //  if name is an area name then return area
            //  if name starts with a number then offset
            pos = this.at.tovec3();
            pos.Y += 1;
            Area a = this.find_area(name);
            if (a != null)
                {
                pos = a.start.tovec3();
                pos.Y += 1;
                pos.Y = this.world.chunks.find_groundf(pos);
                return pos;
                }

            if (name == "nearplayer")
                {
                pos = Reality.me.motion.at + new Vector3(3, 3, 3);
                return pos;
                }

            if (Char.IsNumber(name[0]) || name[0] == '-')
                {
                string[] sp = name.Split(",".ToCharArray());
                if (sp.Count() == 3)
                    {
                    pos = this.at.tovec3();
                    pos.X += sp[0].atoi();
                    pos.Y += sp[1].atoi();
                    pos.Z += sp[2].atoi();
                    }
                Loger.log("story: position Offset {0} {1}", this.at, pos);
                }
            else
                Loger.log("story: Position string {0} not understood", name);
            return pos;
            }

        /// <summary>
        /// Re-links each character to its bag by saved uid. If a bag is gone, a new one is made,
        /// but the story is also marked ended, so world_second removes it and its cleanup deletes
        /// the bags again, including the new one.
        /// </summary>
        public void reloaded()
            {
            Loger.log("story: reloaded: finding/inserting bags");
            foreach (Character ch in characters)
                {
                Loger.log("story: reloaded: finding/inserting character {0} {1}",ch.name, ch.baguid );
                ch.bag = null;
                ch.bag = this.world.bag_find_anywhere(ch.baguid);
                if (ch.bag != null)
                    Loger.log("story: found bag for npc {0} {1}", ch.name, ch.baguid);
                else
                    {
                    Loger.log("story: no bag yet for npc {0} {1} -- so recreatingit. And restarting story {2} ", ch.name, ch.baguid , this.globalname);
                    this.create_character_bag(ch);
                    this.theend = true;		
                    world.send_event(new EventBag(EventID.ScrollText, "Story restarting as npc bag lost"));
                    }
                }
            this.tick_done();
            }

        public void todisk()
            {
            }

        /// <summary>
        /// Splits at the first colon: "intro:main.talk" gives "intro" and rest "main.talk". The
        /// action must contain a colon, since Substring(0, -1) throws otherwise.
        /// </summary>
        public static string split(string action, out string rest)
            {
            int pos = action.IndexOf(":");
            rest = action.Substring(pos + 1);
            return action.Substring(0, pos);
            }

        /// <summary>
        /// A "sid:name" form looks the character up in another running story, found through the
        /// world's Stories.
        /// </summary>
        public Character find_character(string action)
            {
            if (action.Contains(":"))
                {
                string rest;
                string sid = Story.split(action, out rest);
                Story s = world.stories.find(sid);
                if (s!=null)
                    return s.find_character(rest);
                return null;
                }

            foreach (Character c in this.characters)
                {
                if (c.name == action)
                    return c;
                }
            return null;
            }

        public Character findadd_character(string name)
            {
            Character c = find_character(name);
            if (c == null)
                {
                c = new Character();
                c.name = name;
                characters.Add(c);
                }
            return c;
            }

        /// <summary>
        /// Marks each character's bag deleted and sends it so clients remove it; characters without
        /// a bag are skipped.
        /// </summary>
        public void cleanup()
            {
            Loger.log("story: story cleanup {0}", this.sid);
            foreach (Character ch in characters)
                {
                if (ch.bag != null)
                    {
                    Loger.log("story: cleanup {0} - removing character ", ch.bag.npcname);
                    ch.bag.deleted = true;
                    world.send_bag(null, ch.bag, "cleanup");
                    }
                }
            }

        /// <summary>
        /// "house.door" searches only the cuboid named "house" for an area "door". The split is at
        /// the first dot, so a dotted area name needs the cuboid prefix. The found area is combined
        /// with the cuboid's origin, and the first match wins.
        /// </summary>
        public Area find_area(string name)
            {

            // we allow story sid . area name
            string onlys = null;
            if (name.Contains("."))
                {
                int pos = name.IndexOf(".");
                onlys = name.Substring(0, pos);
                name = name.Substring(pos + 1);
                }

            foreach (Cuboid c in cuboids)
                {
                if (onlys != null)
                    {
                    if (c.name != onlys)
                        continue;
                    }

                foreach (NamedArea na in c.list)
                    {
                    if (name == na.name)
                        {
                        Area a = na.area.add(c.origin);
                        return a;
                        }
                    }
                }
            Loger.log("story: Unable to find area {0}", name);
            return null;
            }

        /// <summary>
        /// A repeated type and name pair only replaces the action, keeping the area resolved when
        /// the event was first added.
        /// </summary>
        public void setevent(string type, string name, string action)
            {
            this.isactive = true;
            // cuboid relative area coordinates have to be adjusted to absolutes at runtime!!
            foreach (AnEvent a in events)
                {
                if (a.type == type && a.name == name)
                    {
                    a.action = action;
                    return;
                    }
                }
            Area za = find_area(name);
            // The event is added even when the area is missing; player_tick skips onenter and
            // onleave events without an area.
            events.Add(new AnEvent(type, name, action,za ));
            if (za != null)
                return;

            Loger.log("story: SORRY, YOUR EVENT IS POINTING AT AN AREA THAT IS NOT DEFINED {0}", name);
            }

        public void showevents(string whence)
            {
            foreach (AnEvent a in events)
                {
                if (a.area != null)
                    Loger.log("story: showevents {0} {1} {2}", whence,a.name, a.area);
                }
            }

        /// <summary>
        /// Area events fire on edges only: isinside records the last state, so onenter runs once
        /// per entry and onleave once per exit. A holding event fires once and is removed; the loop
        /// then breaks because the list changed, so at most one holding event fires per tick.
        /// </summary>
        public void player_tick(Player player)
            {
            lock (events)
                {
                foreach (AnEvent a in events)
                    {
                    if (a.type == "onenter" || a.type=="onleave")
                        {
                        if (a.action == "" || a.area == null)
                            continue;
                        // this is bad - groan it happens every frame 
                        bool inside = a.area.inside(player.motion.at);
                        if (inside)
                            Loger.log("story: INSIDE NOW!!!");
                        if (inside != a.isinside)
                            {
                            a.isinside = inside;
                            if (a.type == "onenter" && inside == true)
                                this.run_action(player, a.action);
                            else if (a.type == "onleave" && inside == false)
                                this.run_action(player, a.action);
                            }
                        }
                    else if (a.type == "holding") // check what stuff the player is holding
                        {
                        Loger.log("story: player tick holding check {0} {1} ", a.name, a.action);
                        if (player.inventory_exists(a.name)==false)
                            continue;
                        Loger.log("story: holding rule matched");
                        this.run_action(player, a.action);
                        this.events.Remove(a);
                        break;
                        }
                    else
                        Loger.log("story: Ignoring event area of type {0}", a.type);
                    }
                }
            }
        /// <summary>
        /// Once a player has been saved by run_action, only that player's placements are recorded
        /// as the last place for cuboid_load.
        /// </summary>
        public void place_block(Player player, Vector3i at, Blockid bid, int dir)
            {
            if (save_player != null && player != save_player)
                {
                return;
                }

            this.lastplaceat = at;
            lastplacebid = bid;
            lastplacedir = dir;
            }

        public void place_event(Player player, string action)
            {
            this.run_action(player, action);
            }

        public static string story_path(string sid, string name)
            {
            return Reality.path("stories/" + sid + "/" + name);
            }

        /// <summary>
        /// Looks for name.blk in the base path, then in the user's cuboids folder;
        /// "random_download" always uses its own file and starts a download first. A missing file
        /// only shows a silent scroll message. The target defaults to the last placed block, and
        /// "npc" hands the cuboid to the character's bag without pasting or recording it.
        /// </summary>
        public void cuboid_load(string name, string at, int direction, Character ch)
            {
            string fname = Util.basepath(name + ".blk");
            if (!File.Exists(fname))
                {
                fname = Reality.path("cuboids/" + name + ".blk");
                Loger.log("story: Cuboid not found in base path so trying a user level cuboid of the same name {0}", fname);
                }

            if (name == "random_download")
                {
                fname = Reality.path("cuboids/random_download.blk");
                Cloud.download_random(Reality.iscloud ? Cloud.get_owner() : Reality.uinfo.user, name);
                }

            Cuboid c = Cuboid.load_file(fname);
            if (c == null)
                {
                Reality.scroll_add_silent(String.Format("Cuboid missing {0}", fname));
                return;
                }
            Loger.log("story: Cuboid loaded ok, dimensions are {0} {1}", c.cuboid.start, c.cuboid.end);
            Vector3i a = this.lastplaceat;
            if (at == "lastplace") a = this.lastplaceat;
            if (at == "random") a = this.world.random_place(true, fname);
            if (at == "random_far") a = this.world.random_place(false, fname);

            if (at == "npc")
                {
                ch.bag.set_cuboid(c);
                return;
                }
            Loger.log("story: Pasting cuboid at position {0}", a);
            c.paste(this.world, a, direction, true);


            cuboids_add(c);
            }

        /// <summary>
        /// Keeps one cuboid per name, replacing an older one so find_area sees the newest origin.
        /// </summary>
        void cuboids_add(Cuboid toadd)
            {
            foreach (Cuboid old in this.cuboids)
                {
                if (old.name == toadd.name)
                    {
                    this.cuboids.Remove(old);
                    break;
                    }
                }
            this.cuboids.Add(toadd);
            }

        /// <summary>
        /// A null player, as from ondeath, falls back to the last player that triggered this story.
        /// </summary>
        public void run_action(Player player, string action)
            {

            if (player != null)
                this.save_player = player;
            else
                player = this.save_player;

            prog.run(this, player, action);
            }

        /// <summary>
        /// Reads stories/&lt;fname&gt;/story.txt. Any failure, including a missing file or an
        /// exception while parsing a line, is logged and returns null instead of a partial story.
        /// </summary>
        public static Story load(string fname)
            {

            int lineno = 0;
            string line;
            Story s = new Story();
            s.sid = fname;
            fname = Story.story_path(fname, "story.txt");

            try
                {
                StreamReader file = new System.IO.StreamReader(fname);
                while ((line = file.ReadLine()) != null)
                    {
                    s.do_line(fname, lineno, line);
                    lineno++;
                    }
                file.Close();
                s.show();
                }

            catch (Exception e)
                {
                Loger.log("story: load failed {0} {1}", e.Message, fname);
                return null;
                }
            return s;
            }

        /// <summary>
        /// Splitting on both '\r' and '\n' and dropping empties means lineno counts only non-empty
        /// lines, so it can differ from the script's real line numbers.
        /// </summary>
        public static Story load_string(string sid, string rawscript)
            {

            int lineno = 0;
            Story s = new Story();
            s.sid = sid;
            string[] sp = rawscript.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in sp)
                {
                s.do_line(sid, lineno, line);
                lineno++;
                }
            return s;
            }

        void show()
            {
            foreach (Character x in characters)
                {
                Loger.log("story: Character {0}", x.name);
                }

            foreach (KeyValuePair<string, Fn> kv in this.prog.functions)
                {
                Fn q = kv.Value;
                foreach (Tokens t in q.code)
                    {
                    }
                }
            }

        /// <summary>
        /// Parses one line. A fn line opens a function named by the current prefix, e.g. fn talk
        /// inside character cat becomes "cat.talk", and outside a character "main.talk". face and
        /// skin apply to the character being defined. Other statements are added to the open
        /// function; before the first fn they are dropped.
        /// </summary>
        void do_line(string fname, int lineno, string line)
            {
            Tokens t = Tokens.tokenize(line);

            if (t.cmd == "#")		// comment
                return;

            t.scode = Statement.find(t.cmd);
            if (t.scode == Scode.Error)
                {
                Loger.log("story: Invalid token {0}:{1} ({2}) Line: {3}", fname, lineno, t.cmd, line);
                return;
                }

            if (t.scode == Scode.Fn)
                {
                prog.curfn = new Fn();
                prog.curfn.name = prefix + "." + t.p1;
                prog.curfn.prefix = prefix;
                prog.functions.Add(prog.curfn.name, prog.curfn);
                return;
                }

            if (t.scode == Scode.Globalname)
                {
                globalname = t.p1;
                return;
                }
            if (t.scode == Scode.Story)
                {
                title = t.p1;
                return;
                }

            if (t.scode == Scode.Face)
                {
                curchar.face = t.p1;
                return;
                }
            if (t.scode == Scode.Skin)
                {
                curchar.skin = t.p1;
                return;
                }
            if (t.scode == Scode.Character)
                {
                curchar = findadd_character(t.p1);

                curchar.name = t.p1;
                prefix = curchar.name;


                return;
                }

            if (t.scode == Scode.End)
                {
                string what = t.p1;
                if (what == "character")
                    {
                    curchar = null;
                    prefix = "main";
                    }

                }
            else if (prog.curfn != null)
                prog.curfn.code.Add(t);
            }

        /// <summary>
        /// Starts main.onload with the origin fixed at (10,80,10).
        /// </summary>
        public void run_onload(World world, Player player)
            {
            this.world = world;
            this.at = new Vector3i(10, 80, 10);

            prog.run(this, player, "main.onload");
            }

        public void run_onload_at(World world, Player player, Vector3i at)
            {
            this.world = world;
            this.at = at;
            prog.run(this, player, "main.onload");
            }


        public void queue_add(Scode scode, string p1)
            {
            this.queue.Add(new Sentry(scode, p1));
            }
        }

    /// <summary>
    /// A queued statement code with its single parameter.
    /// </summary>
    public class Sentry
        {
        public Scode scode;
        public string p1;

        public Sentry(Scode scode, string p1)
            {
            this.scode = scode;
            this.p1 = p1;
            }
        }

    /// <summary>
    /// One interpreter frame: the function, index of the next token, the acting player and
    /// character, and an optional time after which a wait ends by itself.
    /// </summary>
    public class Tstate
        {
        public bool waiting;
        public Fn fn;
        public int at;
        public Player player;
        public Character character;
        public DateTime wakeup;
        }


    }
