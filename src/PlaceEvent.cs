/*
 * Holds one placement event's type, action, story, p1 text and block id; copy overwrites each of
 * those fields from another instance.
 */
namespace balls {
	public class PlaceEvent {
		public string type;
		public string place_action;
		public string place_story;
		public string place_p1;
		public Blockid place_blockid;
		public void copy(PlaceEvent src) {
			this.place_action = src.place_action;
			this.place_story = src.place_story;
			this.place_blockid = src.place_blockid;
			this.place_p1 = src.place_p1;
			this.type = src.type;
		}
	}
}
