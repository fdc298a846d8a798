/*
 * Parses the command line and then runs exactly one mode: an image tool that builds an animated
 * png, a set of test client threads, a batch of spawned servers, a single server, or the
 * interactive OpenTK window. The option loop only records settings or calls setters on Reality,
 * View, Multi and Util. The image tools are the exception: they run and return from inside the
 * loop. After the loop, the chosen mode is picked by a fixed precedence. Any exception escaping
 * Main is handed to Util.crash.
 */
using balls.world;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;

using System;
using System.Linq;
using System.Web;

using JalranoLib;

namespace balls
{
   class Program
   {

       /// <summary>
       /// Registered as the process-wide unhandled exception hook. It casts the thrown object to
       /// Exception and reports it through Util.crash with the tag "currentdomain".
       /// </summary>
       static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception x = (Exception)e.ExceptionObject;
            Util.crash(x, "currentdomain");
        }

        static void Main(string[] args)
        {
            // Frame count passed to -morph and -animate. -nframes only changes it if it appears
            // before those options, because they run and return at once.
            int nPixels = 64;
            bool userootarg = false;
            int width = 800;
            int height = 600;
            int numservers = 0;
            string cfg = "config.ini";
            bool server = false;
            bool fullscreen = false;
            bool isstereo = false;
            int tclients = 0;
            try
            {
                // Options that take a value read it with ++i, so the next pass starts after that
                // value. A missing value, as in a trailing "-w", throws IndexOutOfRangeException,
                // which the catch below sends to Util.crash.
                for (int i=0;i<args.Count<string>();i++)
                {
                    if (args[i] == "-host")
                        View.set_host(args[++i]);
                    if (args[i] == "-nframes")
                    {
                        nPixels = (int) args[++i].atof();
                        continue;
                    }
                    else if (args[i] == "-lowres")
                        Multi.lowres = 64;
                    else if (args[i] == "-medres")
                        Multi.lowres = 128;
                    else if (args[i] == "-full")
                        fullscreen = true;
                    else if (args[i] == "-stereo")
                        isstereo = true;
                    else if (args[i] == "-w")
                    {
                        width = (int) args[++i].atof();
                        continue;
                    }
                    else if (args[i] == "-h")
                    {
                        height = (int) args[++i].atof();
                        continue;
                    }

                    // Reads its three arguments at i+1 to i+3 without advancing i, and returns
                    // straight away. Any options after -morph are never parsed, and none of the
                    // modes chosen after the loop run.
                    if (args[i] == "-morph")
                    {
                        Loger.log("Creating animated png file\n");
                        Tools.image_animate(args[i + 1], args[i + 2], args[i + 3],false,nPixels);
                        return;
                    }
                    if (args[i] == "-stack")
                    {
                        Loger.log("Creating animated png file from stack of individual pictures\n");
                        Tools.image_stack(args[i + 1], args[i + 2],".png");
                        return;
                    }
                    if (args[i] == "-video")
                    {
                        Loger.log("Creating animated png file from stack of individual pictures  -stack filename 64, expects filename1.jpeg to filename64.jpeg\n");
                        Tools.image_stack(args[i + 1], args[i + 2],".jpeg");
                        return;
                    }
                    if (args[i] == "-animate")
                    {
                        Loger.log("Creating animated png file\n");
                        Tools.image_animate(args[i + 1], args[i + 2], args[i + 3],true,nPixels);
                        return;
                    }
                    if (args[i] == "-user")
                        Reality.uinfo.user = args[++i];
                    if (args[i] == "-root")
                    {
                        // Sets the root and calls clib_setup with it right away. userootarg then
                        // stops the default clib_setup(null) after the loop from running a second
                        // setup.
                        string root = args[++i];
                        Reality.set_root(root);
                        Reality.clib_setup(root);
                        userootarg = true;
                    }
                    if (args[i] == "-common")
                    {
                        string rt = args[++i];
                        Util.setcommon(rt);
                    }
                    if (args[i] == "-server")
                        server = true;
                    if (args[i] == "-port")
                        Reality.set_port(clib.atoi(args[++i]));
                    if (args[i] == "-start")
                    {
                        // Opens start.log as the log file before reading how many servers to
                        // spawn.
                        Loger.init(Util.homepath("start.log"));
                        numservers = clib.atoi(args[++i]);
                    }
                    if (args[i] == "-cloud")
                        Reality.set_cloud(true);

                    if (args[i] == "-hub")
                        Reality.ishub = true;

                    if (args[i] == "-region")
                        Reality.hubregion = args[++i];

                    if (args[i] == "-tclient")
                    {
                        tclients = clib.atoi(args[++i]);
                    }

                    if (args[i] == "-config")
                    {
                        cfg = args[++i];
                        Reality.set_config(cfg);
                    }
                }
                // Log file choice depends on the whole command line, so it is made only after
                // every option has been read.
                if (server)
                    Loger.init(Util.homepath("server.log"));
                if (tclients > 0)
                    Loger.init(Util.homepath("tclient.log"));
                // Default setup runs only when no -root option already ran clib_setup.
                if (!userootarg)
                    Reality.clib_setup(null);

                // Modes are tried in the order tclients, spawned servers, single server, then
                // window, and each returns. For "-server -start 3", Spawn starts 3 servers and
                // server_run is never reached.
                if (tclients > 0)
                {
                    Console.WriteLine("Starting tclients {0}", tclients);
                    Loger.log("tclient starting {0} threads", tclients);
                    Reality.start_tclient(tclients);
                    return;
                }

                if (numservers > 0)
                {
                    Loger.log("Starting {0} servers", numservers);
                    Console.WriteLine("Starting 'n' servers");
                    Spawn.spawn_servers(numservers, cfg);
                    return;
                }

                Loger.log("Starting version {0}", Reality.version);
                if (server)
                {
                    // The unhandled exception hook is attached only on the server and window
                    // paths. The tool, tclient and spawn paths return before it is added.
                    AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                    Loger.log("Starting isserver, server_run() version {0}",Reality.version);
                    Reality.server_run();
                    return;
                }

                Console.WriteLine("XBUG: SCREEN REQUEST {0} {1}", width, height);
                Loger.log("XBUG Screen request size {0} {1} VERSION check", width, height);
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                Loger.log("isstereo flag {0}",isstereo);
                // The using block disposes the window once Run returns. An exception inside Run
                // still leads to disposal before the catch reports it.
                using (GameWin game = new GameWin(width, height,fullscreen,isstereo))
                {
                    game.Run(30.0, 120.0);
                } 
            }
            catch (Exception e)
            {
                // Last resort for anything thrown during parsing or by the chosen mode, reported
                // with the tag "main".
                Util.crash(e, "main");
            }
      }
   }
}
