/*
 * Shared static state and entry points for a block-world client that can also run headless as a
 * cloud or LAN server. Other code reads and writes the current world, local player, block view,
 * selection, cuboids, sounds and the hint and chat queues through this one class. OnLoad builds
 * the visual side, starts the LAN discovery thread and shows the login form; after that
 * onupdateframe and render run each frame on the visual thread, and the inrender flag lets
 * clear_most wait for them before it tears a world down. Player input goes through place_block,
 * right_click, select and do_fire, which change chunks locally and send EventBag messages through
 * View.client. server_run is the separate headless loop that reports to the web service under
 * ROOTURL, loads assigned worlds, uploads them and restarts when idle, or announces the world on
 * the LAN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK;
using System.Speech.Synthesis;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Web;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using Ionic.Zlib;
using Ionic.Zip;
using JalranoLib;
using balls.world;
using Shared;
using balls.server;


using TcpLib;
using balls.lib;
using balls.ui;
namespace balls
{
    public class Reality
    {
	public static string version = "1.225";
        public static HostEntry visited;
        public static int monster_recent;
        public static int monster_total;
        public static int monster_max;
        public static int MONSTERFAR = 48;
        public static int MONSTERMAX = 30;
        public static int GROWTIME = 200;
        /// <summary>
        /// With the default GROWTIME of 200 this is 200 - 200/4 = 150, so GROWFULL sits three
        /// quarters of the way through a full growth cycle; GROWTREE takes the whole 200.
        /// </summary>
        public static int GROWFULL = Reality.GROWTIME - Reality.GROWTIME / 4;
        public static int GROWTREE = Reality.GROWTIME;
        /// <summary>
        /// OnLoad gives fog a start at FOGLEVEL and a depth of 15, while nofog is pushed out to
        /// 10000, far beyond the default view distance of 80, so it hardly shows.
        /// </summary>
        public static LightFog fog = new LightFog();
        public static LightFog nofog = new LightFog();
        /// <summary>
        /// The webcam's atx and aty readings are turned into head offsets by gethead and getshift,
        /// and pulled back toward the centre by unshift.
        /// </summary>
        public static HeadTrack.MyWebcam webcam = new HeadTrack.MyWebcam();
        public static bool isstereo = false;
        /// <summary>
        /// Set each update by gethead from the webcam reading: 0 means the head is centred, and a
        /// reading of 0 or 100 gives -0.5 or +0.5.
        /// </summary>
        public static float headshift = 0f;
        public static float headshifty = 0f;
        public static string start_progress;
        public static float player_height;
        public static int mainthreadid;
        public static string transport_host;
        public static string login_token;
        public static int hubs_load;
        public static Audio ambient_sound = new Audio();
        public static Audio ambient_music = new Audio();
        public static bool showing_mouse = true;
        public static GlobSettings gsettings;
        public static Menu do_menu;
        public static string root;
        public static bool have_users_world;
        public static bool maybe_assigned;
        /// <summary>
        /// server_state is the state string that report_state sends to the web service;
        /// returned_state keeps the service's answer when it did not assign a world, and "idle"
        /// there also sets bounce_isidle.
        /// </summary>
        public static string server_state = "idle";
        public static string returned_state = "idle";
        /// <summary>
        /// Comma-separated hub hosts that choose_hub picks from; set_config and set_hubs can
        /// replace the default.
        /// </summary>
        public static string hubs = "m1.buildhub.example";
        /// <summary>
        /// Set just before an upload or a restart in server_run and server_restart, and cleared
        /// again whenever report_state gets any response back.
        /// </summary>
        public static bool bounce_connections;
        public static bool bounce_isidle;
        public static WorldList wlist = new WorldList();
        /// <summary>
        /// Base of every web service URL built below; set_config replaces it when the config has a
        /// rooturl entry.
        /// </summary>
        public static string ROOTURL = "http://www.buildhub.example/";
        /// <summary>
        /// Used in the LAN announcement and in the host string that get_state and report_state send
        /// to the web service.
        /// </summary>
        public static int port = 2000;
        public static string Product = "BTale";
        private static List<Gesture> glist = new List<Gesture>();
        public static int VIEWDISTANCE = 80;
        /// <summary>
        /// With VIEWDISTANCE at 80, fog starts at 65 and the initial cutoff is 96; view_trim later
        /// overwrites cutoff with 56 or 80.
        /// </summary>
        public static float FOGLEVEL = Reality.VIEWDISTANCE - 15;
        public static float cutoff = Reality.VIEWDISTANCE + 16;
        /// <summary>
        /// Half the edge of the sky box that set_sky builds, from -160 to +160 on each horizontal
        /// axis.
        /// </summary>
        public static int maxview = 160;
        public static Audio sound2 = new Audio();
        public static Audio sound3 = new Audio();
        /// <summary>
        /// These Gtime timers are only created in OnLoad, so OnLoad has to run before onupdateframe
        /// uses them.
        /// </summary>
        private static Gtime gonupdate;
        private static Gtime gtime1;
        private static Gtime gtime2;
        private static DateTime lastswing;
        public static bool refresh_start_menu;
        public static bool in_start_menu;
        private static Gtime gtime3;
        /// <summary>
        /// need_refresh asks onupdateframe to call View.ui.do_refresh on its next pass;
        /// need_refresh_at forces one more refresh when it falls due, and starts at
        /// DateTime.MinValue so the first update refreshes.
        /// </summary>
        public static bool need_refresh;
        public static DateTime need_refresh_at;

        /// <summary>
        /// True while a world is live; render, onupdateframe, do_motion and the input paths check
        /// it, and clear_most sets it false before waiting for the frame to finish.
        /// </summary>
        public static bool inworld = false;

        public static string hubregion = "us";
        public static UserInfo uinfo = new UserInfo("nobody");
        /// <summary>
        /// Only initialised in OnLoad when istangled is already true.
        /// </summary>
        public static Tangle tangle = new Tangle();
        public static bool istangled = false;
        public static Frustrum frust;
        public static int nvchunk;
        /// <summary>
        /// isfill and isreplace are one-shot flags: the next place_block while a selection is in
        /// use fills the selection box, replacing only matching blocks when isreplace is set, and
        /// then clears both.
        /// </summary>
        public static bool isfill;
        public static bool isreplace;
        public static Chunk here;
        public static bool ishub;
        public static Vthing vstringv;
        public static BlockView blockview;
        public static View view;
        public static Extra var_catapult;
        public static Extra extra_modified;
        public static int render_nmesh;
        public static int render_nvec;
        public static int bags_shown;
        public static int bags_total;
        public static int bags_shown_real;
        public static int bags_total_real;
        public static Vthing vsky;
        /// <summary>
        /// Last sky state drawn; render rebuilds the sky only when the day or night result differs
        /// from it.
        /// </summary>
        private static bool wasday;
        /// <summary>
        /// select_start and select_end are the two corners of the selection being dragged;
        /// sel_donestart means the first corner is fixed and the rubber band is live; sel_inuse
        /// lasts until a fill or paste ends the selection.
        /// </summary>
        private static Vector3 select_start;
        private static Vector3 select_end;
        private static bool sel_donestart;
        private static bool sel_inuse;
        public static bool iscloud;
        /// <summary>
        /// Set for the length of render and onupdateframe, so clear_most can spin until neither is
        /// touching the world it is about to clear.
        /// </summary>
        public static bool inrender;
        public static Worlds worlds;
        /// <summary>
        /// Background thread that runs the block view's main loop, started by setup_blockview.
        /// </summary>
        private static Thread bthread;
        public static Thread uthread;
        private static Vthing vparticles;
        public static balls.server.World world;
        private static Speak speaker = new Speak();
        /// <summary>
        /// Music volume is this base value times volume_music, so a music setting of 100 gives
        /// 0.009.
        /// </summary>
        private static float MUSIC_VOLUME = 0.009f;
        public static HostList hostlist = new HostList();

        /// <summary>
        /// Shortens the visible distance: with the default VIEWDISTANCE of 80, trimming gives
        /// (int)(80 * 0.7) = 56, and untrimming restores 80.
        /// </summary>
        public static void view_trim(bool yes)
        {
            if (yes)
            {
                Reality.cutoff = (float)((int)((double)Reality.VIEWDISTANCE * 0.7));
            }
            else
            {
                Reality.cutoff = (float)Reality.VIEWDISTANCE;
            }
        }

        private static balls.server.Server server = new balls.server.Server();

        /// <summary>
        /// True only when a world is live and the local player has been bound by setup_me2.
        /// </summary>
        public static bool world_and_player()
        {
            if (Reality.inworld && Reality.me != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps a short de-duplicated history of hints: an exact repeat is ignored, and when a
        /// ninth distinct hint arrives the oldest is dropped, so at most eight are held.
        /// </summary>
        public static void hints_add(string x)
        {
            List<string> list = Reality.hintlist;
            // Locked because hints_get copies the list from another caller while hints can be
            // added here.
            lock (list)
            {
                foreach (string current in Reality.hintlist)
                {
                    if (current == x)
                    {
                        return;
                    }
                }
                Reality.hintlist.Add(x);
                if (Reality.hintlist.Count<string>() > 8)
                {
                    Reality.hintlist.RemoveAt(0);
                }
            }
        }

        public static bool islocal = false;
        public static DateTime last_refresh;
        public static int bv_nall;
        public static int bv_nvis;
        public static int bv_nvec;
        public static Gcube block_lookat;
        public static int counter_chunks;
        public static Thread visual_thread;
        public static Area current_selection;
        public static Cuboid current_cuboid;
        public static Cuboid pasted_cuboid;
        public static Cuboid undo_cuboid;
        public static Vector3i undo_at;
        public static bool iserase = false;
        public static int erase_size = 1;

        /// <summary>
        /// Adds a LAN server found by find_servers to the world list, keyed by its "ip:port"
        /// string, and flags the start menu to be rebuilt; a key that is already there is only
        /// logged.
        /// </summary>
        public static void server_add(string hostip, string name)
        {
            WorldInfo worldInfo = Reality.worlds.findname(hostip);
            if (worldInfo != null)
            {
                Loger.log("server_add already exists", new object[0]);
                return;
            }
            Reality.worlds.add(hostip, "", hostip, false, false, "", true);
            Reality.refresh_start_menu = true;
            Loger.log("server_add: queueing start_menu uipdate", new object[0]);
        }

        /// <summary>
        /// Multicasts "<port>|<hostname>|<name>", the announcement find_servers reads.
        /// </summary>
        public static void announce(string name)
        {
            new TcpLib.UdpSend("239.192.100.42", "5542", "1", "1", string.Format("{0}|{1}|{2}", Reality.port, TcpLib.Tcp.get_hostname(), name));
        }

        /// <summary>
        /// Runs on its own thread, started in OnLoad, and listens on the same multicast group and
        /// port that announce sends to, until View.isexit is set.
        /// </summary>
        public static void find_servers()
        {
            TcpLib.UdpRecv udpRecv = new TcpLib.UdpRecv("239.192.100.42", "5542");
            Loger.log("udp: find_servers: listening for udp packets", new object[0]);
            while (!View.isexit)
            {
                // Polls once a second; a null read means no packet was waiting on this pass.
                Thread.Sleep(1000);
                if (udpRecv != null)
                {
                    string ip;
                    string msg = udpRecv.read();
                    if (msg != null)
                    {
                        ip = udpRecv.ip();
                        Loger.log("udp: Recevied message {0} from {1}", new object[]
					{
						msg,
						ip
					});
                        // A message "2000|hostA|My World" splits into port, hostname and name;
                        // with fewer than three parts it is dropped, and a sender with this
                        // machine's own hostname is skipped so a host does not list itself.
                        string[] parts = msg.Split("|".ToCharArray());
                        if (parts.Count<string>() > 2)
                        {
                            if (parts[1] != TcpLib.Tcp.get_hostname())
                            {
                                // The entry is keyed by the packet's source address joined to the
                                // announced port, for example a sender at address A announcing
                                // 2000 becomes "A:2000".
                                Reality.server_add(string.Format("{0}:{1}", ip, parts[0]), parts[2]);
                            }
                            else
                            {
                                Loger.log("Ignoring udp message from me {0}", new object[]
							{
								msg
							});
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Sets one of the four volume channels from a percent string; null or empty counts as 100,
        /// so a setting that was never stored plays at full volume.
        /// </summary>
        public static void set_volume(string name, string val)
        {
            if (val == null)
            {
                val = "100";
            }
            if (val == "")
            {
                val = "100";
            }
            // For example "75" becomes 0.75; a name that matches none of the four channels changes
            // nothing, though the sounds below are still recomputed.
            float level = (float)((double)clib.nice_atoi(val) / 100.0);
            if (name == "music")
            {
                Reality.volume_music = level;
            }
            if (name == "interaction")
            {
                Reality.volume_interaction = level;
            }
            if (name == "monsters")
            {
                Reality.volume_monsters = level;
            }
            if (name == "talk")
            {
                Reality.volume_talk = level;
            }
            // Every call recomputes all derived volumes from the current channels: interaction
            // 0.75 gives sound2 0.45 and sound3 0.225, and music 0.75 gives 0.009 * 0.75 =
            // 0.00675.
            Reality.ambient_music.volume = Reality.MUSIC_VOLUME * Reality.volume_music;
            Reality.sound2.volume = Reality.volume_interaction * 0.6f;
            Reality.sound3.volume = Reality.volume_interaction * 0.3f;
            Reality.start_music();
        }
        /// <summary>
        /// Inverse of set_volume, truncating to a whole percent: 0.755 becomes "75"; an unknown
        /// name gives "99".
        /// </summary>
        public static string get_volume(string name)
        {
            if (name == "music")
            {
                return string.Format("{0}", (int)(Reality.volume_music * 100f));
            }
            if (name == "interaction")
            {
                return string.Format("{0}", (int)(Reality.volume_interaction * 100f));
            }
            if (name == "monsters")
            {
                return string.Format("{0}", (int)(Reality.volume_monsters * 100f));
            }
            if (name == "talk")
            {
                return string.Format("{0}", (int)(Reality.volume_talk * 100f));
            }
            return "99";
        }
        public static float volume_music = 1f;
        public static float volume_monsters = 1f;
        public static float volume_interaction = 1f;
        public static float volume_talk = 1f;

        /// <summary>
        /// Points the clib library at the home folder, which is created if missing, and starts its
        /// log files there; a null home uses a folder under the user's ApplicationData.
        /// </summary>
        public static void clib_setup(string home)
        {
            if (home == null)
            {
                // A null home falls back to ApplicationData/BTale.
                home = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BTale");
            }
            clib.set_product("BTale");
            clib.create_path_if(home);
            clib.set_work(home);
            Util.setroot(home);
            clib.set_log(home);
            clib.set_tmp(home);
            clib.init_log_files();
            // Debug output is switched on only around the two startup messages and off again
            // before normal logging starts.
            clib.set_debug(true);
            clib.imsg("Logging home {0}", new object[]
		{
			clib.log_file("imsg.log")
		});
            clib.imsg("Starting {2} Version {0} Build {1}", new object[]
		{
			clib.Version(),
			clib.Build(),
			clib.Product_Name()
		});
            clib.set_debug(false);
            clib.log_idle();
        }
        /// <summary>
        /// Loads the ini file and lets it override the hub list and web service base; an absent or
        /// empty entry keeps the built-in default.
        /// </summary>
        public static void set_config(string configfile)
        {
            Reality.ini.load(configfile);
            if (!string.IsNullOrEmpty(Reality.ini.get("hubs")))
                Reality.hubs = Reality.ini.get("hubs");
            // The web service address is a setting; the literal ROOTURL stays the default.
            string rooturl = Reality.ini.get("rooturl");
            if (!string.IsNullOrEmpty(rooturl))
                Reality.ROOTURL = rooturl;
        }


        public static void set_cloud(bool x)
        {
            Reality.iscloud = x;
        }
        /// <summary>
        /// Throttles refresh requests to at most one per 100 ms; a request inside that window is
        /// dropped, not delayed.
        /// </summary>
        public static void que_refresh_limit(string whence)
        {
            TimeSpan timeSpan = DateTime.UtcNow.Subtract(Reality.last_refresh);
            if (timeSpan.TotalMilliseconds > 100.0)
            {
                Reality.que_refresh(whence);
                Reality.last_refresh = DateTime.UtcNow;
            }
        }
        /// <summary>
        /// Only raises the flag; the refresh itself happens on the next onupdateframe, and whence
        /// is not used.
        /// </summary>
        public static void que_refresh(string whence)
        {
            Reality.need_refresh = true;
        }

        public static void help_toggle()
        {
            View.ui.toggle_text();
        }
        /// <summary>
        /// Jumps the client world forward half a day, for example by 600 when day_length is 1200,
        /// and copies the new time to the in-process server world when there is one so both agree.
        /// </summary>
        public static void show_server()
        {
            Reality.world.world_time += Reality.world.day_length / 2f;
            if (balls.server.World.world_server == null)
            {
                return;
            }
            balls.server.World.world_server.world_time = Reality.world.world_time;
        }

        /// <summary>
        /// Returns a snapshot copy taken under the lock, so callers can iterate it while hints_add
        /// keeps changing the original.
        /// </summary>
        public static List<string> hints_get()
        {
            List<string> list = new List<string>();
            List<string> obj_ = hintlist;
            lock (obj_)
            {
                foreach (string current in hintlist)
                {
                    list.Add(current);
                }
            }
            return list;
        }

        public static string path(string fname)
        {
            return Path.Combine(Reality.root, fname);
        }

        /// <summary>
        /// Loads the saved world list from worlds.dat under root and rescans it; root has to be set
        /// first.
        /// </summary>
        public static void load_worlds()
        {
            Reality.worlds = balls.world.Worlds.load(Reality.root + "/worlds.dat");
            Reality.worlds.scan();
        }

        public static void settings_set(string var, string val)
        {
            Reality.gsettings.settings_set(var, val);
        }

        public static string settings_get(string var)
        {
            return Reality.gsettings.settings_get(var);
        }

        /// <summary>
        /// Reads the four channels from the global settings, so load_settings must have run; OnLoad
        /// calls them in that order.
        /// </summary>
        public static void load_volume()
        {
            Reality.set_volume("music", Reality.settings_get("music"));
            Reality.set_volume("interaction", Reality.settings_get("interaction"));
            Reality.set_volume("monsters", Reality.settings_get("monsters"));
            Reality.set_volume("talk", Reality.settings_get("talk"));
        }

        /// <summary>
        /// Stores each channel back as a whole percent string that load_volume and set_volume can
        /// read again.
        /// </summary>
        public static void save_volume()
        {
            Reality.settings_set("music", Reality.get_volume("music"));
            Reality.settings_set("interaction", Reality.get_volume("interaction"));
            Reality.settings_set("monsters", Reality.get_volume("monsters"));
            Reality.settings_set("talk", Reality.get_volume("talk"));
        }

        public static void load_settings()
        {
            Reality.gsettings = balls.world.GlobSettings.load(Reality.root + "/settings.dat");
        }



        private static void start_music()
        {
            Vector3 at = new Vector3(0f, 0f, 0f);
            Reality.ambient_music.play("sounds/ambient_music.ogg", at, true, true);
        }
	public static int acl;
        /// <summary>
        /// One-time setup of the visual side, called on the rendering thread: that thread is
        /// registered with Vmesh and raised in priority, and the three Vall scenes (3D, 2D and sky)
        /// are stored for the rest of the class.
        /// </summary>
        public static void OnLoad(Vall v, Vall v2, Vall vsky)
        {
            // fog follows the configured view distance while nofog is pushed far out; render and
            // the world pick which one to use.
            Reality.fog.fog = Reality.FOGLEVEL;
            Reality.fog.fogdepth = 15f;
            Reality.nofog.fog = 10000f;
            Reality.nofog.fogdepth = 10f;
            Reality.gonupdate = new Gtime("blockviewupdate");
            Reality.gtime1 = new Gtime("reality_gtime1");
            Reality.gtime2 = new Gtime("reality_gtime2");
            Reality.gtime3 = new Gtime("reality_gtime3");
            Loger.log("reality:onload: starting Version {0}", new object[]
		{
			Reality.version
		});
            Vmesh.set_thread(Thread.CurrentThread.ManagedThreadId);
            Reality.visual_thread = Thread.CurrentThread;
            Reality.visual_thread.Priority = ThreadPriority.AboveNormal;
            Reality.vall = v;
            Reality.vall2d = v2;
            Reality.vallsky = vsky;
            Reality.ambient_music.volume = Reality.MUSIC_VOLUME;
            Reality.start_music();
            // selbox is a unit wire cube that do_motion later resizes to the targeted block and
            // moves onto it.
            Reality.selbox = new Vthing("selbox");
            Vshape.wirecube(Reality.selbox, new Vector3(0f, 0f, 0f), new Vector3(1f, 1f, 1f));
            Reality.selbox.set_texture(Vtexture.findadd("blocks/brick.png"));
            Reality.selbox.upload();
            Loger.log("reality:onload: worlds", new object[0]);
            Reality.load_worlds();
            // LAN discovery runs in the background for the whole session; it stops only when
            // View.isexit is set.
            Thread thread = new Thread(new ThreadStart(Reality.find_servers));
            thread.Start();
            // Settings are loaded before volume and the webcam check because both read values from
            // gsettings.
            Reality.load_settings();
            Reality.load_volume();
            if (Reality.settings_get("webcam") == "true")
            {
                Reality.webcam.start(0);
            }
            Reality.bfont = new Bfont();
            Reality.vstringv = new Vthing("vstring");
            // A fixed 3D text string placed 40 units up, drawn each frame by render through
            // vstringv.
            Reality.vstring = new Vstring(Reality.vstringv, Reality.bfont, "3D TEST = abcdefghijklmnopqrstuvwxyz Helo Bob, quick save the duck", new Vector3(0f, 40f, 0f), new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f), 1f);
            if (Reality.istangled)
            {
                Reality.tangle.init(Matrix4.Identity, false, 2200000);
            }
            Loger.log("reality:onload: login_form", new object[0]);
            // The login form is shown last, once worlds, settings, fonts and sounds are ready.
            Menus.login_form("");
            Loger.log("reality:onload: Done", new object[0]);
            Loger.log("reality: onload: stereo is {0}", new object[]
		{
			Reality.isstereo
		});
        }
        public static Bfont bfont;
        public static Vstring vstring;

        /// <summary>
        /// Saves a full screenshot under screen/ named by UTC day, month and time, and a 160x120
        /// copy as screen/small.png, which save_cuboid uses as the cuboid's thumbnail.
        /// </summary>
        public static void save_screenshot(Bitmap bmp)
        {
            string fname = Reality.path(string.Format("screen/screen_{0}.png", DateTime.UtcNow.ToString("dd-M-HH-mm-ss")));
            if (!Directory.Exists(fname.path_only()))
            {
                Directory.CreateDirectory(fname.path_only());
            }
            bmp.Save(fname, ImageFormat.Png);
            Bitmap image = Gutil.bitmap_resize(bmp, 160, 120);
            image.Save(Reality.path("screen/small.png"), ImageFormat.Png);
            Reality.me.toy.sound.play("sounds/photo.wav", Reality.me.motion.at);
            // The facing at the time of the shot becomes the rotation that save_cuboid applies, so
            // a cuboid is saved as it was seen in the photo.
            Reality.photo_direction = Glib.dir(Reality.me.motion.look);
            // After new_cuboid_cb asks for a screenshot, this shot completes the save with the
            // thumbnail it needs.
            if (Reality.cuboid_save_needed)
            {
                Reality.cuboid_save_needed = false;
                Reality.save_cuboid(true);
                Reality.scroll_add("Cuboid saved");
            }
        }

        public static void cuboids_menu()
        {
            Menus.cuboid_menu();
        }

        public static bool iscuboidedit()
        {
            if (Reality.current_cuboid == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Binds the local player. The first player seen becomes me and starts the block view;
        /// later, a different object with the same username replaces me and the block view is moved
        /// to it; any other player is ignored.
        /// </summary>
        public static void setup_me2(Player p)
        {
            // Once a local player exists, a deleted player object never replaces it.
            if (p.deleted && Reality.me != null)
            {
                return;
            }
            if (Reality.me == null)
            {
                Reality.me = p;
                Reality.me.isplayer = true;
                Reality.me.toy.isme = true;
                Reality.setup_blockview(Reality.me);
                Reality.world.players_show();
                return;
            }
            if (p.username == Reality.me.username)
            {
                if (p != Reality.me)
                {
                    Reality.me = p;
                    Reality.me.toy.isme = true;
                    Reality.me.isplayer = true;
                    Reality.setup_blockview_me(Reality.me);
                    return;
                }
                Reality.me.toy.isme = true;
                Reality.me.isplayer = true;
            }
        }

        private static void setup_me()
        {
        }

        /// <summary>
        /// Creates the block view for the player and loads the area around them before starting the
        /// background thread, so the thread starts with chunks already loaded; inworld is set only
        /// after that.
        /// </summary>
        private static void setup_blockview(Player me)
        {
            Reality.blockview = new BlockView(me, null, Reality.world);
            Reality.blockview.load_if_moved();
            Reality.bthread = new Thread(new ThreadStart(Reality.blockview.blockview_main));
            Reality.bthread.Start();
            Reality.inworld = true;
        }
        /// <summary>
        /// Load test: starts n test clients against one hub and then runs the test window, which
        /// blocks this thread until the window closes.
        /// </summary>
        public static void start_tclient(int n)
        {
            Tclient[] clients = new Tclient[n];
            Testwindow testwindow = new Testwindow();
            string host = Reality.ini.get("tclient_host");
            if (string.IsNullOrEmpty(host))
                host = "m1.buildhub.example:2000";
            for (int i = 0; i < n; i++)
            {
                clients[i] = new Tclient(i);
                // Every test client connects to the same hub, tclient_host in the config file.
                // Application.Run blocks until the test window closes.
                clients[i].Start(host, "hub");
            }
            Application.Run(testwindow);
        }
        public static void setup_blockview_me(Player me)
        {
            Reality.blockview.setme(me);
        }

        /// <summary>
        /// Picks a random hub, using only as many hubs as the reported load supports, at 50 load
        /// per hub. With hubs "a,b,c" and a load of 120 the cap is 2, so only a or b can be
        /// returned; with a load of 30 the cap is 0, which is raised to 1 so a is always chosen.
        /// </summary>
        public static string choose_hub()
        {
            // RemoveEmptyEntries drops blanks such as the trailing comma that set_hubs leaves
            // after cutting off "load=".
            string[] hublist = Reality.hubs.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            Random rng = new Random();
            int nhubs = hublist.Count<string>();
            int cap = Reality.hubs_load / 50;
            Loger.log("choose_hub max={0} hubs_load={1} hubs={2}", new object[]
		{
			nhubs,
			cap,
			Reality.hubs
		});
            if (cap < nhubs)
            {
                nhubs = cap;
            }
            if (nhubs == 0)
            {
                nhubs = 1;
            }
            int pick = rng.Next(nhubs);
            Loger.log("choose_hub returning {0}", new object[]
		{
			hublist[pick]
		});
            return hublist[pick];
        }

        /// <summary>
        /// Opens a fresh client-side world for realm 0 and marks it live before the client thread
        /// starts logging in, so world data arriving from the host has somewhere to go.
        /// </summary>
        public static void connect_host_world(string host, string worldname)
        {
            Loger.log("connect_host_world {0}", new object[]
		{
			host
		});
            Reality.world = balls.server.World.world_open_server("visual_reality", "", false, "", "", 0);
            Reality.world.vall = Reality.vall;
            Reality.setup_me();
            Reality.inworld = true;
            Loger.log("set inworld true, {0}", new object[]
		{
			Reality.inworld
		});
            Loger.log("connect_host_world {0} -- starting client thread to login...", new object[]
		{
			host
		});
            View.client.Start(host, worldname);
        }
        /// <summary>
        /// Replaces the client world with one for the new realm and clears me, so the next player
        /// object from the server is bound again by setup_me2.
        /// </summary>
        public static void change_realm(int realm)
        {
            Loger.log("change_realm called {0}", new object[]
		{
			realm
		});
            Reality.world = balls.server.World.world_open_server("visual_reality", "", false, "", "", realm);
            Reality.world.vall = Reality.vall;
            Reality.me = null;
            Reality.inworld = true;
            Loger.log("change_realm: set inworld true, {0}", new object[]
		{
			Reality.inworld
		});
        }


        public static void clear()
        {
            if (Reality.islocal)
            {
                Reality.stop_server = true;
            }
            Reality.clear_most();
            Reality.islocal = false;
        }

        /// <summary>
        /// Leaves the current world. inworld goes false first so no new frame starts world work,
        /// then it waits until any running render or update clears inrender before the world and
        /// block view are told to exit.
        /// </summary>
        public static void clear_most()
        {
            Loger.log("clear_most occurring - set inworld false", new object[0]);
            Reality.inworld = false;
            while (Reality.inrender)
            {
                Thread.Sleep(1);
            }
            if (Reality.world != null)
            {
                Reality.world.clear();
                Reality.world.set_exit();
            }
            Reality.world = null;
            if (Reality.blockview != null)
            {
                Reality.blockview.exit = true;
            }
            Reality.blockview = null;
            // The one-second pause gives the world and block view threads time to see their exit
            // flags before the references are collected and me is cleared.
            Thread.Sleep(1000);
            GC.Collect();
            Reality.me = null;
            Loger.log("clear_most finished", new object[0]);
        }

        /// <summary>
        /// Connects to the pending transport target, with "*" as the world name, and clears it so
        /// do_transport is not triggered again on the next frame.
        /// </summary>
        public static void transport()
        {
            Reality.connect_host_world(Reality.transport_host, "*");
            Reality.transport_host = null;
        }
        /// <summary>
        /// Allows the server to run again and starts listening only on the first call; later calls
        /// only clear stop_server.
        /// </summary>
        public static void start_local_server()
        {
            Reality.stop_server = false;
            if (!Reality.done_listen)
            {
                Reality.server.listen();
                Reality.done_listen = true;
            }
        }

        public static void set_worlds(string hubsx)
        {
            Reality.wlist = WorldList.FromString(hubsx);
        }

        /// <summary>
        /// Splits an optional load suffix off the hub list: "a,b,load=120" sets hubs_load to 120
        /// and hubs to "a,b,"; without "load=" the load stays as it was.
        /// </summary>
        public static void set_hubs(string hubsx)
        {
            int idx = hubsx.IndexOf("load=");
            if (idx >= 0)
            {
                Reality.hubs_load = clib.atoi(hubsx.Substring(idx + 5));
                hubsx = hubsx.Substring(0, idx);
            }
            Reality.hubs = hubsx;
            Loger.log("set_hubs load={0} {1}", new object[]
		{
			Reality.hubs_load,
			Reality.hubs
		});
        }

        public static void got_pass(string u)
        {
        }

        public static void got_user(string u)
        {
            Reality.input("Password: ", new Action<string>(Reality.got_pass));
        }

        /// <summary>
        /// Copies the gestures so later changes to the caller's list do not change what the UI was
        /// given.
        /// </summary>
        public static void show_spell(List<Gesture> list)
        {
            Reality.glist = new List<Gesture>();
            foreach (Gesture current in list)
            {
                Reality.glist.Add(current);
            }
            View.ui.show_spell(Reality.glist);
        }

        /// <summary>
        /// Short-lived particle toys, moved and aged in onupdateframe; every access is under a lock
        /// on this list.
        /// </summary>
        public static List<Toy> particles = new List<Toy>();

        public static void particles_add(Toy t)
        {
            List<Toy> obj_ = Reality.particles;
            lock (obj_)
            {
                Reality.particles.Add(t);
            }
        }

        /// <summary>
        /// hintlist holds the last eight distinct hints for display; hintque is the FIFO of hints
        /// still to be shown, read with hint_next.
        /// </summary>
        public static List<string> hintlist = new List<string>();
        private static List<string> hintque = new List<string>();

        /// <summary>
        /// Takes the oldest queued hint, or null when the queue is empty.
        /// </summary>
        public static string hint_next()
        {
            List<string> obj_ = Reality.hintque;
            lock (obj_)
            {
                if (Reality.hintque.Count<string>() == 0)
                {
                    return null;
                }
                string result = Reality.hintque.ElementAt(0);
                Reality.hintque.RemoveAt(0);
                return result;
            }
        }
        public static int hint_count()
        {
            List<string> obj_ = Reality.hintque;
            int count;
            lock (obj_)
            {
                count = Reality.hintque.Count<string>();
            }
            return count;
        }

        private static List<string> scroll = null;
        /// <summary>
        /// Strips a leading bracketed tag and a speaker name before speech: "[12:00] Bob: hello"
        /// becomes "Bob: hello" after the "]" and then " hello" after the first ":". A tag at index
        /// 0 is kept, and a "]" at the very end makes Substring throw, which is caught and the text
        /// is returned as it stood.
        /// </summary>
        private static string say_cleanup(string msg)
        {
            try
            {
                int idx = msg.IndexOf("]");
                if (idx > 0)
                {
                    msg = msg.Substring(idx + 2);
                }
                idx = msg.IndexOf(":");
                if (idx > 0)
                {
                    msg = msg.Substring(idx + 1);
                }
                return msg;
            }
            catch (Exception ex)
            {
                Loger.log("Say exception {0}", new object[]
			{
				ex.Message
			});
                return msg;
            }
        }

        /// <summary>
        /// Adds a chat line, speaks it at the talk volume and asks for a UI refresh; null or empty
        /// text does nothing.
        /// </summary>
        public static void scroll_add(string msg)
        {
            int i = 1;
            if (msg == null)
            {
                return;
            }
            if (msg.Length == 0)
            {
                return;
            }
            Reality.speaker.volume = Reality.volume_talk;
            Loger.log("scroll_add {0}", new object[]
		{
			msg
		});
            // A line that starts with "Amser:" and has more after it is spoken with voice 0,
            // everything else with voice 1.
            if (msg.Length > 6 && msg.Substring(0, 6) == "Amser:")
            {
                i = 0;
            }
            Reality.speaker.say(i, Reality.say_cleanup(msg));
            if (Reality.scroll == null)
            {
                Reality.scroll = new List<string>();
            }
            List<string> obj_ = Reality.scroll;
            lock (obj_)
            {
                Reality.scroll.Add(msg);
            }
            Reality.que_refresh("scroll_add");
        }
        /// <summary>
        /// Same as scroll_add but nothing is spoken, and null or empty text is queued as it is.
        /// </summary>
        public static void scroll_add_silent(string msg)
        {
            Loger.log("scroll_add {0}", new object[]
		{
			msg
		});
            if (Reality.scroll == null)
            {
                Reality.scroll = new List<string>();
            }
            List<string> obj_ = Reality.scroll;
            lock (obj_)
            {
                Reality.scroll.Add(msg);
            }
            Reality.que_refresh("scroll_add");
        }
        /// <summary>
        /// Deletes the thumbnail so the next cuboid save needs a fresh screenshot; a failure is
        /// logged and ignored.
        /// </summary>
        public static void clear_screnshot()
        {
            try
            {
                File.Delete(Reality.path("screen/small.png"));
            }
            catch (Exception ex)
            {
                Loger.log("Ignore exception deleting small.png", new object[]
			{
				ex.Message
			});
            }
        }

        /// <summary>
        /// Saves the current cuboid to the cuboids folder under root. A name "house" becomes
        /// cuboids/house.blk; a name that already contains ".blk" is kept as it is.
        /// </summary>
        public static void save_cuboid(bool do_screen)
        {
            if (Reality.current_cuboid == null)
            {
                return;
            }
            string fname = Reality.current_cuboid.name;
            if (fname == null || fname.Length == 0)
            {
                Reality.scroll.Add("FAILED: First name the cuboid");
                return;
            }
            // A save that asks for a screenshot fails with a chat line when no thumbnail is
            // waiting.
            if (do_screen && !File.Exists(Reality.path("screen/small.png")))
            {
                Reality.scroll.Add("FAILED: You must take a screen shot before saving");
                return;
            }
            if (!fname.Contains(".blk"))
            {
                fname += ".blk";
            }
            fname = "cuboids/" + fname;
            fname = Reality.path(fname);
            Loger.log("Saving {0}", new object[]
		{
			fname
		});
            if (do_screen)
            {
                // The thumbnail is copied next to the file and then removed, so every save with a
                // screen needs a fresh shot. The folder is made first, as save_file does.
                fname.path_only().create_path_if();
                File.Copy(Reality.path("screen/small.png"), Utable.pngname(fname), true);
                File.Delete(Reality.path("screen/small.png"));
            }
            Cuboid cuboid = Reality.current_cuboid;
            // The blocks are snapshotted from the live world first; the named areas are then
            // saved, the cuboid is rotated by the screenshot's facing for the file, and
            // restore_named puts the areas back after writing.
            Reality.current_cuboid.chunkdisk = new ChunkDisk(Reality.world.chunks, cuboid.cuboid.start, cuboid.cuboid.end);
            Reality.current_cuboid.save_named();
            Reality.current_cuboid.rotate(Reality.photo_direction);
            Reality.current_cuboid.save_file(fname);
            Reality.current_cuboid.restore_named();
            Reality.me.toy.sound.play("sounds/floop.wav", cuboid.cuboid.end.tovec3());
            Loger.log("SAVE_CUBOID FINISHED OK", new object[0]);
        }

        public static void set_sel(Cuboid c)
        {
            Reality.current_cuboid = c;
        }

        /// <summary>
        /// Adds a named area, lower-cased and trimmed, from the current selection to the current
        /// cuboid, then saves the cuboid without needing a screenshot.
        /// </summary>
        public static void new_area_cb(string x)
        {
            Cuboid cuboid = Reality.current_cuboid;
            x = x.ToLower();
            x = x.Trim();
            if (cuboid == null)
            {
                Reality.scroll_add("First paste the cuboid");
                return;
            }
            Loger.log("Save new area {0} {1} ", new object[]
		{
			Reality.current_selection.start,
			Reality.current_selection.end
		});
            Area area = new Area(Reality.current_selection);
            // The selection corners are shrunk by one on each axis before storing, the same
            // adjustment new_cuboid_cb makes for its "all" area.
            area.end.X--;
            area.end.Y--;
            area.end.Z--;
            cuboid.add(x, area, false);
            Reality.save_cuboid(false);
        }

        private static bool cycle_enable;
        private static DateTime cycle_at;
        private static int cycle_i;
        private static NamedArea cycle_area;
        private static bool cuboid_save_needed;
        /// <summary>
        /// Starts showing the pasted cuboid's named areas one by one; onupdateframe moves to the
        /// next every six seconds until the list runs out.
        /// </summary>
        public static void cycle_start()
        {
            if (Reality.pasted_cuboid == null)
            {
                Reality.scroll_add("pasted_cuboid null");
                return;
            }
            if (Reality.pasted_cuboid.list == null)
            {
                Reality.scroll_add("pasted_cuboid.list null");
                return;
            }
            Reality.cycle_enable = true;
            Reality.cycle_i = 0;
        }

        /// <summary>
        /// Makes a new cuboid from the current selection with an "all" area covering it, removes
        /// any old thumbnail and asks for a screenshot; save_screenshot then does the save because
        /// cuboid_save_needed is set.
        /// </summary>
        public static void new_cuboid_cb(string x)
        {
            x = x.ToLower();
            x = x.Trim();
            if (Reality.current_selection == null)
            {
                Loger.log("No current selection, failed new_cuboid_cb", new object[0]);
                return;
            }
            Reality.current_cuboid = new Cuboid();
            Reality.current_cuboid.cuboid = Reality.current_selection;
            Reality.current_cuboid.name = x;
            Area area = new Area(Reality.current_cuboid.cuboid);
            area.end.X--;
            area.end.Y--;
            area.end.Z--;
            Reality.current_cuboid.add("all", area, true);
            Reality.clear_screnshot();
            Reality.scroll_add("Now take a screenshot, f2");
            Reality.cuboid_save_needed = true;
        }

        public static void load_cuboid(string x)
        {
            Reality.current_cuboid = Cuboid.load_file(x);
        }

        /// <summary>
        /// Loads a cuboid by name from the cuboids folder under the clib work directory, adding
        /// ".blk" unless the name already contains it.
        /// </summary>
        public static void load_name_cb(string x)
        {
            if (!x.Contains(".blk"))
            {
                x += ".blk";
            }
            x = "cuboids/" + x;
            x = clib.work(x);
            Loger.log("Loading {0}", new object[]
		{
			x
		});
            Reality.load_cuboid(x);
        }

        /// <summary>
        /// A line of typed text goes to a pending input callback if there is one, and the callback
        /// is cleared after it runs; otherwise it is sent to the server as a UserTyped event.
        /// </summary>
        public static void user_typed(string x)
        {
            Loger.log("Reality: user_typed: {0}", new object[]
		{
			x
		});
            if (Reality.input_cb != null)
            {
                Reality.input_cb(x);
                Reality.input_cb = null;
                return;
            }
            View.client.send_eventbag(new EventBag(EventID.UserTyped, x));
        }

        private static Action<string> input_cb;
        /// <summary>
        /// Shows a prompt and stores the callback that user_typed hands the next typed line to; a
        /// second call before any typing replaces the first callback.
        /// </summary>
        public static void input(string prompt, Action<string> fn)
        {
            Reality.input_cb = fn;
            View.ui.set_input(prompt);
        }

        /// <summary>
        /// Takes the oldest chat line for display, or null when nothing has been added yet or the
        /// queue is empty.
        /// </summary>
        public static string scroll_next()
        {
            if (Reality.scroll == null)
            {
                return null;
            }
            List<string> obj_ = Reality.scroll;
            string result;
            lock (obj_)
            {
                if (Reality.scroll.Count<string>() == 0)
                {
                    result = null;
                }
                else
                {
                    string current = Reality.scroll[0];
                    Reality.scroll.RemoveAt(0);
                    result = current;
                }
            }
            return result;
        }

        /// <summary>
        /// Shows a hint in chat and queues it once for display; if the same text is already queued
        /// it returns early, so the history and refresh steps below are skipped.
        /// </summary>
        public static void hint_show(string msg)
        {
            Reality.scroll_add(msg);
            List<string> obj_ = Reality.hintque;
            lock (obj_)
            {
                foreach (string current in Reality.hintque)
                {
                    if (msg == current)
                    {
                        return;
                    }
                }
                Reality.hintque.Add(msg);
                Loger.log("Added to hintque {0} {1}", new object[]
			{
				Reality.hintque.Count<string>(),
				msg
			});
            }
            Reality.hints_add(msg);
            Reality.que_refresh("hint_show");
        }

        public static DateTime frame_start;
        public static DateTime frame_end;
        public static DateTime update_start;
        public static DateTime update_end;
        public static void unresponsive_crash()
        {
            DateTime.UtcNow.Subtract(Reality.update_start);
        }
        public static void render_frame_start()
        {
            Reality.frame_start = DateTime.UtcNow;
            TimeSpan timeSpan = Reality.frame_start.Subtract(Reality.frame_end);
        }

        /// <summary>
        /// Logs any frame that took longer than 16 ms between render_frame_start and this call.
        /// </summary>
        public static void render_frame_end()
        {
            Reality.frame_end = DateTime.UtcNow;
            TimeSpan timeSpan = Reality.frame_end.Subtract(Reality.frame_start);
            if (timeSpan.TotalMilliseconds > 16.0)
            {
                Loger.log("Render_frame took {0} milliseconds", new object[]
			{
				timeSpan.TotalMilliseconds
			});
            }
        }
        public static void update_frame_start()
        {
            Reality.update_start = DateTime.UtcNow;
        }

        /// <summary>
        /// Logs any update longer than 30 ms, measured from update_frame_start.
        /// </summary>
        public static void update_frame_end()
        {
            Reality.update_end = DateTime.UtcNow;
            TimeSpan timeSpan = Reality.update_end.Subtract(Reality.update_start);
            if (timeSpan.TotalMilliseconds > 30.0)
            {
                Loger.log("Update_frame took {0} milliseconds", new object[]
			{
				timeSpan.TotalMilliseconds
			});
            }
        }
        public static void ui_catapult(Extra e)
        {
            Reality.var_catapult = e;
        }

        /// <summary>
        /// Sets a grey ambient light of level f on the 3D scene; set_fixedlight sets the lamp level
        /// separately.
        /// </summary>
        public static void set_sunlight(float f)
        {
            Reality.vall.vlight.light.ambient = new Vector4(f, f, f, 1f);
        }

        public static void set_fixedlight(float f)
        {
            Reality.vall.vlight.light.lamplevel = f;
        }
        public static Vector3 transform(Vector3 pnt)
        {
            return pnt * 2f;
        }
        /// <summary>
        /// Rebuilds the sky box for day or night and sets the matching fog colour, with the box
        /// spanning -maxview to +maxview; nothing happens until vsky has been created.
        /// </summary>
        public static void set_sky(bool day)
        {
            if (Reality.vsky == null)
            {
                return;
            }
            Reality.vsky.init();
            if (day)
            {
                Reality.vall.vlight.light.fog = new Vector4(0.46f, 0.67f, 0.9f, 1f);
                Vshape.skybox_files(Reality.vsky, -Reality.maxview, -Reality.maxview, Reality.maxview, Reality.maxview, "blocks/plain_sky", false);
            }
            else
            {
                Reality.vall.vlight.light.fog = new Vector4(0.105882354f, 0.101960786f, 0.09411765f, 1f);
                Vshape.skybox_files(Reality.vsky, -Reality.maxview, -Reality.maxview, Reality.maxview, Reality.maxview, "blocks/stars", true);
            }
            Reality.vsky.set_diffuse(MyColors.Black);
            Reality.vsky.set_world(Reality.vallsky);
        }

        /// <summary>
        /// Touches the block view, world and UI textures, but only while a world is live.
        /// </summary>
        public static void touch_textures()
        {
            if (Reality.inworld)
            {
                if (Reality.blockview != null)
                {
                    Reality.blockview.touch_textures();
                }
                if (Reality.world != null)
                {
                    Reality.world.touch_textures();
                }
                View.ui.touch_textures();
            }
        }

        public static bool need_prune;
        /// <summary>
        /// Prunes textures only when at least 140 are allocated; render clears need_prune either
        /// way.
        /// </summary>
        public static void do_prune()
        {
            if (Mtexture.nallocated() < 140)
            {
                return;
            }
            Multi.prune();
        }
        public static bool intextmode = false;
        private static bool lastdead = false;
        /// <summary>
        /// Marks the UI dirty whenever the local player's dead state differs from the last one
        /// seen, so death and respawn each redraw the UI once.
        /// </summary>
        private static void check_dead()
        {
            if (Reality.me == null)
            {
                return;
            }
            if (Reality.me.dead != Reality.lastdead)
            {
                Reality.lastdead = Reality.me.dead;
                Reality.ui_dirty = true;
                Loger.log("Updating UI because dead state changed", new object[0]);
            }
        }

        private static bool done_listen = false;
        public static Vall vall;
        private static bool world_isgame = false;
        public static bool stop_server;
        public static bool istrial;
        public static Vall vall2d;
        public static Vall vallsky;
        public static bool isserver;
        public static Player me;
        public static bool ui_dirty;
        private static int photo_direction;
        public static Vthing vground;
        public static Vthing cracking;

        /// <summary>
        /// Draws one frame: queued face and texture reloads run first, then the view is updated for
        /// this eye (isright for the right eye), the sky is switched when day changes, and the
        /// world, block view, text, local player, particles, sprites, crack overlay and selection
        /// boxes are drawn in that order.
        /// </summary>
        public static void render(bool isright)
        {
            if (Reality.need_prune)
            {
                Reality.do_prune();
            }
            Reality.need_prune = false;
            Reality.check_dead();
            Bag.do_faceque();
            Multi.do_reload_queue();
            Multi.do_reload_queue2();
            // From here until the end inrender is true, which holds clear_most back while the
            // world is still being drawn.
            Reality.inrender = true;
            Reality.view.OnUpdateView(isright);
            // The timers are created on the first frame only.
            if (Reality.gv1 == null)
            {
                Reality.gv1 = new Gtime("world.render");
                Reality.gv2 = new Gtime("blockview.render");
                Reality.gv3 = new Gtime("blockview.render_late");
                Reality.gv4 = new Gtime("world.render_render");
                Reality.gv5 = new Gtime("render_misc");
            }
            Reality.gv1.start();
            if (Reality.inworld)
            {
                bool day = Reality.world.isday();
                // Inside space the sky stays in its day form whatever the world clock says.
                if (Reality.world.inspace())
                {
                    day = true;
                }
                if (day != Reality.wasday)
                {
                    Reality.wasday = day;
                    Reality.set_sky(day);
                }
            }
            // Mesh counters are reset so render_nmesh and render_nvec count only this frame.
            Vmesh.nmesh = 0;
            Vmesh.nvec = 0;

            if (Reality.inworld)
            {
                if (Reality.inworld)
                {
                    Reality.world.render();
                    Reality.world.render_late();
                }
                Reality.gv1.end();
                Reality.gv2.start();
                if (Reality.blockview != null)
                {
                    Reality.nvchunk = Reality.blockview.render();
                }
                Reality.gv2.end();
                Reality.gv3.start();
                if (Reality.blockview != null)
                {
                    Reality.blockview.render_late();
                }
                Reality.vstringv.render();
                if (Reality.inworld && Reality.me != null)
                {
                    Reality.world.render_me();
                }
                Reality.gv3.end();
                Reality.gv5.start();
                // Particles, sprites, cracks and selection boxes are drawn only once onupdateframe
                // has created vparticles, so they are skipped before the first in-world update.
                if (Reality.vparticles != null)
                {
                    Reality.vparticles.render();
                    Reality.sprites.onrender();
                    if (Reality.cracking != null)
                    {
                        Reality.cracking.upload();
                        Reality.cracking.render();
                    }
                    // The single-block box is hidden in erase mode, where the erase cube is shown
                    // instead through selbig.
                    if (!Reality.iserase)
                    {
                        Reality.selbox.render();
                    }
                    if (Reality.selbig != null)
                    {
                        Reality.selbig.render();
                    }
                    Reality.gv5.end();
                    Reality.render_nmesh = Vmesh.nmesh;
                    Reality.render_nvec = Vmesh.nvec;
                }
            }
            Reality.inrender = false;
        }

        /// <summary>
        /// Digging goes to do_fire; every other event goes to the local player, if there is one.
        /// </summary>
        public static void event_fire(PlayerEvent e)
        {
            if (e == PlayerEvent.dig)
            {
                do_fire();
                return;
            }
            if (Reality.me != null)
            {
                Reality.me.event_fire(e);
            }
        }

        /// <summary>
        /// Handles a swing or shot. It returns false only for a jetpack, and true otherwise, even
        /// when the action was held back by a cooldown or had no bullet.
        /// </summary>
        public static bool do_fire()
        {
            Loger.log("dofire: isstereo floag {0}", new object[]
		{
			Reality.isstereo
		});
            Blockid blockid = Reality.me.current_blockid();
            if (blockid == Blockid.Jetpack)
            {
                return false;
            }
            // Any repeat within 100 ms is rejected, a sword needs 200 ms, and a gun needs its own
            // gun_speed; a rejected attempt calls setmouse(false, false).
            TimeSpan timeSpan = DateTime.Now.Subtract(Reality.lastswing);
            if (timeSpan.TotalMilliseconds < 100.0)
            {
                Reality.me.setmouse(false, false);
                return true;
            }
            if (Blockdb.issword(blockid))
            {
                if (timeSpan.TotalMilliseconds < 200.0)
                {
                    Reality.me.setmouse(false, false);
                    return true;
                }
                // The swish is only played when notouch is false, but a sword swing is still sent
                // either way.
                if (!Reality.me.notouch())
                {
                    Reality.me.toy.sound.play("sounds/swish.wav", Reality.me.motion.at);
                }
            }
            if (Blockdb.isgun(blockid))
            {
                Loger.log("dofire: isgun true", new object[0]);
                if (timeSpan.TotalMilliseconds < (double)Blockdb.gun_speed(blockid))
                {
                    Reality.me.setmouse(false, false);
                    return true;
                }
                // A gun whose holder has notouch set, or that has run out of bullets, returns
                // before the cooldown is reset and before a Swing is sent; an empty gun plays the
                // empty click instead.
                if (Reality.me.notouch())
                {
                    return true;
                }
                if (!Reality.me.gun_use_bullet())
                {
                    Reality.me.toy.sound.play("sounds/gunempty.wav", Reality.me.motion.at);
                    return true;
                }
                Loger.log("dofire: play gun sound", new object[0]);
                Reality.me.toy.sound.play(Blockdb.gun_sound(blockid), Reality.me.motion.at);
            }
            // The cooldown clock is reset only when a Swing is actually sent to the server.
            Reality.lastswing = DateTime.Now;
            View.client.send_eventbag(new EventBag(EventID.Swing, Reality.me.motion));
            return true;
        }

        public static void place_creature()
        {
            Reality.place_creature(Reality.me.motion.at, Reality.me.motion.look);
        }
        /// <summary>
        /// A fireball costs 0.02 magic and needs strictly more than that, so exactly 0.02 left
        /// cannot fire.
        /// </summary>
        public static void fire()
        {
            if (Reality.me.magic > 0.02f)
            {
                Reality.me.magic -= 0.02f;
                Reality.fire(Reality.me.motion.at, Reality.me.motion.look);
            }
        }
        public static void fire_file()
        {
            Reality.fire_file(Reality.me.motion.at, Reality.me.motion.look);
        }

        /// <summary>
        /// Gives the player's height, the height above the ground under them and the block they
        /// stand on, or "none" with no player.
        /// </summary>
        public static string player_info()
        {
            if (Reality.me == null)
            {
                return "none";
            }
            return string.Format("{0} {1} {2} ", new object[]
		{
			Reality.me.motion.at.Y,
			Reality.me.motion.at.Y - Reality.me.ground_heightf(Reality.me.motion.at),
			Reality.me.standing_on()
		});
        }

        public static void do_walking()
        {
            if (!Reality.inworld)
            {
                return;
            }
            if (Reality.me == null)
            {
                return;
            }
            Reality.me.do_walking(false);
        }

        private static Vector3 best_ambient_pos = default(Vector3);
        /// <summary>
        /// Finds the nearest moving water or lava near the player and plays its ambient loop there.
        /// </summary>
        public static void do_ambient()
        {
            if (!Reality.inworld)
            {
                return;
            }
            if (Reality.me == null)
            {
                return;
            }
            float best = 1000f;
            int x = (int)Reality.me.motion.at.X;
            int y = (int)Reality.me.motion.at.Y;
            int z = (int)Reality.me.motion.at.Z;
            // The scan covers x-6 to x+5 on each axis, 12 cells per side, because the loops stop
            // before the upper bound.
            int radius = 6;
            int x0 = x - radius;
            int y0 = y - radius;
            int z0 = z - radius;
            int x1 = x + radius;
            int y1 = y + radius;
            int z1 = z + radius;
            Blockid blockid = Blockid.Air;
            x = x0;
            while (x < x1)
            {
                y = y0;
                while (y < y1)
                {
                    z = z0;
                    while (z < z1)
                    {
                        Blockid b = Reality.world.chunks.get_blockid(x, y, z);
                        if (Blockdb.iswatermoving(b) || Blockdb.islava(b))
                        {
                            Vector3 diff = new Vector3((float)x, (float)y, (float)z);
                            diff -= Reality.me.motion.at;
                            float length = diff.Length;
                            if (best > length)
                            {
                                best = length;
                                Reality.best_ambient_pos = new Vector3((float)x, (float)y, (float)z);
                                blockid = b;
                            }
                        }
                        z++;
                    }
                    y++;
                }
                x++;
            }
            // best_ambient_pos is kept from earlier calls, so when nothing is found this frame the
            // distance is measured to the last source heard.
            Vector3 offset = Reality.best_ambient_pos - Reality.me.motion.at;
            if (blockid != Blockid.Air && (double)offset.Length < 10.0)
            {
                if (Blockdb.iswater(blockid))
                {
                    Reality.ambient_sound.play("sounds/ambient_water.wav", Reality.best_ambient_pos, false, false);
                    return;
                }
                Reality.ambient_sound.play("sounds/ambient_lava.wav", Reality.best_ambient_pos, false, false);
                return;
            }
            else
            {
                // A source between 10 and 20 units away leaves the current sound as it is; past 20
                // it is stopped.
                if ((double)offset.Length > 20.0)
                {
                    Reality.ambient_sound.stop("ambient");
                    return;
                }
            }
        }

        /// <summary>
        /// Moves to another host: the client is stopped, all worlds are closed, the pause lets them
        /// finish, the current world is cleared and the pending transport_host is then connected.
        /// </summary>
        private static void do_transport()
        {
            Loger.log("do_transport: set_exit ", new object[0]);
            View.client.set_exit();
            Loger.log("do_transport: close down all worlds", new object[0]);
            balls.server.World.close_all();
            Loger.log("do_transport: set_exit2", new object[0]);
            Thread.Sleep(1000);
            Loger.log("do_transport: set_exit3", new object[0]);
            Reality.clear();
            Loger.log("do_transport: set_exit4", new object[0]);
            Reality.transport();
            Loger.log("do_transport: set_exit5", new object[0]);
        }

        private static void set_sounds()
        {
            if (Reality.me != null && Reality.me.toy != null)
            {
                Reality.me.toy.sound.volume = Reality.volume_interaction * 0.6f;
            }
        }

        /// <summary>
        /// Turns the webcam reading into offsets from the centre: a reading of 50 gives 0, and 100
        /// gives 0.5.
        /// </summary>
        public static void getshift(out float dx, out float dz)
        {
            dx = (float)(Reality.webcam.atx / 100.0) - 0.5f;
            dz = (float)(Reality.webcam.aty / 100.0) - 0.5f;
        }
        /// <summary>
        /// Pulls the reading 10% of the way toward 50: 100 becomes 95, 0 becomes 5, and 50 stays
        /// 50.
        /// </summary>
        public static void unshift()
        {
            Reality.webcam.atx = 5.0 + Reality.webcam.atx * 9.0 / 10.0;
            Reality.webcam.aty = 5.0 + Reality.webcam.aty * 9.0 / 10.0;
        }

        private static void gethead()
        {
            if (Reality.webcam != null)
            {
                Reality.headshift = (float)(Reality.webcam.atx / 100.0) - 0.5f;
                Reality.headshifty = (float)(Reality.webcam.aty / 100.0) - 0.5f;
            }
        }
        /// <summary>
        /// Per-frame update. A pending transport runs first, then head tracking and sound volume;
        /// while in a world, motion, the block view, particles, the world and sprites advance;
        /// after that come the UI refresh, the erase preview, the area cycle, walking and menu idle
        /// work.
        /// </summary>
        public static void onupdateframe(double elap)
        {
            if (Reality.transport_host != null)
            {
                Reality.do_transport();
            }
            // inrender is also held during the update, so clear_most waits for this too.
            Reality.inrender = true;
            Reality.gethead();
            Reality.set_sounds();
            if (Reality.inworld)
            {
                Reality.gtime1.start();
                Reality.do_motion((float)elap);
                Reality.gtime1.end();
                Reality.gonupdate.start();
                if (Reality.blockview != null)
                {
                    Reality.blockview.onupdateframe(elap);
                }
                Reality.gonupdate.end();
                Reality.gtime2.start();
                List<Toy> obj_ = Reality.particles;
                lock (obj_)
                {
                    foreach (Toy current in Reality.particles)
                    {
                        current.domotion((float)elap, "particles");
                    }
                    // At most one expired particle is removed per frame; the loop has to break
                    // because removing an item while iterating the same list would invalidate the
                    // enumerator.
                    foreach (Toy current2 in Reality.particles)
                    {
                        DateTime utcNow = DateTime.UtcNow;
                        TimeSpan timeSpan = utcNow.Subtract(current2.created);
                        if (timeSpan.TotalSeconds > (double)current2.particle_life)
                        {
                            Reality.particles.Remove(current2);
                            break;
                        }
                    }
                }
                if (Reality.vparticles == null)
                {
                    Reality.vparticles = new Vthing("particles");
                }
                // The particle mesh is rebuilt from scratch each frame and filled by every
                // particle before being uploaded.
                Reality.vparticles.init();
                obj_ = Reality.particles;
                lock (obj_)
                {
                    foreach (Toy current3 in Reality.particles)
                    {
                        current3.onupdate(elap, Reality.vparticles);
                    }
                }
                Reality.vparticles.upload();
                Reality.world.onupdateframe(elap);
                Reality.sprites.onupdate(elap);
                Reality.gtime2.end();
            }
            Reality.gtime3.start();
            // When the refresh time has passed it is pushed a day ahead and a refresh is forced;
            // the first update therefore refreshes, because the field starts at DateTime.MinValue.
            if (Reality.need_refresh_at.CompareTo(DateTime.UtcNow) < 0)
            {
                DateTime utcNow = DateTime.UtcNow;
                Reality.need_refresh_at = utcNow.AddDays(1.0);
                Reality.need_refresh = true;
            }
            if (Reality.need_refresh)
            {
                Reality.need_refresh = false;
                View.ui.do_refresh();
            }
            if (Reality.inworld && Reality.iserase)
            {
                Reality.erase_select();
            }
            // Every six seconds the next named area of the pasted cuboid is outlined and named in
            // chat; once cycle_i reaches the end of the list the cycle stops.
            if (Reality.cycle_enable)
            {
                if (Reality.cycle_at.CompareTo(DateTime.UtcNow) < 0)
                {
                    Reality.cycle_at = DateTime.UtcNow.AddSeconds(6.0);
                    if (Reality.cycle_i >= Reality.pasted_cuboid.list.Count<NamedArea>())
                    {
                        Reality.cycle_enable = false;
                    }
                    else
                    {
                        Reality.cycle_area = Reality.pasted_cuboid.list[Reality.cycle_i++];
                        Reality.select_area(Reality.cycle_area);
                        Reality.scroll_add_silent(string.Format("Area {0}", Reality.cycle_area.name));
                        Loger.log("Showing area {0} {1}", new object[]
					{
						Reality.cycle_area.area.start,
						Reality.cycle_area.area.end
					});
                    }
                }
            }
            Reality.do_walking();
            Menus.menu_idle();
            Reality.gtime3.end();
            Reality.inrender = false;
        }

        /// <summary>
        /// Named areas are stored relative to the cuboid, so the paste origin is added to both
        /// corners before they are outlined.
        /// </summary>
        private static void select_area(NamedArea na)
        {
            if (Reality.pasted_cuboid == null)
            {
                return;
            }
            if (na == null)
            {
                return;
            }
            Reality.select_start = new Vector3i(na.area.start).tovec3();
            Reality.select_end = new Vector3i(na.area.end).tovec3();
            Reality.select_start += Reality.pasted_cuboid.origin.tovec3();
            Reality.select_end += Reality.pasted_cuboid.origin.tovec3();
            Reality.show_select(Reality.select_start, Reality.select_end);
        }
        private static void do_motion(float elap)
        {

            if (!Reality.inworld)
            {
                return;
            }
            Gcube target = Reality.find_block_looking_at2();
            // With no player or world, the selection box stays put, blockview is not reloaded and
            // the rubber band is not updated this frame; with no block targeted the box goes to (0,0,0).
            if (target == null)
            {
                return;
            }
            Reality.block_lookat = target;
            Reality.selbox.init();
            // The box is built from the origin to the target's far corner p2 and then moved to p1.
            Vshape.wirecube(Reality.selbox, new Vector3(0f, 0f, 0f), target.p2);
            Reality.selbox.upload();
            if (target.bag != null && target.bag.toy.isflickered)
            {
                target.p1 = new Vector3(0f, 0f, 0f);
            }
            Reality.selbox.moveabs(target.p1);
            if (Reality.blockview != null)
            {
                Reality.blockview.load_if_moved();
            }
            if (Reality.sel_donestart)
            {
                Reality.do_select_rubber();
            }
        }
        /// <summary>
        /// The dragged corner follows a point 4 units ahead of the eye along the look direction, so
        /// the box stretches as the player looks around.
        /// </summary>
        private static void do_select_rubber()
        {
            Vector3 pnt = new Vector3(Reality.me.motion.eyepnt());
            Vector3 ahead = new Vector3(Reality.me.motion.look);
            ahead.Normalize();
            ahead *= 4f;
            pnt += ahead;
            Reality.select_end = new Vector3i(pnt, true).tovec3();
            Reality.show_select(Reality.select_start, Reality.select_end);
        }
        /// <summary>
        /// Gives the targeted cell, or (0,0,0) when nothing is in reach; callers read all zeros as
        /// no target.
        /// </summary>
        public static Vector3 find_block_looking_at()
        {
            Gcube target = Reality.find_block_looking_at2();
            if (target == null)
            {
                return new Vector3(0f, 0f, 0f);
            }
            return target.p1;
        }
        private static Gcube find_block_looking_at2()
        {
            float near = 5f;
            if (Reality.me == null)
            {
                return null;
            }
            if (Reality.world == null)
            {
                return null;
            }
            return Reality.world.find_block_looking_at2(Reality.me, false, near);
        }

        /// <summary>
        /// Steps along the look ray from 0.4 to 7 units in steps of 0.3 and returns the first cell
        /// that is not air, or (0,0,0) when every step hits air.
        /// </summary>
        private static Vector3 find_block_looking_at_works()
        {
            int x = 0;
            int y = 0;
            int z = 0;
            Vector3 look = new Vector3(Reality.me.motion.look);
            Vector3 pnt = new Vector3(Reality.me.motion.eyepnt());
            for (float dist = 0.4f; dist < 7f; dist += 0.3f)
            {
                pnt = new Vector3(Reality.me.motion.eyepnt());
                pnt += look * dist;
                x = (int)Math.Floor((double)pnt.X);
                y = (int)Math.Floor((double)pnt.Y);
                z = (int)Math.Floor((double)pnt.Z);
                Blockid blockid = Reality.world.chunks.get_blockid(x, y, z);
                if (blockid != Blockid.Air)
                {
                    break;
                }
                z = (y = (x = 0));
            }
            return new Vector3((float)x, (float)y, (float)z);
        }

        /// <summary>
        /// Removes the targeted block: the server is told first with the old block id, then the
        /// cell is set to air locally.
        /// </summary>
        public static void destroy_block()
        {
            Vector3 v = Reality.find_block_looking_at();
            if (v.X == 0f && v.Y == 0f && v.Z == 0f)
            {
                return;
            }
            // Outside creative mode the bottom layers, with Y below 2, cannot be broken.
            if (!Reality.me.iscreative && v.Y < 2f)
            {
                return;
            }
            Chunk chunk = Reality.world.chunks.get_chunk(v.X, v.Z, "destroy_block");
            Blockid blockid = chunk.abs_blockid(v);
            View.client.send_eventbag(new EventBag(EventID.Destroy, new Vector3i(v, true), blockid));
            Loger.log("Destroy block {0}", new object[]
		{
			v
		});
            chunk.set_block(v.X, v.Y, v.Z, Blockid.Air, 0, 0, true);
        }

        public static void send_move()
        {
            View.client.send_move("sendmovenotused");
        }

        public static void throw_block()
        {
            View.client.send_eventbag(new EventBag(EventID.ThrowBlock, Reality.me.current_action()));
        }

        /// <summary>
        /// Right-click action by held item: food does nothing here, the select tool sets selection
        /// corners, hover plays its sound and acts; anything else swings, then picks up a floating
        /// bag when the item allows it, or passes the click to the chunk with the horizontal
        /// facing.
        /// </summary>
        public static void right_click(Blockid x)
        {
            Loger.log("RIGHT_CLICK OCCURRING {0}", new object[]
		{
			x
		});
            Item item = Reality.me.current_action();
            if (Blockdb.isfood(item.blockid))
            {
                return;
            }
            if (item.blockid == Blockid.Select)
            {
                Reality.select();
                return;
            }
            if (item.blockid == Blockid.Hover)
            {
                Reality.me.toy.sound.play("sounds/hover.wav", Reality.me.motion.at);
                Reality.me.hover_click();
                return;
            }
            Reality.me.swing_hand();
            Gcube target = Reality.find_block_looking_at2();
            // The world's look gives a cell of (0,0,0) when it reaches nothing.
            if (target == null || target.p1 == new Vector3(0f, 0f, 0f))
            {
                return;
            }
            if (target.bag != null && Blockdb.canpickup(x))
            {
                Loger.log("REMOVING BAG, FROM WORLD={0}", new object[]
			{
				Reality.world.isserver
			});
                View.client.pickup(target.bag);
                return;
            }
            Loger.log("NO FLOATING BLOCK SELECTED", new object[]
		{
			Reality.world.isserver
		});
            Vector3 p = target.p1;
            Loger.log("RIGHT_CLICK COORDS {0}", new object[]
		{
			p
		});
            Chunk chunk = Reality.world.chunks.get_chunk(p.X, p.Z, "right_click");
            chunk.right_click(p.X, p.Y, p.Z, x, Glib.dir(Reality.me.motion.look), 0);
        }

        /// <summary>
        /// Two-click selection. The first click fixes the start corner, but only on a real target;
        /// the second ends dragging, stores the area, opens the inventory view and shows the cuboid
        /// edit menu.
        /// </summary>
        public static void select()
        {
            Loger.log("Select ====", new object[0]);
            Vector3 target = Reality.find_block_looking_at();
            if (!Reality.sel_donestart)
            {
                if (target.X == 0f && target.Y == 0f && target.Z == 0f)
                {
                    return;
                }
                Reality.select_start = target;
                Reality.select_end = Reality.select_start;
                Reality.sel_donestart = (Reality.sel_inuse = true);
            }
            else
            {
                Reality.sel_donestart = false;
                Reality.current_selection = new Area(Reality.select_start, Reality.select_end);
                Reality.view.inventory();
                Menus.cuboid_edit_menu();
            }
            Reality.me.toy.sound.play("sounds/bang.wav", target);
            Reality.show_select(Reality.select_start, Reality.select_end);
        }
        /// <summary>
        /// Copies the current selection into a cuboid named "copy" from the live world, rotated to
        /// the player's present facing.
        /// </summary>
        public static void cuboid_copy()
        {
            Reality.current_cuboid = new Cuboid();
            Reality.current_cuboid.cuboid = Reality.current_selection;
            Reality.current_cuboid.name = "copy";
            Cuboid cuboid = Reality.current_cuboid;
            Reality.current_cuboid.chunkdisk = new ChunkDisk(Reality.world.chunks, cuboid.cuboid.start, cuboid.cuboid.end);
            Reality.photo_direction = Glib.dir(Reality.me.motion.look);
            Reality.current_cuboid.rotate(Reality.photo_direction);
        }
        /// <summary>
        /// Makes a box of inclusive corners exclusive by adding one on whichever corner is larger
        /// on each axis. For a=(5,2,9) and b=(3,4,9): X gives a.X=6, Y gives b.Y=5, and the equal Z
        /// goes to a.Z=10, so the box covers X 3 to 5, Y 2 to 4 and Z 9.
        /// </summary>
        public static void grow_end(ref Vector3 a, ref Vector3 b)
        {
            if (a.X >= b.X)
            {
                a.X += 1f;
            }
            else
            {
                b.X += 1f;
            }
            if (a.Y >= b.Y)
            {
                a.Y += 1f;
            }
            else
            {
                b.Y += 1f;
            }
            if (a.Z >= b.Z)
            {
                a.Z += 1f;
                return;
            }
            b.Z += 1f;
        }

        /// <summary>
        /// Ends the selection and drops the big outline so nothing stays drawn.
        /// </summary>
        private static void sel_finished()
        {
            Reality.sel_inuse = false;
            Reality.selbig = null;
            Reality.sel_donestart = false;
        }

        /// <summary>
        /// Fills the selection box with the block, replacing every air cell, or only cells matching
        /// the originally targeted block when isreplace is set.
        /// </summary>
        private static void select_do(Blockid blockid, Blockid was)
        {
            Reality.sel_finished();
            Vector3 start = Reality.select_start;
            Vector3 end = Reality.select_end;
            Reality.grow_end(ref start, ref end);
            if (Reality.isreplace)
            {
                Reality.world.fill_cube(new Vector3i(start), new Vector3i(end), blockid, was);
            }
            else
            {
                Reality.world.fill_cube(new Vector3i(start), new Vector3i(end), blockid, Blockid.Air);
            }
            Reality.me.toy.sound.play("sounds/bang.wav", end);
        }

        public static void cuboid_erase()
        {
            Reality.world.cuboid_erase(Reality.current_selection);
        }

        /// <summary>
        /// Snapshots the blocks a paste is about to cover, so one paste can be undone. The cuboid's
        /// size is turned by the paste direction, negated for directions 1 and 3, given a one-cell
        /// shift on the axes each direction needs, and sorted into start and end; undo_at records
        /// where the snapshot must go back.
        /// </summary>
        private static void save_undo_cuboid(Cuboid topaste, Vector3i at, int dir)
        {
            Cuboid cuboid = new Cuboid();
            cuboid.cuboid = topaste.cuboid;
            Vector3i a = new Vector3i(at);
            Vector3i b = new Vector3i(at);
            Vector3i a2 = new Vector3i(topaste.chunkdisk.sizex, topaste.chunkdisk.sizey, topaste.chunkdisk.sizez);
            ChunkDisk.translateit(dir, a2.X, a2.Z, out a2.X, out a2.Z);
            b = new Vector3i(b);
            if (dir == 3)
            {
                a2.X = -a2.X;
                a2.Z = -a2.Z;
            }
            if (dir == 1)
            {
                a2.X = -a2.X;
                a2.Z = -a2.Z;
            }
            b.X += a2.X;
            b.Y += a2.Y;
            b.Z -= a2.Z;
            if (dir == 0)
            {
                b.Z++;
                a.Z++;
            }
            if (dir == 2)
            {
                b.X++;
                a.X++;
            }
            if (dir == 1)
            {
                b.X++;
                a.X++;
                b.Z++;
                a.Z++;
            }
            Util.sort_start_end(a, b);
            cuboid.chunkdisk = new ChunkDisk(Reality.world.chunks, a, b);
            Reality.undo_cuboid = cuboid;
            Reality.undo_at = new Vector3i(at);
            Reality.undo_at.Z = b.Z - 1;
            if (dir == 1)
            {
                Reality.undo_at.X += a2.X;
                Reality.undo_at.X++;
            }
            if (dir == 2)
            {
                Reality.undo_at.X += a2.X;
                Reality.undo_at.X++;
            }
        }

        /// <summary>
        /// Undo keeps one level: the snapshot is pasted back unrotated and then dropped, so a
        /// second undo does nothing.
        /// </summary>
        public static void paste_undo_cuboid()
        {
            if (Reality.undo_cuboid == null)
            {
                return;
            }
            Loger.log("SAVE UNDO PASTING cuboid at position {0}", new object[]
		{
			Reality.undo_at
		});
            Reality.undo_cuboid.paste(Reality.world, Reality.undo_at, 0, true);
            Reality.undo_cuboid = null;
        }

        /// <summary>
        /// Pastes a copy of the current cuboid at the target facing the player's direction; the
        /// copy and its origin are kept as pasted_cuboid for select_area and cycle_start.
        /// </summary>
        private static void select_paste(Vector3 start)
        {
            Reality.sel_finished();
            Loger.log("Select paste ====", new object[0]);
            if (Reality.current_cuboid == null)
            {
                Loger.log("Select paste ==== NOTHING SELECTED", new object[0]);
                return;
            }
            Reality.pasted_cuboid = Reality.current_cuboid.clone();
            Reality.pasted_cuboid.origin = new Vector3i(start);
            // The undo snapshot has to be taken before the paste, while those cells still hold the
            // old blocks.
            Reality.save_undo_cuboid(Reality.pasted_cuboid, new Vector3i(start), Glib.dir(Reality.me.motion.look));
            Reality.pasted_cuboid.paste(Reality.world, new Vector3i(start), Glib.dir(Reality.me.motion.look), false);
            Reality.me.toy.sound.play("sounds/place.wav", start);
            Loger.log("Select paste-finished - IT WORKED WE THINK.  Origin of paste {0}", new object[]
		{
			Reality.pasted_cuboid.origin
		});
        }

        /// <summary>
        /// Rebuilds the selection outline; the previous mesh is disposed first so each call leaves
        /// only one outline.
        /// </summary>
        private static void show_select(Vector3 start, Vector3 end)
        {
            if (Reality.selbig != null)
            {
                Reality.selbig.Dispose();
            }
            Reality.selbig = new Vthing("show");
            Reality.grow_end(ref start, ref end);
            Vshape.wireselect(Reality.selbig, start, end);
            Reality.selbig.upload();
        }

        /// <summary>
        /// Sets a 3x3x3 cube of the held block centred 5 units ahead of the eye, whatever is
        /// already there.
        /// </summary>
        public static bool place_paint(Blockid inhand)
        {
            Motion motion = Reality.me.motion;
            Vector3 at = new Vector3(motion.eyepnt());
            at += motion.look * 5f;
            for (int i = -1; i < 2; i++)
            {
                for (int j = -1; j < 2; j++)
                {
                    for (int k = -1; k < 2; k++)
                    {
                        Vector3i pos = new Vector3i(at.X + (float)i, at.Y + (float)j, at.Z + (float)k);
                        Reality.world.set_block(pos, inhand, 0);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Places the erase cube ahead of the eye. With erase_size 1 the centre is 5 units out and
        /// the cube runs from centre-1 to centre+1, 3 cells a side; with erase_size 2 a gap of 4
        /// moves it to 10 units and it spans 5 cells.
        /// </summary>
        public static void erase_setup(out Vector3i start, out Vector3i end)
        {
            int gap = 0;
            if (Reality.erase_size > 1)
            {
                gap = 4;
            }
            int half = Reality.erase_size;
            Motion motion = Reality.me.motion;
            Vector3 at = new Vector3(motion.eyepnt());
            at += motion.look * (float)(4 + Reality.erase_size + gap);
            start = new Vector3i(at);
            start.add(-half);
            end = new Vector3i(at);
            end.add(half);
        }

        public static void erase_select()
        {
            if (Reality.me == null)
            {
                return;
            }
            Vector3i a;
            Vector3i b;
            Reality.erase_setup(out a, out b);
            Reality.show_select(a.tovec3(), b.tovec3());
        }

        /// <summary>
        /// Clears every non-air cell in the erase cube; the bounds are inclusive on both ends.
        /// </summary>
        public static void erase_look()
        {
            if (Reality.me == null)
            {
                return;
            }
            Vector3i start;
            Vector3i end;
            Reality.erase_setup(out start, out end);
            for (int i = start.X; i <= end.X; i++)
            {
                for (int j = start.Y; j <= end.Y; j++)
                {
                    for (int k = start.Z; k <= end.Z; k++)
                    {
                        Vector3i pos = new Vector3i(i, j, k);
                        if (Reality.world.chunks.get_blockid(pos) != Blockid.Air)
                        {
                            Reality.world.set_block(pos, Blockid.Air, 0);
                        }
                    }
                }
            }
        }

        public static bool place_block(Blockid x)
        {
            Blockid blockid;
            return Reality.place_block(x, out blockid);
        }

        public static Vthing selbox;
        public static Vthing selbig;
        /// <summary>
        /// Places the held block against the targeted face. wasblock gives the targeted block so a
        /// caller can replace like with like.
        /// </summary>
        public static bool place_block(Blockid x, out Blockid wasblock)
        {
            Vector3 v = Reality.find_block_looking_at();
            wasblock = Blockid.Air;
            Vector3 pos;
            float reach = 8f;
            if (x == Blockid.Eraser || x == Blockid.Big_Eraser)
            {
                Reality.erase_look();
                return true;
            }
            // A Y of 0 means nothing is targeted, so nothing is placed.
            if ((double)v.Y == 0.0)
            {
                return false;
            }
            Blockid blockid = Reality.world.chunks.get_blockid(v);
            wasblock = blockid;
            // The intersection gives the empty cell next to the face being looked at, within a
            // reach of 8.
            Vector3 project = Reality.world.intersect_block(Reality.me, v, new Vector3(1f, 1f, 1f), out pos, reach);
            if ((double)project.Y == 0.0)
            {
                return false;
            }
            if (x == Blockid.Paste)
            {
                Loger.log("place_block: PASTING ==============================", new object[0]);
                Reality.select_paste(project);
                return true;
            }
            // With a selection in use and fill requested, the whole box is filled instead; both
            // one-shot flags are cleared and false is returned.
            if (Reality.sel_inuse && Reality.isfill)
            {
                Reality.isfill = false;
                Loger.log("place_block: sel_inuse ====", new object[0]);
                Reality.select_do(x, blockid);
                Reality.isreplace = false;
                return false;
            }
            // Water or lava is replaced in place, so the block goes into the liquid cell itself
            // and not next to it.
            if (Blockdb.islavawater(blockid))
            {
                project = v;
            }
            Chunk chunk = Reality.world.chunks.get_chunk(project.X, project.Z, "place_block");
            short growth = 0;
            // A seed becomes its plant with growth 1 and must go on soil; anything else fails with
            // the bad-placement sound.
            if (Blockdb.isseed(x))
            {
                growth = 1;
                x = Blockdb.plant(x);
                Blockid ground = Reality.world.chunks.get_blockid(project.X, project.Y - 1f, project.Z);
                if (!Blockdb.issoil(ground))
                {
                    Loger.log("cannot plant it in {0}", new object[]
				{
					ground
				});
                    Reality.me.toy.sound.play("sounds/place_bad.wav", v);
                    return false;
                }
            }
            Loger.log("place_block,  looking at {0} {1} placing {2}", new object[]
		{
			v,
			blockid,
			x
		});
            if (!Blockdb.can_attach(blockid, x))
            {
                Loger.log("cannot attach to a {0}", new object[]
			{
				blockid
			});
                Reality.me.toy.sound.play("sounds/place_bad.wav", v);
                return false;
            }
            // A solid block is refused where it would overlap the player.
            if (Blockdb.issolid(x) && Reality.me.wouldhit(project))
            {
                Reality.me.toy.sound.play("sounds/place_bad.wav", v);
                return false;
            }
            // Attached blocks face from the new cell toward the block they stick to; 3D blocks
            // take the full look direction, and all others only the horizontal facing.
            if (Blockdb.placeattach(x))
            {
                Vector3 v2 = new Vector3(v - project);
                chunk.set_block(project.X, project.Y, project.Z, x, Glib.dir3d(v2), growth, false);
            }
            else
            {
                if (Blockdb.place3d(x))
                {
                    chunk.set_block(project.X, project.Y, project.Z, x, Glib.dir3d(Reality.me.motion.look), growth, false);
                }
                else
                {
                    chunk.set_block(project.X, project.Y, project.Z, x, Glib.dir(Reality.me.motion.look), growth, false);
                }
            }
            Blockid below = Reality.world.chunks.get_blockid(project.X, project.Y - 1f, project.Z);
            // A simple block set on a smooth block turns that block below into its unsmoothed
            // form.
            if (Blockdb.issmooth(below) && Blockdb.issimple(x))
            {
                Loger.log("Placed something on smooth block so make the smooth block not smooth", new object[0]);
                chunk.set_block(project.X, project.Y - 1f, project.Z, Blockdb.unsmooth(below), 0, 0, false);
            }
            Reality.me.toy.sound.play("sounds/bang.wav", project);
            // Text and script blocks open their edit menu and return true without sending the
            // PlaceBlock event below.
            if (Blockdb.istext1(x))
            {
                Vector3i cell = new Vector3i(project, true);
                Extra extra = chunk.get_eblock(cell.X, cell.Y, cell.Z);
                Menus.block_wifi(extra);
                return true;
            }
            if (x == Blockid.Script)
            {
                Vector3i cell = new Vector3i(project, true);
                Extra extra2 = chunk.get_eblock(cell.X, cell.Y, cell.Z);
                Menus.block_script(extra2);
                return true;
            }
            // Transporters are placed in pairs: the first one's cell is remembered and the second
            // links the two.
            if (x == Blockid.Transporter)
            {
                if (Reality.transporter_last == null)
                {
                    Reality.transporter_last = new Vector3i(project, true);
                }
                else
                {
                    Reality.transporter_link(new Vector3i(project, true));
                }
            }
            View.client.send_eventbag(new EventBag(EventID.PlaceBlock, new Vector3i(project), x, Reality.me.motion.look));
            return true;
        }

        private static Vector3i transporter_last = null;
        /// <summary>
        /// Links two transporters: each gets a "move" sign aimed one cell along +X from the other.
        /// For last=(10,5,20) and at=(30,5,40), the new one points to (11,5,20) and the old one to
        /// (31,5,40); the pending cell is then cleared.
        /// </summary>
        private static void transporter_link(Vector3i at)
        {
            Vector3i last = Reality.transporter_last;
            Extra extra = new Extra(at.X, at.Y, at.Z, Blockid.Transporter);
            extra.sign_set_text(string.Format("move {0}", new Vector3i(last.X + 1, last.Y, last.Z).ToString()));
            Reality.world.chunks.set_block(at, extra, false);
            extra = new Extra(last.X, last.Y, last.Z, Blockid.Transporter);
            extra.sign_set_text(string.Format("move {0}", new Vector3i(at.X + 1, at.Y, at.Z).ToString()));
            Reality.world.chunks.set_block(Reality.transporter_last, extra, false);
            Reality.transporter_last = null;
        }

        /// <summary>
        /// Exchanges speed between two toys that collide. Nothing happens for the same toy, when b1
        /// is standing still (even if b2 moves), or when the two share a position.
        /// </summary>
        public static void do_bounce(Toy b1, Toy b2)
        {
            if (b1 == b2)
            {
                return;
            }
            if (b1.motion.speed.Length == 0f && b2.motion.speed.Length == 0f)
            {
                return;
            }
            if (b1.motion.speed.Length == 0f)
            {
                return;
            }
            Vector3 line = b2.motion.at - b1.motion.at;
            Vector3 heading = b1.motion.speed;
            if (line.Length == 0f)
            {
                return;
            }
            heading.Normalize();
            line.Normalize();
            float angle = Vector3.Dot(heading, line);
            // The cosine between b1's heading and the line to b2 has to lie between -0.001 and 1;
            // b2 behind b1 means no collision.
            if ((double)angle < -0.001)
            {
                return;
            }
            if (angle > 1f)
            {
                return;
            }
            angle = (float)(Math.Acos((double)angle) * 180.0 / 3.1415926535897931);
            // Head-on gives 0 degrees and a factor of 1; at 60 degrees the cosine is 0.5 and the
            // factor is 1 - 60/90 = 0.33; at 90 degrees it is 0 and the method returns.
            float factor = 1f - angle / 90f;
            if (factor == 0f)
            {
                return;
            }
            // Each creature in the pair scales the exchange by 0.2, so two creatures keep 0.04 of
            // it.
            if (b1.iscreature)
            {
                factor *= 0.2f;
            }
            if (b2.iscreature)
            {
                factor *= 0.2f;
            }
            // With b1 moving (2,0,0) straight at a still b2 and a factor of 1, push1 is (-2,0,0)
            // and push2 is (2,0,0), so b1 stops and b2 takes its speed.
            Vector3 push1 = Vector3.Multiply(Vector3.Multiply(-line, b1.motion.speed.Length), factor);
            Vector3 push2 = Vector3.Multiply(Vector3.Multiply(line, b1.motion.speed.Length), factor);
            push1 += Vector3.Multiply(Vector3.Multiply(line, b2.motion.speed.Length), factor);
            push2 += Vector3.Multiply(Vector3.Multiply(-line, b2.motion.speed.Length), factor);
            // Two boxes get no exchange even though the pushes were computed.
            if (b1.isbox && b2.isbox)
            {
                return;
            }
            b2.motion.speed = b2.motion.speed + push2;
            b1.motion.speed = b1.motion.speed + push1;
            b1.stable = false;
            b2.stable = false;
            Loger.log("Collide occurred Speeds {0} {1}", new object[]
		{
			b1.motion.speed,
			b2.motion.speed
		});
        }

        public static void fire(Vector3 me, Vector3 look)
        {
            Reality.fire_anything(me, look, "ball", 1);
        }
        public static void fire_file(Vector3 me, Vector3 look)
        {
            Reality.fire_anything(me, look, "file", 1);
        }
        /// <summary>
        /// Puts a still bag 1.5 units above the given point and two look lengths ahead, adds it to
        /// the local world and queues it to be sent to the server.
        /// </summary>
        public static void create_floating(Vector3 me, Vector3 look, string name, int n, Item item)
        {
            Bag bag = new Bag(name, n, true, Reality.world, item);
            bag.motion.speed = new Vector3(0f, 0f, 0f);
            if (bag.toy != null)
            {
                bag.toy.move(me);
                bag.toy.move(new Vector3(0f, 1.5f, 0f));
                bag.toy.move(look * 2f);
                bag.toy.sound.play("sounds/floop.wav", bag.motion.at);
            }
            Reality.world.bag_insert(bag, true);
            View.client.que_bag(bag);
        }
        /// <summary>
        /// Launches a bag along the look at 14 times the look vector, starting 1.5 units up and one
        /// look length ahead so it does not begin inside the thrower; it is added locally and
        /// queued to the server.
        /// </summary>
        public static void fire_anything(Vector3 me, Vector3 look, string name, int n)
        {
            Bag bag = new Bag(name, n, true, Reality.world, null);
            bag.motion.speed = Vector3.Multiply(look, 14f);
            if (bag.toy != null)
            {
                bag.toy.move(me);
                bag.toy.move(new Vector3(0f, 1.5f, 0f));
                bag.toy.move(look);
                bag.toy.sound.play("sounds/floop.wav", bag.motion.at);
            }
            Reality.world.bag_insert(bag, true);
            View.client.que_bag(bag);
        }
        public static void set_root(string x)
        {
            Reality.root = x;
        }
        public static void set_port(int p)
        {
            Reality.port = p;
        }
        /// <summary>
        /// Server start needs a non-empty root, which is created if missing; the log goes to root,
        /// and the spells and block table are loaded before spells are sorted.
        /// </summary>
        private static void server_setup()
        {
            if (Reality.root.Length <= 0)
            {
                throw new Exception("root must be specified");
            }
            if (!Directory.Exists(Reality.root))
            {
                Directory.CreateDirectory(Reality.root);
            }
            Loger.init(Path.Combine(Reality.root, Reality.Product + ".log"));
            Loger.log("Starting in server mode", new object[0]);
            Spell.init();
            Blockdb.load();
            Spell.sort();
        }
        /// <summary>
        /// A shutdown.txt in the common path makes the process start and carry out its exit; true
        /// is returned when it was found.
        /// </summary>
        public static bool shutdown_check()
        {
            if (File.Exists(Util.commonpath("shutdown.txt")))
            {
                Loger.log("Found shutdown.txt, attempting to shutdown", new object[0]);
                View.start_exit();
                View.do_exit();
                return true;
            }
            return false;
        }
        public static void fast_exit()
        {
            View.do_exit();
            balls.server.World.close_all();
        }

        /// <summary>
        /// Marks connections to be refused, forgets the user's world and exits, so whatever
        /// supervises the process can start a fresh one.
        /// </summary>
        public static void server_restart()
        {
            Reality.bounce_connections = true;
            Reality.have_users_world = false;
            View.start_exit();
            View.do_exit();
        }
        /// <summary>
        /// Headless server loop. Outside the cloud it opens slot 0 and announces it on the LAN; in
        /// the cloud it reports state, takes assigned worlds, uploads them and restarts when idle.
        /// It runs until View.isexit, then uploads a loaded user world once more.
        /// </summary>
        public static void server_run()
        {
            Reality.isserver = true;
            try
            {
                // last_report starts a minute in the past so the first pass reports or announces
                // at once.
                DateTime last_report = DateTime.UtcNow.Subtract(new TimeSpan(0, 1, 0));
                Reality.server_setup();
                DateTime idle_start = DateTime.UtcNow;
                bool idling = false;
                if (!Reality.iscloud)
                {
                    balls.server.World.world_open_server("Default Slot 0", "s0", true, "", "", 0);
                }
                Reality.start_local_server();
                // A leftover owner slot means an earlier run held a user's world; it is uploaded
                // with two tries only when the service still says "userloaded".
                string ownerslot = balls.server.Cloud.old_ownerslot();
                if (ownerslot.Length > 0 && !Reality.ishub)
                {
                    string state = Reality.get_state();
                    Loger.log("server: old_ownerslot: It looks like we already have a world {0}, state is {1}", new object[]
				{
					ownerslot,
					state
				});
                    if (state == "userloaded")
                    {
                        Reality.start_progress = "Uploading";
                        Reality.do_upload(2);
                        Loger.log("server: old_ownerslot: Ok we are clean and good to go now {0}", new object[]
					{
						ownerslot
					});
                    }
                    else
                    {
                        Loger.log("server: old_ownerslot: was in bad state {0} so could not upload", new object[]
					{
						state
					});
                    }
                }
                // Shared cuboids and models are unpacked from the common zips before serving; a
                // failure is logged and the server carries on.
                Loger.log("Ishub starting, so attempting to unzip cuboids {0} {1}", new object[]
			{
				Directory.GetCurrentDirectory(),
				Util.basepath("cuboids")
			});
                string err;
                if (!Util.unzip_blocks(Util.commonpath("cuboids.zip"), Util.basepath("cuboids"), out err))
                {
                    Loger.log("Unzip cuboids failed {0}", new object[]
				{
					err
				});
                }
                if (!Util.unzip_blocks(Util.commonpath("models.zip"), Util.basepath("models"), out err))
                {
                    Loger.log("Unzip models failed {0}", new object[]
				{
					err
				});
                }
                Loger.log("Ishub starting, so attempting to unzip cuboids-- that worked...", new object[0]);
                while (!View.isexit)
                {
                    Loger.flush();
                    Thread.Sleep(100);
                    Reality.shutdown_check();
                    if (Reality.iscloud)
                    {
                        // The cloud is told the state every 10 seconds, or at once when
                        // maybe_assigned is set; a hub also refreshes its host list and fetches
                        // games.
                        if (last_report.age().TotalSeconds > 10.0 || Reality.maybe_assigned)
                        {
                            Reality.maybe_assigned = false;
                            if (Reality.ishub)
                            {
                                Reality.find_random();
                            }
                            Reality.report_state();
                            if (Reality.ishub)
                            {
                                // A hub assigns itself its hub world once, and have_users_world
                                // keeps this from being repeated.
                                if (!Reality.have_users_world)
                                {
                                    Reality.have_users_world = true;
                                    WorldSettings worldSettings = new WorldSettings();
                                    worldSettings.name = "Hub";
                                    worldSettings.seed = "1";
                                    balls.server.Cloud.assigned("hubuser/0", worldSettings.tojson(), false, out err);
                                }
                                balls.server.Cloud.get_games();
                            }
                            last_report = DateTime.UtcNow;
                        }
                        // A hub world is held at a fixed time of 60 on each pass.
                        if (Reality.ishub && balls.server.World.world_server != null)
                        {
                            balls.server.World.world_server.set_time(60.0);
                        }
                        // The idle clock starts on the first empty pass; idling is cleared when
                        // anyone is on.
                        if (balls.server.World.players_total() == 0)
                        {
                            if (!idling)
                            {
                                idle_start = DateTime.UtcNow;
                                idling = true;
                            }
                            if (!Reality.have_users_world)
                            {
                                idle_start = DateTime.UtcNow;
                            }
                            // A user world empty for 20 seconds is uploaded and the server
                            // restarts to become idle. Game worlds wait longer: at 45 seconds they
                            // report "donotuse", and at 60 they release the server and restart.
                            if (idle_start.age().TotalSeconds > 20.0 && !Reality.ishub && !Reality.world_isgame)
                            {
                                Loger.log("server: It's been 20 seconds, so disable logins, upload world, and become idle again", new object[0]);
                                Reality.bounce_connections = true;
                                Reality.do_upload(4);
                                Reality.server_restart();
                                continue;
                            }
                            if (idle_start.age().TotalSeconds > 45.0 && !Reality.ishub && Reality.world_isgame)
                            {
                                Loger.log("server: no users for 45 seconds, tell cloud not to use this host", new object[0]);
                                Reality.server_state = "donotuse";
                                Reality.report_state();
                            }
                            if (idle_start.age().TotalSeconds > 60.0 && !Reality.ishub && Reality.world_isgame)
                            {
                                Loger.log("server: It's been 1 minutes with no users for agame world, so lets reuse it", new object[0]);
                                Reality.server_state = "restarting";
                                Reality.report_state();
                                balls.server.Cloud.release_server();
                                Reality.server_restart();
                                continue;
                            }
                        }
                        else
                        {
                            idling = false;
                        }
                    }
                    else if (last_report.age().TotalSeconds > 5.0 && balls.server.World.world_server != null)
                    {
                        // Outside the cloud the world is served on the LAN: tell the windows there.
                        Reality.announce(balls.server.World.world_server.wset.name);
                        last_report = DateTime.UtcNow;
                    }
                }
                // The final upload makes four or fewer tries; do_upload skips hub and game worlds.
                if (Reality.have_users_world)
                {
                    Reality.do_upload(1);
                }
                Thread.Sleep(300);
                Reality.shutdown_check();
            }
            catch (Exception ex)
            {
                Loger.log("Exception in server loop: {0}", new object[]
			{
				ex.Message
			});
                Util.crash(ex, "server_run");
            }
        }
        /// <summary>
        /// Uploads the user's world after flushing it, trying up to ntries times with a growing
        /// pause after each failure: 0, 5, 20 and 45 seconds for the first four, the last pause
        /// coming even after the final try.
        /// </summary>
        private static void do_upload(int ntries)
        {
            if (Reality.ishub || Reality.world_isgame)
            {
                return;
            }
            balls.server.World.flush();
            for (int i = 0; i < ntries; i++)
            {
                string err;
                if (!balls.server.Cloud.do_upload(out err))
                {
                    Loger.log("Upload of world failed, better try again... {0}", new object[]
				{
					err
				});
                    Thread.Sleep(5000 * i * i);
                }
                else
                {
                    Loger.log("Upload of world WORKED, phew!", new object[0]);
                    return;
                }
            }
        }
        /// <summary>
        /// Asks the web service to delete one of the logged-in user's worlds and then drops it from
        /// the local list; the userslot is split into owner and slot, and only the slot and user
        /// token are sent.
        /// </summary>
        public static void cloud_delete(string userslot)
        {
            string username;
            string slot;
            Azure.split(userslot, out username, out slot);
            string url = string.Format(Reality.ROOTURL + "/worlds/delete.ashx?owner={0}&token={1}&slot={2}", Reality.uinfo.user, Reality.login_token, slot);
            Sresponse sresponse = Menus.url_sresponse(url);
            Loger.log("Cloud deleted {0} {1}", new object[]
		{
			sresponse.info,
			sresponse.result
		});
            Reality.wlist_delete(userslot);
        }
        /// <summary>
        /// Removes the first list entry matching the owner and slot; the loop has to stop right
        /// after the removal because the list is being iterated.
        /// </summary>
        public static void wlist_delete(string userslot)
        {
            string user;
            string slot;
            Azure.split(userslot, out user, out slot);
            foreach (WorldEntry worldEntry in Reality.wlist.list)
            {
                if (worldEntry.owner == user && worldEntry.slot == clib.atoi(slot))
                {
                    Reality.wlist.list.Remove(worldEntry);
                    break;
                }
            }
        }

        /// <summary>
        /// Asks the web service for this host's recorded state, as used at startup for a leftover
        /// owner slot; a null response gives an empty string.
        /// </summary>
        private static string get_state()
        {
            string url;

            string region = "us";
            int maxusers = 12;
            int users = 0;
            string mapname = "get";
            int timer = 0;
            string hoststr = TcpLib.Tcp.get_hostname() + ":" + Reality.port.ToString();
            url = string.Format(Reality.ROOTURL + "/servers/set.ashx?state=get&users={1}&map={2}&timer={3}&host={4}&pass={5}&region={6}&maxusers={7}",
                new object[] { Reality.server_state, users, mapname, timer, hoststr, ini.get("cloud_password"), region, maxusers });
            Sresponse sresponse = Menus.url_sresponse(url);
            if (sresponse == null)
            {
                return "";
            }
            return sresponse.info;
        }

        /// <summary>
        /// Sends a score for another user's world slot, signed with the current user's token; the
        /// answer is only logged.
        /// </summary>
        public static void send_rating(string user, int slot, int score)
        {
            string url = string.Format(Reality.ROOTURL + "/worlds/rating.ashx?user={0}&token={1}&wuser={2}&wslot={3}&score={4}", new object[]
		{
			Reality.uinfo.user,
			Reality.login_token,
			user,
			slot,
			score
		});
            Sresponse sresponse = Menus.url_sresponse(url);
            if (sresponse == null)
            {
                return;
            }
            Loger.log("send_rating {0}", new object[]
		{
			sresponse.info
		});
        }

        /// <summary>
        /// Hub only: fetches the list of servers and replaces hostlist's contents under its lock,
        /// so choose_random never sees a half-filled list; a failed or unparsable reply leaves the
        /// old list as it was.
        /// </summary>
        private static void find_random()
        {
            string url = string.Format(Reality.ROOTURL + "/servers/find.ashx", new object[0]);
            Loger.log("find_random: sending {0}", new object[]
		{
			url
		});
            Sresponse sresponse = Menus.url_sresponse(url);
            if (sresponse == null)
            {
                return;
            }
            if (!sresponse.result)
            {
                Loger.log("find_random failed {0}", new object[]
			{
				sresponse.info
			});
                return;
            }
            HostList hlist = HostList.FromString(sresponse.data);
            if (hlist == null)
            {
                Loger.log("find_random: hlist is null {0}", new object[]
			{
				sresponse.data
			});
                return;
            }
            HostList hostlist = Reality.hostlist;
            lock (hostlist)
            {
                if (Reality.hostlist.list == null)
                {
                    return;
                }
                Reality.hostlist.list.Clear();
                if (hlist.list != null)
                {
                    foreach (HostEntry hostEntry in hlist.list)
                    {
                        Loger.log("find_random: Host {0} {1} {2} {3}", new object[]
					{
						hostEntry.host,
						hostEntry.type,
						hostEntry.user,
						hostEntry.slot
					});
                        Reality.hostlist.list.Add(hostEntry);
                    }
                }
            }
        }

        /// <summary>
        /// Picks one host at random under the same lock, or null when the list is empty.
        /// </summary>
        public static HostEntry choose_random()
        {
            lock (Reality.hostlist)
            {
                Random rng = new Random();
                int nhosts = Reality.hostlist.list.Count<HostEntry>();
                if (nhosts == 0)
                {
                    return null;
                }
                int index = rng.Next(nhosts);
                return Reality.hostlist.list[index];
            }
        }

        /// <summary>
        /// Sends this host's state, user count and map to the web service and acts on the reply. A
        /// hub sends "hub" and ignores the answer; other hosts may be assigned a user's world here.
        /// </summary>
        private static void report_state()
        {
            string url;

            int users = balls.server.World.players_total();
            string region = "us";
            int maxusers = 12;
            string mapname = balls.server.World.mapname();
            string hoststr = TcpLib.Tcp.get_hostname() + ":" + Reality.port.ToString();
            int timer = 30;
            Reality.start_progress = "Setting cloud state";
            if (Reality.ishub)
            {
                Reality.server_state = "hub";
            }
            url = string.Format(Reality.ROOTURL + "/servers/set.ashx?state={0}&users={1}&map={2}&timer={3}&host={4}&pass={5}&region={6}&maxusers={7}",
                new object[] { Reality.server_state, users, mapname, timer, hoststr, ini.get("cloud_password"), region, maxusers });
            Sresponse sresponse = Menus.url_sresponse(url);
            if (Reality.ishub)
            {
                return;
            }
            Loger.log("sresponse {0}", new object[]
		{
			sresponse
		});
            bool create = false;
            if (sresponse == null)
            {
                Loger.log("report_state: Got null response", new object[0]);
            }
            // Any reply at all lets connections back in; a null reply leaves the bounce flags as
            // they were.
            if (sresponse != null)
            {
                Reality.bounce_connections = false;
                Reality.bounce_isidle = false;
                Loger.log("report_state: response state={0} host={1}", new object[]
			{
				sresponse.info,
				sresponse.host
			});
                // "assigned_create" is handled as "assigned" but asks Cloud.assigned to create a
                // new world.
                if (sresponse.info == "assigned_create")
                {
                    sresponse.info = "assigned";
                    create = true;
                }
                if (sresponse.info == "assigned")
                {
                    Loger.log("We have been assigned to a user!!! how exciting,  {0} ", new object[]
				{
					sresponse.data
				});
                    string reason;
                    // A host that already has a user's world refuses the second one and tells the
                    // service why, with state "alreadyhave".
                    if (Reality.have_users_world)
                    {
                        Loger.log("Oh no, it assigned us a world again, that's terrible!", new object[0]);
                        Loger.flush();
                        Reality.server_state = "alreadyhave";
                        reason = "ALREADY HAVE USERS WORLD";
                        url = string.Format(Reality.ROOTURL + "/servers/set.ashx?state={0}&users={1}&map={2}&timer={3}&host={4}&pass={5}&reason={6}&region={7}&maxusers=24",
                            new object[] { Reality.server_state, users, mapname, 30, hoststr, ini.get("cloud_password"), clib.url_encode(reason), region });
                        sresponse = Menus.url_sresponse(url);
                        return;
                    }
                    Reality.start_progress = "Assigned";
                    // When loading the world fails, the service is told "assignfailed" with the
                    // reason.
                    if (!balls.server.Cloud.assigned(sresponse.host, sresponse.data, create, out reason))
                    {
                        Loger.log("assign: Failed to assign world for some reason {0}", new object[]
					{
						reason
					});
                        Reality.server_state = "assignfailed";
                        url = string.Format(Reality.ROOTURL + "/servers/set.ashx?state={0}&users={1}&map={2}&timer={3}&host={4}&pass={5}&reason={6}&region={7}&maxusers=24",
                            new object[] { Reality.server_state, users, mapname, 30, hoststr, ini.get("cloud_password"), clib.url_encode(reason), region });
                        sresponse = Menus.url_sresponse(url);
                        return;
                    }
                    Loger.log("assign: Successfully assigned world {0} {1}", new object[]
				{
					sresponse.host,
					sresponse.isgame
				});
                    // After a good load the state becomes "userloaded"; for a user world, not a
                    // game, the owner slot is saved so a restart can still upload it.
                    Reality.server_state = "userloaded";
                    Reality.have_users_world = true;
                    Reality.world_isgame = sresponse.isgame;
                    if (!sresponse.isgame)
                    {
                        Loger.log("assign: Saved ownerslot file", new object[0]);
                        balls.server.Cloud.save_ownerslot(sresponse.host);
                        return;
                    }
                }
                else
                {
                    Loger.log("assign: World is not assigned {0}", new object[]
				{
					sresponse.info
				});
                    // Any other answer is kept in returned_state, and "idle" also sets
                    // bounce_isidle.
                    Reality.returned_state = sresponse.info;
                    if (sresponse.info == "idle")
                    {
                        Reality.bounce_isidle = true;
                    }
                }
            }
        }

        public static void place_greenblock(Vector3 me, Vector3 look)
        {
        }
        /// <summary>
        /// Launches a "wolf" bag from the given point along the look, the same way a fireball is
        /// fired.
        /// </summary>
        public static void place_creature(Vector3 me, Vector3 look)
        {
            Reality.fire_anything(me, look, "wolf", 1);
        }

        public static void grow()
        {
        }
        /// <summary>
        /// Launches a bag named after the block, in lower case, from the local player.
        /// </summary>
        public static void place_generic(Blockid b)
        {
            Reality.fire_anything(Reality.me.motion.at, Reality.me.motion.look, Blockdb.block_name(b).ToLower(), 1);
        }

        public static Sprites sprites = new Sprites();

        private static Gtime gv1 = null;
        private static Gtime gv2 = null;
        private static Gtime gv3 = null;
        private static Gtime gv4 = null;
        private static Gtime gv5 = null;
        /// <summary>
        /// Config read by set_config; start_tclient takes its host from it, and the cloud password
        /// sent with every state report comes from it.
        /// </summary>
        public static Ini ini = new Ini();
    }
}
