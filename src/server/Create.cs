/*
 * Places generated structures into Chunks and smooths terrain. The static growers seed Random from
 * the target position, so the same position gives the same random values, then write blocks
 * through set_block_force or set_block_ifair. grow_leaves builds a trunk and hands its top to
 * grow_leaves_real for a rounded crown of leaves and branches. ground_smooth, which uses the
 * Chunks given to the constructor, samples ground heights over a rectangle into a grid, derives
 * per-corner height offsets and normals from it, and rewrites smoothable blocks with them. Bulk
 * writes are wrapped in light_disable true and false.
 */
using balls;
using System;
using System.Xml.Serialization;
using OpenTK;

namespace balls.server
{
    public class Create
    {
        Chunks chunks;

        public Create(Chunks chunks)
        {
            this.chunks = chunks;
        }

        public static void grow_spaceship(Chunks chunks,float fx, float fy, float fz)
        {
            // Seed is the truncated mix of the position; e.g. (10,20,30) gives 10+260+3690 = 3960.
            // treeheight, treeglow and treetop are drawn first, which advances the generator, so
            // gheight and the offsets below depend on these draws staying in this order.
            Random rnd = new Random((int)(fx + fy*13 + fz*123));
            int treeheight = rnd.Next(1,5);
            int treeglow =rnd.Next(3,6);
            int treetop = rnd.Next(0,5);

            int gheight = rnd.Next(6,9);
            if (treeheight<3) {treeheight = 3;}

            Vector3i at = new Vector3i((int)fx,(int)fy,(int)fz);

            at.Y--;

            // Cube from -3 to +2 on each axis around the block below the position: every non-air
            // block in it becomes Ice.
            for (int dx = -3;dx<3;dx++)
             for (int dy = -3;dy<3;dy++)
              for (int dz = -3;dz<3;dz++)
            {
                Vector3i dat = new Vector3i(at);
                dat.X+=dx;
                dat.Y+=dy;
                dat.Z+=dz;
                if (chunks.get_blockid(dat)!= Blockid.Air)
                {
                    chunks.set_block_force(dat,Blockid.Ice,0,0);
                }   
            }
            // n from -1 to gheight-1 writes gheight+1 Iron_wall blocks upward; e.g. position y 10
            // and gheight 7 fill y 9..16 and leave at.Y at 17 for the Fire.
            for (int n = -1;n<gheight;n++)
            {
                chunks.set_block_force(at,Blockid.Iron_wall,0,0);
                at.Y++;
            }

            chunks.set_block_force(at,Blockid.Fire,0,0);
            // Random.Next's upper bound is exclusive, so Next(1,2) is always 1 and this steps back
            // gheight+2; with the numbers above, y 17 drops to 8. The X and Z offsets here fall in
            // -3..2, and the next ones in -2..1.
            at.Y-=(gheight + rnd.Next(1,2) +1);
            at.X += rnd.Next(-3,3);
            at.Z += rnd.Next(-3,3);
            chunks.set_block_force(at,Blockid.Jetpack,0,0);
            at.Y--;
            at.X += rnd.Next(-2,2);
            at.Z += rnd.Next(-2,2);
            chunks.set_block_force(at,Blockid.Electrolyzer,0,0);
        }


