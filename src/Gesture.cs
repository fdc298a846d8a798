/*
 * Holds one drawn stroke: its direction, truncated to an int by the constructor, its length and
 * its x and y steps.
 */
namespace balls
{
    public class Gesture
    {
        public Gesture(double dir, double len, int dx, int dy) 
        {
            this.dir = (int)dir;
            this.len = len;
            this.dx = dx;
            this.dy = dy;
        }
        public int dir;
        public double len;
        public int dx;
        public int dy;
    }
}
