/*
 * Runs one step of a cauldron using a static table of mixing rules, each of which lists its
 * ingredient block ids, a result and a time. do_mixing reads the cauldron state from extra.json
 * and burns Fluorite as fuel. While fuel lasts, it counts down the current cooking, adds the
 * result when cooking ends, and then starts the first rule whose ingredients are all present. The
 * rule list is empty until init or add_rule fills it, so find_rule matches nothing before then.
 */
using System.Collections.Generic;
using OpenTK;
using System.Drawing.Imaging;
using System.Speech.Synthesis;
using System.Speech.Recognition;

namespace balls
    {
    public class Mixing
        {
        static List<MixRule> rules = new List<MixRule>();
        public static void init()
            {
            rules.Add(new MixRule(Blockid.Iron_ore, Blockid.Iron, 3));
            rules.Add(new MixRule(Blockid.Diamond_ore, Blockid.Diamond, 6));
            rules.Add(new MixRule(Blockid.Copper_ore, Blockid.Copper, 2));
            rules.Add(new MixRule(Blockid.Stone, Blockid.Sand, Blockid.Brick, 2));
            rules.Add(new MixRule(Blockid.Glass, Blockid.Clay, Blockid.Lime, 2 ));
            rules.Add(new MixRule(Blockid.Clay, Blockid.Brick, 2));
            rules.Add(new MixRule(Blockid.Sand, Blockid.Glass, 2));
            rules.Add(new MixRule(Blockid.Raw_duck, Blockid.Oranges, Blockid.DuckalOrange, 2));
            }

        public static void add_rule(string uses, Blockid bid, int time)
            {
            rules.Add(new MixRule(uses, bid, time));
            }

        /// <summary>
        /// Checks only whether some stack carries this id, not how many items it holds. A null list
        /// gives false and null entries are skipped.
        /// </summary>
        static bool has_ingredient(Blockid bid, List<Stack> boiling)
            {
            if (boiling == null)
                return false;
            foreach (Stack st in boiling)
                if (st != null && st.blockid == bid)
                    return true;
            return false;
            }
        /// <summary>
        /// Rules are tried in the order they were added, so an earlier rule wins when the contents
        /// satisfy more than one. A rule with an empty ingredient list would match any contents.
        /// Returns null when no rule matches.
        /// </summary>
        public static MixRule find_rule(List<Stack> boiling)
            {
            foreach (MixRule r in rules)
                {
                bool good = true;
                foreach (Blockid b in r.ingredients)
                    if (has_ingredient(b, boiling) == false)
                        {
                        good = false;
                        break;
                        }
                if (good)
                    return r;
                }
            return null;
            }

        /// <summary>
        /// Returns whether the cauldron state changed, while the JSON is always rewritten. Worked
        /// example: loading Fluorite sets burning to 18 and this same call decrements it to 17. The
        /// next 16 calls bring it down to 1, and the call that reaches 0 does no cooking, so one
        /// Fluorite advances cooking on 17 calls.
        /// </summary>
        public static bool do_mixing(Extra extra)
            {
            bool changed = false;

            MixData mix = MixData.FromString(extra.json);
            List<Stack> bb = extra.contents_list();

            if (mix.burning == 0)
                if (has_ingredient(Blockid.Fluorite, bb))
                    {
                    mix.burning = 18;
                    changed = true;
                    mix.contents_subtract(Blockid.Fluorite);
                    }
            // While cooking with fuel, each step counts as a change, so the countdown gets saved.
            if (mix.cooking > 0 && mix.burning != 0)
                changed = true;
            if (mix.burning != 0)
                {

                mix.burning--;
                if (mix.burning <= 0)
                    changed = true;
                else
                    {
                    if (mix.cooking > 0)
                        {
                        mix.cooking--;
                        if (mix.cooking <= 0)
                            {
                            changed = true;
                            mix.contents_add(new Stack((Blockid)mix.result, 1));
                            Loger.log("cauldron: cooking finished - added {0}", mix.result);
                            }
                        }
                    // This runs in the same step that finished cooking, so a new batch can start
                    // at once when the ingredients are present.
                    if (mix.cooking <= 0)
                        {
                        MixRule found = find_rule(bb);
                        if (found != null)
                            {
                            Loger.log("cauldron: Start cooking - yep found a rule {0}", found.result);
                            changed = true;
                            foreach (Blockid bidr in found.ingredients)
                                {
                                Loger.log("cauldron: Remove ingredient {0}", bidr);
                                mix.contents_subtract(bidr);
                                }
                            // Cooking lasts twice the rule time in burning steps, so a rule time
                            // of 3 gives cooking 6. total keeps the starting value.
                            mix.cooking = found.time * 2;
                            mix.total = mix.cooking;
                            mix.result = found.result;
                            }
                        }
                    }
                }
            // st reflects the fuel after this step's decrement, so the step that burns the last
            // unit already reports 0.
            if (mix.burning > 0)
                extra.st = 1;
            else
                extra.st = 0;
            extra.json = mix.ToString();
            return changed;
            }
        }

    }
