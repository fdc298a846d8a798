/*
 * Base class for a bag's modes: it holds the bag and gives empty virtual hooks that a mode
 * overrides only where it needs them.
 */
namespace balls {
	using OpenTK;

	// common functions require for a mode
	public class BagMode {
		public Bag bag;
		public BagMode(Bag bag) { this.bag = bag; }

		public virtual void tick(float elap) { }
		public virtual void place(Player player, Vector3i at, Blockid bid) { }
        public virtual void setevent(string story, string typ, string action) { }

		public virtual void set_behaviour(string x) { }
		public virtual void start() { }

	}
}
