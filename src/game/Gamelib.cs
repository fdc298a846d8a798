using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.game
{
    /// <summary>
    /// Helpers shared by the game modes.
    /// </summary>
    public static class Gamelib
    {
        // what an arena chest can hold; the plain things are listed more often so they come up
        // more often
        static readonly Blockid[] loot = {
            Blockid.Wooden_Sword, Blockid.Wooden_Sword, Blockid.Stone_Sword, Blockid.Stone_Sword,
            Blockid.Iron_Sword, Blockid.Diamond_Sword,
            Blockid.Wooden_Boots, Blockid.Copper_Boots, Blockid.Iron_Boots,
            Blockid.Wooden_Pants, Blockid.Copper_Pants, Blockid.Iron_Pants,
            Blockid.Wooden_Chestplate, Blockid.Copper_Chestplate, Blockid.Iron_Chestplate,
            Blockid.Bread, Blockid.Bread, Blockid.Cheese, Blockid.Oranges, Blockid.Oranges,
            Blockid.Grenade, Blockid.Rockball,
        };

        /// <summary>
        /// Empties every chest in the world and fills it with 2 to 5 random things: weapons and
        /// armour one at a time, food and throwing things a few at a time. Clients are sent the
        /// new contents.
        /// </summary>
        public static void do_chests(balls.server.World world)
        {
            var chests = world.find_blocks(Blockid.Chest);
            foreach (var at in chests)
            {
                Extra e = world.chunks.get_eblock(at);
                e.contents_clear();
                int n = world.rand.Next(2, 6);
                for (int i = 0; i < n; i++)
                {
                    Blockid bid = loot[world.rand.Next(loot.Length)];
                    int count = 1;
                    if (!Blockdb.isitem(bid))
                        count = world.rand.Next(1, 5);
                    e.contents_add(new Stack(bid, count, true));
                }
                world.chunks.send_to_clients(at.X, at.Y, at.Z);
            }
            Loger.log("Gamelib: do_chests filled {0} chests", chests.Count);
        }
    }
}
