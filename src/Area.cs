/*
 * Models integer block boxes and a copied block region that carries named sub-boxes. Area keeps a
 * start and end corner that fix_minmax orders on each axis, and NamedArea pairs one with a name.
 * Cuboid holds the region's blocks in a ChunkDisk and stores named areas relative to the region's
 * minimum corner through add. It rotates or pastes the blocks while remapping those areas, and
 * round-trips itself as JSON text through save_file and load_file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenTK;
using JalranoLib;
using Newtonsoft.Json;

namespace balls
{
	public class Area
	{
		public Vector3i start;
		public Vector3i end;

		/// <summary>
		/// Directions 1 and 3 are exchanged before setdir and other values pass through, so dir 1
		/// maps with setting 3 and dir 2 with setting 2. Only X and Z of each corner go through
		/// translate2; Y is left as is.
		/// </summary>
		public void rotate(int dir, ChunkDisk cd)
		{
			int x ;
			int y;
			int r = dir;
			if (dir == 1)
				r = 3;
			if (dir == 3)
				r = 1;

			cd.setdir(r);
			cd.translate2(start.X, start.Z, out x, out y);
			start.X = x;
			start.Z = y;
			cd.translate2(end.X, end.Z, out x, out y);
			end.X = x;
			end.Z = y;
		}

		/// <summary>
		/// Unlike rotate, dir reaches setdir unchanged, and Z is first shifted by sizez - 1 before
		/// translate; with sizez 10, a corner at Z 4 enters as -5.
		/// </summary>
		public void rotate2(int dir, ChunkDisk cd)
		{
			int x;
			int y;
			cd.setdir(dir);

			cd.translate(start.X,start.Z-cd.sizez +1,out x,out y);
			start.X = x;
			start.Z = y;
			cd.translate(end.X,end.Z-cd.sizez+1,out x,out y);
			end.X = x;
			end.Z = y;

		}

		public Area(Area a)
		{
			start = new Vector3i(a.start);
			end = new Vector3i(a.end);
		}
		public Area(Vector3 start, Vector3 end)
		{			
			// The float corners go through grow_end before being turned into integers, and
			// fix_minmax then orders them.
			Reality.grow_end(ref start, ref end);
			
			this.start = new Vector3i(start,true);
			this.end = new Vector3i(end,true);
			fix_minmax();
		}
		
		public Area(Vector3i start, Vector3i end)
		{			
			this.start = new Vector3i(start);
			this.end = new Vector3i(end);
			fix_minmax();
		}
		
		public Area()
		{
		}
		
		void swap(ref int a, ref int b)
		{
			int c = a;
			a = b;
			b = c;
		}
		
		/// <summary>
		/// Each axis is ordered on its own, so start (5,1,2) and end (3,4,0) become start (3,1,0)
		/// and end (5,4,2).
		/// </summary>
		public void fix_minmax()
		{
			if (start.X > end.X)
				swap(ref start.X,ref end.X);
			if (start.Y > end.Y)
				swap(ref start.Y,ref end.Y);
			if (start.Z > end.Z)
				swap(ref start.Z,ref end.Z);
		}
		
		public Area add( Vector3i at)
		{
			Area a = new Area(start, end);
			a.start+= at;
			a.end+= at;
			return a;
		}
		
		public bool inside(Vector3 v)
		{
			bool ret = Glib.inside(v,start.tovec3(), end.tovec3());
			return ret;
		}
	}
	
	public class NamedArea
	{
		public string name;
		public Area area;
		
		public NamedArea()
		{
		}
		public NamedArea(NamedArea na)
		{
			name = na.name;
			area = new Area(na.area);
		}
		public NamedArea(string name, Area area)
		{
			this.name = name;
			this.area = area;
			Loger.log("Adding named area {0} {1} {2}",name,area.start,area.end);
		}


	}




	public class Cuboid
	{
		public ChunkDisk chunkdisk;
			
		public string name;
		public Area cuboid;
		public Vector3i origin;
		public List<NamedArea> list = new List<NamedArea>();

		/// <summary>
		/// Marked JsonIgnore, so the snapshot taken by save_named never reaches the saved file.
		/// </summary>
		[JsonIgnore]
		List<NamedArea> save = new List<NamedArea>();

		public Cuboid()
		{
		}

		/// <summary>
		/// Areas are rebuilt as new Area objects, while chunkdisk is assigned as is.
		/// </summary>
		public Cuboid clone()
		{
			Cuboid nc = new Cuboid();
			nc.chunkdisk =    chunkdisk;
			nc.name = name;
			nc.cuboid = new Area(cuboid.start, cuboid.end);
			if (origin != null)
				nc.origin = new Vector3i(origin);

			foreach (NamedArea na in list)
			{
				nc.list.Add(new NamedArea(na.name, new Area(na.area.start,na.area.end)));

			}
			return nc;
		}

		public void save_named()
		{
			save = new List<NamedArea>();
			foreach (NamedArea na in list)
			{
				save.Add(new NamedArea(na));
			}
		}
		
		/// <summary>
		/// Refills list with copies of the last snapshot; with no earlier save_named call the list
		/// ends up empty.
		/// </summary>
		public void restore_named()
		{
			list.Clear();
			foreach (NamedArea na in save)
			{
				list.Add(new NamedArea(na));
			}
		}
		
		/// <summary>
		/// Named areas are mapped before chunkdisk.rotate runs, so they go through the chunk disk
		/// as it stood before turning.
		/// </summary>
		public void rotate(int photodir)
		{
			foreach(NamedArea na in list)
			{
				na.area.rotate(photodir, chunkdisk);
			}
			chunkdisk.rotate(photodir);
		}

		public void rotate_areas_paste(int photodir)
		{
			foreach(NamedArea na in list)
			{
				na.area.rotate2(photodir, chunkdisk);
			}
		}

		/// <summary>
		/// origin is recorded even when there is nothing to paste. After the blocks land, the areas
		/// stay relative to the cuboid and are only turned to the paste direction by rotate2.
		/// </summary>
		public void paste(balls.server.World w, Vector3i at, int direction, bool erasefirst)
		{
			origin = at;
			
			if (chunkdisk == null)
			{
				Reality.scroll_add_silent("No cuboid in paste buffer currently");
				return;
			}
			
			Loger.log("Cuboid paste occurring. {0} {1} {2}",
			          chunkdisk.sizex,
			          chunkdisk.sizey,
			          chunkdisk.sizez);

			chunkdisk.apply_private(new Vector3i(at),  w.chunks, erasefirst, direction);

			rotate_areas_paste(direction);


		}
		
		/// <summary>
		/// Rebases an area into cuboid-local coordinates by subtracting the cuboid's minimum
		/// corner. For example, cuboid start (10,0,20) and end (4,5,30) give a minimum of (4,0,20),
		/// so an area starting at (6,1,22) is stored at (2,1,2). A name already in list has its
		/// area replaced in place; otherwise a new entry is appended.
		/// </summary>
		public void add(string name, Area a, bool raw)
		{
			Area a2 = new Area(a.start, a.end);
			Area box = new Area(cuboid.start, cuboid.end);
			box.fix_minmax();
			Loger.log("cuboid, adding area {0} {1} fiddle {2} cuboid_start {3} end={4} origin {5}", a2.start, a2.end, box.start, cuboid.start, cuboid.end, origin);
			if (raw == false)
			{
				a2.start -= box.start;
				a2.end   -= box.start;
			}
			else
			{
				a2.start -= box.start;
				a2.end   -= box.start;
			}
			Loger.log("cuboid, adding area {0} {1}", a2.start, a2.end);
			foreach(NamedArea na in list)
			{
				if (na.name == name)
				{
					na.area = a2;
					return;
				}
			}
			list.Add(new NamedArea(name, a2));
		}
		
		public void save_file(string fname)
		{
			string k = ToString();

			if (Directory.Exists(JalranoLib.clib.pathonly(fname)) == false)
				Directory.CreateDirectory(JalranoLib.clib.pathonly(fname));
			
			File.WriteAllText( fname, k);
		}

		/// <summary>
		/// Returns null when the file is missing, and the loaded name is replaced by one taken from
		/// the file name.
		/// </summary>
		static public Cuboid load_file(string fname)
		{
			Loger.log("cuboid: load_file ({0})",fname);
			if (File.Exists(fname) == false)
			{
				Loger.log("Unable to find cuboid file {0}",fname);
				
				return null;
			}
			string a = File.ReadAllText(fname);
			Cuboid c = FromString(a);
			
			c.name = name_only(fname);
			return c;
		}
		
		
		/// <summary>
		/// ".blk" and anything after it are cut only when found past the first character, so
		/// "castle.blk" gives "castle".
		/// </summary>
		public static string name_only(string name)
		{
			string b = name.name_only();

			int f = b.IndexOf(".blk");
			if (f > 0)
				b = b.Substring(0,f);

			return b;
		}

		public override string ToString()
		{			
			
			string k = JsonConvert.SerializeObject(this);
			
			return k;
		}
		
		static public Cuboid FromString(string s)
		{			
			Cuboid e = JsonConvert.DeserializeObject<Cuboid>(s);
			return e;
		}
		
		/// <summary>
		/// "castle" becomes "cuboids/castle.blk" before clib.work resolves it.
		/// </summary>
		static public string path(string x)
		{
			if (x.Contains(".blk") == false)
				x = x + ".blk";
			x = "cuboids/" + x;
			x = clib.work(x);
			return x;
		}
		
	}
}
