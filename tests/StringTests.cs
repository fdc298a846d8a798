/*
 * Tests the string helpers: a wildcard match against comma-separated patterns, and number parsing
 * that reads only the text's leading number.
 */
using balls;
using Xunit;

public class StringTests
{
	[Fact]
	public void WildcardMatchTakesAnyOfTheListedPatterns()
	{
		// With false the match ignores case; with true it does not.
		Assert.True("stone.png".WildcardMatch("*.jpg,*.PNG", false));
		Assert.False("stone.png".WildcardMatch("*.PNG", true));
		Assert.False("stone.png.bak".WildcardMatch("*.png", false));
		Assert.False("stone".WildcardMatch("", false));
	}

	[Fact]
	public void NumbersAreReadFromTheStartOfTheText()
	{
		Assert.Equal(1.5, "1.5,2".atof());
		Assert.Equal(0, ((string)null).atof());
		Assert.Equal(-12, " -12 blocks".atoi());
		Assert.Equal(0, "x12".atoi());
	}
}
