/*
 * Picks a slot in a fixed array of 36 stacks where items with a given block id can be placed.
 */
using System.Collections.Generic;

namespace balls
    {
    public class Invent
        {
        public static int MAXINVENT = 36;
        public Stack[] inventory = new Stack[MAXINVENT];

        /// <summary>
        /// Returns the first slot that is empty, already holds this block id with fewer than 60
        /// items, or has a count of zero; when no slot qualifies it returns the last index, 35.
        /// </summary>
        public int find_space(Blockid bid)
            {
            for (int i = 0; i < MAXINVENT; i++)
                if (inventory[i] == null)
                    return i;
                else if (inventory[i].blockid == bid && inventory[i].n < 60)
                    return i;
                else if (inventory[i].n == 0)
                    return i;
            return MAXINVENT - 1;
            }
        }
    }
