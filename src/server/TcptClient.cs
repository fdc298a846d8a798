/*
 * Runs one test client that logs in over HTTP, connects a socket to a game server and trades text
 * commands framed as "cmd:data" lines. Start spawns a thread running client_thread, which logs in
 * for a token and then loops about every 50 ms. Each pass calls open(), which connects and sends
 * "isready", then client_loop, which reads and dispatches all waiting lines and then sends moves,
 * bags and queued commands. Other threads only append to sendque or tosend under a lock, and the
 * client thread writes them to the socket. A Transport event ends the loop, and the thread resets
 * its state and starts a new thread for the new host.
 */
namespace balls.server
{
	using OpenTK;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.IO;
	using balls.ui;

	public class Tclient
	{


        /// <summary>
        /// Paces the client thread: WaitOne(50) waits at most 50 ms, and send_move sets it so the
        /// next pass starts without waiting.
        /// </summary>
        private AutoResetEvent autoevent = new AutoResetEvent(false);
        /// <summary>
        /// Stays false until the server answers "isready"; until then client_loop returns after
        /// reading, so nothing but the handshake is sent.
        /// </summary>
        private bool isready;


        /// <summary>
        /// Fixed point that do_travel steps the player toward on every ready tick.
        /// </summary>
        private OpenTK.Vector3 goal = new Vector3(6.5f,65.5f,-4.5f);

		List<ProCmd> inque = new List<ProCmd>();
		/// <summary>
		/// Incoming commands waiting to be dispatched; added by process_in and drained by
		/// process_in_line, both under a lock on the list.
		/// </summary>
		List<ProCmd> inline = new List<ProCmd>();

        string login_token;

		Glink g = new Glink();
        private ProCmd pro = new ProCmd(); 
        string worldname = "NotDefined";

        ProMisc misc = new ProMisc();
		/// <summary>
		/// Bags from que_bag, sent as "bag" commands by send_bags; the list itself is the lock
		/// object.
		/// </summary>
		public List<Bag> tosend = new List<Bag> ();

		/// <summary>
		/// Outgoing commands from any thread, locked on the list; client_loop copies and clears it
		/// under the lock each ready tick.
		/// </summary>
		public List<ProCmd> sendque = new List<ProCmd> ();
		public List<ProCmd> sendque2 = new List<ProCmd> ();

        /// <summary>
        /// These counters are static, so they total across every Tclient instance: lines read,
        /// characters read and commands written.
        /// </summary>
        public static int counter_in;
        public static int counter_bytes;
        public static int counter_out;
        
		/// <summary>
		/// Last motion actually queued; send_move compares against it so an unchanged position is
		/// not sent again.
		/// </summary>
		Motion lastat = new Motion ();
		string host = "localhost";

		Audio sound = new Audio ();

		Player me = new Player ();

        /// <summary>
        /// A non-null value ends client_thread's loop after the current tick and becomes the host
        /// for the restarted thread.
        /// </summary>
        string transport_host;

		/// <summary>
		/// Set at the start of a connection attempt and cleared on connect failure or bounce, so
		/// the next tick's open() tries again; start_exit and set_exit do nothing while it is
		/// false.
		/// </summary>
		bool isopen = false;
        /// <summary>
        /// Set by setrealm and cleared only by a Joining eventbag; while set, process_in_mainthread
        /// drops every command except eventbags.
        /// </summary>
        bool input_disabled;



        int testn;
        /// <summary>
        /// Appends the constructor's number, so Tclient(3) gives "test3"; used as login user, world
        /// user and to spot this client's own player record.
        /// </summary>
        string testuser()
        {
            return string.Format("test{0}",testn);
        }

        string testpass()
        {
            return string.Format("TEST_PASSWORD_PLACEHOLDER");
        }
        /// <summary>
        /// Token stored by login_main from the check response; null until a login succeeds.
        /// </summary>
        string testtoken()
        {
            return login_token;
        }
        public void log(string format,params object[] args)
		{
            string s = string.Format(format, args);
            Loger.log("Tclient: {0}", s);
		}
        public Tclient(int n)
        {
            testn = n;
        }
        
