/*
 * Keeps the set of chunks around a player, loads and releases them as the player moves, draws
 * them, and on clients runs a background loop that processes queued chunk updates. load_if_moved
 * calls load_near when the player enters a new 10-unit cell or is flagged stuck. load_near prunes
 * far chunks, loads missing ones within the world's view distance and, on a server, decorates and
 * smooths them. blockview_main runs off the main thread and takes the nearest queued update each
 * pass. onupdateframe drains the uploads queue, and render draws the view list in two passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using Touchless.Vision.Camera;

namespace balls {
	public class BlockView {		
		public void setme(Player me) { this.me = me; }
		public string stats() { return string.Format("bvchunks={0}", chunklist.count()); }		
		Player me;
		/// <summary>
		/// Starts at X=10000 so the first load_if_moved normally lands in a different 10-unit cell
		/// and loads.
		/// </summary>
		Vector3 lastat = new Vector3(10000, 100, 100);		
		int ticker;			
		ChunkList chunklist = new ChunkList();
		int nupdates;
		public bool exit;
		server.UserQue userque;
		server.World world;
		public BlockView(Player me, server.UserQue userque, server.World world) {
			Loger.log("BLOCKVIEW created for {0} CHUNKS {1}",world.wset.name,world.chunks);
			this.me = me;
			this.userque = userque;
			this.world = world;
		}
		
		/// <summary>
		/// Drops chunks whose centre (base plus 7) is more than view radius plus 32 from the player
		/// in the XZ plane, and releases the reference add_view took. With radius 100, a chunk
		/// centre 130 away stays (130 ≤ 132) but one 140 away is dropped.
		/// </summary>
		void prune(int radius) {
			radius += 32;
			int cx = (int)me.motion.at.X;
			int cz = (int)me.motion.at.Z;
			foreach(Chunk c in chunklist.getlist()) {
				int x = c.basex+7;
				int z = c.basez+7;
				double dist = Math.Sqrt(Math.Pow(cx-x,2)+Math.Pow(cz-z,2));
				if(dist > radius) {
					chunklist.remove(c);
					c.freeref();
				}
			}
		}
		
		public void load_if_moved() {
			Player p = me;
			if(null == p) {
				return;
			}
			
			// The integer cast comes before the division, so X 19.9 gives cell 1 and X 20.1 gives
			// cell 2. Moving between them reloads, while movement within a cell does not.
			int ox = (int)lastat.X/10;
			int nx = (int)p.motion.at.X/10;
			int oz = (int)lastat.Z/10;
			int nz = (int)p.motion.at.Z/10;
			if(ox != nx || oz != nz || p.isstuck) {
				load_near();
			}
			// The stuck flag is cleared after handling, so it forces only one reload.
			p.isstuck = false;
			lastat = p.motion.at;
		}
		
		/// <summary>
		/// Each chunk added to the view list gets a reference here, and prune's freeref releases
		/// it.
		/// </summary>
		void add_view(Chunk c) {
			chunklist.add(c,"add_view");
			c.addref();
		}
		public void load_near() {
			int x,z,cx,cz;
			Chunk chunk = null;
			cx = (int)me.motion.at.X;
			cz = (int)me.motion.at.Z;
			int radius = world.viewdistance;
			prune(radius);
			// Walks a square grid in steps of Con.Csize and skips points outside the circle of the
			// view radius.
			for(x = cx-radius; x < cx+radius; x += Con.Csize) 
			for(z = cz-radius; z < cz+radius; z += Con.Csize) {
				double dist = Math.Sqrt(Math.Pow(cx-x,2)+Math.Pow(cz-z,2));
				if(dist > radius) {
					continue;
				}
				chunk = chunklist.find(x,z);
				if(null == chunk) {
					chunk = world.chunks.load_chunk(x,z,"load_near");
					if(chunk != null) {
						add_view(chunk);
					}
									
					// On clients, an unbuilt chunk is requested from the server at most once every
					// 30 seconds, tracked by its requested time.
					if(!world.isserver && !chunk.isbuilt) {
						var tdiff = DateTime.UtcNow.Subtract(chunk.requested);
						if(tdiff.TotalSeconds > 30) {
							View.client.request_chunk(new Vector3i(x,0,z));
							chunk.requested = DateTime.UtcNow;
						}
					}
				} else {
					// Viewed chunks at least 16 inside the edge that are not yet uploaded are
					// queued for a later update.
					if(!world.isserver && dist < radius-16) {
						if(!chunk.uploaded) {
							world.chunks.updates_later.add(chunk,"blockview_near_unbuilt");
						}
					}					
				}
			}
			// Decoration and grass smoothing run only on the server.
			if(!world.isserver) {
				return;
			}
			List<Chunk> clist = chunklist.getlist();
			foreach(Chunk c in clist) {
				x = c.basex+7;
				z = c.basez+7;
				if(!c.decorated) {
					// Decorates only chunks whose centre is within radius minus 17, a tighter ring
					// than the one used for loading.
					if(Math.Sqrt(Math.Pow(cx-x,2)+Math.Pow(cz-z,2)) <= radius-17) {
						world.decorate(c);
					}
				}
			}
		
			foreach(Chunk c in clist) {
				if(!c.inactive && !c.issmoothed) {
					world.smooth_grass(c, "loadneartest");
				}
			}
		}
		public void touch_textures() {
			lock(chunklist) {
				foreach(Chunk c in chunklist.getlist()) {
					c.touch_textures();
				}
			}
		}
		/// <summary>
		/// Textures animate on odd ticks only. The first pass renders every chunk with false, and
		/// the second renders again with true only chunks whose visible_now is set. The counters
		/// add up both passes, so such chunks count twice. Totals go to Reality, and nall is
		/// returned.
		/// </summary>
		public int render() {
			int nall = 0;
			int nvis = 0;
			int nvec = 0;
			bool visnow;
			ticker ++;
			if(ticker%2 == 1) {
				Vtexture.animate_all();
			}
			Reality.tangle.render_start();
			lock(chunklist) {
				foreach(Chunk c in chunklist.getlist()) {
					nvec += c.render(out visnow,false);
					if(visnow) {
						nvis ++;
					}
					nall ++;
				}
				foreach(Chunk c in chunklist.getlist()) {
					if(c.visible_now) {
						nvec += c.render(out visnow,true);
						if(visnow) {
							nvis ++;
						}
						nall ++;
					}
				}
			}
			Reality.bv_nall = nall;
			Reality.bv_nvis = nvis;
			Reality.bv_nvec = nvec;
			return nall;
		}
		
		public void render_late() {
			foreach(Chunk c in chunklist.getlist()) {
				c.render_late();
			}
		}
		/// <summary>
		/// Client-only loop that sleeps 50 ms after an idle pass and 10 ms after one that did work.
		/// Each pass applies light fixes, queues the chunks whose fix returns true, then takes one
		/// chunk from the updates queue.
		/// </summary>
		public void blockview_main() {
			bool didupdate = false;
			if(world.isserver) {
				return;
			}
			try {
				Loger.log("WorldObj: blockview_main: STARTING OK {0}",world.GetHashCode());
				while(!View.isexit) {
					if(exit || world.get_exit()) {
						break;
					}
					if(!didupdate) {
						Thread.Sleep(50);
					} else {
						Thread.Sleep(10);
					}
					didupdate = false;
					
					foreach(Chunk c in world.chunks.fixlights.getlist()) {
						if(c.fixlights(0.05f)) {
							world.chunks.updates.addup(c,"fixlights");
						}
					}
					world.chunks.fixlights.clear();
					int n = 0;
					Chunk first = null;
					lock(world.chunks.updates) {
						ChunkList ql = world.chunks.updates;
						List<Chunk> clist = ql.getlist();
						// This list holds the chunks that need more than a light
						// fix; those are preferred, and only when none exist are the light-only
						// chunks chosen.
						List<Chunk> full_updates = new List<Chunk>();
						foreach(Chunk ch in clist) {
							if(!ch.justlights) {
								full_updates.Add(ch);
							}
						}
						// n counts only full updates and is passed to onupdatethread; it is 0 when
						// a light-only chunk is chosen.
						n = full_updates.Count();
						
						if(full_updates.Count() == 0) {
							full_updates = clist;
						}
						// Picks the smallest me_distance, and on ties keeps the earlier chunk. It
						// is removed under the lock and processed after the lock is released.
						foreach(Chunk ch in full_updates) {
							if(first == null || ch.me_distance < first.me_distance) {
								first = ch;
							}
						}
						if(first != null) {
							ql.remove(first);
						}
					}
					if(first != null) {
						first.onupdatethread(n);
						
						// Throws if the update ran on the main thread; the catch below passes the
						// exception to Util.crash and the loop ends.
						if(Reality.mainthreadid == Thread.CurrentThread.ManagedThreadId) {
							throw new Exception("Chunk update in wrong thread");
						}
						didupdate = true;
					}
					first = null;
				}
			} catch(Exception ex) {
				Util.crash(ex,"blockview_main");
			}
			Loger.log("blockview_main: WorldObj: exiting exit blockview.exit={0} viewisexit={1} hash{2}",exit,View.isexit,world.GetHashCode());
		}
		/// <summary>
		/// Takes the pending uploads and clears the queue under its lock, then calls each chunk's
		/// onupdateframe with Gtime timing.
		/// </summary>
		public void onupdateframe(double elap) {
			nupdates ++;
			List<Chunk> ups = null;
			lock(world.chunks.uploads) {
				ups = world.chunks.uploads.getlist();
				world.chunks.uploads.clear();
			}
			
			Gtime gu = new Gtime("blockviewupdate");
			foreach(Chunk c in ups) {
				gu.start();
				c.onupdateframe(elap);
				gu.end();
			}
		}
	}
}
