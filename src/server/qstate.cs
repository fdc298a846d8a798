/*
 * Tracks one player's progress through one quest. It holds the start and last-prompt times, the
 * current hint index, how far the intro has got, and a do_finish flag. UQuest reads and updates
 * these fields on each run. run_event checks incoming actions against the quest's finished list
 * and sets do_finish on a match, and UQuest then treats the quest as complete. The Quest object is
 * looked up by name when first needed, because the constructor stores only the name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK;


namespace balls.server
{
    public class Qstate
    {
        public string qname;
        public Quest quest;
        public int time_started;
        public int time_prompted;
        /// <summary>
        /// Starts at 999 so it differs from any hint index run_active computes, which makes the
        /// first hint get sent.
        /// </summary>
        public int hinti = 999;
        public bool done_intro;
        public int wait;
        public int upto;
        public bool do_finish;

        public Qstate()
        {
        }

        /// <summary>
        /// Stores only the name and start time, so quest stays null until run_event or a hint
        /// method looks it up. time_prompted starts at 0.
        /// </summary>
        public Qstate(Quest q, World w)
        {
            this.qname = q.questname;
            this.time_started = w.time_secondsi();
            Loger.log("qstate: Qstate: created {0} {1}", this.qname, this.time_started);
        }


        public void run_event(Player p, World w, string action, string p1)
        {
            if (this.quest == null)
            {
                this.quest = Quest.find(this.qname);
                if (this.quest == null)
                {
                    Loger.log("could not find quest {0}", this.qname);
                    return;
                }
            }



            Loger.log("qstate: run_event_occurring {0} {1} do_finish={2}", action, p1, do_finish);

            // finished is a comma-separated list of triggers, each a command and an optional
            // argument. For example, "pickup *_plank,holding *plank" gives two triggers. Only
            // pickup, place and scriptend are matched here; the rest are tested by UQuest.
            string[] act = this.quest.finished.Split(",".ToArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (string trigger in act)
            {
                string[] split = trigger.Split(" ".ToArray(), StringSplitOptions.RemoveEmptyEntries);
                // A trigger made only of spaces splits into nothing and stops the scan of all the
                // remaining triggers.
                if (split.Count() == 0) break;

                if (split[0] == "pickup" && action == "pickup")
                {
                    Loger.log("run_event, doing pickup {0} {1}", p1, split[1]);
                    // The trigger argument is the pattern, so "pickup *" matches any picked-up
                    // item.
                    if (p1.WildcardMatch(split[1], false))
                    {
                        do_finish = true;
                        Loger.log("qstate: ({0})==({1}) dofinish = {2} action={3} MATCHED", p1,split[1],do_finish, action);
                    }
                    else
                    {
                        Loger.log("qstate: ({0})!=({1}) dofinish = {2} action={3} DIDNOTMATCH", p1, split[1], do_finish, action);
                    }
                        
                }
                else if (split[0] == "scriptend" && action == "scriptend")
                {
                    Loger.log("qstate:  scriptend event occurred");
                    // do_finish is never cleared here, so once set the quest stays finishable.
                    do_finish = true;
                }
                else if (split[0] == "scriptend" && action == "theend")
                {
                    Loger.log("qstate:  scriptend event occurred");
                    do_finish = true;
                }
                else if (split[0] == "place" && action == "place")
                {
                    if (p1.WildcardMatch(split[1],false)) do_finish = true;
                    Loger.log("qstate:  {0} {1} dofinish = {2} action={3}", p1, split[1], do_finish, action);
                }
            }
        }

        public List<string> hints()
        {
            // Looks the quest up again on each call and caches it. The result is a copy of the
            // hint list.
            Quest q = Quest.find(this.qname);
            this.quest = q;
            return q.gethints();
        }

        public string hint()
        {
            Quest q = Quest.find(this.qname);
            this.quest = q;
            if (q == null) return "quest not found";
             // gethint clamps the index, so the initial hinti of 999 returns the last hint.
             return q.gethint(this.hinti);
        }
    }
}
