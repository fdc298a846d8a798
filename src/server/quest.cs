/*
 * Defines quests and keeps them in a static list, whose order is the default quest chain. load
 * fills the list once with a fixed tutorial sequence, chaining each quest to the one after it
 * unless nextquest names another. Each quest carries a finished string of comma-separated triggers
 * that Qstate and UQuest test. It also carries intro lines, timed hints, an optional structure
 * file to paste into the world, and a list of spell names to make visible when it starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ionic.Zlib;

namespace balls.server
{
    public class Quest
    {
        /// <summary>
        /// Only Move sets this in load. Every other quest leaves it null, which event_true treats
        /// as false, so those quests start only through next().
        /// </summary>
        public String trigger;     //event that triggers it, or random, or time of day
        /// <summary>
        /// Any one comma-separated alternative completes the quest. For example, "pickup
        /// *_plank,holding *plank,elapsed 12" ends on a plank pickup, holding a plank, or 12
        /// seconds elapsed.
        /// </summary>
        public String finished;    //event that switches it off
        /// <summary>
        /// Seconds without a prompt after which UQuest resets time_started, so hints start again
        /// from the first.
        /// </summary>
        public static int repeat_clues = 120;

        public string questname;
        public string nextquest;
        public string drop;    //give a bonus to the user
        /// <summary>
        /// An item drop happens only when this is above zero. load never sets it.
        /// </summary>
        public int drop_n;
        public string cuboid;
        public bool silent;
        /// <summary>
        /// start_quest checks "safe", "far" and "east". Any other value, including this default,
        /// pastes the structure at an offset from the player.
        /// </summary>
        public string cuboid_place = "nearby";
        public bool create_mine;
        /// <summary>
        /// A comma-joined list built by set_visible and split again by start_quest.
        /// </summary>
        public string add_spell;  //makes spells visible
        public bool done_intro;
        /// <summary>
        /// Private, and reached only through gethint, nhints and gethints.
        /// </summary>
        private List<string> hints = new List<string>();
        public List<Intro> intro = new List<Intro>();

        /// <summary>
        /// Seconds between successive hints. Place lowers it to 5.
        /// </summary>
        public int cluetime = 30;
        /// <summary>
        /// Seconds after time_started at which event_true_one counts any active quest as finished.
        /// </summary>
        public float max_time = 600;

        public string gethintsound(int x)
        {
            // For example, questname "Wand" with x 2 gives "sounds_disabled/Wand_hint2.wav".
            return String.Format("sounds_disabled/{0}_hint{1}.wav",this.questname,x);
        }
        public void set_cuboid(string path, string place)
        {
            // Stores the path after passing it through Util.basepath, along with the placement
            // mode.
            this.cuboid = Util.basepath(path);
            this.cuboid_place = place;
        }

        /// <summary>
        /// Returns the named quest unless nextquest is "next", in which case it returns the quest
        /// after this one in the list. Guide's "NoNextQuest" matches no loaded quest, so find
        /// returns null and the chain ends.
        /// </summary>
        public Quest next()
        {
            int i = 0;
            int c = quests.Count();

            if (nextquest != "next")
            {
                return find(nextquest);
            }

            i = 0;
           // Compares references. If this quest is not in the list, i reaches c, and the increment
           // below pushes it past the end, so the result is null.
           while (i<c)
            {
                if (quests[i] == this) break;
                i++; 
            }


            i++;
            if (i < c)
                return quests[i];
            return null;    //last
        }

        private void set_visible(string x)
        {
            // The first call sets the name. Later calls append, for example
            // "wooden_disrupter,stone_disrupter".
            if (this.add_spell == null) this.add_spell = x;
            else this.add_spell = this.add_spell + "," + x;
        }
        /// <summary>
        /// Adds without a duplicate check. Guide calls this overload directly.
        /// </summary>
        public static Quest add_quest(string qname, string finished, string nextquest)
        {
            Quest z = new Quest();

            z.questname = qname;
            z.nextquest = nextquest;
            z.finished = finished;
            quests.Add(z);


            return z;
        }

        public static Quest add_quest(string qname, string finished)
        {
            // A repeated name would make find return only the first copy, so this overload throws
            // instead.
            if (find(qname) != null)
            {
                Loger.log("qstate: quest {0} Already exists, that is very odd", qname);
                throw new Exception("Duplicate quest");
            }
            return add_quest(qname, finished, "next");
        }

        /// <summary>
        /// Linear scan by exact name. Returns the first match, or null if there is none.
        /// </summary>
        public static Quest find(string qname)
        {
            foreach (Quest q in quests)
            {
                if (qname == q.questname) return q;
            }
            return null;
        }

        public string gethint(int x)
        {
            // Clamps into range. With 3 hints, x=-1 gives 0 and x=999 gives 2. The empty check
            // comes after clamping and before indexing, so an empty list returns "".
            if (x < 0) x = 0;
            if (x > hints.Count() - 1)
                x = hints.Count() - 1;
            if (hints.Count() == 0) return "";
            return hints[x];
        }
        public int nhints()
        {
            return hints.Count();
        }

        public List<string> gethints()
        {
            // Returns a copy, so callers cannot change the quest's own list.
            List<string> l = new List<string>();
            foreach (string s in hints)
            {
                l.Add(s);
            }
            return l;
        }

        public void intro_add(string msg)
        {
            // Every intro line gets a fixed 10-second wait before the next one.
            this.intro.Add(new Intro(10, msg));
        }

        public void hints_add(string msg)
        {
            this.hints.Add(msg);
        }

        /// <summary>
        /// Shared by all players. Its order is the quest order that next() follows.
        /// </summary>
        public static List<Quest> quests = new List<Quest>();

        public static void load()
        {
            // Locks the shared list so concurrent callers cannot both fill it.
            lock (Quest.quests)
            {
                Quest q;
                // Returns early once filled, so later calls neither rebuild the list nor hit the
                // duplicate-name exception.
                if (Quest.quests.Count() > 0) return;
                Loger.log("qstate: quest: Load has been called");
              
                q = add_quest("Move", "moved");
                q.intro_add("Quantum fluctuation detected, landing in unknown reality, all memories lost! ");
                q.intro_add("Uh oh, this isn't good, I seem to be attached to someones wrist, HELLO!, CAN YOU MOVE?");
                q.hints_add("Move with keys ASWD, jump = space bar, steer with mouse.");
                // "true" lets UQuest.run start this quest whenever the player has no active quest
                // and has not completed it.
                q.trigger = "true";

                q = add_quest("Break", "pickup *");
                q.intro_add("Ok better check you can dig a hole");
                q.hints_add("Hello, can you hear me? Please pay attention!");
                q.hints_add("Hold left mouse button down while looking at something close by");

                q = add_quest("Place", "place *");
                q.intro_add("Hmm, I seem to be attached to some kind of mindless drone, I'll try talking slower...");
                q.hints_add("Press digits 1-9 to select what you are holding");
                q.hints_add("Right click to place the block in your hand");
                q.hints_add("Press 'e' to open inventory");
                // Hints for this quest come every 5 seconds instead of 30.
                q.cluetime = 5;

                q = add_quest("Wand", "pickup wand");
                q.intro_add("While you've been playing with the dirt I've detected some strange force eminating from the ground near that purple daisey");
                q.intro_add("I think there may be something useful under one of those purple daisies dig down under one");
                q.hints_add("Hold the LEFT mouse button down to dig");
                q.hints_add("You didn't mix up a daisey with a rose did you?");
                q.hints_add("Dig six blocks down under any purple daisey");
                q.hints_add("You are looking for dirt with a 'purple' wand inside it.");
     
                // Whichever alternative happens first ends it, so after 12 seconds it finishes
                // even without wood.
                q = add_quest("Prewood", "pickup *_plank,holding *plank,elapsed 12");
                q.hints_add("Good news! I'm deciphering the inscriptions on the wand, it's a kind of spell book");
                q.hints_add("I've deciphered the spell to make a sword, get some wood from a tree first...");
                // Silent quests finish without the completion message and sound.
                q.silent = true;

                q = add_quest("Wood", "pickup *_plank,holding *plank");
                q.hints_add("You must break a block of wood from a tree now");
                q.hints_add("You need the wood to make a sword with your wand");
     
        
                q = add_quest("Sword", "pickup *pick,pickup *axe,pickup *sword,holding *sword");
                q.hints_add("Press 'e' while holding your wand IN YOUR HAND to find your spell book");
                q.hints_add("Click on the spell book, then Weapons, then Swword to see the shape you need to make");
                q.hints_add("Select your wand (number keys) and find the spell to make a sword, click it to see what shape you must make");
                q.hints_add("Starting from the green dot, make the same shape while holding the LEFT mouse button");
                q.hints_add("Wave the wand smoothly, not too fast or too slow.");
            
                q = add_quest("Disrupter", "pickup *disrupter,holding *disrupter");
                // These spell names become visible when start_quest runs for this quest.
                q.set_visible("wooden_disrupter");
                q.set_visible("stone_disrupter");
                q.hints_add("Digging by hand is slow, you need a disrupter, ah yes, here's another spell");
                q.hints_add("Press 'e' while holding your wand IN YOUR HAND to find your spell book");
                q.hints_add("Now find the spell for a disrupter in the tools section, click on it, then make the shape");

                // event_true_one matches nothing for scriptend. This quest ends only when a
                // scriptend or theend action sets do_finish, or when max_time runs out.
                q = add_quest("Demon", "scriptend");
                // Pastes the farmer structure at a random safe place when the quest starts.
                q.set_cuboid("cuboids/farmer.blk", "safe");
                q.hints_add("Warning, warning, new building and life-form detected!");

                q = add_quest("Farmer", "place blackberry,pickup *fruit*");
                q.hints_add("You need to eat, I suggest you plant those seeds.");
                q.hints_add("Remember where you plant them, starvation is fatal");
                

                q = add_quest("Shelter", "enclosed");
                q.hints_add("It's gonna be dark soon, portals are more likely to open in the dark");
                q.hints_add("Build a shelter or cave while you wait for the berries to grow");
                q.hints_add("Block up all the holes in your house to be safe");

                q = add_quest("Harvest", "pickup *fruit*");
                q.hints_add("Berries take too long to grow, look for something edible near that pylon");
                q.hints_add("I don't need to eat, but I'll be stuck on a lifeless body if you don't");


                q = add_quest("Digging", "scriptend");
                q.set_cuboid("cuboids/stranger.blk", "safe");
                q.hints_add("Warning, warning, poorly dressed stranger detected - find them!");
                
                q = add_quest("Fluorite", "pickup fluorite");
                q.hints_add("I have detected usable energy in some of these rocks, try and find purple crystals called flourite");
                q.hints_add("Look for a cave it's easier than digging for the purple crystals");
                q.hints_add("It's so dark, if only you had stolen a light.");
                q.hints_add("Keep searching, I will tell you when you dig some up");

                q = add_quest("Light", "pickup light");
                q.hints_add("New spell deciphered, Press 'e' when holding the wand and choose the light spell");
                q.hints_add("Click on the light spell under 'Gadgets' to find the shape");
                q.set_visible("light");

                q = add_quest("Use Light", "place light");
                q.hints_add("Lets try out these lights, stick one on a wall, in a cave would be best");

                q = add_quest("surfaced", "aboveground");

                // Counts 120 seconds from time_started, which run_active resets after the intro.
                q = add_quest("rescue", "elapsed 120");
                q.silent = true;
                q.set_cuboid("cuboids/rescue.blk", "safe");
                q.hints_add("I think I Just heard a scream, someone is in trouble, try and find them!");

                q = add_quest("Mining", "pickup iron");
                q.set_cuboid("cuboids/mine.blk", "safe");
                // Digs a mine next to the pasted structure when the quest starts.
                q.create_mine = true;
                q.set_visible("stone_sword");
                q.set_visible("iron_sword");
                q.set_visible("copper_boots");
                q.set_visible("copper_pants");
                q.set_visible("copper_chestplate");
                q.hints_add("Before you rescue anyone make some copper armor and an iron sword");
                q.hints_add("Dig up some copper and iron ore in the caves or in the abandoned mine");
                q.hints_add("Iron is found deeper generally");
                q.hints_add("Did someone say there was an abandoned mine around here?");


                q = add_quest("Tailor", "pickup *chest*,*boots,*pants");
                q.hints_add("Cast the spell to make a chestplate from your collection of metal once you have enough");

                q = add_quest("lastquest", "scriptend");
                q.silent = true;
                q.set_visible("*");
                q.hints_add("You are now ready to go on your adventure, try and find the castle");
                q.hints_add("It may be beyond the walls");
                // "east" places the castle near X 0 and Z about -300, at ground height.
                q.set_cuboid("cuboids/castle.blk", "east");

                q = add_quest("delay1", "elapsed 30");
                q.silent = true;

                q = add_quest("alvin", "scriptend");
                q.hints_add("Search within the original safe walls for other people");
                q.set_cuboid("cuboids/alvin.blk", "safe");

                q = add_quest("delay2", "elapsed 30");
                q.silent = true;

                q = add_quest("jack", "scriptend");
                q.set_cuboid("cuboids/jack.blk", "nearby"); 
                // Uses the three-argument overload, so the name after it is not found and the
                // chain ends here.
                q = add_quest("Guide", "elapsed 20", "NoNextQuest");
                q.hints_add("One day you'll find your way to the space realm");
                Loger.log("qstate: QUEST: LOADED OK");
            }
        }
    }
}
