/*
 * Finds blocks of chosen kinds joined face to face to a start position, and tests whether such a
 * group touches those kinds. touching collects them with a recursive depth-first flood fill over
 * the six face neighbours from Chunk.facedx, recording the recursion depth at which each block was
 * first reached. istouching then checks the face neighbours of every listed block.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

using OpenTK;


namespace balls.server
{
    public class BlockNode
    {
        public Vector3i at;
        public int depth;

        public BlockNode(Vector3i at,int depth)
        {
            this.at = at;
            this.depth = depth;
        }

        /// <summary>
        /// Linear scan by coordinates, so each lookup costs the length of the list.
        /// </summary>
        public static bool contains(List<BlockNode> blist,int x,int y,int z)
        {
            foreach (BlockNode b in blist)
            {
                if (b.at.X==x && b.at.Y==y && b.at.Z==z)
                {return true;}
            }

            return false;
        }
    }

    public class BlockList
    {
            /// <summary>
            /// The start position is listed only if reached back through a neighbour. Depths run
            /// 0..maxdepth, and since the search is depth-first, a block's depth is the path by
            /// which it was first found, not necessarily the shortest.
            /// </summary>
            public static List<BlockNode> touching(Chunks chunks,Vector3i at,List<Blockid> tofind,int maxdepth)
            {
                List<BlockNode> blist = new List<BlockNode>();
                touch_deeper(chunks,tofind,at.X,at.Y,at.Z,0,blist,maxdepth);
                return blist;
            }

            private static void touch_deeper(Chunks chunks,List<Blockid> tofind,int sx,int sy,int sz,int depth, List<BlockNode> blist,int maxdepth)
            {
                int dx=0;
                int dy=0;
                int dz=0;

                if (depth>maxdepth) {return;}

                for (int n = 0;n<6;n++)
                {
                    Chunk.facedx(n,ref dx,ref dy,ref dz);
                    Blockid found = chunks.get_blockid(sx+dx,sy+dy,sz+dz);

                    foreach (Blockid wanted in tofind)
                    {
                        if (found == wanted)
                        {
                            // An already listed block ends this face's check without recursing,
                            // which keeps the fill from looping.
                            if (BlockNode.contains(blist,sx+dx,sy+dy,sz+dz))
                            {break;}
                            blist.Add(new BlockNode(new Vector3i(sx+dx,sy+dy,sz+dz),depth));
                            touch_deeper(chunks,tofind,sx+dx,sy+dy,sz+dz,depth+1,blist,maxdepth);
                            break;
                        }
                    }
                }
            }


            /// <summary>
            /// Returns true at the first face neighbour of any listed block whose id is in tofind;
            /// listed blocks match tofind themselves, so neighbours inside the group also count.
            /// </summary>
            public static bool istouching(Chunks chunks,List<Blockid> tofind,List<BlockNode> blist)
            {
                int dx=0;
                int dy=0;
                int dz=0;

                foreach (BlockNode bb in blist)
                {
                    for (int n = 0;n<6;n++)
                    {
                        Chunk.facedx(n,ref dx,ref dy,ref dz);
                        Blockid found = chunks.get_blockid(bb.at.X+dx,bb.at.Y+dy,bb.at.Z+dz);

                        foreach (Blockid wanted in tofind)
                        {
                            if (found == wanted)
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }

    }

}