        public static void grow_leaves(Chunks chunks,float fx,float fy,float fz,string treetype)
        {
            Loger.log("grow_leaves: ({0})",treetype);
            Random rnd = new Random((int)(fx + fy*13 + fz*123));

            int treeheight = rnd.Next(1,5);
            int treeglow =rnd.Next(3,6);
            int treetop = rnd.Next(0,5);

            int gheight = rnd.Next(6,9);

            // Ice trees get a trunk 3 taller and a crown radius one smaller, though the clamp
            // below keeps the radius at least 3.
            if (treetype.ToLower() == "ice")
            {
                gheight += 3;
                treeheight--;
            }

            if (treeheight<3) {treeheight = 3;}

            Vector3i at = new Vector3i((int)fx,(int)fy,(int)fz);
            // Stops if the position or the block below it is already a tree block, so repeated
            // calls at one spot do not stack trees.
            if (Blockdb.istree(chunks.get_blockid(at)))
            {
                return;
            }
            at.Y--;
            if (Blockdb.istree(chunks.get_blockid(at)))
            {
                return;
            }

            for (int n = -1;n<gheight;n++)
            {
                chunks.set_block_force(at,tree_block(treetype,"wood"),0,0);
                at.Y++;
            }

            // The crown centre sits two below the block above the trunk; e.g. trunk y 9..16 gives
            // centre 15. treeheight becomes the crown radius, treeglow its vertical extent and
            // treetop the cut from its bottom.
            grow_leaves_real(chunks,at.X,at.Y-2,at.Z,treeheight,treeglow,treetop,treetype);
        }

        /// <summary>
        /// Looks up a block by the name treetype_part, e.g. "ice" and "leaves" give "ice_leaves".
        /// </summary>
        public static  Blockid tree_block(string treetype,string partoftree)
        {
            string name = treetype + "_" + partoftree;
            return Blockdb.findname(name);
        }

        public static void grow_leaves_real(Chunks chunks,float fx,float fy,float fz,int width,int height,int slice,string treetype)
        {            
            int sx = (int)fx;
            int sy = (int)fy;
            int sz = (int)fz;

            // Points within width-0.9 of the centre become leaves and the shell out to width
            // becomes branches; e.g. width 3 gives leaves up to 2.1 and branches from 2.1 to 3.
            float r_leaves = width - 0.9f;
            float r_branches = width;

            chunks.light_disable = true;

            Vector3i at = new Vector3i();
            // y runs from sy-height+slice to sy+height-1, so slice trims the crown's bottom; x and
            // z cover sx-width..sx+width.
            for (int x = sx-width;x<=sx+width;x++)
                for (int y = sy-height+slice;y<sy+height;y++)
                    for (int z = sz-width;z<=sz+width;z++)
            {
                // Skips the trunk column at and below the centre height.
                if ((y > sy || x!=sx || z!=sz))
                {
                    at.X=x;
                    at.Y=y;
                    at.Z=z;

                    double r = Math.Pow(sx-x,2) + Math.Pow(sy-y,2) + Math.Pow(sz-z,2);
                    r = Math.Sqrt(r);

                    // turn is the horizontal angle around the centre as 0..99 percent of a full
                    // turn from atan2(dx,dz); e.g. x = sx+1 with z = sz gives π/2, which is 25.
                    float angle = (float)Math.Atan2(x-sx,z-sz);
                    if (angle<0) {angle += (float)(2*Math.PI);}

                    float percent = (float)(100*angle/(2*Math.PI));
                   

                    int turn = (int)percent;
                    if (r<=r_leaves)
                    {
                        chunks.set_block_ifair(at,tree_block(treetype,"leaves"),0,turn);
                    }
                    else
                    if (r<=r_branches)
                    {
                        if ((x!=sx || z!=sz))
                        {
                            chunks.set_block_ifair(at,tree_block(treetype,"branch"),0,turn);
                        }
                    }
                }
            }

            chunks.light_disable = false;

        }



