using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public static class Spawn
    {
        /// <summary>
        /// Runs n cloud servers of this program, server i on port Reality.port+i with its own root
        /// under the -root given (named after the port) and that root as their common folder, each
        /// given the config file cfg. A server that exits (a cloud server exits to restart) is
        /// started again, until shutdown.txt appears in the common folder, which also stops the
        /// servers; the call returns when all of them have ended.
        /// </summary>
        public static void spawn_servers(int n, string cfg)
        {
            // Under mono the exe is not run by itself but by the mono runtime running this process.
            string exe = typeof(Spawn).Assembly.Location;
            string runner = exe;
            string pre = "";
            if (Type.GetType("Mono.Runtime") != null)
            {
                runner = Process.GetCurrentProcess().MainModule.FileName;
                pre = "\"" + exe + "\" ";
            }
            Process[] procs = new Process[n];
            while (true)
            {
                bool shutdown = File.Exists(Util.commonpath("shutdown.txt"));
                int running = 0;
                for (int i = 0; i < n; i++)
                {
                    int port = Reality.port + i;
                    if (procs[i] != null && procs[i].HasExited)
                    {
                        Loger.log("Spawn: server on port {0} ended, exit code {1}", port, procs[i].ExitCode);
                        procs[i].Dispose();
                        procs[i] = null;
                    }
                    if (procs[i] == null && !shutdown)
                    {
                        string args = string.Format("-root \"{0}\" -common \"{1}\" -server -cloud -port {2} -config \"{3}\"",
                            Util.homepath(port.ToString()), Util.getcommon(), port, cfg);
                        ProcessStartInfo psi = new ProcessStartInfo(runner, pre + args);
                        psi.UseShellExecute = false;
                        procs[i] = Process.Start(psi);
                        Loger.log("Spawn: started server on port {0}, pid {1}: {2} {3}", port, procs[i].Id, runner, pre + args);
                    }
                    if (procs[i] != null)
                        running++;
                }
                if (shutdown && running == 0)
                {
                    Loger.log("Spawn: found shutdown.txt and all {0} servers have ended", n);
                    Loger.flush();
                    return;
                }
                Loger.flush();
                Thread.Sleep(1000);
            }
        }
    }
}
