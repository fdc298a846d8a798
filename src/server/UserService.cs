using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using OpenTK;
using Json = Newtonsoft.Json;


namespace balls.server
{
/// <summary>
/// Accepts one player connection; commands arrive as text lines and replies end in CRLF. Clone
/// hands each new connection a fresh instance, so per-user state never crosses users.
/// </summary>
public class UserService : TcpLib.TcpServiceProvider
	{ 
		// This is a user connection from outside
		// We create one for each user, or rather the chrome user client creates a connection for each in-world player.
		public static int nrequests=0;
		UserCmd usercmd;
		bool disconnected=false;
		
		private delegate void del_cmd(string cmd,string p1);
		
		public TcpLib.ConnectionState chan;
		bool doexit=false;
		bool doutf8=true;
		bool isloggedin=false;
		Mylib.MyBuffer bf=new Mylib.MyBuffer();
		
		enum wflag
		{
			W_NORM=0,
			W_LOGIN=1
		};
		
		struct CMDS
		{
			public string cmd;
			public del_cmd myfn;
			public wflag myflags;
			public CMDS(string a,del_cmd b,wflag c) { cmd=a; myfn=b;myflags=c; }
		}
		
		List <CMDS> cmds = new List<CMDS>();
	
		public UserService()
		{
		    cmds.Add(new CMDS("quit",cmd_exit,wflag.W_LOGIN));
			// This is a static flag, so setting it in any instance changes movement checks for
			// every connection.
			Mylib.Link.nocheck=true; // we can walk through another player
		}
		public override int get_timeout ()
		{
			return 600;
		}
		public bool send(string format,params object[] args )
		{
			
			string s=string.Format(format,args);
			return chan.write(s+"\r\n");
		}
		public bool send_writeline(string x)
		{
			return chan.write(x+"\r\n");
		}
		public void imsg(string format,params object[] args)
		{
			string q=string.Format(format,args);
			JalranoLib.clib.fmsg("{0}",q);
		}
		public override Object Clone ()
		{
			return new UserService();
		}
		
		// we bounce a connection when the server says it has to restart so the world can be
		// uploaded before quit.. this happens if a user presses save.
		public void do_bounce(string reason) {
			ProCmd p = new ProCmd("bounce",reason);
			send_writeline(p.ToString());
			close();
		}
		
		public override void OnAcceptConnection (TcpLib.ConnectionState state)
		{
		 	chan=state;
		 	
			chan.set_mynodelay(true);
			
		 	Reality.bounce_isidle=false;
			if(Reality.bounce_connections)
			{
				Loger.log("userlink:onaccept: bouncing connection {0}",state.localendpoint_ip());
				do_bounce("uploading");
				return;
			}
			
			usercmd=new UserCmd(this);
			usercmd.do_welcome();
			
			// start an async thread so we can send status, do it at about 20hz
            // this isn't a game its good to have a bit of lag here
			Loger.log("AcceptConnection: CREATING SENDING THREAD, socket={0} {1}",chan.sock.ToString(),state.localendpoint_ip());
    	    // One sender thread per connection; it keeps running until the global exit flag is set
    	    // or this connection is marked disconnected.
    	    Thread mysend = new Thread(this.sending_thread);
    	    mysend.Start();
		}
		// send something to the user at 20hz
		public void sending_thread()
		{
			Gtime tx=new Gtime("sending_thread");
			
			Reality.maybe_assigned=true;
			Loger.log("sending_thread: UserLInk SEnding thread created ++++++++++++++++++++++",chan.sock);
			while(!JalranoLib.clib.is_exit())
			{
				tx.start();
				usercmd.server_send();
				tx.end();

				// The wait is about 50ms, which gives roughly 20 sends a second. disconnected is
				// only checked after the wait, so a dropped connection may still see one more
				// server_send.
				usercmd.server_wait(50);
				if(disconnected)
				{
					break;
				}
			}	
			Loger.log("sending_thread: UserLInk SEnding thread closed down nicely+++++++++");
		}
		
		/// <summary>
		/// The 2000-byte buffer is only a read size. Bytes are added to bf and complete lines are
		/// taken out, so a command split across reads is rebuilt.
		/// </summary>
		public override void OnReceiveData (TcpLib.ConnectionState state)
		{
		 	chan=state;
		 	
			int mybuffsz=2000;
		 	byte[] buff= new byte[mybuffsz];
		 	
		 	if(!state.Connected) {
		 		OnDropConnection(state);
		 		return;
		 	}
		 	
		 	while(state.AvailableData > 0) {
		 		int got=state.Read(buff,0,mybuffsz);
				if(got>0) {
					bf.add(buff,got);
					process_input();
					// Once quit is handled, process_input stops taking lines, so any commands
					// after quit in the same read are left unread.
					if(doexit)
					{
						state.EndConnection();
					}
				}
				else {
					// read failed, so we really should stop
					state.EndConnection();
				}
		 	}
		}