        /// <summary>
        /// The reference height is the smooth ground at the rectangle's centre, looked up from y
        /// 255; if that gives 0, the first cell with ground is used instead.
        /// </summary>
        public void ground_smooth(World world, int sx, int sz, int dx, int dz, Blockid blockid)
        {
            Random rnd = new Random();
            chunks.light_disable = true;

            int y = (int)ground_height_smooth(sx+dx/2,255,sz+dz/2);
           if (y==0)
           {
                for (int x = 0;x<dx && y==0;x++)
               for (int z = 0;z<dz && y==0;z++)
               {
                int ground = (int)ground_height_smooth(x+sx,255,z+sz);
                if (y==0 && ground!=0) {y=ground;}
               }
           }

            // Each cell's height is looked up from 40 above the reference, falling back to a
            // lookup from 255; 0 stays where neither finds ground. The grid has 2 spare rows and
            // columns.
            int[,] height = new int[dx+2,dz+2];

            for (int x = 0;x<dx;x++)
             for (int z = 0;z<dz;z++)
            {                  
                height[x,z] = (int)ground_height_smooth(x+sx,y+40,z+sz);
                if (height[x,z] == 0)
                {
                    int ty = (int)ground_height_smooth(x+sx,255,z+sz);
                    if (ty > 0)
                    {
                        height[x,z] = ty;
                    }

                }
            }
            float[] sss = new float[4];
            Vec3[] normals = new Vec3[4];

            // The 2-cell margin keeps every read, from x-1 in ground_avg to x+2 through
            // ground_normal, inside the grid.
            for (int x = 2;x<dx-2;x++)
             for (int z = 2;z<dz-2;z++)
              
            {
                // If this cell has no ground, the +x, +x+z or +z neighbour's height is tried in
                // turn; if all are 0, every corner offset is set to 1.
                int basey = height[x,z];
                bool isbad = false;
                if (basey==0) {basey = height[x+1,z];}
                if (basey==0) {basey = height[x+1,z+1];}
                if (basey==0) {basey = height[x,z+1];}
                if (basey==0)
                {
                    for (int n = 0;n<4;n++)
                    {
                        sss[n] = 1;
                    }                   
                }
                else
                {                
                    // Corner offsets and normals are both ordered (x,z), (x,z+1), (x+1,z+1),
                    // (x+1,z), so index n of sss matches index n of normals.
                    sss[0] = ground_avg(basey,height,x,z,ref isbad)-basey;
                    sss[1] = ground_avg(basey,height,x,z+1,ref isbad)-basey;
                    sss[2] = ground_avg(basey,height,x+1,z+1,ref isbad)-basey;
                    sss[3] = ground_avg(basey,height,x+1,z,ref isbad)-basey;
                }

                normals[0] = ground_normal(height,x,z);
                normals[1] = ground_normal(height,x,z+1);
                normals[2] = ground_normal(height,x+1,z+1);
                normals[3] = ground_normal(height,x+1,z);
                   
                // Only blocks at basey that Blockdb marks smoothable are rewritten; isbad is
                // passed as 1 when any corner was clamped.
                Blockid idd = chunks.get_blockid(x+sx,basey,z+sz);
                if (Blockdb.issmooth(idd))
                {
                    chunks.set_block_force(x+sx,basey,z+sz,idd,0,sss,normals,true,0,(short)(isbad?1:0));
                }
            }

            chunks.light_disable = false;

        }

        /// <summary>
        /// Averages height+1 over the 2x2 cells ending at (x,z), ignoring heights of 2 or less,
        /// then clamps to y2..y2+2 and sets isbad when clamping. E.g. heights 10, 10, 11, 0 with y2
        /// 10 average 11, 11, 12 to 11.33, inside the range; with no usable cell the average is 0
        /// and is raised to y2.
        /// </summary>
        float ground_avg(int y2,int[,] height,int x,int z,ref bool isbad)
        {
            float avg = 0;
            int q=0;
            for (int tx = x-1;tx<=x;tx++)
            for (int tz = z-1;tz<=z;tz++)
            {
                if (height[tx,tz]>2)
                {
                    avg += height[tx,tz]+1f;
                    q++;
                }
            }
            if (q>0) {avg /= q;}
            if (avg < y2)
            {
                avg = y2;
                isbad = true;
            }
            if (avg > y2+2)
            {
                avg = y2+2;
                isbad = true;
            }

            return avg;
        }