		/// <summary>
		/// Sets isexit even when no connection is open, unlike set_exit, so the loop stops at its
		/// next check.
		/// </summary>
		public void exit()
		{
			log ("client: exit() function called so closing connections");
			isexit = true;

		}
        bool isexit;
		public void pickup(Bag b)
		{
			lock (sendque) {
				sendque.Add (new ProCmd ("pickup", b.uid));
			}
		}
		public void que_bag(Bag b)
		{
			lock (tosend) {
				tosend.Add (b);
			}
		}
		/// <summary>
		/// Queues a "close" command and then sets isexit; both steps are skipped when no connection
		/// is open.
		/// </summary>
		public void start_exit()
		{
            if (isopen == false)
            {
                return;
            }
			lock (sendque) {
				sendque.Add (new ProCmd ("close", "close"));
			}
			log("start_exit called");
			set_exit ();
		}
		public void set_exit()
		{
            if (isopen == false)
            {
                return;
            }
			log ("client: set_exit");
			isexit = true;
		}
        /// <summary>
        /// Called by client_thread after the socket closes, so a restarted thread begins with empty
        /// queues, isready false and isexit false.
        /// </summary>
        public void init()
        {
            log("client: init function called");
            isready = false;
            inque.Clear();
            inline.Clear();
            isopen = false;
            tosend.Clear();
            sendque.Clear();
            sendque2.Clear();
            isexit = false;
        }
        /// <summary>
        /// Returns at once; every call starts a new thread running client_thread, and an empty host
        /// becomes "localhost".
        /// </summary>
        public void Start(string host,string worldname)
        {
			this.host = host;
            this.worldname = worldname;
			if (host == "") {
				this.host = "localhost";
			}

			Thread mythread = new Thread (client_thread);
			mythread.Start ();

		}

		/// <summary>
		/// Splits at the first '/', so "abc/2" gives user "abc" and slot "2"; the input must
		/// contain '/', which open checks before calling lookup_host.
		/// </summary>
		private void split(string userslot,out string user,out string slot)
		{
			int n = userslot.IndexOf ('/');
			user = userslot.Substring (0, n);
			slot = userslot.Substring (n + 1);
		}
		/// <summary>
		/// Asks the server list for an idle server for the slot in region "us" and returns its
		/// host, or "" on failure, which open treats as fatal. The user part of userslot is split
		/// off but not sent; the test user goes as worlduser.
		/// </summary>
		private string lookup_host(string userslot)
		{
			string user, slot;

			split (userslot, out user, out slot);

			string region = "us";

            string link = string.Format(Reality.ROOTURL+"/servers/getidle.ashx?user={0}&pass={1}&worlduser={2}&slot={3}&region={4}", testuser(), testpass(), testuser(), slot, region);

			Sresponse resp = Menus.url_sresponse (link);

			if (resp.result == false) {
				log ("lookup_host failed {0} {1}", userslot, resp.info);
				return ""; 
			}

			return resp.host;
			
		}


        /// <summary>
        /// Returns 0 when there is no link object; used only in log lines.
        /// </summary>
        public int socketid()
        {
            if (g == null)
            {
                return 0;
            }
            return g.socketid();
        }
        /// <summary>
        /// Becomes true after the first line is read; a read error ends the thread only when it is
        /// true, and a bounce resets it.
        /// </summary>
        bool wasopen;



        


		public void open()
		{

			if (this.isopen == false) {

                this.isopen=true;

				log ("client: open event occurring");

				Thread.Sleep (100);

				string errormsg;

                string h = host;

				if (!host.Contains (".") && host.Contains("/")) { //these have a . in them
					 
					h = lookup_host (host);
					
					if (h.Length == 0) {
						isexit = true;
						log ("client: hostip blank so setting isexit");
						return;
					}
				}

                log("client: Client opening connection to {0} ^^^^^^^^^^^^^^^^^", h);

                
				// On failure it waits a second and clears isopen, so the next loop pass retries
				// the same host.
				if (g.open (h,Reality.port,out errormsg) == false) {
					log ("Failed to connect {0}", errormsg);

					Thread.Sleep (1000);
                    isopen=false;
					return;
				}
                log("client: CONNECTED ok TO {0} SOCKET {1}", h, socketid());
				
				g.set_nodelay (true);



                do_isready();

			}

		}

