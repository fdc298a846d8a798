using System;
using OpenTK.Graphics.OpenGL;
using System.Collections.Generic;
using OpenTK;
using System.Linq;

/**
* A program as distinct from a simple script.
* An interpreted language, but compiled by hand
* And built-in function calls defined in here as well.
***/

namespace balls.server {
    /// <summary>
    /// Holds one story's hand-compiled functions and runs their tokens; a call may hop to another
    /// story's Prog through a "storyname:fnname" reference.
    /// </summary>
    public class Prog
    {
        /// <summary>
        /// Keyed by the prefixed function name; run() looks names up here exactly, so a name not
        /// yet passed through fn.addprefix will not match.
        /// </summary>
        public Dictionary<string, Fn> functions = new Dictionary<string, Fn>();
        public Fn curfn;

        // Splits "storyname:fnname"; returns false when there is no story part.
        bool split_global(string fn, out string sname, out string fnname)
        {
            sname = null; // "local variable 'sname' is used before it has been assigned"
            fnname = fn;

            // If function name contains storyname: then its a global call to a different story.
            int pos = fn.IndexOf(":");
            if (pos < 0)
            {
                return false;
            }

            // Only the first colon splits, so "a:b:c" gives story "a" and function "b:c", which
            // the target story then splits again.
            sname = fn.Substring(0, pos);
            fnname = fn.Substring(pos + 1);
            return true;
        }

        // Built In functions functions
        public void builtin(Story story, Player player, string xfnname)
        {
            switch (xfnname)
            {
                case "joke":
                    builtin_joke(story, player);
                    break;
                default:
                    break;
            }
        }

        // runs a joke
        public void builtin_joke(Story story, Player player)
        {
           
            // Each call picks one line at random and shows it as a hint; the story and player are
            // not used.
            string[] jokes = { 
               "What's brown and sticky?  A stick!", 
               "I like to stare up at the sky and smile just incase google maps are taking a new photo.",
               "Why is dislexic such a difficult word to spell?",
               "Don't sweat the petty things and don't pet the sweaty things.",
               "Is there another word for synonym?",
               "If the police arrest a mime, do they tell him he has the right to remain silent?",
               "What did the best thing used to be, before sliced bread?",
               "The first rule of Paranoids anonymous club, is stop talking about me!",
               "Why don't you ever see elephants hiding in trees? Because they're really good at it!"
            };

            // A new Random per call is seeded from the clock, so two jokes within the same tick
            // can repeat.
            Random rnd = new Random();
            Reality.hint_show(jokes[rnd.Next(jokes.Count())]);
        }


        // Run function from a different(or same) story
        public void run(Story story, Player player, string xfnname)
        {
            if (story == null)
            {
                throw new Exception("story is null"); // Don't enable if Prog in use by other worlds. (Demo world)
            }

            string sname;
            string fnname;

            // If function name contains storyname: then its a global call to a different story.

            if (split_global(xfnname, out sname, out fnname))
            {
                Loger.log("story: run: Found global reference {0} {1}", sname, fnname);
                // The story argument is replaced by the target story, and the call recurses into
                // that story's Prog with the bare function name.
                story = story.world.stories.find(sname);
                if (story == null)
                {
                    Loger.log("story: was not found {0}", xfnname);
                    return;
                }

                story.prog.run(story, player, fnname);
                return;
            }


            Fn f;
            // An unknown name is logged along with every valid name and then ignored, so a typo in
            // a script never stops the story.
            if (!functions.TryGetValue(fnname, out f))
            {
                Loger.log("story: =====++++====   Unknown function called in script {0} <--------------", fnname);
                foreach (var key in functions)
                {
                    Loger.log("story: Valid Function: {0} ", key.Key);
                }
                return;
            }

            Loger.log("story: Running function {0}", fnname);
            run_fn(f, story, player);
        }


        public void run_fn(Fn fn, Story story, Player player)
        {
            // The function's prefix names the character it acts for; ch may be null when no
            // character has that name.
            Character ch = story.find_character(fn.prefix);

            // Tokens are not run here; the story's tick drives them one at a time through
            // run_token, passing a callback.
            story.tick_call(fn, player, ch);
        }

         // sometimes, running a function without a tstate is useful.
        public void run_fn_NOTUSEDNOW(Fn fn, Story story, Player player)
        {
            if (story == null)
            {
                throw new Exception("story is null"); // Don't enable if Prog in use by other worlds. (Demo world)
            }

            Character ch = story.find_character(fn.prefix);

            if (ch != null)
            {
                Loger.log("story: Running a function, and setup character {0}", ch.name);
            }

            
            foreach (Tokens t in fn.code)
            {
                run_token(story, null, fn, t, ch, player, fake_cb);
            } 
        }





