/*
 * Stores a sunlight level and a fixed light level for one spot.
 */
using System;
namespace balls {
	public struct DayLight {
		public float sunlight;
		public float fixedlight;
		public DayLight(float sunlight, float fixedlight) {
			this.sunlight = sunlight;
			this.fixedlight = fixedlight;
		}
		/// <summary>
		/// The brighter of scaled sunlight and fixed light, e.g. 0.8 × 0.5 = 0.4 beats fixed 0.3.
		/// </summary>
		public float both(float sunlevel) {
			return Math.Max(this.sunlight * sunlevel, this.fixedlight);
		}
	}
}