		void process_input()
		{
			try {
				while(process_input_one())
				{
					
				}
			}
			catch(Exception ex) {
				Loger.log("Crashing in userlink: process_input");
				Util.crash(ex,"process_input");
				// The exception is logged and passed to Util.crash first, then rethrown to the
				// connection layer.
				throw ex;
			}
		}

		bool process_input_one()
		{ 
			// getline returns null until a full line is buffered, which ends the loop and leaves
			// partial input for the next read.
			byte[] x1 = bf.getline();
			if(x1==null) return false;
			// convert string from utf-8 to string
		    usercmd.do_cmd(Encoding.UTF8.GetString(x1,0,x1.Count()));
			if(doexit) return false; // no more data needed
			return true; // get some more data
		}
		
		void do_cmd(string cmdline)
		{
		 	string cmd=cmdline;
		 	string parms="";
		 	// The command is everything before the first space. A line that begins with a space
		 	// has at > 0 false, so the whole line becomes the command and parms stays empty.
		 	int at=cmdline.IndexOf(" ");
		 	if(at>0) {
		 		cmd=cmdline.Substring(0,at);
		 		parms=cmdline.Substring(at+1);
		 		if(doutf8) parms=JalranoLib.clib.utf8_to_string(parms);
		 	}
		 	cmd=cmd.ToLower();
		 	nrequests++;
		 	imsg("--< "+cmd+" "+parms);
		 	foreach(var i in cmds) {
		 		 if(i.cmd==cmd) {
		 		 	// Commands flagged W_NORM are refused before login. W_LOGIN commands such as
		 		 	// quit run at any time.
		 		 	if(!isloggedin && i.myflags==wflag.W_NORM) {
		 		 		send("-ERR sorry you must login first");
		 		 		return;
		 		 	}
		 		 	i.myfn(cmd,parms);
		 		 	return;
		 		 	
		 		 }
		 	}
		 	send ("-ERR Unknown command ?? {0}",cmdline);
		 	imsg ("-ERR Unknown command ?? {0}",cmdline);
		}
				
		void cmd_exit(string cmd,string p1)
		{
			send ("+OK exiting");
		 	doexit=true;
		}
		
		public override void OnDropConnection (TcpLib.ConnectionState state)
		{
			imsg("ondropconnection");
		    // Setting disconnected stops the sender thread on its next loop.
		    disconnected=true;
				usercmd.disconnect();
		}
		
		public void close()
		{
			disconnected=true;
			chan.EndConnection();
		}
		void cmd_login(string cmd,string p1)
		{
            send("+OK username ok, need password");
		}	
	}
	
	/// <summary>
	/// The queue for one user in one world. The receive side and the sender thread both use sendque
	/// and tosend, so any access to them must hold their lock.
	/// </summary>
	public class UserQue
	{
		public UserCmd parent;
		string user;
		public Player player;
		public BlockView bview;
		public World world;
		
		/// <summary>
		/// This starts at a position no player is at, so the first position compare counts as a
		/// move.
		/// </summary>
		Vector3 lastat= new Vector3(999,999,999);
		public List<Chunk> tosend = new List<Chunk>();
		public List<ProCmd> sendque = new List<ProCmd>(); // added to this items to this list
													 // two processes use this
		public AutoResetEvent waitobj=new AutoResetEvent(false); // used to signal waiting thread
		
		
		public UserQue(UserCmd parent)
		{
			this.parent=parent;
		}
		public void setup(string user,World world)
		{
			this.world=world;
			this.user=user;
			player=world.player_findadd(user);
			bview=new BlockView(player,this,world);
		}

		/// <summary>
		/// Duplicate chunks are dropped by reference compare, so a chunk waiting to be sent is
		/// queued only once. The linear scan costs O(n) for each add.
		/// </summary>
		public void tosend_add(Chunk add) {
			lock(tosend) {
				foreach( var c in tosend) {
					if(c==add) return;
				}
				tosend.Add(add);
			}
		}
		
		public bool move(ProCmd pro)
		{
			Motion m=Motion.FromString(pro.data);
			Loger.log("userque: move arrived at={0} sp={1} u={2} r={3}",m.at,m.speed,m.uspeed,m.isrun);
			
			// we dont check to see they are flying..
			if(!player.motion.apply_fromclient(m,player.get_flag(Player.Pflags.locked))) {
				// A false result from apply_fromclient, which is given the locked flag, is passed
				// up to the caller.
				return false; // disconnect someone moving while locked
			}
			return true; // no files change here..
		}
		
		// used to reduce the amount of people we are looking at
		public void bview_update()
		{
			DateTime tx=DateTime.Now;
			{
				if(bview != null)
					bview.load_if_moved();
			}
			TimeSpan tu=(DateTime.Now.Subtract(tx));
			Loger.log("userque: blockview update took {0:0.##}ms", tu.TotalMilliseconds);
		}
		
		public void add_send(ProCmd p)
		{
			lock(sendque) { sendque.Add(p); }
			// The signal is raised after the lock is released, so the woken thread can take the
			// lock at once.
			waitobj.Set();
		}
	}
	 
}
