/*
 * Checks Aspell's stroke scores: 0 for an exact match, 1 for one allowed deviation and 100 for no
 * match. It also checks that a tool spell maps tool_pick to block_pick. strokes builds a gesture
 * list from direction numbers, with the other gesture arguments fixed.
 */
using System.Collections.Generic;
using balls;
using Xunit;

public class SpellTests
{
	static List<Gesture> strokes(params int[] dirs)
	{
		var l = new List<Gesture>();
		foreach (int d in dirs)
			l.Add(new Gesture(d, 10, 0, 0));
		return l;
	}

	[Fact]
	public void GestureScoresFollowTheStrokeRules()
	{
		var a = new Aspell("fireball:3", "stone:1", "0:long,2:short,4:long", "spell");
		// Three result items, from "fireball:3".
		Assert.Equal(3, a.nresult);
		Assert.Equal(0, a.matches(strokes(0, 2, 4), null, true));
		// The short stroke may be left out, at one penalty.
		Assert.Equal(1, a.matches(strokes(0, 4), null, true));
		// Stopping one stroke short costs one penalty too.
		Assert.Equal(1, a.matches(strokes(0, 2), null, true));
		// A single stroke falls two strokes short, which scores 100, the no-match value.
		Assert.Equal(100, a.matches(strokes(0), null, true));
		Assert.Equal(100, a.matches(strokes(0, 2, 4, 6), null, true));
		// The right strokes in the wrong order also fail.
		Assert.Equal(100, a.matches(strokes(6, 2, 4), null, true));
		var t = new Aspell("tool_pick", "stone:1", "0:long", "tool");
		Assert.True(t.istool);
		Assert.Equal("block_pick", t.result);
	}
}

