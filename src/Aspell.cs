/*
 * Holds one gesture-cast recipe: a result block with a count, the ingredient stacks it uses and
 * the ordered stroke directions that cast it. The constructor parses compact comma-and-colon
 * strings into used and gdir. matches then checks inventory through haveingredients and inhand and
 * scores a drawn gesture list against gdir, where 100 means no match and smaller numbers mean
 * fewer slips. describe and name turn the result into display text, and sendstring and createfrom
 * round-trip the object as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalranoLib;
using Newtonsoft.Json;

namespace balls
{
    /// <summary>
    /// One expected stroke of a recipe: its direction code and whether matches lets the player skip
    /// it.
    /// </summary>
    public class Segment
    {
         public int dir;
        public bool isshort;
        public Segment(int dir, bool isshort)
        {
            this.dir = dir;
            this.isshort = isshort;
        }

    }

    public class Aspell
   {

        public float cost = 0.02f;
        public bool istool;
        public string result;
        public int nresult;
        public Stack[] used;
        public Segment[] gdir;
        public bool visible;
        public string type;
   
       /// <summary>
       /// Json.NET calls this parameterless constructor when createfrom rebuilds an Aspell, then
       /// fills the public fields from the JSON.
       /// </summary>
       public Aspell()
        {
        }
        /// <summary>
        /// A result such as "tool_pick:2" gives istool=true, result "block_pick" and nresult 2;
        /// with no colon, or a colon at index 0, nresult stays 1.
        /// </summary>
        public Aspell(string result, string used, string gdir, string type)
        {
            if (result.StartsWith("tool_"))
            {
                istool = true;
                result = "block_" + result.Substring(5);
            }
            nresult = 1;
            int ind = result.IndexOf(":");
            if (ind > 0)
            {
                nresult = clib.atoi(result.Substring(ind + 1));
                result = result.Substring(0, ind);
            }
            this.result = result;
            usedstring(used);
            fromstring(gdir);
            this.type = type;
        }
        /// <summary>
        /// Parses "dir:kind" pairs separated by commas into gdir in order; a segment is short only
        /// when kind is exactly "short", so "0:long,2:short" gives two segments and only the second
        /// can be skipped.
        /// </summary>
        public void fromstring(string x)
        {
            List<Segment> sn = new List<Segment>();
            string[] st = x.Split(",".ToCharArray());
            foreach (string s in st)
            {
                String[] e = s.Split(":".ToCharArray());
                sn.Add(new Segment(clib.atoi(e[0]), (e[1] == "short")));
            }
            gdir = sn.ToArray();
        }
        /// <summary>
        /// Parses "name:count" pairs separated by commas into used, one Stack per pair.
        /// </summary>
        public void usedstring(string x)
        {
            List<Stack> l = new List<Stack>();
            string[] st = x.Split(",".ToCharArray());
            foreach (string s in st)
            {
                String[] e = s.Split(":".ToCharArray());

                l.Add(new Stack(e[0], clib.atoi(e[1])));
            }
            used= l.ToArray();
        }
        public string showrules()
        {
            StringBuilder x = new StringBuilder();
            foreach (Segment s in gdir)
            {
                x.AppendFormat("{0}:{1} ", s.dir, s.isshort);
            }
            return x.ToString();
        }
        /// <summary>
        /// Checks ingredients first unless gestureonly is set. Each gesture must equal the current
        /// segment's direction, or skip one short segment and equal the next, which counts as one
        /// slip. Anything else, including running past the end of gdir, returns 100. One unreached
        /// trailing segment also counts as a slip, more than one gives 100, and so does having no
        /// exact hit.
        /// </summary>
        public int matches(List<Gesture> gl, List<Stack> mixlist, bool gestureonly)
        {
            int right = 0;
            int wrong = 0;
            int have = 0;
            int gs = gdir.Count();
            int takecount = used.Count();

            if (!gestureonly)
            {// check inventory
                if (!haveingredients(mixlist.ToList()))
                {
                    return 100;
                }
            }

            gs = gdir.Count();
            int rs = gdir.Count();   
            foreach (Gesture g in gl)
            {
                right++;     
            }
            right = 0;
            // With gdir 0:long,2:short,4:long, gestures 0,4 hit segment 0 and then skip the short
            // 2 to hit 4, leaving right=3 and returning 1; a lone gesture 0 stops at right=1,
            // below rs-1, so 100.
            foreach (Gesture g in gl)
            {//compare
                try
                {
                    if (g.dir == gdir[right].dir)
                    {
                        right ++;
                        have++;
                        continue;
                    }
                    if (gdir[right].isshort && g.dir == gdir[right+1].dir)
                    {
                        right +=2;
                        wrong++;
                        continue;
                    }
                    return 100;
                }
                catch
                {
                    return 100;
                }
            }
            if (right == rs - 1)
            {
                wrong++;
            }
            if (right < rs-1)
            {
                return 100;            
            }
            if (have == 0)
            {
                return 100;
            }
            return wrong;
        }

        public bool haveingredients(List<Stack> inventory)
        {
            foreach (Stack s in used)
            {
                if (!inhand(inventory, s.blockid ,s.n))
                    return false;
            }         
            return true;
        }
        /// <summary>
        /// Lists the ingredients missing from inventory after the display name; the name is looked
        /// up without its "block_" prefix and marked BAD_ when the lookup gives Air; brief only
        /// adds quotes around the name.
        /// </summary>
        public string describe(List<Stack> inventory, bool brief)
        {
            StringBuilder have = new StringBuilder();
            StringBuilder need = new StringBuilder();
            foreach (Stack s in used)
            {
                if (inhand(inventory, s.blockid,s.n))
                    have.AppendFormat("{0} ", s.blockid);
                else
                    need.AppendFormat("{0} ", s.blockid);
            }
            if (have.Length > 0)
                have.Insert(0, "Have: ");
            if (need.Length > 0)
                need.Insert(0, "you need ");

            string result = this.result;

            if (result.StartsWith("block_"))
            {
                result = result.Substring(6);
            }
            Blockid bid=Blockdb.findname(result);
         
            if (bid == Blockid.Air)
                result = "BAD_" + result;
            else
                result = Blockdb.NiceName(bid);

            string istool = "";

            if (brief)
                return string.Format("'{0}{1}' {2}", istool, result, need.ToString());
            else
                return string.Format("{0}{1} {2}", istool, result, need.ToString());
        }
        public string name()
        {
            string result = this.result;
            if (result.StartsWith("block_"))
            {
                result = result.Substring(6);
            }
      
            return result;
        }

        private bool inhand(List<Stack> inventory, Blockid bid)
        {
            foreach (Stack s in inventory)
            {
                if (s != null)
                {

                    if (s.blockid == bid && s.n > 0)
                        return true;
                    if (Blockdb.matches(bid, s.blockid) && s.n > 0)
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Sums n over stacks whose blockid equals bid, so stacks of 2 and 1 meet a need of 3; a
        /// stack that only Blockdb.matches bid returns true at once, whatever its count.
        /// </summary>
        private bool inhand(List<Stack> inventory, Blockid bid, int n)
        {
            int count = 0;
            foreach (Stack s in inventory)
            {
                if (s != null)
                {


                    if (s.blockid == bid)
                    {
                        count+=s.n;
                    }
                    else
                        if (Blockdb.matches(bid, s.blockid))
                        {
                            count += s.n;
                            return true;
                        }
                }
            }
            if(count >=n)
                return true;
            return false;
        }
        /// <summary>
        /// Drops the first six characters, the length of the "block_" prefix, to find the result
        /// block; results that are not items give null.
        /// </summary>
        public Item get_item()
        {
            Blockid bid = Blockdb.findname(result.Substring(6));
            if (!Blockdb.isitem(bid))
                return null;
            Loger.log("Spell creating tool {0} made of {1}", Blockdb.name(bid),used[0].blockid );
            return new Item(bid);
        }
       public string sendstring()
        {
            string json = JsonConvert.SerializeObject(this);
            return json;

        }
        public static Aspell createfrom(string s)
        {
            Aspell a = JsonConvert.DeserializeObject<Aspell>(s);
            return a;
        }
        public override string ToString()
        {
            return string.Format("Spellblock: {0}", result);
        }
       }
}
