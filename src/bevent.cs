/*
 * Runs the action stored on a clicked sign. "buy" spawns a floating gold block at the player's
 * position along their look direction. "swords" lays out a column of shop signs next to the
 * clicked block. "blocks" and "food" do nothing, and any other action is only logged.
 */
namespace balls {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using OpenTK;
	// proablt not the best all round way of doing this.. but lets go

	// sign clicked action
    public class Bevent {
		public static void do_action(Jtext jt, Vector3i at, Chunks parent, Player player) {
            if (jt.action == "buy") {
                parent.world.create_floating(player.motion.at,player.motion.look,new OpenTK.Vector3(0,0,0),"block_gold",1, null);
            } 
            else if (jt.action == "blocks") {
            } else if (jt.action == "food") {
            } else if (jt.action == "swords") {
                do_lines(at,parent);
            } else {
                Loger.log("Unknown action {0}", jt.action);
            }
        }

        private static void do_lines(Vector3i at, Chunks chunks) {
            List<Item> items = Item.weapons(); 
            // Gives at most four rows, one weapon per row, stacked upward in Y from the clicked
            // block. There are fewer rows if Item.weapons() returns fewer items.
            for (int n = 0; n < 4 && n < items.Count(); n++) {
                Item item = items[n];
                // there is a block available...
                Vector3i p2 = new Vector3i(at.X + 1, at.Y + n, at.Z);
                Extra e = new Extra();
                e.bid = Blockid.Sign;
                e.sign_set_text(item.desc + "\n" + String.Format("Hit {0}",item.hit));
                e.set_action("buy");
                e.set_item(item.tojson());
                chunks.set_block(p2, e, false);

                // The price sign goes three blocks over in X, at (13,7,0) in the same example.
                // Like the description sign, it carries the "buy" action, so clicking either sign
                // runs the buy branch.
                p2 = new Vector3i(at.X + 3, at.Y + n, at.Z);
                e = new Extra();
                e.bid = Blockid.Sign;
                e.sign_set_text(String.Format("${0}",item.price));
                e.set_action("buy");
                e.set_item(item.tojson());
                chunks.set_block(p2, e, false);
            }
            

        }
	}
}
