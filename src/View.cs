/*
 * Drives the client window. It turns mouse and key input into player look, movement and Reality
 * events, runs the per-frame update and render passes, and handles startup and shutdown. OnLoad
 * prepares files, audio, the three render worlds, block data and the sky, sun and axis things in
 * dxlist. It then calls do_resize, whose logical size the mouse handlers and UI rely on. Each
 * frame, OnUpdateFrame updates the player, frustum, network input and every Vthing before
 * OnRenderFrame draws them, once or twice for stereo. The static ui, client and exit flags are
 * shared with code outside the frame loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;
using JalranoLib;

using balls.server;
using balls.ui;
using System.Runtime.Serialization.Json;
using System.Xml.Linq;

namespace balls {
	public class View
	{
		public View(int x, int y) {
			width = x;
			height = y;
		}
		void render() {
			foreach(Vthing vt in dxlist) {
				vt.render();
			} 
		}
		/// <summary>
		/// Keeps the GL viewport at the real pixel size but gives the worlds and UI a logical size:
		/// width fixed at 800, height scaled by the window's aspect, both times 1.3. Example: a
		/// 1600x900 window gives aspect 0.5625, then 800x450, then 1040x585. Non-positive sizes
		/// return early and keep the previous sizes.
		/// </summary>
		public void do_resize(int width,int height) {
			Loger.log("View: XBUG do_resize {0} {1}", width, height);
			if(width<=0) { return; }
			if(height<=0) { return; }

			float aspect = height/(float)width;
			GL.Viewport(0,0,width,height);
			// screenwidth and screenheight are the divisors translate_mouse uses to map window
			// pixels onto the logical size.
			screenwidth = width;
			screenheight = height;

			width = 800;

			height = (int)(width*aspect);

			float extra = 1.3f;
			width = (int)(width*extra);
			height = (int)(height*extra);
			this.width = width;
			this.height = height;

			// The scene and sky worlds get a perspective projection; only vall2d is resized as an
			// orthographic 2D space.
			vall.vworld.resize(width, height, false);
			vallsky.vworld.resize(width, height, false);
			vall2d.vworld.resize(width, height, true);
			ui.resize(width, height);
		}

		public bool mouseup(int x, int y) {
			Player me = Reality.me;
			if(me!=null) {
				me.setmouse(false, true);
				me.check_spell();
			}
			keyup(Buttons.mouseup);
			return false;
		}
		/// <summary>
		/// Scales window pixels to the logical size set by do_resize; with a 1600-pixel-wide window
		/// and logical width 1040, x = 800 becomes 520.
		/// </summary>
		void translate_mouse(ref int x, ref int y) {
			x = (int)(x/(float)screenwidth * width);
			y = (int)(y/(float)screenheight*height);
		}

		public bool mousedown(int x,int y, bool isleft, bool isright, bool shifted) {
			translate_mouse(ref x, ref y);

			// While the inventory is open, clicks go to the 2D UI instead of the game buttons, and
			// picker_2d's result is returned.
			if(ui.mode_inventory) {
				return picker_2d(x,y,isright,shifted);
			}
			// Any click that is not left is treated as the second mouse button.
			if(isleft) {
				keydown(Buttons.mouse1);
			} else {
				keydown(Buttons.mouse2);
			}
			return false;
		}

		public bool mousemove(int x, int y) {
			translate_mouse(ref x, ref y);
			// The UI's orthographic space has its origin at the bottom, so y is flipped against
			// the logical height.
			ui.drag(x, height-y);
			return true;
		}



		/// <summary>
		/// Turns relative mouse motion into a new look vector, where 500 counts equal one radian: a
		/// raw dx of -50 is negated to 50 and adds 0.1 to facing.
		/// </summary>
		public bool mouseshift(int dx,int dy) {
			Player me = Reality.me;
			// Pitch is clamped just under 90 degrees so the look vector never becomes parallel to
			// the (0,1,0) up vector that Vworld.lookat passes to LookAt.
			float limit = 89.1f/180*(float)Math.PI;

			dx = -dx;

			if(dx==0&&dy==0) { return false; }

			if(me==null) { return false; }
			if(Reality.inworld==false) { return false; }

			// A facing of 1000 marks it as not yet set. On the first move it is derived from the
			// player's current look so the view does not jump: a look of (0,0,-1) gives Atan2 = π,
			// so facing = 2π, which rotates (0,0,-1) back onto itself.
			if(facing == 1000f) {
				facing = (float)(Math.Atan2(me.motion.look.X, me.motion.look.Z)+Math.PI);
				if(facing>2*Math.PI) { facing -= (float)(2*Math.PI); }
			}

			me.mousemove(-dx, dy);
			facing  += (float)(dx/500.0);
			pitch   += (float)(dy/500.0);
			if(facing>2*Math.PI) { facing -= (float)(2*Math.PI); }
			if(facing<-2*Math.PI) { facing += (float)(2*Math.PI); }
			if(pitch>limit) { pitch = limit; }
			if(pitch<-limit) { pitch = -limit; }

			// The look is rebuilt from the two angles: (0,0,-1) is turned about Y by facing, then
			// about the turned X axis by pitch.
			Matrix4 m0 = Matrix4.CreateFromAxisAngle(new Vector3(0,1,0), facing);
			Vector3 v = Vector3.TransformVector(new Vector3(0,0,-1), m0);
			Vector3 axis = Vector3.TransformVector(new Vector3(1,0,0), m0);
			Matrix4 m1 = Matrix4.CreateFromAxisAngle(axis, pitch);
			v = Vector3.TransformVector(v, m1);
			v.Normalize();
			me.motion.look = v;
			Reality.event_fire(PlayerEvent.look);
			return false;
		}

		public static string get_host() { return host; }
		public static void set_host(string h) { host = h; }

		public void keypress(char key) {
			try {
				ui.keypress(key);
			} catch(Exception e) {
				Util.crash(e, "keypress");
				throw e;
			}
		}

		public void text_start() {
			ui.text_start("");
		}

		/// <summary>
		/// The down event fires even with no player; every other button needs one.
		/// </summary>
		public void keydown(Buttons b) {
			Player me = Reality.me;
			if(b==Buttons.down) {
				Reality.event_fire(PlayerEvent.down);
			}
			if(me == null) { return; }
			if(b == Buttons.jump) {
				// isjump stays set until keyup, letting OnUpdateFrame repeat the jump while the
				// key is held.
				isjump = true;
				action_jump();
			}
			if(b == Buttons.mouse1) {
				//reset in mouseup
				if(me.setmouse(true,true)) { return; }
				Reality.event_fire(PlayerEvent.dig);
			}
			if(b == Buttons.mouse2) {
				Reality.event_fire(PlayerEvent.eat);
			}

			if(me != null && b == Buttons.mouse2) {
				do_rightclick(me.selected);
			}
		}
		public void keyup(Buttons b) {
			if(b==Buttons.down) {
				Reality.event_fire(PlayerEvent.stop);
			}
			if(b == Buttons.jump) {
				Reality.event_fire(PlayerEvent.stop);
				isjump = false;
			}
			if(b==Buttons.mouseup) {
				Reality.event_fire(PlayerEvent.mouseup);
			}
		}
		/// <summary>
		/// Detects a double tap: a second call within 200 ms of the previous one switches the
		/// player to running and sends forwardrun. lastfwd starts at DateTime(0), so the first
		/// call's gap is far above 200 ms.
		/// </summary>
		public void action_forward() {
			Player me = Reality.me;
			if(me==null) { return; }

			TimeSpan elap = DateTime.UtcNow - lastfwd;
			Loger.log("action: runing action_forward, elap {0} ", elap.TotalMilliseconds);
			if(elap.TotalMilliseconds<200) {
				me.motion.isrun = true;
				client.send_move("forwardrun");
			} 
			lastfwd = DateTime.UtcNow;
		}

		// runs on GUI thread
		public void action_jump() {
			Player me = Reality.me;
			if(me==null) { return; }

			// Players who can fly get a hint when they press jump twice within 400 ms.
			// done_fly_hint is static, so the hint appears once per process. The View.lastjump
			// timed here is separate from me.lastjump.
			if(me.can_fly()) {
				TimeSpan elap = DateTime.UtcNow - lastjump;
				if(elap.TotalMilliseconds < 400 && !done_fly_hint) {
					done_fly_hint = true;
					Reality.scroll_add("Press 'f' to fly");
				}

				if(me.motion.mode!=MMode.Flying) {
					Reality.event_fire(PlayerEvent.jump);
				} else {
					//go down
					Reality.event_fire(PlayerEvent.fly);
				}
				lastjump = DateTime.UtcNow;
				return;
			}
			//non flying jump
			if ((DateTime.UtcNow - me.lastjump).TotalMilliseconds > JUMP_FREQ) {
				Reality.event_fire(PlayerEvent.jump);
			}
		}

		public void action_number(int x) {
			Player me = Reality.me;
			if(me==null) { return; }
			// Number keys are 1-based and slots 0-based, so key 1 selects slot 0.
			me.sel(x-1);
			ui.do_refresh();
		}

		public void keymoving(int x, int z) {
			Player me = Reality.me;
			if(me == null) { return; }
			if(me.dead) { return; }
			// Releasing forward/back (z of 0) ends the run started by action_forward's double tap.
			if(z==0) {
				me.motion.isrun = false;
			}
			me.motion.uspeed.X = x;
			me.motion.uspeed.Z = z;
			if(x!=0 || z!=0) {
				Reality.unshift();
			}
			Reality.event_fire(PlayerEvent.move);
		}

		public void ui_catapult() {
			ui.mode_inventory = true;
			ui.open_inventory(Reality.var_catapult);
			// Clearing the pending value stops OnUpdateFrame from opening it again on the next
			// frame.
			Reality.var_catapult = null;
		}

		public void move_sun() {
			float t = Reality.world.timeofday();
			float rad;

			// Maps time of day to a rotation about X with rad = 2πt − π/2. For t = 0.25 this gives
			// 0, so the light direction stays (0,200,0); for t = 0.75 it gives π, turning it to
			// (0,-200,0).
			rad = (float)(t*Math.PI*2 - Math.PI/2); 
			Matrix4 m;
			
			m = Matrix4.CreateRotationX(rad);
			// The same rotation moves the sun mesh and the world light, keeping them in step.
			vsun.set_offset(m);
			vsun.upload();

			Vector3 up = new Vector3(0,200,0);

			Reality.vall.vlight.light.direction = Vector3.TransformVector(up, m);
		}

		// runs on GUI thread
		public void OnUpdatePlayer(double elap) {
			Player me = Reality.me;
			if(me==null) { return; }
			if(Reality.inworld&&Reality.me!=null&&me.toy!=null) {
				me.toy.base_motion(elap);
				me.toy.domotion((float)elap, "onupdate thread");
				me.onupdate((float)elap);
			}
		}

		// runs on GUI thread
		public void OnUpdateView(bool isright) {
			// The right stereo eye uses eyepnt_right instead of eyepnt_offset.
			if(isright) {
				view_right();
				return;
			}
			Player me = Reality.me;
			if(me==null) { return; }
			if(Reality.inworld&&me!=null&&me.toy!=null) {
				Vector3 eye = me.motion.eyepnt_offset();
				vall.vworld.lookat(eye, me.motion.look);
				// The sky camera sits at the origin, so the sky turns with the look but never
				// moves with the player.
				vallsky.vworld.lookat(new Vector3(0,0,0), me.motion.look);
			}
		}
		public void view_right() {
			Player me = Reality.me;
			if(me==null) { return; }
			if(Reality.inworld&&me!=null&&me.toy!=null) {
				Vector3 eye = me.motion.eyepnt_right();
				vall.vworld.lookat(eye, me.motion.look);
				vallsky.vworld.lookat(new Vector3(0,0,0), me.motion.look);
			}
		}

		/// <summary>
		/// Steps run in a fixed order, each timed by a Gtime: held-jump repeat and any pending menu
		/// or catapult; then the player's own motion; then frustum and Reality updates; then
		/// network input; then every Vthing, audio and UI. Returns false at its only exit.
		/// </summary>
		public bool OnUpdateFrame(double elap) {
			Player me = Reality.me;
			update1.start();
			// While jump is held, a jump fires at most every JUMP_FREQ ms, and me.lastjump is
			// stamped so action_jump reads the same timer.
			if(isjump && me!=null) {
				if ((DateTime.UtcNow - me.lastjump).TotalMilliseconds > JUMP_FREQ) {
					Reality.event_fire(PlayerEvent.jump);
					me.lastjump = DateTime.UtcNow;
				}
			}

			if(Reality.do_menu!=null) {
				Menu m = Reality.do_menu;
				// do_menu is cleared before the menu opens, so each request is handled once.
				Reality.do_menu = null;
				Loger.log("menu {0}", m.tojson());
				inventory(m);
			}

			Reality.update_frame_start();
			nframe++;
			Vmesh.cleanup();
			Vtexture.cleanup();

			if(Reality.var_catapult!=null) {
				ui_catapult();
			}
			update1.end();

			//OK for update to spawn new stuff
			//BAD for update to mess with existing stuff
			update3.start();
			OnUpdatePlayer(elap);
			update3.end();

			update2.start();
			//update view/projction matrixes
			{
				// The frustum comes from vall's current projection and view and is shared through
				// Reality.frust for the rest of the frame.
				vall.vworld.set_frustrum();
				Reality.frust = vall.vworld.frust;
			}
			Reality.onupdateframe(elap);
			// Ambient runs on frames 1, 21, 41 and so on; move_sun below runs on frames 1, 4, 7
			// and so on.
			if(nframe%20==1) {
				Reality.do_ambient();
			}
			update2.end();

			update4.start();
			client.process_in_run();
			update4.end();

			update5.start();
			if(Reality.world_and_player()) {
				if(nframe%3==1) {
					move_sun();
				}
				//update everyone in the world
				foreach(Vthing t in dxlist) {
					t.OnUpdateFrame(elap);
				}
				if(me!=null) {
					if(me.motion!=null) {
						Audio.place_me(me.motion.at, me.motion.look, new Vector3(0,1,0));
					}
					// Either dirty flag triggers one refresh, and both flags are cleared.
					if(me.ui_dirty || Reality.ui_dirty) {
						me.ui_dirty = false;
						Reality.ui_dirty = false;
						ui.do_refresh();
					}
				}
			}

			// This second check handles Reality.ui_dirty when no world or player is present.
			if(Reality.ui_dirty) {
				Reality.ui_dirty = false;
				ui.do_refresh();
			}

			ui.update(elap);
			Reality.update_frame_end();
			update5.end();
			// start_exit only sets a flag; the exit itself happens here, at the end of a frame on
			// this thread.
			if(startexit) {
				exit();
			}
			return false;
		}

		//main thread
		public static void start_exit() {
			startexit = true;
		}

		/// <summary>
		/// Order matters: the client thread is told to stop and Reality is cleared before the world
		/// servers close. A vote menu then follows a visit, and the start menu follows otherwise.
		/// </summary>
		public static void start_close() { // User has closed the current world in some way?
			Loger.log("view: start_close() -- User has closed the current world in some way =================== ");
			client.start_exit();	// Tells the client thread to close & exit.  Definitely called from localhost & online visits.
			Reality.clear();
			balls.server.World.close_all();	// Stops the world server...  isopen=false etc
			if (Reality.visited != null) {
				balls.ui.Menus.vote_menu();
			} else {
				balls.ui.Menus.start_menu();
			}
		}

		//main thread
		public static void do_exit() {
			// isexit makes repeat calls do nothing; exit uses its own done_exit for the same
			// purpose and also prints timing and stats.
			if(!isexit) {
				balls.server.World.close_all();
				clib.set_exit();
			}
			isexit = true;
		}

		public static void exit_world_only() {
			//server only there should be no world
			balls.server.World.close_all();
		}

		public void exit() { // For client - called from View::OnUnload
			if(!done_exit) {
				Gtime.showall();
				Instats.show();
				client.exit();
				balls.server.World.close_all();
				clib.set_exit();
				done_exit = true;
			}
			isexit = true;
		}

		public void do_rightclick(int x) {
			Player me = Reality.me;
			if(me == null) { return; }
			Blockid b = me.current_blockid();
			Reality.right_click(b);
			ui.do_refresh();
		}

		//don't forget that this runs on a gui thread
		private void render(double elap, bool isright) {
			render1.start();
			Reality.render_frame_start();
			// ClearColor affects later Clear calls, so the colour set after this Clear is the one
			// used from the next frame on.
			GL.Clear(ClearBufferMask.DepthBufferBit | ClearBufferMask.ColorBufferBit);
			GL.ClearColor(Color.FromArgb(119,175,232));
			render1.end();

			render2.start();
			// Vthings draw in dxlist order, which OnLoad fills as sky, sun, then axes; each gets
			// set_world_dirty(true) just before it renders.
			foreach(Vthing t in dxlist) {
				t.set_world_dirty(true);
				t.render();
			}
			render2.end();

			//do not allow dirty flag to spawn, this can be slow
			//because we are loading files.
			//and it should be ok, because we have not moved sinc eupdate
			//(before render4, because do not wrongly do this if changed in renderL2)
			Reality.render(isright);

			render3.start();
			ui.render(elap);
			render3.end();

			//no stuff after here because not gauranteed to run
			//for now, only export updates in render2
			Reality.render_frame_end();
		}

		/// <summary>
		/// In stereo the scene is drawn twice, into the left back buffer and then the right one,
		/// with isright selecting the eye.
		/// </summary>
		public bool OnRenderFrame(double elap) {
			if(Reality.isstereo) {
				GL.DrawBuffer(DrawBufferMode.BackLeft);
				Glib.error_check("view: setbackleft");
				render(elap, false);

				GL.DrawBuffer(DrawBufferMode.BackRight);
				Glib.error_check("view: setbackright");
				render(elap, true);
			} else {
				render(elap, false);
			}
			return true;
		}

		//main thread
		public static void close_inventory() {
			//called from client_world::parseconfig
			if(ui.mode_inventory) {
				ui.mode_inventory = false;
				ui.close_inventory();
			}
		}

		/// <summary>
		/// Escape has three meanings in priority order: respawn a dead player, close an open
		/// inventory, otherwise open it. Only the last returns true.
		/// </summary>
		public bool escape() {
			Player me = Reality.me;
			Loger.log("Escape key pressed.  ");
			if(me!=null) {
				Loger.log("Escape key pressed. me.dead={0}", me.dead);
			}

			if(Reality.world_and_player() && me.dead) {
				Loger.log("Doing respawn");
				client.send_respawn();
				return false;
			} else if(ui.mode_inventory==true) {
				ui.mode_inventory = false;
				ui.close_inventory();
				return false;
			} else {
				inventory();
				return true;
			}
		}
		public void inventory_toggle() {
			ui.set_text_always(false);
			if(ui.mode_inventory) {
				ui.mode_inventory = false;
				ui.close_inventory();
				return;
			}
			inventory();
		}

		//runes on gui thread
		public void inventory() {
			//close scroll when open menu
			Ui.scroll_clear();
			
			ui.mode_inventory = true;
			ui.open_inventory();
		}
		public void inventory(Menu m) {
			ui.mode_inventory = true;
			ui.open_inventory(m);
		}
		/// <summary>
		/// Flips y like mousemove because the UI's origin is at the bottom; it returns true, so
		/// mousedown reports the click as handled.
		/// </summary>
		public bool picker_2d(int mouseX, int mouseY, bool isright, bool isshift) {
			ui.click(mouseX, height-mouseY, isright, isshift);
			return true;
		}

		/// <summary>
		/// A missing or differing version.txt counts as new, which makes OnLoad unpack the bundled
		/// archives.
		/// </summary>
		private bool version_new() {
			string p = Util.homepath("version.txt");
			if(!File.Exists(p)) { return true; }
			string read = File.ReadAllText(p);
			if(read != Reality.version) { return true; }
			return false;
		}

		private void version_update() {
			//unpacking done first
			string p = Util.homepath("version.txt");
			// Written after the unpack attempts even when one failed, since failures are only
			// logged, so the archives are not unpacked again until Reality.version changes.
			File.WriteAllText(p, Reality.version);
		}

		//only after onload returns
		public bool OnLoad(int width, int height) {
			// The thread that runs OnLoad is recorded as Reality.mainthreadid.
			Thread.CurrentThread.Priority = System.Threading.ThreadPriority.AboveNormal;
			Reality.mainthreadid = Thread.CurrentThread.ManagedThreadId;

			// All data lives under a Reality.Product folder in the user's application data; the
			// log and Util's root are set here before any Util.basepath call.
			string my = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
			my = Path.Combine(my, Reality.Product);
			if(!Directory.Exists(my)) {
				Directory.CreateDirectory(my);
			}
			string fpath = Path.Combine(my, Reality.Product+".log");
			Loger.init(fpath);
			Loger.log("onload: Starting game");
			Loger.flush();

			Reality.root = my;
			Util.setroot(my);
			Loger.log("onload: VIEW ONLOAD STARTING - unzipping " + my);
			Loger.flush();
			string found = Path.Combine(my, "base");

			if(version_new()) {
				Loger.log("New version so unzipping blocks,models,sounds");
				Loger.flush();
				string error;
				if(!Util.unzip_blocks("blocks.zip", Util.basepath("blocks"), out error)) {
					Loger.log("Unzip blocks failed {0}", error);
				}
				if(!Util.unzip_blocks("models.zip", Util.basepath("models"), out error)) {
					Loger.log("Unzip blocks failed {0}", error);
				}
				if(!Util.unzip_blocks("sounds.zip", Util.basepath("sounds"), out error)) {
					Loger.log("Unzip sounds failed {0}", error);
				}
				if (!Util.unzip_blocks ("cuboids.zip", Util.basepath ("cuboids"), out error)) {
					Loger.log ("Unzip cuboids failed {0}", error);
				}
				version_update();
			} else {
				Loger.log("Skipping unzip as version already matches");
			}


			Loger.flush();
			Loger.log("onload: VIEW ONLOAD STARTING - unzipping done");
			this.width = width;
			this.height = height;
			Loger.flush();
			Audio.init_context(); Mixing.init(); 
			GL.Viewport(0, 0, width, height);
			Loger.log("OnLoad view resize: {0} {1}", width, height);

			// The three render worlds are loaded before Reality.OnLoad receives them.
			vall.OnLoad(width, height, false);
			vallsky.OnLoad(width, height, false);
			vall2d.OnLoad(width, height, true);
			Loger.log("onload: blocks loading");
			Loger.flush();
			Blockdb.load();

			Loger.log("onload: textures loading");
			Loger.flush();
			Blockdb.loadall();
			Loger.log("onload: textures done");
			Loger.flush();

			Loger.log("onload: REALITY ONLOAD STARTING");
			Loger.flush();
			Reality.OnLoad(vall, vall2d, vallsky);
			Loger.log("onload: REALITY ONLOAD STARTING-DONE");
			Loger.flush();

			Vthing t,p,f;
			t = new Vthing("sky");
			t.set_fog(Reality.nofog);
			Reality.vsky = t;
			Reality.set_sky(true);
			dxlist.Add(t);

			// The sun is a textured shape in the fog thing, drawn in vallsky so it follows the sky
			// camera at the origin; move_sun rotates it through vsun.
			f = new Vthing("fog");
			f.set_fog(Reality.nofog);
			Vshape.sun(f, "blocks/sun.png");
			f.set_diffuse(MyColors.Black);
			f.set_world(this.vallsky);
			dxlist.Add(f);
			vsun = f;

			p = new Vthing("view1");
			Vshape.xyz(p, 30, 30, 30);
			dxlist.Add(p);

			Spell.init();

			// do_resize sets screenwidth and screenheight, which translate_mouse divides by, and
			// the logical size the UI is resized to.
			do_resize(width, height);
			Loger.log("onload: ui load");
			Loger.flush();
			ui.onload();
			Loger.log("onload: DONE");
			Loger.flush();
			return true;
		}

		/// <summary>
		/// ui and client are static, so the static members such as close_inventory and start_close
		/// share them with the instance.
		/// </summary>
		public static Ui ui = new Ui();
		static string host = "";

		public static Client client = new Client();

		/// <summary>
		/// Set by start_exit and acted on at the end of OnUpdateFrame.
		/// </summary>
		static bool startexit = false;
		public static bool isexit = false;
		bool done_exit = false;
		/// <summary>
		/// Minimum gap in milliseconds between jumps.
		/// </summary>
		static int JUMP_FREQ = 300;

		DateTime lastjump = new DateTime(0);
		int width,height;
		int screenwidth, screenheight;

		/// <summary>
		/// Static frame counter used to spread work: ambient every 20 frames, sun every 3.
		/// </summary>
		static int nframe = 0;

		bool isjump = false;

		Vthing vsun;

		DateTime lastfwd = new DateTime(0);
		static bool done_fly_hint = false;

		/// <summary>
		/// Radians, kept within ±89.1 degrees by mouseshift.
		/// </summary>
		float pitch;

		float[] testdata = null;
		void test_cpu() {
			const int n = 4000000;
			if (testdata == null) {
				testdata = new float[n];
			}
			for (int i = 0; i<n; i++) {
				testdata [0] = testdata [i];
			}



		}
		/// <summary>
		/// Section timers for OnUpdateFrame and render; exit prints them through Gtime.showall.
		/// </summary>
		Gtime update1 = new Gtime("update1");
		Gtime update2 = new Gtime("update2");
		Gtime update3 = new Gtime("update3");
		Gtime update4 = new Gtime("update4");
		Gtime update5 = new Gtime("update5");
		Gtime render1 = new Gtime("render1");
		Gtime render2 = new Gtime("render2");
		Gtime render3 = new Gtime("ui.render");
		Gtime render4 = new Gtime("render4");


		/// <summary>
		/// vall holds the scene camera, vallsky the sky camera fixed at the origin, and vall2d the
		/// orthographic UI space.
		/// </summary>
		Vall vall = new Vall();
		Vall vallsky = new Vall();
		Vall vall2d = new Vall();

		/// <summary>
		/// Updated and drawn in list order each frame.
		/// </summary>
		List<Vthing> dxlist = new List<Vthing>();

		/// <summary>
		/// 1000 marks facing as unset until mouseshift derives it from the look vector.
		/// </summary>
		float facing = 1000;
	}
}