        /// <summary>
        /// First message after connecting; clearing isready stops client_loop from sending anything
        /// else until the server replies.
        /// </summary>
        void do_isready()
        {
            isready=false;
            ProMisc misc = new ProMisc();
            send(new ProCmd("isready", misc.ToString())); 
        }
        /// <summary>
        /// Sends the world name inside a ProMisc JSON payload; after a transport, Start passes "*"
        /// as the name.
        /// </summary>
        void do_join()
        {
            System.Console.WriteLine("DO_JOIN FROM CLIENT");
            ProMisc misc = new ProMisc();
            misc.rest.Add("worldname", worldname);
            send(new ProCmd("join", misc.ToString()));
        }

        /// <summary>
        /// Sends the token stored by login_main, which is null if that login did not succeed.
        /// </summary>
        void do_login()
        {
            System.Console.WriteLine("DO_LOGIN FROM CLIENT");
            ProMisc misc=new ProMisc();
            misc.rest.Add("user", testuser());
            misc.rest.Add("token", testtoken());
            send(new ProCmd("login", misc.ToString()));
        }


        public bool login_main()
        {
            return login_main(testuser(), testpass());
        }


		/// <summary>
		/// Fetches the check page with a 15 second timeout and reads the reply line by line,
		/// parsing each non-null line as a Jresponse, so the last line wins. A failed fetch is
		/// logged and leaves j null, giving false. A true result stores the token and marks trial
		/// mode when the plan is "Trial". Any other exception is reported through Util.crash and
		/// rethrown.
		/// </summary>
		public bool login_main(string user,string pass)
		{

            try
            {
            Loger.log("Login_thread is running now yay");

            string link = string.Format(Reality.ROOTURL + "/user/check.ashx?user={0}&pass={1}", user, pass);
	
			System.Net.WebRequest  req = System.Net.WebRequest.Create(link);
			req.Timeout = 15000; 

			System.IO.Stream stream;

			Jresponse j = null;

			int lcount = 0;

			Loger.log ("Sending URL: {0}", Reality.ROOTURL + "/user/check.ashx");

			try {

				stream = req.GetResponse().GetResponseStream();   

				StreamReader sr = new StreamReader(stream);


				string s = "";		      

				// s starts as "" only to enter the loop; ReadLine returns null at end of stream,
				// which ends it.
				while (s != null)
				{	
					lcount++;

					s = sr.ReadLine();
					if (s != null) {
						Loger.log ("LOGIN: line {0} received", lcount);

						j = Jresponse.FromString (s);

					}


				}

				} catch (Exception e1) {
					Loger.log ("Web Fetch failed {0}", e1.Message);
			}
			
			if (j == null)
			{
				Loger.log ("j is null, login failed");
				return false;
			}

			if (j.result == false)
			{
				Loger.log ("Login failed {0}", j.info);
				return false;
			}



			if (j.plan == "Trial")
			{
				Loger.log ("Trial Mode");
				Reality.istrial = true;
			}

			Loger.log ("Got list of hubs from login {0} and a login token", j.hubs);

            login_token = j.token;

            return true;
            }
            catch (Exception e)
            {
                Util.crash(e, "login_main");
                throw e;
            }
		}

		private void world_download(string slot)
		{

		}


        /// <summary>
        /// Moves the player one twentieth of a unit along the unit vector toward goal, so each
        /// ready tick advances 0.05 units.
        /// </summary>
        void do_travel()
        {
            OpenTK.Vector3 diff = goal - me.motion.at;

            diff.Normalize();

            diff /= 20;

            me.motion.at += diff;
        }


