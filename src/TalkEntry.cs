namespace balls {
	using System;

	/// <summary>
	/// One line a helper says, paired with a callback that runs at the same time the line is shown.
	/// </summary>
	public class Talkentry {
		public string        tosay;    // I said...
		public System.Action cb;       // play animation same time..

		public Talkentry(String x, System.Action a) {
			tosay = x;
			cb = a;
		}
	}
}
