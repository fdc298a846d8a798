namespace balls {
	using OpenTK;

	/// <summary>
	/// Helper mode that fills the box between two placed corners with a single block type. It
	/// places one block for each second of travel.
	/// </summary>
	public class ModeFill {
		private Bag    bag;
		private float  timer;
		private Blockid fill_block;
		private Vector3i fill_start;
		private Vector3i fill_end;

		private Vector3i target;
		private int dx, dy, dz;

		private Mstate state = Mstate.Follow; 
		enum Mstate {
				Follow,
				Next,
				Moveto
			}

		public ModeFill(Bag bag) {
			this.bag = bag;
		}

		/// <summary>
		/// The helper follows until both corners are set. After that it alternates between Next,
		/// which picks a cell, and Moveto, which walks there and places the block once a second has
		/// passed.
		/// </summary>
		public void tick(float elap) {
			timer += elap;
			
			Loger.log("ModeFill: Tick state {0} {1}", state, timer);
			switch (state) {
			case Mstate.Follow:
				bag.behaviour_follow();
				break;
			case Mstate.Next:
				bool done;
				// just use next for now
				target = get_next(out done);
				Loger.log("modefill: GET NEXT TARGET {0}, done {1}", target, done);
				if (done) {
					state = Mstate.Follow; 
				} else {
					state = Mstate.Moveto;
					timer= 0;
				}
				break;
			case Mstate.Moveto:
				// The timer is reset when a target is picked, so each block is placed just over
				// one second later, whether or not the helper has arrived.
				if (timer > 1.0f) {
					Loger.log("NPC PLACING BLOCK wall {0}", target);
					bag.world.set_block(target, fill_block, 0);
					state = Mstate.Next;
				} else {
					bag.set_target(new Vec3(target), "moveto");
				}
				break;
			}			
		}

		/// <summary>
		/// Walks the box with X changing fastest, then Y, then Z. It returns the current cell and
		/// then moves the cursor on; done says the returned cell lies past the box.
		/// </summary>
		public Vector3i get_next(out bool done) {
			Vector3i r = new Vector3i(dx, dy, dz);
			done = r.Z > fill_end.Z;
			dx++;
			if (dx > fill_end.X) {
				dx = fill_start.X;
				dy++;
			}
			if (dy > fill_end.Y) {
				dy = fill_start.Y;
				dz++;
			}
			return r;
		}

		public void swap(ref int a, ref int   b) {
			//http://www.dotnetperls.com/swap
			int temp = a;
			a = b;
			b = temp;
		}

		/// <summary>
		/// Orders each axis so that start is not above end, because get_next only counts upwards.
		/// </summary>
		public void rationalize() {
			if (fill_start.X > fill_end.X) {
				swap(ref fill_start.X, ref fill_end.X);
			}
			if (fill_start.Y > fill_end.Y) {
				swap(ref fill_start.Y, ref fill_end.Y);
			}
			if (fill_start.Z > fill_end.Z) {
				swap(ref fill_start.Z, ref fill_end.Z);
			}

		}

		public void start() {
			// dont create next now.. we are waiting for 2 clicks.
			// create it
			// go to next
			Loger.log("modebuild: whiping fill_start again");
			fill_start = null;
			fill_end = null;
			fill_block = Blockid.Air;
			state = Mstate.Follow;
		}

		/// <summary>
		/// The first call sets the start corner and the second sets the end corner. The block type
		/// from the most recent call is the one used for the fill.
		/// </summary>
		public void place(Vector3i at, Blockid bid) {
			// place block
			if (fill_start == null) {
				fill_start = at;
			} else {
				fill_end = at;
			}
			fill_block = bid;
			if (fill_end != null) {
				// do work.
				Loger.log("OK FILL IN THIS CUBE NOW {0} {1} {2}",fill_start, fill_end, fill_block);
				rationalize();
				// The cursor starts at the low corner, which rationalize has just ensured.
				dx = fill_start.X;
				dy = fill_start.Y;
				dz = fill_start.Z;
				state = Mstate.Next; // perhaps now is next.
			}
		}
	}
}