		/// <summary>
		/// Body of the connection thread: login, a tick loop of open and client_loop, then close,
		/// reset and an optional restart. tick is passed to client_loop, which sends moves on odd
		/// ticks. isexit is cleared after login, so the loop starts running even if exit() was
		/// called during the HTTP request.
		/// </summary>
		public void client_thread()
		{
            int tick = 0;
            log("client: Client thread STARTED");

            login_main();

            isexit = false;

			Gtime gt = new Gtime ("client_thread");

            wasopen = false;

            // Stops on this client's isexit or on the library's process-wide exit flag.
            while (isexit == false && !JalranoLib.clib.is_exit())
			{
				autoevent.WaitOne (50);


				gt.start ();

                open(); //if not already open try again

                

				client_loop (tick++);



				gt.end ();

				Loger.flush ();

                // The break is needed because set_exit does nothing when isopen is false.
                if (transport_host != null)
                {
                    set_exit(); //stops loop
                    break;
                }
			}

            g.netclose("client_thread_finished");


			log ("client: Client thread FINISHED =======================");

            init();

            // init has already emptied the queues; transport_host is copied and cleared before
            // Start so the new thread's loop does not see it and stop at once.
            if (transport_host != null) //can transport only after cleanly closing
            {
                Loger.log("Starting new thread for new world");
                string hh=transport_host; //restarting
                transport_host = null;
                Start(hh, "*");
            }

		}

        /// <summary>
        /// A user/slot host goes to transport_userslot and leaves transport_host unset; any other
        /// host ends the loop after the current tick.
        /// </summary>
        public void transport(string newhost)
        {
            log("Transport: (client) so exiting existing connections new host is {0}", newhost);

            if (newhost.Contains("/"))
            {
                transport_userslot(newhost);
                return;
            }

            transport_host=newhost;
        }

        public void transport_userslot(string userslot)
        {
        }
        /// <summary>
        /// Sends the realm change straight to the socket and turns off input, so commands for the
        /// old realm are dropped until a Joining eventbag arrives.
        /// </summary>
        public void setrealm(string newhost)
        {
            log("Setrealm: (client) so clearing stuff and reloading chunks... {0}",newhost);
            log("setrealm: on client, now telling server to change realm");

            ProMisc misc = new ProMisc();
            misc.rest.Add("realm",newhost);

            Loger.log("Disabling input from server until setrealm joining response");
            input_disabled = true;

            send(new ProCmd("setrealm", misc.ToString()));
        }

		/// <summary>
		/// Reads every waiting line first, so an "isready" reply read in this tick enables the
		/// sending half in the same tick. When ready it steps the player, sends a move on odd
		/// ticks, flushes bags and then flushes sendque.
		/// </summary>
		public void client_loop(int tick)
		{
            string lastline="";
			while (g.canread()) {

                bool wouldblock;


                string s;

                // Any false return ends the whole tick, including the sending half; without
                // wouldblock it is a real error, and it ends the thread only when data has been
                // read before.
                if (g.readline(out s,"onupdate",0,out wouldblock,out lastline)==false) {
					if (wouldblock == false) {
                        log("client: Failed to read data {0} sk={1}", lastline,socketid());

						if (wasopen==true) {
							isexit = true;
                            log("client: readline failed and wasopen so closing connection");
						} 

					}
				    return;
				}
				if (wasopen == false) {
                    log("client: wasopen is being set TRUE - read line {0}\n", s);
				}
				wasopen=true;
                counter_in++;
                counter_bytes += s.Length;
                // FromString returns null for a line with no ':' or one starting with ':'; such
                // lines are logged and skipped.
                ProCmd p3 = ProCmd.FromString(s);
                if (p3 == null)
                {
                    log("client: Failed to decode {0}", s);
                    continue;
                }

                process_in(p3);
				
			}

            if (isready == false) { return; }

            
            this.misc.rest.Clear();

            do_travel();
            // Moves go on ticks 1, 3, 5 and so on, and send_move also skips them when the position
            // has not changed.
            if ((tick % 2) == 1) { send_move("clientloop"); } //send change of position

			send_bags ();

            // Copying under the lock and sending outside it keeps threads adding commands from
            // waiting on socket writes.
            List<ProCmd> queued  = new List<ProCmd>();

			lock (sendque) {

				foreach (ProCmd p in sendque) {
						queued.Add (p);
				}
				sendque.Clear ();
			}

			foreach (ProCmd cmd in queued) {
				send (cmd);
			}

			queued.Clear ();




		}



