using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    /// <summary>
    /// Path finding over the block world for walking creatures and NPCs. A cell can be stood in
    /// when it and the cell above are not solid and the cell below is solid. A step goes to one
    /// of the four sides, climbing at most 1 and dropping at most 3. doit returns the cells to
    /// walk through (the start left out, the end included), or null when the end cannot be
    /// reached in maxsteps steps.
    /// </summary>
    public class Route
    {
        World world;
        int maxsteps;
        const int CLIMB = 1;
        const int DROP = 3;

        class Node
        {
            public Vector3i at;
            public Node from;
            public int steps;
            public int cost;
        }

        public Route(World world, int maxsteps)
        {
            this.world = world;
            this.maxsteps = maxsteps;
        }

        bool solid(int x, int y, int z)
        {
            if (y < 0 || y >= Con.Maxy)
                return y < 0;
            return Blockdb.issolid(world.chunks.get_blockid(x, y, z));
        }

        bool canstand(int x, int y, int z)
        {
            return !solid(x, y, z) && !solid(x, y + 1, z) && solid(x, y - 1, z);
        }

        // A cell in the air is brought down onto the ground below it, at most DROP cells.
        Vector3i settle(Vector3i at)
        {
            for (int y = at.Y; y >= at.Y - DROP; y--)
            {
                if (canstand(at.X, y, at.Z))
                    return new Vector3i(at.X, y, at.Z);
            }
            return new Vector3i(at.X, at.Y, at.Z);
        }

        static long key(int x, int y, int z)
        {
            return ((long)(x & 0xffffff) << 32) | ((long)(z & 0xffffff) << 8) | (long)(y & 0xff);
        }

        static void push(SortedDictionary<int, List<Node>> open, Node n)
        {
            List<Node> l;
            if (!open.TryGetValue(n.cost, out l))
            {
                l = new List<Node>();
                open[n.cost] = l;
            }
            l.Add(n);
        }

        static Node pop(SortedDictionary<int, List<Node>> open)
        {
            var first = open.First();
            Node n = first.Value[first.Value.Count - 1];
            first.Value.RemoveAt(first.Value.Count - 1);
            if (first.Value.Count == 0)
                open.Remove(first.Key);
            return n;
        }

        static int guess(Vector3i a, Vector3i b)
        {
            return Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) + Math.Abs(a.Z - b.Z);
        }

        bool isend(Vector3i a, Vector3i to)
        {
            return a.X == to.X && a.Z == to.Z && Math.Abs(a.Y - to.Y) <= 1;
        }

        public List<Vector3i> doit(Vector3i from, Vector3i to)
        {
            Vector3i start = settle(from);
            Vector3i end = settle(to);
            int[] dx = { 1, -1, 0, 0 };
            int[] dz = { 0, 0, 1, -1 };

            // open nodes by steps + guess, the lowest taken first
            var open = new SortedDictionary<int, List<Node>>();
            var seen = new Dictionary<long, int>();
            push(open, new Node { at = start, steps = 0, cost = guess(start, end) });
            seen[key(start.X, start.Y, start.Z)] = 0;

            while (open.Count > 0)
            {
                Node n = pop(open);

                if (isend(n.at, end))
                {
                    var path = new List<Vector3i>();
                    for (Node p = n; p.from != null; p = p.from)
                        path.Insert(0, p.at);
                    Loger.log("Route: found {0} steps from {1},{2},{3} to {4},{5},{6}", path.Count, start.X, start.Y, start.Z, end.X, end.Y, end.Z);
                    return path;
                }
                if (n.steps >= maxsteps)
                    continue;

                for (int d = 0; d < 4; d++)
                {
                    int x = n.at.X + dx[d];
                    int z = n.at.Z + dz[d];
                    for (int y = n.at.Y + CLIMB; y >= n.at.Y - DROP; y--)
                    {
                        if (!canstand(x, y, z))
                            continue;
                        // climbing needs head room above where we stand now
                        if (y > n.at.Y && solid(n.at.X, n.at.Y + 2, n.at.Z))
                            break;
                        // dropping needs the cells on the way down to be open
                        bool clear = true;
                        for (int yy = y + 2; yy <= n.at.Y + 1; yy++)
                        {
                            if (solid(x, yy, z))
                                clear = false;
                        }
                        if (!clear)
                            break;
                        long k = key(x, y, z);
                        int steps = n.steps + 1;
                        int was;
                        if (seen.TryGetValue(k, out was) && was <= steps)
                            break;
                        seen[k] = steps;
                        var next = new Vector3i(x, y, z);
                        push(open, new Node { at = next, from = n, steps = steps, cost = steps + guess(next, end) });
                        break;
                    }
                }
            }
            Loger.log("Route: no route from {0},{1},{2} to {3},{4},{5}", start.X, start.Y, start.Z, end.X, end.Y, end.Z);
            return null;
        }
    }
}
