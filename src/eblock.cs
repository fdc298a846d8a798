/*
 * Per-block record for exploring a chunk: byte coordinates, block id defaulting to Air, light
 * level, flags, nine hidden flags and their count.
 */
namespace balls
{
    // for exploring chunk with context: 
    public class Eblock
    {
        public Blockid blockid = Blockid.Air;
        public byte lightlevel;
        public short flags;
        public bool[] hidden = new bool[9];
        public byte nhidden = 0;
        public byte x;
        public byte y;
        public byte z;
        public Eblock(int x, int y, int z)
        {
            this.x = (byte)x;
            this.y = (byte)y;
            this.z = (byte)z;
        }
    }
}