		/// <summary>
		/// These send methods only queue under the sendque lock and may be called from any thread;
		/// the commands go out on the next ready tick of client_loop.
		/// </summary>
		public void send_select(Select sel)
		{
			log ("Sending 'select' command to server");
			lock (sendque) {
				sendque.Add (new ProCmd ("select", sel.sendstring()));
			}
		}
		public void send_selected(int idx)
		{
			lock (sendque) {
				sendque.Add (new ProCmd ("selected", idx.ToString()));
			}
		}
		public void send_rightclick(Vector3i pnt)
		{
			lock (sendque) {
				sendque.Add (new ProCmd ("rightclick", pnt.tojson ()));
			}
		}
        public void send_smoothclick(Vector3i pnt)
        {
            lock (sendque)
            {
                sendque.Add(new ProCmd("smoothclick", pnt.tojson()));
            }
        }
        public void send_serverclick()
        {
            lock (sendque)
            {
                sendque.Add(new ProCmd("serverclick", ""));
            }
        }
		public void request_chunk(Vector3i pnt){
			lock (sendque) {
				sendque.Add(new ProCmd("request", pnt.tojson()));
			}
		}
		public void send_grow(){
			lock (sendque) {
				sendque.Add(new ProCmd("grow", "none"));
			}
		}

        public void send_spell(Aspell spell)
        {
            lock (sendque)
            {
                sendque.Add(new ProCmd("spell",spell.sendstring()));
            }
        }

        public void send_respawn()
        {
            lock (sendque)
            {
                sendque.Add(new ProCmd("respawn", ""));
            }
        }

		/// <summary>
		/// Returns early when the motion equals lastat; otherwise it records the motion before
		/// queuing it. Because client_loop calls this before draining sendque, the move goes out in
		/// the same tick.
		/// </summary>
		public void send_move(string whence)
		{
			Motion mo = me.motion;

			if (mo.changed (lastat) == false) {
				return;
			}
			lastat.apply (mo);

			Loger.log("Sending move {0}",me.motion.ToString());
			lock (sendque) {
				sendque.Add (new ProCmd ("move", me.motion.ToString()));
			}

            autoevent.Set();

		}
		public void send_eventbag(EventBag eb)
		{
			lock (sendque) {
				sendque.Add (new ProCmd ("eventbag", eb.ToString()));
			}
		}

		public void send_tunnel(){
			lock (sendque) {
				sendque.Add(new ProCmd("tunnel", "none"));
			}
		}

		public void send_drop(string thing,int n){
			lock (sendque) {
				sendque.Add(new ProCmd("drop", thing));
			}
		}



		/// <summary>
		/// Writes at once to the socket with a CRLF terminator, bypassing sendque, and counts the
		/// command in counter_out.
		/// </summary>
		private void send(ProCmd p)
		{
			g.send (p.ToString()+"\r\n");
            counter_out++;
		}



		/// <summary>
		/// Takes a snapshot of the changed block points and clears them under the chunks' lock,
		/// then sends each block as a "block" command. Reusing one ProCmd works because send turns
		/// it into text right away.
		/// </summary>
		private void send_changes(Chunks chunks)
		{
			ProCmd p = new ProCmd ();
                                
			List<Vector3i> pnts = new List<Vector3i> ();

			lock(chunks.changes)
			{
				foreach (Vector3i pnt in chunks.changes) {
					pnts.Add (pnt); 
				}
				chunks.changes.Clear ();
			}

			foreach (Vector3i pnt in pnts) {
				Extra et = chunks.get_eblock (pnt.X, pnt.Y, pnt.Z);
				log ("CLIENT: SEND_CHANGES SENDING ONE {0} {1}", et.bid, et.json);
                Blocksend bs = new Blocksend(et);
				p.cmd = "block";
				p.data = bs.ToString();
				log ("Sending upload block {0}", p.data);
				send (p);

			}
		}

