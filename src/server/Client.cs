/*
 * Runs a background thread that, while the game reports being in a world, keeps a line-based
 * server connection open, reads and dispatches incoming commands, and flushes outgoing commands
 * that other code has queued. Callers queue commands by locking sendque (or tosend for bags), and
 * client_loop drains those lists on the client thread, writing each one as a CRLF-terminated line.
 * Decoded "bag" lines go to inque, which process_in_run drains in time-limited batches. All other
 * lines go to inline and are handled at once. The handshake runs in a fixed order: open sends
 * "isready", the server's reply triggers login and then join, and then sets isready, which gates
 * all periodic and queued sending. input_disabled is set when the realm changes and drops most
 * incoming commands until a Joining event arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

using OpenTK;
using JalranoLib;

namespace balls.server
{
    public class Client
    {
			/// <summary>
			/// These static counters are shared by every Client instance: lines read, total
			/// characters read, and commands written. Nothing in this class resets them.
			/// </summary>
			public static int counter_in=0;
			public static int counter_bytes=0;
	public static int counter_out=0;

			/// <summary>
			/// False until the server answers "isready". While it is false, client_loop only reads
			/// input and sends nothing queued or periodic.
			/// </summary>
			private bool isready;

			public void log(string format, params object[] args) {
			string x=string.Format(format,args);
			Loger.log("Client: {0}",x);
			}

    /// <summary>
    /// Does nothing when no connection is open. Otherwise it queues a "close" command and then sets
    /// isexit, which ends client_thread's loop.
    /// </summary>
    public void start_exit()
    {
     if (!isopen) return;	

lock (sendque)
	{

		sendque.Add(new ProCmd("close","close"));
	}

log("start_exit called");
set_exit();

    }

    public void set_exit()
    {
     if (!isopen) return;	
log("client: set_exit");

isexit=true;
    }

    /// <summary>
    /// Returns the object to its disconnected state. client_thread calls it after closing the
    /// socket, so Start can run the client again.
    /// </summary>
    public void init()
    {
log("client: init function called");
	isready=false;
	inque.Clear();
	inline.Clear();
	isopen=false;
	
   tosend.Clear();
   sendque.Clear();
   sendque2.Clear();

isexit=false;



    }

/// <summary>
/// Holds the JSON of the last look vector queued, so send_look can skip sending an unchanged
/// direction.
/// </summary>
string lastlook="";
/// <summary>
/// client_thread waits on this for at most 50 ms per pass. send_move sets it so a move goes out
/// without waiting out the full interval.
/// </summary>
AutoResetEvent autoevent=new AutoResetEvent(false);
/// <summary>
/// Bags queued by que_bag; send_bags writes them under the same lock.
/// </summary>
public List<Bag> tosend=new List<Bag>();
	/// <summary>
	/// Outgoing commands from any thread, always added under lock(sendque). client_loop copies and
	/// clears the list, but only once isready is true.
	/// </summary>
	public List<ProCmd> sendque=new List<ProCmd>();
	public List<ProCmd> sendque2=new List<ProCmd>();
/// <summary>
/// Incoming "bag" commands, drained by process_in_run.
/// </summary>
List<ProCmd> inque=new List<ProCmd>();
/// <summary>
/// All other incoming commands, drained by process_in_line right after each one is decoded.
/// </summary>
List<ProCmd> inline=new List<ProCmd>();
Glink g=new Glink();
ProCmd pro=new ProCmd();
ProMisc misc=new ProMisc();
/// <summary>
/// Position recorded by the last move that send_move_changed sent, used as its distance reference.
/// </summary>
Vector3 lastsend=new Vector3(0,0,0);

Motion lastat=new Motion();

public Client()
{
}

public  void exit()
{
log("client: exit() function called so closing connections");

isexit=true;

}

public void pickup(Bag b)
{
	lock (sendque)
		{
		sendque.Add(new ProCmd("pickup",b.uid));
		}
}
public void que_bag(Bag b)
	{
	lock (tosend)
	tosend.Add(b);
	}




string host="localhost";
string worldname="NotDefined";
/// <summary>
/// An empty host becomes "localhost". Each call starts a new thread running client_thread.
/// </summary>
public void Start(string host,string worldname)
	{
	this.host=host;
	this.worldname=worldname;
	if (host=="")
	this.host="localhost";
	Thread skyt=new Thread(new ThreadStart(client_thread));
		skyt.Start();
	}

/// <summary>
/// Splits at the first '/'; "owner/3" gives user "owner" and slot "3". If there is no '/', IndexOf
/// returns -1 and Substring throws ArgumentOutOfRangeException.
/// </summary>
void split(string userslot,out string user,out string slot)
{
	int i=userslot.IndexOf('/');
	user=userslot.Substring(0,i);
	slot=userslot.Substring(i+1);
}

/// <summary>
/// Asks the server-listing web service for an idle host for the given world, sending the logged-in
/// user's credentials and the fixed region "us". Returns an empty string when the response reports
/// failure.
/// </summary>
public string lookup_host(string userslot)
{
	string user=""; string slot="";
	split(userslot,out user,out  slot);
	string bestregion="us";

	string req=string.Format(Reality.ROOTURL+"/servers/getidle.ashx?user={0}&pass={1}&worlduser={2}&slot={3}&region={4}",
		Uri.EscapeDataString(Reality.uinfo.user),Uri.EscapeDataString(Reality.uinfo.pass),
		Uri.EscapeDataString(user),Uri.EscapeDataString(slot),Uri.EscapeDataString(bestregion));

	Sresponse sr=balls.ui.Menus.url_sresponse(req);
	if (!sr.result)
		{
		log("lookup_host failed {0} {1}",userslot,sr.info);
		return "";
		}
	return sr.host;
}
Audio sound=new Audio();
Audio sound2=new Audio();
/// <summary>
/// Only acts when no connection is open, and it sets isopen before connecting. A host with no '.'
/// but a '/', such as "owner/3", is first resolved through lookup_host. A plain name or address is
/// used directly.
/// </summary>
public void open()
	{
	if (!isopen)
		{
		isopen=true;
		log("client: open event occurring");
Thread.Sleep(100);
	
string hip;

string hostip=host;
		if (!host.Contains(".") && host.Contains("/"))
		 {

		 hostip=lookup_host(host);
		// If the lookup failed, the thread is ended rather than retried.
		if (hostip.Length==0)
			{
			isexit=true;
			log("client: hostip blank so setting isexit");
			return;
			}
		}
		     log("client: Client opening connection to {0} ^^^^^^^^^^^^^^^^^",hostip);
			   Reality.scroll_add_silent("Connecting to "+hostip);

			
// On failure it waits a second and clears isopen, so the next client_thread pass tries again.
if (!g.open(hostip,Reality.port,out hip))
	{
	log("Failed to connect {0}",hip);
		Thread.Sleep(1000);
		isopen=false;
		return;
		}

log("client: CONNECTED ok TO {0} SOCKET {1}",hostip,this.socketid());
g.set_nodelay(true);

// The first message goes out as soon as the connection is made, and everything after it waits for
// the server's reply.
do_isready();
		}
	}
public int socketid()
	{
		if (g==null) return 0;
		return g.socketid();
	}
/// <summary>
/// This sends directly instead of using sendque, because client_loop does not flush sendque until
/// isready becomes true.
/// </summary>
void do_isready()
{
isready=false;
ProMisc m=new ProMisc();
send(new ProCmd("isready",m.ToString()));
}

/// <summary>
/// Sent directly on the socket with the user name and login token, from process_isready, before
/// isready is set.
/// </summary>
void do_login()
{
	Console.WriteLine("DO_LOGIN FROM CLIENT");
ProMisc m=new ProMisc();
m.rest.Add("user",Reality.uinfo.user);
m.rest.Add("token",Reality.login_token);
send(new ProCmd("login",m.ToString()));
}
void world_download(string slot)
	{
	}
void do_join()
{
	Console.WriteLine("DO_JOIN FROM CLIENT");
ProMisc m=new ProMisc();
m.rest.Add("worldname",worldname);

send(new ProCmd("join",m.ToString()));
}
/// <summary>
/// Each pass waits up to 50 ms (or until autoevent is set). It does nothing unless Reality.inworld
/// is true, so tick only advances while in a world. open() is a no-op once connected. After isexit
/// is set, it closes the socket, clears the game state and calls init.
/// </summary>
public void client_thread()
	{
	int tick=0;
	
			log("client: Client thread STARTED");
			
		isexit=false;

				Gtime gc=new Gtime("client_thread");
		wasopen=false;
		while (!isexit)
			{
			autoevent.WaitOne(50);
		if (Reality.inworld)
			{
			gc.start();
		open();
			client_loop(tick++);	
			gc.end();

				Loger.flush();
			}
			}
		g.netclose("client_thread_finished");
		log("client: Client thread FINISHED =======================");
		Reality.clear();
		this.init();
		Reality.scroll_add_silent("client_thread_closed");
			
	}

/// <summary>
/// Does not close the current connection. It resolves an "owner/slot" name through lookup_host and
/// stores the result in Reality.transport_host, which becomes empty if the lookup fails.
/// </summary>
public void transport(string newhost)
	{
	log("Transport: (client) so exiting existing connections new host is {0}",newhost);
	Reality.scroll_add_silent("Transport to "+newhost);
if (newhost.Contains("/"))
	newhost=lookup_host(newhost);

	Reality.transport_host=newhost;
	}
/// <summary>
/// Clears most local state and switches to the numeric realm parsed from newhost. input_disabled is
/// set before the request is sent, so any server data still arriving for the old realm is dropped
/// until a Joining event clears it.
/// </summary>
public void setrealm(string newhost)
	{
	log("Setrealm: (client) so clearing stuff and reloading chunks... {0}",newhost);
	Reality.scroll_add_silent("Changing to realm "+newhost);
	Reality.clear_most();
	Reality.change_realm(clib.atoi(newhost));
log("setrealm: on client, now telling server to change realm");
	ProMisc m=new ProMisc();
	m.rest.Add("realm",newhost);
Loger.log("Disabling input from server until setrealm joining response");
input_disabled=true;
	send(new ProCmd("setrealm",m.ToString()));
	}
/// <summary>
/// True from the start of a connection attempt until a failed connect, a bounce, or init.
/// </summary>
bool isopen=false;
bool input_disabled=false;


		bool isexit=false;

/// <summary>
/// Becomes true after the first line is read. A later read failure ends the thread only if this is
/// set, so failures before any data arrives are not treated as a lost connection.
/// </summary>
bool wasopen=false;

/// <summary>
/// Must not run on the main thread, because it reads and writes the socket.
/// </summary>
public void client_loop(int tick)
	{
	if (Reality.mainthreadid==Thread.CurrentThread.ManagedThreadId)
		throw new Exception("client_loop_main_thread");
	
		List<ProCmd> que=new List<ProCmd>();
	string lastline="";

string line="";
bool nocanread_yet=false;
	// Reads every line already available before doing any sending.
	while (g.canread())
		{	
		if (!g.readline(out line,"onupdate",0,out nocanread_yet,out lastline))
			{
			// nocanread_yet means no complete line is available yet. That case returns quietly,
			// and the read is retried on the next pass.
			if (!nocanread_yet)
				{//read failed
				log("client: Failed to read data {0} sk={1}",lastline,socketid());
				if (wasopen)
					{
						isexit=true;
					log("client: readline failed and wasopen so closing connection");
					Reality.scroll_add(string.Format("Lost connection {0}",host));
					}
				}
			return;
			}
		if (!wasopen)
			{
			log("client: wasopen is being set TRUE - read line {0}\n",line);
			}
		wasopen=true;
		counter_in++;
		counter_bytes+=line.Length;
		
		ProCmd cmd=ProCmd.FromString(line);
		// A null command is logged and skipped.
		if (cmd==null)
			{
			log("client: Failed to decode {0}",line);
			continue;
			}
		process_in(cmd);
		}

	
	// Nothing is sent until the isready handshake has finished.
	if (!isready)
		{
		return;
		}
	
	
	misc.rest.Clear();
	
	// With tick starting at 0, look goes out on ticks 1, 3, 5… and move on ticks 1, 21, 41…. With
	// the 50 ms wait, that is roughly every tenth of a second and every second.
	if (tick%2==1)		
		send_look("clientloop");
	if (tick%20==1)
		send_move("slowloop");

	World w=Reality.world;
		
// Without a world, the pass returns before flushing sendque, so queued commands wait for a later
// pass.
if (w==null)
		{
		return;
		}
		        if (w.chunks.changes.Count() > 0)
       		 	{
				send_changes(w.chunks);
				}
		
		
		
		send_bags();
		// The queue is copied and cleared under the lock, and then sent outside it, so threads
		// queuing commands are not blocked during socket writes. Commands queued just above go out
		// in this same pass.
		lock (sendque)
			{
				foreach (ProCmd p in sendque)
					que.Add(p);
				sendque.Clear();
			}
		foreach (ProCmd p in que)
			{
			send(p);
			}
		que.Clear();

	}

#region client sends

#region user input


public void send_select(Select sel)
{
	log("Sending 'select' command to server");
	lock (sendque)
		{
		sendque.Add(new ProCmd("select",sel.sendstring()));
		}
}


public void send_selected(int idx)
{
lock (sendque)
		{
		sendque.Add(new ProCmd("selected",idx.ToString()));
		}
}
#region user smooth input passtoserver
public void send_rightclick(Vector3i pnt)
	{
	lock (sendque)
		{
		sendque.Add(new ProCmd("rightclick",pnt.tojson()));
		}
	}
public void send_smoothclick(Vector3i pnt)
	{
	lock (sendque)
		{
		sendque.Add(new ProCmd("smoothclick",pnt.tojson()));
		}
	}

public void send_serverclick()
	{
	lock (sendque)
		{
		sendque.Add(new ProCmd("serverclick",""));
		}

	}
#endregion


public void request_chunk(Vector3i pnt)
{
	lock (sendque)
		{
		sendque.Add(new ProCmd("request",pnt.tojson()));
		}
}



#endregion

#region spells

public void send_grow()
{
	lock (sendque)
		{
		sendque.Add(new ProCmd("grow","none"));
		}
}
public void send_spell(Aspell spell)
{
	lock (sendque)
		{
		sendque.Add(new ProCmd("spell",spell.sendstring()));
		}
}

#endregion

public void send_respawn()

{
	lock (sendque)
		{
		sendque.Add(new ProCmd("respawn",""));
		}
}

/// <summary>
/// Skipped until the player exists and its position has been confirmed by the server.
/// </summary>
public void send_uspeed(string whence)
{

if (Reality.me==null) return;
Motion mo=Reality.me.motion;
	if (!Reality.me.position_valid) return;
	ProCmd pcmd=new ProCmd("uspeed", (new Vec3(mo.uspeed)).tojson());
	lock (sendque)
		{
		sendque.Add(pcmd);
		}

}
/// <summary>
/// Compares JSON strings, so only a look direction that changes its serialized form is queued.
/// </summary>
public void send_look(string whence)
	{
if (Reality.me==null) return;
Motion mo=Reality.me.motion;
	if (!Reality.me.position_valid) return;
	Vec3 v=new Vec3(mo.look);
	string newjs=v.tojson();
	if (lastlook==newjs)
		return;
	lastlook=newjs;

	ProCmd pcmd=new ProCmd("look",newjs);
	lock (sendque)
		{
		sendque.Add(pcmd);
		}
	}

/// <summary>
/// Queues a move only when the player has moved more than 0.1 from lastsend. A distance of 0.05
/// sends nothing, while 0.2 records mo.at as the new reference and queues a move.
/// </summary>
public void send_move_changed(string whence)
{
if (Reality.me==null) return;
	Motion mo=Reality.me.motion;
	float d=(float)Math.Abs(mo.distance(lastsend));
	if (d>0.1f)
		{
		lastsend=mo.at;
		send_move(whence);
		}
}
public void send_move(string whence)
{

if (Reality.me==null) return;
Motion mo=Reality.me.motion;

	if (!Reality.me.position_valid) return;
	ProCmd pcmd=new ProCmd("move",Reality.me.motion.ToString());

	lock (sendque)
		{
		sendque.Add(pcmd);
		}
// Wakes client_thread so the move is flushed without waiting out the 50 ms interval.
autoevent.Set();

}

public void send_eventbag(EventBag eb)
{
	lock (sendque)
		{
		sendque.Add(new ProCmd("eventbag",eb.ToString()));
		}
}


#region editlevel stuff
	
	public void send_tunnel()
	{
		lock (sendque)
		{
		sendque.Add(new ProCmd("tunnel","none"));
		}

	}
	public void send_drop(string thing,int n)
	{
		lock (sendque)
		{
		sendque.Add(new ProCmd("drop",thing)); 
		}

	}
	
#endregion
	

	
#region client send primitives
	/// <summary>
	/// The protocol is one command per line, so every command ends with CRLF.
	/// </summary>
	void send(ProCmd p)
		{
		g.send(p.ToString()+"\r\n");
		counter_out++;
		}

	/// <summary>
	/// Takes a snapshot of the changed block positions and clears the list under chunks.changes'
	/// lock. Each block is then read and sent as a "block" command outside that lock. One ProCmd is
	/// reused, since send turns it into a string immediately.
	/// </summary>
	void send_changes(Chunks chunks)
	{
	
		ProCmd p=new ProCmd();
		
		List<Vector3i> poss=new List<Vector3i>();
		lock (chunks.changes)
			{
			foreach (Vector3i v3 in chunks.changes)
				poss.Add(v3);
			chunks.changes.Clear();
			}
		foreach (Vector3i v3 in poss)
			{
			Extra e=chunks.get_eblock(v3.X,v3.Y,v3.Z);

		log("CLIENT: SEND_CHANGES SENDING ONE {0} {1}",e.bid,e.json);


		Blocksend b=new Blocksend(e);
		p.cmd="block";
		p.data=b.ToString();
	log("Sending upload block {0}",p.data);
		send(p);
		}

	}

	/// <summary>
	/// The tosend lock is held while the bags are written, so que_bag callers wait until the writes
	/// finish.
	/// </summary>
	void send_bags()
	{
		ProCmd p=new ProCmd();
	
		lock (tosend)
		{
		foreach (Bag b in tosend)
			{
						p.cmd="bag";
						p.data=b.ToString();
						send(p);
			}

		tosend.Clear();
		}
		
	}

#endregion

	void stats_add(ProCmd pin)
	{
	}
	/// <summary>
	/// Every decoded command is counted in Instats. Bags are deferred to inque; everything else
	/// goes to inline, which is processed immediately on this thread.
	/// </summary>
	void process_in (ProCmd pin)
		{
	Instats.add(pin);	
		if (pin.cmd=="bag")
			lock (inque)	
			inque.Add(pin);
		else
			lock (inline)
			inline.Add(pin);
	process_in_line();
		}
	
	/// <summary>
	/// Each command is removed from the list under the lock but handled outside it, so handlers
	/// never hold the inline lock.
	/// </summary>
	public void  process_in_line()
{

	ProCmd pin=null;
	while (true)
		{
		lock (inline)
			{
			if (inline.Count()==0) break;
			pin=inline[0]; 
			inline.RemoveAt(0);
			}
		process_in_mainthread(pin);
		}
	}
	/// <summary>
	/// Handles queued bags until the queue is empty or more than 5 ms have passed, always handling
	/// at least one if any exist. For example, with bags taking 2 ms each, it stops after the
	/// third, at 6 ms, and that does not trigger the over-7 ms log.
	/// </summary>
	public void  process_in_run()
	{

		ProCmd pin=null;
		System.DateTime st=System.DateTime.UtcNow;
		TimeSpan elap;
		
		do{

		lock (inque)
			{

			if (inque.Count()==0) return;
			
		 pin=inque[0];
		inque.RemoveAt(0);
		}
	
		process_in_mainthread(pin);
		
elap=	DateTime.UtcNow.Subtract(st);
		}while (elap.TotalMilliseconds<=5);

if (elap.TotalMilliseconds>7)
	log("process_in_run used a lot of time {0}",elap.TotalMilliseconds);

}


void process_in_mainthread(ProCmd pin)
	{
				// Event bags are checked before input_disabled, so a Joining event can clear the
				// flag.
				if (pin.cmd=="eventbag")
				{
				process_eventbag(pin);

				return;
				}
	if (input_disabled)
		{
		Loger.log("Ignoring incoming {0}",pin.cmd);
		return;
		}
			
		if (pin.cmd=="chunk")
			{
			process_chunk(pin);
			return;
			}
		if (pin.cmd=="block")
			{
			process_block(pin);
			return;
			}
		if (pin.cmd=="bag")
			{
			
			process_bag(pin);
			return;
			}

		if (pin.cmd=="bounce")
			{
			process_bounce(pin);
			return;
			}
		
	
		if (pin.cmd=="player")
			{
			process_player(pin);
			return;
			}
		if (pin.cmd=="time")
			{
			process_time(pin);
			return;
			}
		if (pin.cmd=="move")
			{
			process_move(pin);
			return;
			}
			if (pin.cmd=="moveuser")
			{
			process_moveuser(pin);
			return;
			}

		if (pin.cmd=="speed")
			{
			process_speed(pin);
			return;
			}
			
			if (pin.cmd=="inventory")
			{
			process_inventory(pin);
			return;
			}

			if (pin.cmd=="stories")
			{
			process_stories(pin);
			return;
			}

		if (pin.cmd=="connected")
			{
			process_connected(pin);
			return;
			}
		if (pin.cmd=="isready")
			{
			process_isready(pin,true);
			return;
			}

		if (pin.cmd=="isready_failed")
			{
			process_isready(pin,false);
			return;
			}
		// An unrecognized command name throws instead of being ignored.
		throw new Exception(string.Format("Unknown command {0}",pin.cmd));
	}

/// <summary>
/// On success, login and join are written directly before isready is set, so they reach the server
/// ahead of any queued command. On failure, isready stays false and queued commands are never
/// flushed.
/// </summary>
void process_isready(ProCmd pin,bool worked)
{
	if (worked)
		{
		log("got isready event so now we know the server is ready to join/login to");
					do_login();
					do_join();
					isready=true;
					return;
		}
			log("World was never ready, this is bad...");
			Reality.scroll_add(string.Format("Cloud failure upto {0}",pin.data));
			return;
}


void process_connected(ProCmd pin)
	{
	log("Got connection string from server, yay.");
	// This local g is a ProMisc, which hides the connection field of the same name inside this
	// method.
	ProMisc g=ProMisc.FromString(pin.data);
	Reality.scroll_add_silent(string.Format("Client {0}, Server {1}",Reality.version,g.rest["version"]));
	if (Reality.version!=g.rest["version"])
		Reality.scroll_add_silent("Version missmatch");

	// Both versions are multiplied by 10 and truncated. Client "1.23" against server "1.31" gives
	// 12 < 13, so the user is told to upgrade. "1.31" against "1.35" gives 13 for both, so there
	// is no prompt.
	double va=clib.atof(Reality.version);
	double vb=clib.atof(g.rest["version"]);
	va=va*10;
	vb=vb*10;
	if (((int)va)!=((int)vb)&& va<vb)
		{
		Reality.scroll_add("Sorry you MUST upgrade before continuing!");
		System.Diagnostics.Process.Start("xdg-open", "http://downloads.example/download.aspx");
		}
	}
	
void process_time(ProCmd pin)
	{
	log("process_time: incoming time is {0}",pin.data);
	
	Reality.world.world_time=(float)clib.atof(pin.data);
	}

/// <summary>
/// Merges a player update into the world's copy. The dead state is read before apply so a revival
/// can be detected, and the incoming position is used only if the existing position is not yet
/// valid. The toy is then made to share the player's Motion.
/// </summary>
void process_player(ProCmd pin)
	{
	log("process_player: {0}\n",pin.data);
	
	Player newplayer=Player.FromString(pin.data);
	
	Player existing=Reality.world.player_findadd(newplayer);
	
	
	bool was_dead=existing.dead;
		existing.apply(newplayer);
	
	Reality.setup_me2(existing);
	
	
	if (existing.position_valid!=true)
	{
		existing.motion.at=newplayer.motion.at;
	}
	
	existing.toy.motion=existing.motion;
	existing.position_valid=true;
	
		if (newplayer.animate_death)
			{
			log("Got animate death flag for a player 0000000000000000");
			existing.toy.explode();
			
			}
		if (newplayer.deleted)
			{
			log("process_player: was.deleted true so removing bag/player {0} {1}",existing.uid,existing.username);
			Reality.world.player_remove(existing);
			}
		
		if (was_dead && !existing.dead)
		{
		Loger.log("wasdead and not dead so redrawing {0}",newplayer.username);
		if (existing.toy!=null)
			existing.toy.redraw();
		}
	}

void process_moveuser(ProCmd pin)
	{
	MotionUser mu=MotionUser.FromString(pin.data);
	log("client: moveuser received {0} {1}",mu.user,mu.motion.speed);
	Reality.world.moveuser(mu.user,mu.motion);
	
	}

/// <summary>
/// Marks the local player's position as valid, which lets send_look, send_move and send_uspeed
/// start sending.
/// </summary>
void process_move(ProCmd pin)
	{
	Motion apply_me=Motion.FromString(pin.data);
	if (Reality.me!=null)
		{
		Reality.me.motion.apply_me(apply_me);
		Reality.me.position_valid=true;
		log("^^^ Got MOVE event on CLIENT new position. {0} {1} {2}",apply_me.at,apply_me.look,Reality.me.motion.look);
		}
	}

void process_speed(ProCmd pin)
	{
	Motion apply_me=Motion.FromString(pin.data);
	if (Reality.me!=null)
		Reality.me.motion.apply_speed(apply_me);
	}

void process_stories(ProCmd pin)
	{
	log("Received list of stories from server");
	Reality.world.details=Details.fromjson(pin.data);
	}

void process_inventory(ProCmd pin)
	{
	log("Process inventory");
		Player newplayer=Player.FromString(pin.data);
	
	Player existing=Reality.world.player_findadd(newplayer);
	
	log("Process inventory - updating user {0} {1}",existing.uid,newplayer.uid);
	existing.inventory=newplayer.inventory;
	Reality.me.sel_update();
	Reality.que_refresh("inventory");
	}

/// <summary>
/// Ignored outside a world. A deleted bag is removed from the bags and, if it is a player, also
/// from the player list.
/// </summary>
void process_bag(ProCmd pin)
	{

			if (Reality.inworld==false) return;
				if (Reality.world==null) return;
			
	Bag ev=Bag.FromString(pin.data,true,Reality.world);
	if (ev==null)
		{
		log("process_bag: got null bag, that's odd {0}",pin.data);
		return;
		}
	Bag was=Reality.world.bag_findadd(ev);
	float spd=was.motion.speed.Length;
	was.apply(ev);
	
		Toy to=was.toy;
		
		if (to==null)
			{
			log("toy is null for this bag?? {0} {1}",was.vname,was.npcname);
			}
		if (was.animate_death && to!=null)
			{
			log("Got animate death flag, so exploding player");
			was.toy.explode();
			
			}
		if (was.deleted)
			{
			log("process_bag: was.deleted true so removing bag/player {0}",was.npcname);
			
			Reality.world.remove_bag(was,"wasdeleted");
					
			if (was.isplayer)
				{
				Reality.world.player_remove((Player)was);
				} 
			}
	}
/// <summary>
/// Closes the socket and clears isopen. If the game is still in a world, the next client_thread
/// pass calls open() again and reconnects.
/// </summary>
void process_bounce(ProCmd pin)
	{
	log("Got bounce event {0} closing the connection...",pin.data);
	Reality.scroll_add_silent(string.Format("Bounced {0}, try again",pin.data));
	g.netclose("bounce from server");
	isopen=false;
	}

	
/// <summary>
/// Dispatches on the event id. Ids with no matching branch are ignored, unlike unknown commands in
/// process_in_mainthread.
/// </summary>
void process_eventbag(ProCmd pin)
	{
	EventBag ev=EventBag.FromString(pin.data);
	
	if (ev.id==EventID.Joining)
		input_disabled=false;
	if (input_disabled==true)
		{
		Loger.log("process_eventbag:  Ignoring input from wrong realm {0}",ev.id);
		return;
		}
		
	
		if (ev.id==EventID.GuiRefresh)
			{
			Reality.que_refresh("GuiRefresh event");
			return;
			}

		if (ev.id==EventID.Access)
			{
			log("Got eventid.access {0}",ev.index);
			Reality.scroll_add_silent("Access level set to "+ev.index);
			Reality.acl=ev.index;
			return;
			}
		
		if (ev.id==EventID.Joining)
			{
			Loger.log("Client received joining command - input is now safe again realm={0}",ev.index);
			return;
			}
		
		
		
		if (ev.id==EventID.Login_failed)
			{
			Reality.scroll_add("Login: "+ev.data);
			return;
			}
	
		if (ev.id==EventID.Menu)
		{
		Menu m2=Menu.fromjson(ev.data);
		Reality.do_menu=m2;
		return;
		}

		if (ev.id==EventID.WorldDisk)
		{
		WorldDisk wd=WorldDisk.fromjson(ev.data);
		wd.apply(Reality.world);
		return;
		}



			
	if (ev.id==EventID.Mode)
		{
			Reality.me.motion.mode=ev.mmode;
		
		return;
		}
	
	
	
	if (ev.id==EventID.Flash)
		{
	Reality.world.create_flash(ev.at);
	return;
	}
	
	
	if (ev.id==EventID.Gravity)
		{
		Reality.world.gravity=(float)clib.atof(ev.data);
		return;
		}
#region selected

	if (ev.id==EventID.Selected)
		{

	string who=ev.data;
	int idx=ev.index;
	Player p=Reality.world.player_find(ev.data);
	Loger.log("selected event on client for player with uid {0}",who);
	if (p==null)
		{
		return;
		}

	p.selected=idx;
	
	p.sel_update();
			
	Loger.log("selected event on client for player with uid {0} updated ok.",who);
	
		return;
		}
#endregion
		
	if (ev.id==EventID.SetTime)
		{
		Reality.world.set_time(clib.atof(ev.data));
		return;
		}
		
		// Uses the second Audio when the first is busy, so two sounds can overlap. If both are
		// busy, sound2 is restarted.
		if (ev.id==EventID.PLAYSOUND)
		{
		Audio a=sound;
		if (sound.isplaying())
			a=sound2;
		a.volume=Reality.volume_interaction;
		a.play(ev.sound,new Vector3(ev.at.X,ev.at.Y,ev.at.Z));

			return;
		}
		
	if (ev.id==EventID.Setmouse)
		{
		string uid=ev.data;
	Loger.log("client: got setmouse event for player {0} {1}",uid,ev.iscreative);
		Player p=Reality.world.player_find(uid);
		if (p!=null)
			{
			p.setmouse(ev.iscreative, false);
			}
		return;
		}
		
	if (ev.id==EventID.Explosion)
		{
		Reality.world.dig_explosion(ev.at.vector3(),ev.blockid);
		return;
		}
	if (ev.id==EventID.Swing)
		{
		Loger.log("Got swing for toy with uid {0}",ev.data);
		
			Bag tswing=Reality.world.bag_find(ev.data);
			if (tswing==null)
				{

				Loger.log("Unable to find swing toy");
				}
			if (tswing!=null)
			{
				Loger.log("Got swing event for toy {0}",tswing.vname);

			tswing.toy.swing();
			}
		
		return;
		}
	
	// Hit events are accepted and ignored.
	if (ev.id==EventID.Hit)
		{
		return;
		}
		
		// setrealm disables input again until the matching Joining event arrives.
		if (ev.id==EventID.Setrealm)
			{
			log("Setrealm on client {0}",ev.data);
			setrealm(ev.data);
			return;
			}
		
	if (ev.id==EventID.Visit)
		{
		// Records the visited host before transporting to its "user/slot" name.
		Shared.HostEntry vis=Shared.HostEntry.FromString(ev.data);
		Reality.visited=vis;
		log("Transport visit: event, we have been told to connect to {0}",ev.data);
		transport(vis.user+"/"+vis.slot);
			return;
			}
	if (ev.id==EventID.Transport)
		{
		log("Transport: event, we have been told to connect to {0}",ev.data);
		transport(ev.data);
			return;
			}
		
	
	if (ev.id==EventID.ScrollText)
		{
		log("Scroll text event arriving from world {0}",ev.data);
		Reality.scroll_add(ev.data);
		return;
		}
		
	if (ev.id==EventID.ScrollSilent)
		{
		Reality.scroll_add_silent(ev.data);
		return;
		}
		
		
	if (ev.id==EventID.Hint)
	{
		log("QUEST: Showing HINT to user {0}, playing sound {1}",ev.message,ev.sound);
	Reality.hint_show(ev.message);
	}
	
	
	
	}
	
/// <summary>
/// The chunk is decoded before the world check, so it is parsed even when it is then discarded.
/// </summary>
void process_chunk(ProCmd pin)
	{
	ChunkDisk ev=ChunkDisk.FromString(pin.data);
  
  			if (Reality.world == null) return;
  	
   		Reality.world.chunks.apply(ev);
	
		}
		
	
	void process_block(ProCmd pin)
	{
	Blocksend ev=Blocksend.FromString(pin.data);
	
        if (Reality.world==null) return;
	Reality.world.set_block(ev,true);
	}

#endregion
}


}
