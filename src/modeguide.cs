/*
 * Guide mode driven by timed states. start lowers gravity and aims three blocks up. After 2 s,
 * Hover retargets +3 on each axis and switches to Random. After 4 s, Random switches to Zoom,
 * which does nothing. The timer is never reset, so both limits count the total time ticked.
 */
namespace balls {
	using OpenTK;

	public class ModeGuide : BagMode {
		private float    timer;
		enum  Mstate {
			Hover,
			Random,
			Zoom

		}		

		private Mstate  state = Mstate.Hover; 

		public ModeGuide(Bag bag) : base(bag) {
		}

		public override void tick(float elap) {
			timer += elap;
			Loger.log("ModeGuide: Tick state {0} {1} NOT IMPLEMENTED i THINK!!! ", state, timer);
			switch (state) {
				case Mstate.Hover:
					if (timer > 2) {
						// zoom off a bit..
						state = Mstate.Random; 
						bag.set_target(new Vec3(bag.motion.at.X + 3, bag.motion.at.Y + 3, bag.motion.at.Z + 3), "Random");
					}
					break;
				case Mstate.Random:
					if (timer > 4) {
						// zoom off far
						state = Mstate.Zoom; 
					}
					break;
				case Mstate.Zoom:
					break;
			}
		}

		public override void start() {
			state = Mstate.Hover;
			bag.motion.gravity = 0.1f;
			bag.set_target(new Vec3(bag.motion.at.X, bag.motion.at.Y + 3, bag.motion.at.Z), "Hovering...");
		}

		public override void place(Player player, Vector3i at, Blockid bid) {
		}

	}
}