		/// <summary>
		/// Sends while holding the tosend lock, so que_bag callers wait until every bag has been
		/// written.
		/// </summary>
		private void send_bags()
		{
			//and anything to send?
			ProCmd p = new ProCmd ();
			lock (tosend) {
				foreach (Bag b in tosend) {
						p.cmd="bag";
						p.data=b.ToString();
						send (p);
				}
				tosend.Clear ();
			}


		}
        void stats_add(ProCmd pin)
        {
        }

        /// <summary>
        /// Pops one command at a time under the lock and dispatches it outside the lock, until the
        /// queue is empty.
        /// </summary>
        public void process_in_line()
        {
            DateTime dt = DateTime.UtcNow;
            while (true)
            {
                ProCmd cmd;
                lock (inline)
                {
                    if (inline.Count() == 0)
                    {
                        break; //out of the loop
                    }
                    cmd = inline[0];
                    inline.RemoveAt(0); //remove it before we process it, because processing may end up taking a long time wasting cpu
                }
                process_in_mainthread(cmd);

                TimeSpan ts =DateTime.UtcNow.Subtract(dt); //elapsed since we started updating
            }

        }
        /// <summary>
        /// Queues the command and drains the queue at once on the reading thread, so dispatch
        /// happens inside client_loop's read loop.
        /// </summary>
        void process_in(ProCmd pin)
        {



            lock (inline)
            {
                inline.Add(pin);
            }

            process_in_line();
        }
        /// <summary>
        /// eventbag is checked before input_disabled so a Joining event can turn input back on. An
        /// unknown command throws, and neither client_loop nor client_thread catches it.
        /// </summary>
        void process_in_mainthread(ProCmd pin)
        {
            if (pin.cmd == "eventbag")
            {
                process_eventbag(pin);
                return;
            }
            if (input_disabled)
            {
                Loger.log("Ignoring incoming {0}", pin.cmd);
                return;
            }
            if (pin.cmd == "chunk")
            {
                process_chunk(pin);
                return;
            }
            if (pin.cmd == "block")
            {
                process_block(pin);
                return;
            }
            if (pin.cmd == "bag")
            {
                process_bag(pin);
                return;
            }
            if (pin.cmd == "bounce")
            {
                process_bounce(pin);
                return;
            }
            if (pin.cmd == "player")
            {
                process_player(pin);
                return;
            }
            if (pin.cmd == "time")
            {
                process_time(pin);
                return;
            }
            if (pin.cmd == "move")
            {
                process_move(pin);
                return;
            }
            if (pin.cmd == "moveuser")
            {
                process_moveuser(pin);
                return;
            }
            if (pin.cmd == "speed")
            {
                process_speed(pin);
                return;
            }
            if (pin.cmd == "inventory")
            {
                process_inventory(pin);
                return;
            }
            if (pin.cmd == "stories")
            {
                process_stories(pin);
                return;
            }
            if (pin.cmd == "connected")
            {
                process_connected(pin);
                return;
            }
            if (pin.cmd == "isready")
            {
                process_isready(pin,true);
                return;

            }
            if (pin.cmd == "isready_failed")
            {
                process_isready(pin,false);
                return;
            }
            throw new Exception(string.Format("Unknown command {0}", pin.cmd));
        }


