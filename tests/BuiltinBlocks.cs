using System;
using System.IO;
using balls;

// The built-in blocks, which worlds and chunks need: loaded once for the test run, with an empty
// common path given, so no block files are read.
static class BuiltinBlocks
{
	public static readonly bool loaded = load();

	static bool load()
	{
		var was = Util.getcommon();
		var dir = Path.Combine(Path.GetTempPath(), "builtinblocks" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		Util.setcommon(dir);
		try {
			Blockdb.load();
		} finally {
			Util.setcommon(was);
			Directory.Delete(dir, true);
		}
		return true;
	}
}
