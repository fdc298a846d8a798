/*
 * Describes one mixing recipe: the ingredient block types, the block they produce and a time
 * value. Ingredients come from a comma-separated name list or from one or two block ids.
 */
using JalranoLib;
using System;
using System.Collections.Generic;

namespace balls
{
    public class MixRule
    {


        public List<Blockid> ingredients = new List<Blockid>();
        public Blockid result;
        public int time;
        /// <summary>
        /// Each comma-separated token is looked up by name exactly as split, so "a,b" gives two
        /// ingredients in that order.
        /// </summary>
        public MixRule(string uses, Blockid result, int time)
        {
            string[] tok = uses.Split (",".ToCharArray ());
            foreach (string s in tok)
            {
                ingredients.Add(Blockdb.findname(s));
            }
            this.result = result;
            this.time = time;
        }
        public MixRule(Blockid used, Blockid result, int time)
        {
            ingredients.Add(used);
            this.result = result;
            this.time = time;
        }
        public MixRule(Blockid used, Blockid used2, Blockid result, int time)
        {
            ingredients.Add(used);
            ingredients.Add(used2);
            this.result = result;
            this.time = time;
        }

    }
}