        void fake_cb() { }

        /// <summary>
        /// Guarded by next_quest so that Scriptend, Theend and Next_quest in the same story fire
        /// script_end_event only once.
        /// </summary>
        void do_next(Story story)
        {
            if (!story.next_quest)
            {
                story.next_quest = true;
                Loger.log("story: Start the next quest");
                story.world.script_end_event();
            }
        }


        // Run a rule/token
        public void run_token(Story story, Tstate cur, Fn fn, Tokens tok, Character ch, Player player, Action cb)
        {
            bool do_cb = true;

            if (story == null) {
                throw new Exception("story is null");
            }
            // p1 is param 1, if script does not exist, should bounce it? Or check it at load?

            Loger.log("story: run_token {0} {1}", tok.scode, tok.p1);
            string at;
            string name;
            switch (tok.scode)
            {

                case Scode.Create_character:    //Places new characters in the world.
                    at = (tok.getparam("at")); // could use a global location?
                    name = (tok.getparam("name"));
                    Loger.log("story: CREATING A CHARACTER AT default location for this story {0} {1}", name, at);

                    // findadd may create the character; only a null result is skipped, and the
                    // rest of the rule then does nothing.
                    Character nch = story.findadd_character(name); // STRING KEY SLOOOOOW
                    if (nch == null)
                    {
                        Loger.log("story: Character not found in create_character rule {0}", name);
                        break; // Ignore
                    }
                    Loger.log("story: Create character, at parameter is {0}", at);
                    // The "at" parameter is resolved by story.position before the bag is made, so
                    // the character starts at that spot.
                    nch.create_at = new Vec3(story.position(at));
                    Loger.log("story: Create character, at parameter is {0}", at, nch.create_at);
                    // Start them at the create location...

                    story.create_character_bag(nch);

                    // run a function called xxx_onload (xxx is character name)
                    run(story, player, nch.name + ".onload");

                    break;


                case Scode.Run:
                    // A relative name is prefixed with this function's prefix before lookup,
                    // matching how the functions table is keyed.
                    string fnname = fn.addprefix(tok.p1);  run(story, player, fnname);
                    break;

                case Scode.Builtin:                            builtin(story, player, tok.p1);
                    break;
                case Scode.Chain:                            story.world.stories.start_story(tok.p1);
                    break;

                case Scode.Options_clear:
                    ch.bag.options_clear(); // Replay?
                    break;
                case Scode.Scriptend:
                case Scode.Theend:
                    do_next(story);
                    Loger.log("story: theend event occuring {0}", story.globalname);
                    story.theend = true;
                    break;


                case Scode.Next_quest:
                    do_next(story);
                    break;

                case Scode.Drop:
                    string title = tok.getparam("title");
                    string block = tok.getparam("block");
                    int n = JalranoLib.clib.atoi(tok.getparam("n"));
                    // A missing or zero count still drops one item; atoi gives 0 for an empty
                    // parameter.
                    if (n == 0) { n = 1; }
                    Item it = new Item(Blockdb.findname(block),title,100,100);
                    // The item spawns at the character's eye point, thrown along twice its look
                    // vector, so ch must be set for Drop.
                    story.world.create_floating(ch.bag.motion.eyepnt(), (ch.bag.motion.look * 2), new Vector3(0, 0, 0), "block_" + block,n, it);
                    break;
                case Scode.Hint_add:
                    ch.bag.hint_add(tok.p1);
                    break;

                case Scode.Hint_clear:
                    ch.bag.hint_clear();
                    break;

                case Scode.Option:
                    string txt = tok.getparam("txt");
                    string action = fn.addprefix(tok.getparam("action"));
                    // Option should be ADDED, for multiple...
                    Loger.log("story: Add option to this characters 'bag' action={0} txt={1}", action, txt);
                    // The stored action carries the story id and a colon, so choosing the option
                    // goes back through split_global to this story.
                    ch.bag.set_option(txt, story.sid+":"+action);
                    break;

               // use set_behaviour_more
                case Scode.Setmode:
                    Loger.log("story: Setmode(SETBEHAVIOUR) {0}", tok.p1);
                    if (ch.bag.set_behaviour_more(tok.p1))
                    {
                        break; // this 'description' could be better.
                    }

                    Loger.log("story: INVALID SETMODE {0}", tok.p1);
                    Reality.scroll_add_silent(string.Format("Invalid setmode {0}", tok.p1) );
                    break;



                case Scode.Setevent:
                    // "name":"onenter","script":"setcharacter.onenter.act"
                    // hmm: if the action corresponds to an area.

                    // Whats important is the TIP and OBJect - its how the world is located.
                    // we dont care what kind of object it is.
                    // and thats different to the processing that happends later on.
                    
                    // AREA ACTION NEEDS to goto MOTIONS
                    // Default to onenter

                    string etype = tok.getparam("type");
                    string sblock = tok.getparam("block");
                    string script = fn.addprefix(tok.getparam("action"));
                    // A missing block parameter defaults to "air" for the place, holding and
                    // fallback event kinds.
                    if (sblock == "")
                    {
                        sblock = "air";
                    }

                    if (etype == "onenter") // any changeto better.
                    {
                        story.setevent(etype, tok.getparam("name"), script);
                    }
                    else if(etype == "nearplayer") // Player has to be near - DISABLES EVENTS close by.
                    {
                        ch.bag.setevent(story.sid,etype, script, tok.getparam("player")); // not always the player, can be the character!.
                    }
                    else if (etype == "place")
                    {
                        player.setevent(story.sid,etype, script, sblock);
                    }
                    else if (etype == "holding")
                    {
                        story.setevent(etype,  sblock, script); // ENABLES ONLY THIS EVENT.
                    }
                    else                            
                    {
                        // player
                        ch.bag.setevent(story.sid,etype, script, sblock); // Ignores player info.
                    }

                    // ACTIVATE STORY!
                    story.isactive = true;
                    break;

                case Scode.Open_menu:
                    // Menu has to be fetched later, there may be options added after this.
                    story.world.send_event(new EventBag(EventID.Menu, ch.bag.npcmenu.tojson()), player);

                    break;

                case Scode.Intro:
                    Loger.log("story: Set INTRO: {0}", tok.p1);
                    ch.bag.set_intro(tok.p1);
                    break;

                // IN TSTATE
                // Breaks out of the story for a preiod of time.
                // was only a say, now its a "justsay"
                case Scode.Justsay:
                    // This is a blocking call, at the moment the callback is not called by the callee
                    Loger.log("story: justsay {0}", tok.p1);
                    ch.bag.gosay(tok.p1, cb);
                    // gosay takes cb itself, so it is not called again below; the state then
                    // sleeps for ten seconds, which needs a non-null Tstate.
                    do_cb = false; // callback already happened.
                    cur.wakeup = DateTime.Now.AddSeconds(10); // this needs a lot more thought for reuse in other points.
                        
                    break;
                case Scode.Transport:
                    Area ar = story.find_area(tok.p1);
                    if (ar == null)
                    {
                        Loger.log("story: transport: could not find area of that name {0}", tok.p1);
                        break;
                    }
                    // Sets the position first and then forces the move so the client is told.
                    player.motion.at = ar.start.tovec3();
                    story.world.force_player_move(player);

                    break;

                case Scode.Setguide:
                    Loger.log("story: setguide {0}", tok.p1);

                    // The name is tried first as an area, giving a fixed guide point, and then as
                    // a character, whose bag is followed instead.
                    Area a = story.find_area(tok.p1);
                    if (a != null)
                    {
                        story.guide = a.start;
                        story.isactive = true;
                        story.isguide = true;
                        break;
                    }

                    Character sq = story.find_character(tok.p1);
                    if (sq != null)
                    {
                        story.guide_bag = sq.bag;
                        break;
                    }

                    Loger.log("story: setguide: could not find area or character of that name {0}", tok.p1);
                    break;





                case Scode.Cuboid:
                    name = tok.getparam("name");
                    at = tok.getparam("at"); // At may be an area name...
                    Loger.log("story: cuboid {0} {1}", name, at);
                    story.cuboid_load(name, at, Glib.dir(player.motion.look), ch);
                    break;



                // Ignored tokens.
                case Scode.Fn:
                // Header tokens only describe the script's layout and do nothing when run.
                case Scode.Story:
                case Scode.Character:
                case Scode.Globalname:
                    break;

                default:
                    Loger.log("story: Unknown token {0}", tok.cmd);
                    break;
            }

            if (do_cb)
            {
                cb(); // Allow other characters to perform their tokens.
            }
        }

    }
}