        /// <summary>
        /// Requests columns at y = 0 from -30 up to but not including 30 on both axes, stepping by
        /// Con.Csize; if that were 16, i and j take -30, -14, 2 and 18, giving 16 requests. They
        /// are queued and sent at the end of this same tick.
        /// </summary>
        void request_chunks()
        {
            int i,j;
            int reach = 30;
            int centeri = 0;
            int centerj = 0;
            for (i = centeri - reach; i < centeri + reach; i+=Con.Csize)
            {
                for (j = centerj - reach; j < centerj + reach; j+=Con.Csize)
                {
                    request_chunk(new Vector3i(i, 0, j));
                }
            }
        }
        /// <summary>
        /// On success it sends login then join straight away, queues chunk requests and only then
        /// sets isready. On failure isready stays false, so the client stays connected but sends
        /// nothing more.
        /// </summary>
        void process_isready(ProCmd pin,bool worked)
        {
            if (worked)
            {
                log("got isready event so now we know the server is ready to join/login to");
                do_login(); //first time now so we can draw other players etc
                do_join();
                request_chunks();

                isready = true;
            }
            else
            {
                log("World was never ready, this is bad...");
            }
        }
        /// <summary>
        /// Logs an exact version mismatch, then compares both versions scaled by ten and truncated.
        /// Client "1.25" against server "1.31" gives 12 and 13, so the upgrade message is logged;
        /// "1.21" against "1.29" gives 12 for both. A reply without a "version" key makes the
        /// dictionary lookup throw.
        /// </summary>
        void process_connected(ProCmd pin)
        {
            log("Got connection string from server, yay.");

            ProMisc pm = ProMisc.FromString(pin.data);
            if (Reality.version != pm.rest["version"])
            {
                log("Version missmatch");
            }

            double cv = JalranoLib.clib.atof(Reality.version);
            double sv = JalranoLib.clib.atof(pm.rest["version"]);
            cv *= 10;
            sv *= 10;

            if ((int)cv != (int)sv)
            {
                if (cv < sv)
                {
                    log("YOU MUST UPGRADE!");
                }
            }
        }

        void process_time(ProCmd pin)
        {
            log("process_time: incoming time is {0}",pin.data);
        }
        /// <summary>
        /// Only the record whose username matches testuser() is used, and it only sets the local
        /// uid; its position is just logged.
        /// </summary>
        void process_player(ProCmd pin)
        {
            Player p = Player.FromString(pin.data);

            if (p.username == testuser())
            {
                Loger.log("player position got={0} me={1}", p.motion.at, me.motion.at);
                me.uid = p.uid;
                Loger.log("tclient: assigning me.uid {0}", me.uid);
            }
        }
        void process_moveuser(ProCmd pin)
        {
            MotionUser mu = MotionUser.FromString(pin.data);
        }
        /// <summary>
        /// Applies the server's position to the local player, adjusts it and marks the position
        /// valid.
        /// </summary>
        void process_move(ProCmd pin)
        {
            Motion m = Motion.FromString(pin.data);

            if (me != null)
            {
                me.motion.apply_me(m);
                me.motion.do_adjust_all();
                me.position_valid = true;

                log("^^^ Got MOVE event on CLIENT new position. got={0} me={1} ",m.at, me.motion.at);
            }


        }
        void process_speed(ProCmd pin)
        {
            Motion m = Motion.FromString(pin.data);
            if (me != null)
            {
                me.motion.apply_speed(m);
            }
        }

        void process_stories(ProCmd pin)
        {
            log("Received list of stories from server");
        }
        void process_inventory(ProCmd pin)
        {
            log("Process inventory");
        }
        void process_bag(ProCmd pin)
        {

        }
        /// <summary>
        /// Closes the socket and clears isopen and wasopen, so the next tick's open() connects
        /// again to the same host.
        /// </summary>
        void process_bounce(ProCmd pin)
        {
            log("Got bounce event {0} closing the connection...", pin.data);
            log(string.Format("Bounced {0}", pin.data));

            wasopen = false;
            g.netclose("bounce from server");

            isopen=false;
        }


