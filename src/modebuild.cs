/*
 * Makes an NPC rebuild a stored cuboid copy one block at a time. set_cuboid supplies the copy and
 * start resets the origin. The first place call then fixes the origin, the place direction and the
 * copy's iteration, and optionally runs a story action. tick then alternates between Next, which
 * finds the next cell whose world block differs and flies above it, and Moveto, which approaches
 * the cell and sets the block. This repeats until the copy runs out and the mode falls back to
 * Follow. Later place calls check the player's block against the copy and play a matching or a bad
 * sound.
 */
namespace balls {
	using OpenTK;

	// use a cuboid as the blue print
	// help build it, detect errors. moved through it. placed ok.
	public class ModeBuild {
		private Bag     bag;
		private float timer;
		private ChunkDisk sel_copy; // store it.
		/// <summary>
		/// Taken from the first place call and passed to every apply_next call.
		/// </summary>
		private int  place_dir;
        private Vector3i fill_start;
        private Vector3i target;
		/// <summary>
		/// The block data the current target must hold. apply_next fills it in and Moveto writes it
		/// into the world.
		/// </summary>
		private Extra ex;
        private string start_action = null;
		private Mstate  state = Mstate.Follow; 
		enum Mstate {
				Follow,
				Next,
				Moveto
			}
        private string story;

        public void set_cuboid(Cuboid c)
        {
            this.sel_copy = c.chunkdisk;
            Loger.log("SET_CUBOID, sel_copy is ok={0}", sel_copy != null);
            Loger.log("set_cuboid, mbuid, dimensions {0} {1}", sel_copy.sizex, sel_copy.sizez);

        }

		public ModeBuild(Bag bag) {
            Loger.log("mbuild: CREATED {0}", bag.npcname);
			this.bag = bag;
		}

        public void set_start_action(string story, string action)
        {
            this.story = story;
            this.start_action = action;
        }

		public void tick(float elap) {
			bool nextstate = false;

			timer += elap;
            bool done = false;
			Loger.log("ModeBuild: Tick state {0} {1} fill_start=={2} server={3} npc={4}", state, timer, fill_start, bag.world.isserver, bag.npcname);

			switch (state) {
			case Mstate.Follow:
				bag.behaviour_follow();
				break;
			case Mstate.Next:
                    // get a target. if we cant find one. were done??
                do
                {
                    // apply_next returns false when no cells remain. Its target is relative to the
                    // copy's first corner, so (1,0,2) with fill_start (10,64,5) becomes (11,64,7)
                    // below.
                    done = !sel_copy.apply_next(out target, out ex, place_dir);
                    if (done)
                    {
                        Loger.log("FINISHED BUILDING IT");
                        Reality.scroll_add("Finished?");
                        break;
                    }
                        // convert from 0.0.0 first corner to corrctc positions..
                        target = new Vector3i(target.X + fill_start.X, target.Y + fill_start.Y, target.Z + fill_start.Z);
                        // check match...
                        Blockid bid = bag.world.chunks.get_blockid(target.X, target.Y, target.Z);
                        // Cells that already hold the required block id are skipped. The loop ends
                        // only on a mismatch or when the copy is exhausted.
                        if (bid != ex.bid)
                        {
                            break; // exit while loop, found ourself a target to hit
                        }
                } while (true);

				// First aims four blocks above the target at fast speed with low gravity. This
				// also runs when done is true, before the mode drops back to Follow.
				bag.target_fast = true;
				bag.motion.gravity = 0.1f;
                bag.set_target(new Vec3(target.X,  target.Y+4, target.Z), "movetobuild");

				Loger.log("mbuild: GET NEXT TARGET {0} done {1}", target, done);
				if (done) {
					state = Mstate.Follow; 
				} else {
                    state = Mstate.Moveto;
					// Resetting here makes the Moveto time limits count from the moment this
					// target was chosen.
					timer= 0;
				}
				break;
			case Mstate.Moveto:
				bag.set_target(new Vec3(target), "movetobuild");
                bag.route_test_at(target.tovec3()); // im there!
				// no route to speak of... will not get there.
				if ((timer > 0.6f && bag.gap() < 2) || timer > 4 || nextstate) {
					Loger.log("NPC PLACING BLOCK - MBUILD {0}", target);
					bag.world.chunks.set_block(target, ex, false);
					state = Mstate.Next;
				}
				break;
			}			
		}

		public void start() {
			Loger.log("mbuild: start event occuring ");
			if (sel_copy == null) {
				Loger.log("mbuild: start event occuring SEL_COPY IS NULL ");
				return;
			}
			Loger.log("mbuild: start event occuring {0} {1} {2} fill_start wiped", sel_copy.sizex, sel_copy.sizey, sel_copy.sizez);
			// With fill_start cleared, the next place call becomes the new origin.
			fill_start = null;
			state = Mstate.Follow;
		}

		public void place(Vector3i at, Blockid bid, int dir) {
			// place block
			Loger.log("MBUILD: EVENT PLACE RECEIVED {0} {1} fill_start={2} vname={3} server={4} npc={5} ",
				at, bid, fill_start, bag.vname, bag.world.isserver, bag.npcname);
			// Only the first place call after start sets the origin. If no copy has been set, the
			// call is ignored.
			if (fill_start == null) {
                if (sel_copy == null)
                {
                    return;
                }
				fill_start = new Vector3i(at);
				Loger.log("Starting building process... fill_start {0}", fill_start);
				Loger.log("PLACE sel_copy is ok={0}", sel_copy != null);
                state = Mstate.Next;
				// Must run before any apply_next so that the Next state walks the copy from its
				// beginning.
				sel_copy.apply_start();
				place_dir = dir;
                if (start_action != null)
                {
					server.Story story = bag.world.stories.find(this.story);
					story.run_action(null, start_action);
                }
			} else {
				// The offset is the position relative to the origin: (12,65,5) minus (10,64,5)
				// gives (2,1,0).
				Vector3i offset = new Vector3i(at);
				offset.subtract(fill_start);
				Loger.log("MBUILD: EVENT PLACE RECEIVED  offset... {0} {1}", offset, bid);
                Extra bid_required = sel_copy.get_block(offset);
				// A null result means the offset lies outside the copy.
				if (bid_required != null) {
					if (bid_required.bid != bid) {
						bag.world.send_event(new EventBag(EventID.Sound, bag.motion.at, "sounds/place_bad.wav"));
						Loger.log("You put the WRONG block there...");
					} else {
						bag.world.send_event(new EventBag(EventID.Sound, bag.motion.at, Blockdb.place_sound(bid)));
						Loger.log("YAY, PERFECT MATCH...");
					}
				} else {
					Loger.log("Placed block OUTSIDE region");
				}
			}
		}
	}
}