        /// <summary>
        /// Point in grid coordinates with the cell's height as y.
        /// </summary>
        public Vector3 ground_pnt(int[,] height, int x,int z)
        {
            float y = height[x,z];
            Vector3 pnt = new Vector3((float)x,(float)(height[x,z]),(float)z);

            return pnt;
        }

        public Vector3 ground_pnt(float x,float y,float z)
        {
            Vector3 pnt = new Vector3(x,ground_height(x,y,z),z);
            return pnt;
        }

        /// <summary>
        /// Same four-triangle normal as ground_normal, but sampling live terrain through
        /// ground_height instead of a grid.
        /// </summary>
        public Vec3 ground_normal_xxx(float x,float y,float z)
        {
            Vector3[] pnt = new Vector3[3];
            
            Vector3 normal = new Vector3(0,0,0);
            pnt[0] = ground_pnt(x+1,y,z+1);
            pnt[1] = ground_pnt(x+1,y,z);
            pnt[2] = ground_pnt(x,y,z);
            normal += Glib.get_normal(pnt);

            pnt[0] = ground_pnt(x-1,y,z+1);
            pnt[1] = ground_pnt(x,y,z+1);
            pnt[2] = ground_pnt(x,y,z);
            normal += Glib.get_normal(pnt);

            pnt[0] = ground_pnt(x-1,y,z-1);
            pnt[1] = ground_pnt(x-1,y,z);
            pnt[2] = ground_pnt(x,y,z);
            normal += Glib.get_normal(pnt);

            pnt[0] = ground_pnt(x+1,y,z-1);
            pnt[1] = ground_pnt(x,y,z-1);
            pnt[2] = ground_pnt(x,y,z);
            normal += Glib.get_normal(pnt);

            normal.Normalize();
            Vec3 nrml = new Vec3(normal);

            return nrml;
        }

        /// <summary>
        /// Adds the normals Glib.get_normal gives for four triangles fanning from (x,z) into each
        /// quadrant and normalises the sum; reads cells x-1..x+1 and z-1..z+1.
        /// </summary>
        public Vec3 ground_normal(int[,] height,int x,int z)
        {
            Vector3[] pnt = new Vector3[3];
            
            Vector3 normal = new Vector3(0,0,0);
            pnt[0] = ground_pnt(height,x+1,z+1);
            pnt[1] = ground_pnt(height,x+1,z);
            pnt[2] = ground_pnt(height,x,z);
            normal += Glib.get_normal(pnt);

            pnt[0] = ground_pnt(height,x-1,z+1);
            pnt[1] = ground_pnt(height,x,z+1);
            pnt[2] = ground_pnt(height,x,z);
            normal += Glib.get_normal(pnt);

            pnt[0] = ground_pnt(height,x-1,z-1);
            pnt[1] = ground_pnt(height,x-1,z);
            pnt[2] = ground_pnt(height,x,z);
            normal += Glib.get_normal(pnt);

            pnt[0] = ground_pnt(height,x+1,z-1);
            pnt[1] = ground_pnt(height,x,z-1);
            pnt[2] = ground_pnt(height,x,z);
            normal += Glib.get_normal(pnt);

            normal.Normalize();
            Vec3 nrml = new Vec3(normal);

            return nrml;

        }


        /// <summary>
        /// Gets the chunk holding (x,z) from load_get_chunk, passing a label string, and lets it
        /// find the ground from y.
        /// </summary>
        public float ground_height_smooth(float x,float y,float z)
        {
            Chunk chunk = chunks.load_get_chunk(x,z,"ghsmooth");

            return chunk.find_ground_smooth(x,y,z);
        }

        public float ground_height(float x,float y,float z)
        {
            Chunk chunk = chunks.load_get_chunk(x,z,"groundheight");

            return chunk.find_ground(x,y,z);
        }


        public float ground_height_smoothable(int x,int y,int z)
        {
            Chunk chunk = chunks.load_get_chunk(x,z,"groundheight");

            return chunk.find_ground_smoothable(x,y,z);
        }
    }
}
