/*
 * Holds two vectors, a hit point, a distance and a Bag as public fields, with no logic beyond
 * assigning them in the constructors.
 */
using OpenTK;

namespace balls
{
    public class Gcube
    {
        public Vector3 p1; //worldpos of origin of box
        public Vector3 p2;
        public Vector3 hit;
        public float dist;
        public Bag bag;
        public Gcube(Vector3 a, Vector3 b, Vector3 hit, float dist, Bag bag)
        {
            this.hit = hit;
            p1 = a;
            p2 = b;
            this.dist = dist;
            this.bag = bag;
        }
        public Gcube(Vector3 a, Vector3 hit, float size, float dist)
        {
            this.hit = hit;
            this.p1 = a;
            // In this constructor p2 holds a uniform size vector rather than a second position,
            // and bag is left null.
            this.p2 = new Vector3(size, size, size);
            this.dist = dist;
        }
    }
}