        /// <summary>
        /// Joining is checked before the input_disabled gate so that it can reopen input after a
        /// setrealm. Mode sets the motion mode, Setrealm and Transport start those changes, and
        /// most other ids are only logged or return with no effect.
        /// </summary>
        void process_eventbag(ProCmd pin)
        {
            EventBag e = EventBag.FromString(pin.data);
                                   
            if (e.id == EventID.Joining)
            {
                input_disabled = false;
            }

            if (input_disabled)
            {

                Loger.log("process_eventbag:  Ignoring input from wrong realm {0}", e.id);
                return;
            }
                     
			if (e.id == EventID.GuiRefresh) {
                return;
            }
			if (e.id == EventID.Access){
                
				log ("Got eventid.access {0}", e.index);

				log (string.Format ("Access level set to {0}", e.index));

                return;
			}
			if (e.id == EventID.Joining) {
                Loger.log("Client received joining command - input is now safe again realm={0}",e.index);
			    return;
			}
			if (e.id == EventID.Login_failed) {
			    log ("Login: " + e.data);

			    return;
			}
			if (e.id == EventID.Menu)
            {
                return;
			}
			if (e.id == EventID.WorldDisk)
            {
                return;
			}
			if (e.id == EventID.Mode)
            {
                me.motion.mode = e.mmode;
                return;
			}
			if (e.id == EventID.Flash)
            {
                return;
			}
			if (e.id == EventID.Gravity)
            {
                return;
			}
			if (e.id == EventID.SetTime)
            {
                return;
			}
			if (e.id == EventID.none)
            {  //do nothing 
                return;
			}
			if (e.id == EventID.Hit)
            {
                return;
			}
			if (e.id == EventID.Setrealm)
            {
				log ("Setrealm on client {0}",e.data);
				setrealm (e.data);
				return;
			}
			if (e.id == EventID.Visit)
            {

                return;
			}
            if (e.id == EventID.Transport)
            {
                log("Transport: event, we have been told to connect to {0}", e.data);

                transport(e.data); //change servers

                return;
            }
			if (e.id == EventID.ScrollText)
            {
				log ("Scroll text event arriving from world {0}",e.data);
			    log ("{0}", e.data);
                return;
			}
			if (e.id == EventID.ScrollSilent)
            {
			    log ("log: {0}", e.data);
			    return;
			}
			if (e.id == EventID.Hint)
            {
				log("QUEST: Showing HINT to user {0}, playing sound {1}", e.message,e.sound);

                return;
			}
        }

        void process_chunk(ProCmd pin)
        {
			ChunkDisk.FromString (pin.data);
        }

        void process_block(ProCmd pin)
        {
            Blocksend bu = Blocksend.FromString(pin.data);
        }
    }

    /// <summary>
    /// Command payload holding a string dictionary; Newtonsoft serializes the public field rest,
    /// e.g. {"rest":{"worldname":"w"}}.
    /// </summary>
    public class ProMisc
    {


        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        public static ProMisc FromString(string s)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<ProMisc>(s);
        }
        /// <summary>
        /// Splits the value on comma, space and parentheses and keeps empty pieces, so "1,2,3"
        /// gives (1,2,3) but the first three pieces must be the numbers.
        /// </summary>
        public Vector3 getvec3(string x)
        {
            string s = rest[x];

            string[] ss = s.Split(", ()".ToCharArray());

            return new Vector3(JalranoLib.clib.atosingle(ss[0]), JalranoLib.clib.atosingle(ss[1]), JalranoLib.clib.atosingle(ss[2]));
        }
        public Dictionary<string, string> rest = new Dictionary<string, string>();

    }


	/// <summary>
	/// Wire frame for one command, written as cmd, a colon, then data.
	/// </summary>
	public class ProCmd
	{
		public ProCmd ()
		{
		}
		public ProCmd(string cmd,string data)
		{
			this.cmd = cmd;
			this.data = data;
		}
        public ProCmd(string cmd,string time,string data)
        {
            this.cmd = cmd;
            this.data = data;
        }
		public string cmd;
		public string data;
		
		public override string ToString()
		{
            return string.Format("{0}:{1}", cmd,data);
		}
        public string ToString_old()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);

        }

        /// <summary>
        /// Splits at the first ':', so data may hold more colons: "move:{\"a\":1}" gives cmd "move"
        /// and data "{\"a\":1}". A missing colon or a colon at index 0 returns null.
        /// </summary>
        public static ProCmd FromString(string s)
        {
            int i = s.IndexOf(':');
            if (i <= 0)
            {
                return null;
            }

            if (s.Length < i+1)
            {
                return null;
            }
            return new ProCmd(s.Substring(0, i), s.Substring(i + 1));
        }
        /// <summary>
        /// Parses the JSON form from ToString_old; on failure it writes the raw text to
        /// deserialize.bug under the base path and rethrows.
        /// </summary>
        public static ProCmd FromString_old(string s)
        {


            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<ProCmd>(s);

            }
            catch (Exception e)
            {

                string fn = Util.basepath("deserialize.bug");
                System.IO.File.WriteAllText(fn, s);
                throw e;
            }
        }


	}
}
