/*
 * Tracks one player's quests as a list of completed names and a list of active Qstate records. run
 * is called repeatedly. It advances each active quest through run_active, and when none is active
 * it starts any uncompleted quest whose trigger holds. run_active checks the finished conditions.
 * On success it announces the quest, drops any reward, moves the quest to completed and starts the
 * next quest. Otherwise it sends intro lines and then timed hints. run_event and force_next_quest
 * only set do_finish flags, which the next run acts on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK;
using Mylib;

namespace balls.server
{
    public class UQuest
    {
        public List<string> completed = new List<string>();
        public List<Qstate> active = new List<Qstate>();

        /// <summary>
        /// Only sets flags on the active states. Completion is detected on the next run.
        /// </summary>
        public void run_event(Player p, World world, string action, string p1)
        {
            Loger.log("uquest: pickup running for all active qstates {0} {1}", action, p1);
            foreach (Qstate qs in active)
            {
                qs.run_event(p, world, action, p1);
            }
        }

        /// <summary>
        /// Sets do_finish on every active quest not yet completed. The next run then completes each
        /// one and starts its successor.
        /// </summary>
        public void force_next_quest()
        {
            // Iterates over a copy of the shared quest list.
            List<Quest> copy = new List<Quest>();
            foreach (Quest q in Quest.quests)
            {
                copy.Add(q);
            }

            foreach (Quest q in copy)
            {
                if (!completed.Contains(q.questname))       //not already completed
                {
                    Qstate s = active_find(q);
                    if (s != null)                          //and is active
                    {
                        s.do_finish = true;
                    }
                }
            }
        }

        public void run(Player p, World world)
        {
            //run all active quests
            //if number active =0 check for new start conditions
            //if new start condition occurs the start_quest

            List<Quest> copy = new List<Quest>();
            foreach (Quest q in Quest.quests)
            {
                copy.Add(q);
            }

            foreach (Quest q in copy)
            {
                // Completed quests are skipped by name, so a finished quest never restarts.
                if (this.completed.Contains(q.questname)) continue;

                Qstate s = active_find(q);
                if (s != null)
                {
                    // A quest completed here starts its successor. Because the successor comes
                    // later in the list, it is found active and advanced in this same pass.
                    run_active(s, p, world);
                    continue;
                }

                // Starting a quest makes the active count non-zero, so at most one new quest
                // starts by trigger in each pass.
                if (active.Count() == 0)
                {
                    if (event_true(null, q.trigger, p,  world, q))
                    {
                        start_quest(q, p, world);
                    }
                }
            }
            Loger.log("qstate:  RUN... ACTIVE={0}, checked {1}",active.Count(),copy.Count());

        }

        /// <summary>
        /// Lowering hinti makes it differ from the computed index, so the current hint is sent
        /// again on the next run. For example, 2 becomes 1 and hint 2 is resent. At 0 it stays 0
        /// and nothing is resent.
        /// </summary>
        public void rehint()
        {
            foreach (Qstate qs in active)
            {
                qs.hinti--;
                if (qs.hinti < 0) qs.hinti = 0;
            }
        }
 
        private Qstate active_find(Quest q)
        {
            foreach (Qstate qs in this.active)
            {
                if (qs.qname == q.questname)
                {
                    return qs;
                }
            }
            return null;
        }
        private Quest quest_find(string qname)
        {
            foreach (Quest q in Quest.quests)
            {
                if (q.questname == qname)
                {
                    return q;
                }
            }
            return null;
        }
        /// <summary>
        /// Checks the finish conditions first. If they do not hold, it either sends the next intro
        /// line or works out which hint is due.
        /// </summary>
        private void run_active(Qstate qs, Player p, World w)
        {
            Quest q = Quest.find(qs.qname);
            // Passes qs, so do_finish, elapsed and the max_time timeout all apply.
            if (this.event_true(qs, q.finished, p, w, q))       //did it finish
            {
                Loger.log("qstate: Finished {0} send happy sound", q.questname);
                if (!q.silent)
                    w.send_event(new EventBag(EventID.Hint, String.Format("'{0}' completed", q.questname), "sounds/happy.wav"), p);
                if (q.drop_n > 0)
                {
                    // Creates the reward as a floating item at the player's eye point, moving
                    // along twice the look vector.
                    Item i_item = new Item(Blockdb.findname(q.drop),"", 100, 100);
                    w.create_floating(p.motion.eyepnt(), p.motion.look * 2,new Vector3(0,0,0), "block_" + q.drop, q.drop_n, i_item);
                }
                // The quest leaves active before the next one starts. If next() returns null,
                // nothing is active, and run falls back to checking start triggers.
                this.active.Remove(qs);
                this.completed.Add(q.questname);
                this.start_quest(q.next(), p, w);
                return;
            }
  
            int elapsed = w.time_secondsi() -qs.time_prompted;
            // If world time is earlier than the last prompt, both timestamps are reset to now.
            if (elapsed < 0)
            {
                qs.time_prompted = w.time_secondsi();
                qs.time_started = w.time_secondsi();
            }
            elapsed = w.time_secondsi() - qs.time_prompted;
            int elapsed_q = w.time_secondsi() - qs.time_started;
            // Waits 6 seconds after the start before sending any intro or hint.
            if (elapsed_q < 6) return;          //delay for intro

            
            if (!qs.done_intro)
            {
                // wait starts at 0, so the first intro line goes out once the 6-second delay has
                // passed. Each later line waits that line's predecessor's wait, which is 10
                // seconds.
                if (elapsed > qs.wait)
                {
                    
                    // A quest with no intro lines passes this at once. Both times are reset so the
                    // elapsed, timeout and hint clocks count from the end of the intro.
                    if (qs.upto >= q.intro.Count())
                    {
                        qs.done_intro = true;
                        qs.time_prompted = w.time_secondsi();
                        qs.time_started =  w.time_secondsi();
                        return;
                    }
                    w.send_event(new EventBag(EventID.Hint, "Pelterix: " + q.intro[qs.upto].say , ""), p);
                    qs.wait = q.intro[qs.upto].wait;
                    qs.time_prompted = w.time_secondsi();
                    qs.upto++;
                }
                return;
            }
          
            // With repeat_clues of 120, two minutes without a prompt restarts the hint cycle from
            // hint 0.
            if (w.time_secondsi() - qs.time_prompted > Quest.repeat_clues)       //after some time start clueing again
            {
                Loger.log("qstate: REpeating all hints now");
                qs.time_started = w.time_secondsi();
            }

            int hintsfrequency = q.cluetime;

            // For example, with cluetime 30 and 65 seconds since the start, i is 2. It is clamped
            // to the last hint, so the final hint stays due. Each hint is sent only when the index
            // changes.
            int i = (w.time_secondsi() - qs.time_started) / hintsfrequency;
            Loger.log("qstate: RUN {0} {1} {2}", qs.time_prompted - w.time_secondsi(), i, qs.hinti);
            if (i >= q.nhints()) i = q.nhints() - 1;
            if (i != qs.hinti)
            {
                Loger.log("qstate: HINT: {0}", q.gethint(i));
                w.send_event(new EventBag(EventID.Hint, "Pelterix: " + q.gethint(i), q.gethintsound(i)), p);
                qs.time_prompted = w.time_secondsi();
                qs.hinti = i;
            }
        }

        private void start_quest(Quest q, Player p, World w)
        {
            // A null successor at the end of the chain is ignored.
            if (q == null) return;

            p.last_used = Blockid.Air;
            Loger.log("qstate:  =========== QUEST STARTING:  {0} {1}", q.questname, q.gethint(0));

            // The state is added before the structure is loaded, so if the file fails to load the
            // quest still stays active, but its spells are not made visible.
            active.Add(new Qstate(q, w));
            if (q.cuboid != null)
            {
                Cuboid c = Cuboid.load_file(q.cuboid);
                if (c == null)
                    return;
                // By default the structure goes 15 blocks along X and 16 along Z from the player,
                // at ground height.
                Vector3i place = new Vector3i(p.motion.at.X + 15, p.motion.at.Y ,p.motion.at.Z + 16);
                place.Y = (int)w.ground_height(place);
                
                if (q.cuboid_place == "safe")
                {
                    place = w.random_place(true, q.questname);
                }
                if (q.cuboid_place == "far")
                {
                    place = w.random_place(false, q.questname);
                }
                if (q.cuboid_place == "east")
                {
                    // Picks a random X from about -10 to 10 and Z from about -300 to -310, then
                    // drops Y to the ground and records the spot with random_used.
                    place = new Vector3i(w.rand.Next(-10, 10), 200, w.rand.Next(-310, -300));
                    place.Y = (int)w.ground_height(place);
                    w.random_used(place,false);
                }
                c.paste(w, place,0,true);
                if (q.create_mine) 
                {
                    // The mine starts 3 below, 8 along +X and 8 along -Z from the paste point.
                    place.Y -= 3;
                    place.X += 8;
                    place.Z -= 8;
                    w.make_mine(place.tovec3());
                }
            }

            if (q.add_spell != null)
            {
                string[] e = q.add_spell.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (string s in e)
                {
                    Spell.set_visible(s);
                }
            }
        }

        private bool event_true(Qstate qs, String trigger, Player p, World w, Quest q)
        {
            if (trigger == null) return false;
            // Returns true as soon as any comma-separated alternative holds. A null trigger is
            // false.
            string[] mult = trigger.Split(",".ToArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in mult)
            {
                Loger.log("event_true check: {0}", s);
                if (event_true_one(qs, s, p, w, q)) return true;
            }
            return false;
        }

        /// <summary>
        /// Tests a single trigger. do_finish is checked first, so once it is set every trigger
        /// counts as true.
        /// </summary>
        private bool event_true_one(Qstate qs, String trigger, Player p, World w, Quest q)
        {
            if (trigger == null)
                return false;

            string[] spl = trigger.Split(" ".ToCharArray());
            string cmd = spl[0];

            Loger.log("qstate: event_true {0}, cmd={1} qname={2}", trigger, cmd, qs == null ? "null": qs.qname);
            if (qs != null) Loger.log("qstate: {0} time={1} {2} dofinish {3}", qs.qname, w.time_secondsi() - qs.time_started, qs.done_intro, qs.do_finish);
            if (qs != null && qs.do_finish)
            {
                Loger.log("qstate: Completed due to do_finish flag");
                return true;
            }


            if (cmd == "no")
            {
                // True when the named block is not Air and the player lacks it in the inventory.
                Blockid bid = Blockdb.findname(spl[1]);
                if (bid != Blockid.Air && !p.inventory_has(bid))
                {
                    Loger.log("qstate: Completed due to, no event matched");
                    return true;
                }
            }
            else if (cmd == "true")
            {
                return true;
            }
            else if (cmd == "aboveground")
            {
                float f = w.ground_height(new Vector3i(p.motion.at));
                // True when the player is at or above the ground height at their own position.
                if (f <= p.motion.at.Y) return true;
            }
            else if (cmd == "moved")
            {
                // Uses |X+Z|: X=2, Z=2 gives 4, which is true, while X=5, Z=-5 gives 0, which is
                // false.
                if (System.Math.Abs(p.motion.at.X + p.motion.at.Z) > 3)
                    return true;
            }
            else if (cmd == "theend")
            {
                Loger.log("OBSOLETE ACTION THEEND, WILL NOT WORK");
            }
            else if (cmd == "scriptend")
            {

            }
            else if (cmd == "holding")
            {
                if (p.inventory_exists(spl[1]))
                {
                    Loger.log("qstate: holding rule matched");
                    return true;
                }
            }
            else if (cmd == "time")
            {
                double d = spl[1].atof();
                Loger.log("qstate:  time yet? {0} {1}", d, w.timeofday());
                // True once the world's time of day passes the given value.
                if (d < w.timeofday())
                {
                    Loger.log("qstate: time of day event matched");
                    return true;
                }
            }
            else if (cmd == "elapsed")
            {
                double d = spl[1].atof();
                Loger.log("qstate:  Test Elapsed {0} {1}", qs.time_started - w.time_secondsi(), d);
                // Counts from time_started, which run_active resets after the intro and when hints
                // repeat.
                if (w.time_secondsi() - qs.time_started > d)
                {
                    Loger.log("qstate:  QUEST: elpased time finished - yay");
                    return true;
                }
            }
            else if (cmd == "enclosed")
            {
                if (p.inopen() == false)
                {
                    Loger.log("qstate: enclosed test");
                    return true;
                }
            }
            if (q != null && qs != null)
            {
                // After a failed command test, any active quest still finishes once max_time
                // seconds pass. Start-trigger checks pass qs as null and skip this.
                if (w.time_secondsi() - qs.time_started > q.max_time)
                {
                    Loger.log("qstate:  QUEST: max_time elpased time finished - yay TIMEOUT {0} {1}", qs.qname, w.time_secondsi() - qs.time_started);
                    return true;
                }
            }            
            return false;
        }
    }
}
