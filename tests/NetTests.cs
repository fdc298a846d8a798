/*
 * Drives the TCP layer end to end on loopback ports. An in-file line service runs under TcpServer
 * and is checked through Glink and Link clients for welcome lines, one provider clone per
 * connection, reassembly of split lines, drops, timeouts and non-blocking reads. Later tests
 * listen with the game's own Server and UserService, do the isready, login and join handshake on a
 * server world in a temporary root, and run a separate server process until shutdown.txt ends it.
 * Two more test MyBuffer's line splitting and a LAN announcement heard in a separate AppDomain.
 * Shared statics, such as EchoService.events and Reality's root, port, URL and user, are changed
 * per test and put back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using balls;
using balls.server;
using Mylib;
using TcpLib;
using Xunit;

public class NetTests
{
	// A line service in the way UserService is one: bytes into a MyBuffer, whole lines answered.
	class EchoService : TcpServiceProvider
	{
		/// <summary>
		/// This list is static, so every clone and every test shares it. It is locked because drops
		/// are added from server threads, and tests tell entries apart only by the connection name
		/// inside them.
		/// </summary>
		public static List<string> events = new List<string>();
		/// <summary>
		/// The value returned by get_timeout. It is 0 in most tests and 1 in the silent-connection
		/// test, which expects a drop within wait_for's three seconds.
		/// </summary>
		public int timeout;
		/// <summary>
		/// Holds the bytes received so far that do not yet end a line. Each connection gets its own
		/// clone, so the partial lines and names of two clients never mix.
		/// </summary>
		MyBuffer bf = new MyBuffer();
		string name = "";

		public override int get_timeout() { return timeout; }
		/// <summary>
		/// Only timeout is copied, so a clone starts with an empty buffer and an empty name.
		/// </summary>
		public override object Clone() { EchoService e = new EchoService(); e.timeout = timeout; return e; }
		public override void OnAcceptConnection(ConnectionState state)
		{
			state.write("hello\r\n");
		}
		public override void OnReceiveData(ConnectionState state)
		{
			// Three bytes at a time splits even short lines across reads; "ping 7\r\n" (8 bytes)
			// arrives as 3 + 3 + 2, which exercises MyBuffer's reassembly.
			byte[] buff = new byte[3];
			while (state.AvailableData > 0)
			{
				int got = state.Read(buff, 0, buff.Length);
				bf.add(buff, got);
				byte[] line;
				// Drains every complete line now in the buffer; an unfinished tail waits for the
				// next OnReceiveData.
				while ((line = bf.getline()) != null)
				{
					string s = Encoding.UTF8.GetString(line);
					// "name X" only sets the name and sends no answer, "bye" ends the connection
					// from the server's side, and anything else comes back as name:line, e.g.
					// "ann:ping 7".
					if (s.StartsWith("name "))
						name = s.Substring(5);
					else if (s == "bye")
						state.EndConnection();
					else
						state.write(name + ":" + s + "\r\n");
				}
			}
		}
		public override void OnDropConnection(ConnectionState state)
		{
			lock (events) events.Add("drop " + name);
		}
	}

	/// <summary>
	/// Binding to port 0 lets the system pick a free port; the port is read and the listener
	/// stopped, so the caller can bind it.
	/// </summary>
	static int free_port()
	{
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	static int start_server(int timeout)
	{
		int port = free_port();
		EchoService svc = new EchoService();
		svc.timeout = timeout;
		Assert.True(new TcpServer(svc, null, port, false).Start());
		return port;
	}

	static string wait_line(Link g)
	{
		string line, last;
		bool wouldblock;
		// Waits up to 3000 ms for a whole line; failing that, the test fails with the message.
		Assert.True(g.readline(out line, "test", 3000, out wouldblock, out last), "no line within 3s");
		return line;
	}

	/// <summary>
	/// Polls every 20 ms and returns false after about three seconds instead of throwing, so
	/// callers can assert on the result.
	/// </summary>
	static bool wait_for(Func<bool> f)
	{
		DateTime st = DateTime.UtcNow;
		while (!f())
		{
			if ((DateTime.UtcNow - st).TotalSeconds > 3)
				return false;
			Thread.Sleep(20);
		}
		return true;
	}

	[Fact]
	public void ServerWelcomesAndAnswersLinesSentByGlink()
	{
		int port = start_server(0);
		Glink g = new Glink();
		string ip;
		Assert.True(g.open("127.0.0.1", port, out ip));
		Assert.Equal("127.0.0.1", ip);
		Assert.Equal("hello", wait_line(g));
		// Both lines go in one send. The first only sets the name, so the next line read is the
		// answer to the second.
		g.netprintf("name {0}\r\nping {1}\r\n", "ann", 7);
		Assert.Equal("ann:ping 7", wait_line(g));
		g.netclose("test done");
		// After netclose the link offers nothing more to read.
		Assert.False(g.canread());
	}

	[Fact]
	public void EachConnectionHasItsOwnCloneOfTheProvider()
	{
		int port = start_server(0);
		Glink a = new Glink();
		Glink b = new Glink();
		string ip;
		// The host:port string form of open is used for one client and the host-and-port form for
		// the other.
		Assert.True(a.open("127.0.0.1:" + port, 1, out ip));
		Assert.True(b.open("127.0.0.1", port, out ip));
		wait_line(a);
		wait_line(b);
		// A line split over two sends is rebuilt, and one connection's name is not the other's.
		a.send("name a\r\nx");
		b.send("name b\r\nx\r\n");
		Assert.Equal("b:x", wait_line(b));
		a.send("y\r\n");
		// "a:xy" shows that the "x" sent without a line end was held in a's own buffer and joined
		// to the "y" that came later.
		Assert.Equal("a:xy", wait_line(a));
		a.netclose("done");
		b.netclose("done");
	}

	[Fact]
	public void PeerCloseDropsButEndConnectionDoesNot()
	{
		int port = start_server(0);
		Link a = new Link();
		Link b = new Link();
		string ip;
		Assert.True(a.open("127.0.0.1", port, out ip));
		Assert.True(b.open("127.0.0.1", port, out ip));
		wait_line(a);
		wait_line(b);
		a.send("name peerclose\r\n");
		b.send("name ended\r\nbye\r\n");
		// The server ended b: b's next read fails without wouldblock.
		Assert.True(wait_for(() => b.canread()));
		string line, last;
		bool wouldblock;
		// A false result with wouldblock false means the stream has ended; last still gives the
		// last whole line read earlier, the welcome.
		Assert.False(b.readline(out line, "test", 1000, out wouldblock, out last));
		Assert.False(wouldblock);
		Assert.Equal("hello", last);
		a.send("ping\r\n");
		Assert.Equal("peerclose:ping", wait_line(a));
		a.netclose("test");
		// Closing from the client side makes the server call OnDropConnection, which records the
		// name a set.
		Assert.True(wait_for(() => { lock (EchoService.events) return EchoService.events.Contains("drop peerclose"); }));
		// Gives a drop for b time to be recorded if one were made; none is expected, because the
		// server itself ended b.
		Thread.Sleep(200);
		lock (EchoService.events) Assert.DoesNotContain("drop ended", EchoService.events);
	}

	[Fact]
	public void SilentConnectionIsDroppedAfterTheTimeout()
	{
		int port = start_server(1);
		Link a = new Link();
		string ip;
		Assert.True(a.open("127.0.0.1", port, out ip));
		wait_line(a);
		a.send("name silent\r\n");
		// After its name line the client sends nothing, so the provider's timeout of 1 must drop
		// it within wait_for's three seconds.
		Assert.True(wait_for(() => { lock (EchoService.events) return EchoService.events.Contains("drop silent"); }));
		a.netclose("test");
	}

	[Fact]
	public void ReadlineDoesNotWaitForAWholeLine()
	{
		// A plain listener plays the server, so the test controls exactly which bytes arrive and
		// when.
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		Link g = new Link();
		string ip, line, last;
		bool wouldblock;
		Assert.True(g.open("127.0.0.1", port, out ip));
		Socket peer = l.AcceptSocket();
		l.Stop();
		Assert.False(g.canread());
		DateTime st = DateTime.UtcNow;
		// With timeout 0 and no data, readline returns at once and reports wouldblock rather than
		// a closed stream.
		Assert.False(g.readline(out line, "test", 0, out wouldblock, out last));
		Assert.True(wouldblock);
		peer.Send(Encoding.UTF8.GetBytes("half"));
		Assert.True(wait_for(() => g.canread()));
		// "half" has no line end, so data is readable but there is still no line, and the call
		// reports wouldblock.
		Assert.False(g.readline(out line, "test", 0, out wouldblock, out last));
		Assert.True(wouldblock);
		// Both zero-timeout reads together took well under a second, so neither waited for a line.
		Assert.True((DateTime.UtcNow - st).TotalMilliseconds < 1000);
		// A bare "\n" also ends a line, and the é shows that multi-byte UTF-8 text comes back
		// whole.
		peer.Send(Encoding.UTF8.GetBytes(" a line\r\nnext caf\u00e9\n"));
		Assert.Equal("half a line", wait_line(g));
		// The second line came in the same read: canread must still offer it.
		Assert.True(g.canread());
		Assert.Equal("next caf\u00e9", wait_line(g));
		peer.Close();
		// Closing the peer makes the link readable (end of stream), and the read then fails
		// without wouldblock.
		Assert.True(wait_for(() => g.canread()));
		Assert.False(g.readline(out line, "test", 0, out wouldblock, out last));
		Assert.False(wouldblock);
		g.netclose("test");
	}

	[Fact]
	public void OpenFailsWithAReasonWhenNothingListens()
	{
		// The port is released again, so nothing listens on it.
		int port = free_port();
		Link g = new Link();
		string why, line, last;
		bool wouldblock;
		Assert.False(g.open("127.0.0.1:" + port, 1, out why));
		// The failure reason names the port that could not be reached.
		Assert.Contains(port.ToString(), why);
		Assert.Equal(0, g.socketid());
		// An unopened link fails reads without wouldblock, and the send below must not throw.
		Assert.False(g.readline(out line, "test", 0, out wouldblock, out last));
		Assert.False(wouldblock);
		g.send("nothing\r\n");
	}

	/// <summary>
	/// Server().listen() picks up Reality.port, so the port is set only around that call and
	/// restored even if listen throws.
	/// </summary>
	static int listen_userservice()
	{
		int port = free_port();
		int was = Reality.port;
		Reality.set_port(port);
		try
		{
			new Server().listen();
		}
		finally
		{
			Reality.set_port(was);
		}
		return port;
	}

	[Fact]
	public void UserServiceWelcomesEachConnection()
	{
		int port = listen_userservice();
		Glink g = new Glink();
		string ip;
		Assert.True(g.open("127.0.0.1", port, out ip));
		// The welcome carries the version, 24 slots and 0 players online.
		Assert.Equal("connected:{\"rest\":{\"version\":\"" + Reality.version + "\",\"slots\":\"24\",\"online\":\"0\"}}", wait_line(g));
		// A line that is not cmd:data is refused by UserCmd, through the connection's own UserService.
		g.netprintf("nonsense\r\n");
		Assert.Equal("Invalid Command", wait_line(g));
		g.netclose("test");
	}

	[Fact]
	public void UserServiceBouncesConnectionsDuringAnUpload()
	{
		int port = listen_userservice();
		// A static flag, so it is reset in finally; while it is set, each new connection gets
		// "bounce:uploading" and is then closed.
		Reality.bounce_connections = true;
		try
		{
			Link g = new Link();
			string ip, line, last;
			bool wouldblock;
			Assert.True(g.open("127.0.0.1", port, out ip));
			Assert.Equal("bounce:uploading", wait_line(g));
			// The 2000 ms read fails without wouldblock, which means the server closed the
			// connection.
			Assert.False(g.readline(out line, "test", 2000, out wouldblock, out last));
			Assert.False(wouldblock);
			g.netclose("test");
		}
		finally
		{
			Reality.bounce_connections = false;
		}
	}

	/// <summary>
	/// Reads BuiltinBlocks.loaded while NetTests' statics are set up.
	/// </summary>
	static readonly bool blocks_loaded = BuiltinBlocks.loaded;

	/// <summary>
	/// Collects lines up to and including the first one that starts with the prefix. Each read may
	/// wait up to 3 s, so a prefix that never comes fails the test.
	/// </summary>
	static List<string> lines_until(Link g, string last)
	{
		List<string> got = new List<string>();
		string line;
		do
		{
			line = wait_line(g);
			got.Add(line);
		} while (!line.StartsWith(last));
		return got;
	}

	/// <summary>
	/// Parses each line as cmd:data and keeps only the eventbag payloads, in order.
	/// </summary>
	static List<EventBag> events_in(List<string> lines)
	{
		List<EventBag> events = new List<EventBag>();
		foreach (string l in lines)
		{
			ProCmd pc = ProCmd.FromString(l);
			if (pc.cmd == "eventbag")
				events.Add(EventBag.FromString(pc.data));
		}
		return events;
	}

	// A UserService server on a server world opened on a new root, with alice as the owner; what
	// the test sets is put back after it and the world closed.
	static void with_world(Action<int, World> body)
	{
		// A fresh GUID-named folder keeps each test's world files apart.
		string dir = Path.Combine(Path.GetTempPath(), "nettest" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		// The statics changed below are saved here and restored in reverse order in finally.
		string wasroot = Reality.root;
		string wascommon = Util.getcommon();
		string wasurl = Reality.ROOTURL;
		string wasuser = Reality.uinfo.user;
		Reality.set_root(dir);
		Util.setroot(dir);
		// Nothing listens here, so the token check fails at once: a login from 127.0.0.1 is kept.
		Reality.ROOTURL = "http://127.0.0.1:" + free_port() + "/";
		Reality.uinfo.user = "alice";
		try
		{
			World w = World.world_open_server("nettest", "s0", true, "", "", 0);
			body(listen_userservice(), w);
		}
		finally
		{
			// The worlds are closed first, so nothing is still writing when the root is put back
			// and the folder deleted.
			World.close_all();
			Reality.uinfo.user = wasuser;
			Reality.ROOTURL = wasurl;
			Util.setroot(wascommon);
			Reality.set_root(wasroot);
			Directory.Delete(dir, true);
		}
	}

	// The client's side of the handshake: welcome, isready, login, join; the lines join brought.
	static List<string> join(Glink g, int port, string user)
	{
		string ip;
		Assert.True(g.open("127.0.0.1", port, out ip));
		Assert.StartsWith("connected:", wait_line(g));
		// A fresh ProMisc is expected to appear on the wire as {"rest":{}}, the same text the
		// server echoes back.
		g.netprintf("isready:{0}\r\n", new ProMisc());
		Assert.Equal("isready:{\"rest\":{}}", wait_line(g));
		// Doubled braces are literal braces in the format string, giving
		// login:{"rest":{"user":"bob","token":"x"}}.
		g.netprintf("login:{{\"rest\":{{\"user\":\"{0}\",\"token\":\"x\"}}}}\r\n", user);
		// The token check fails, since nothing listens on ROOTURL, so Login_failed is expected;
		// the handshake continues anyway.
		Assert.Equal(EventID.Login_failed, EventBag.FromString(ProCmd.FromString(wait_line(g)).data).id);
		g.netprintf("join:{{\"rest\":{{\"worldname\":\"*\"}}}}\r\n");
		// The join's answers end with a stories: line.
		return lines_until(g, "stories:");
	}

	[Fact]
	public void UserServiceHandshakeJoinsAndCloseRemovesThePlayer()
	{
		with_world((port, w) =>
		{
			Glink g = new Glink();
			List<string> got = join(g, port, "bob");
			List<EventID> ids = events_in(got).ConvertAll(e => e.id);
			Assert.Contains(EventID.Joining, ids);
			Assert.Contains(EventID.Access, ids);
			List<string> cmds = got.ConvertAll(l => ProCmd.FromString(l).cmd);
			foreach (string c in new[] { "player", "move", "time", "inventory" })
				Assert.Contains(c, cmds);
			// The join added exactly one player to the world.
			Assert.Single(w.players_list());
			g.netprintf("close:x\r\n");
			string line, last;
			bool wouldblock;
			// After close:x, wait until the link is readable and the read fails without
			// wouldblock, i.e. the server closed it.
			Assert.True(wait_for(() => g.canread() && !g.readline(out line, "test", 0, out wouldblock, out last) && !wouldblock));
			Assert.True(wait_for(() => w.players_list().Count == 0));
			g.netclose("test");
		});
	}

	[Fact]
	public void AGuestCannotPlaceButTheOwnersBlockReachesTheGuest()
	{
		with_world((port, w) =>
		{
			Glink alice = new Glink();
			Glink bob = new Glink();
			join(alice, port, "alice");
			join(bob, port, "bob");
			Vector3i at = new Vector3i(3, 100, 3);
			// A chunk takes blocks once decorated, which the server does when it first sends it;
			// the far one has no player near to smooth its top.
			Vector3i far = new Vector3i(300, 120, 300);
			foreach (Vector3i v in new[] { at, far })
			{
				alice.netprintf("request:{0}\r\n", v.tojson());
				// Asks for each chunk and waits until the world has it and has decorated it, since
				// only then does it take blocks.
				Assert.True(wait_for(() => w.chunks.get_chunk(v.X, v.Z, "test") != null && w.chunks.get_chunk(v.X, v.Z, "test").decorated));
			}
			// The world sets dirt at far directly; the guest's smoothclick below must leave it as
			// dirt.
			w.set_block(far, Blockid.Dirt, 0);
			bob.netprintf("smoothclick:{0}\r\n", far.tojson());
			// A stone selection over the 3 x 3 x 3 cube from at to at + (2, 2, 2).
			bob.netprintf("select:{0}\r\n", new Select(at, at + new Vector3i(2, 2, 2), Blockid.Stone).sendstring());
			EventBag place = new EventBag(EventID.PlaceBlock, at, Blockid.Stone, new OpenTK.Vector3(1, 0, 0));
			bob.netprintf("eventbag:{0}\r\n", place);
			// Reads bob's lines batch by batch up to each eventbag until the no-access refusal has
			// come.
			while (!events_in(lines_until(bob, "eventbag:")).Exists(e => e.data == "Block Ignored - no access"))
				;
			// The guest's place event left the block as air.
			Assert.Equal(Blockid.Air, w.chunks.get_blockid(at));
			Assert.Equal(Blockid.Dirt, w.chunks.get_blockid(far));
			// The same event from the owner, alice, is carried out.
			alice.netprintf("eventbag:{0}\r\n", place);
			// The last block: line among bob's lines up to the first one gives the placed block at
			// 3, 100.
			Blocksend bs = Blocksend.FromString(ProCmd.FromString(lines_until(bob, "block:").Last()).data);
			Assert.Equal(3, bs.at.X);
			Assert.Equal(100, bs.at.Y);
			Assert.Equal((short)Blockid.Stone, bs.bid);
			alice.netclose("test");
			bob.netclose("test");
			Assert.True(wait_for(() => w.players_list().Count == 0));
		});
	}

	[Fact]
	public void AGuestsJoinAnswersTheGuestOnly()
	{
		with_world((port, w) =>
		{
			Glink alice = new Glink();
			Glink bob = new Glink();
			join(alice, port, "alice");
			join(bob, port, "bob");
			// The joined line goes to all after bob's own answers (his access level among them).
			List<EventBag> seen = new List<EventBag>();
			// Gathers alice's events until bob's joined message appears among them.
			while (!seen.Exists(e => e.data == "Player bob score=0 joined"))
				seen.AddRange(events_in(lines_until(alice, "eventbag:")));
			// Bob's access level went to bob alone, not to alice.
			Assert.DoesNotContain(seen, e => e.id == EventID.Access);
			alice.netclose("test");
			bob.netclose("test");
			Assert.True(wait_for(() => w.players_list().Count == 0));
		});
	}

	[Fact]
	public void AGameServerEndsWithAPlayerStillOnIt()
	{
		// -server on a new root whose world is a Thrones game, where a player's disconnect reports a
		// score to the web service. The game's end (server_restart) and shutdown.txt leave
		// server_run the same way (View.start_exit, do_exit); the process ends with alice still on.
		string root = Path.Combine(Path.GetTempPath(), "nettest" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(Path.Combine(root, "worlds", "s0"));
		// A minimal world.dat whose story is thrones.
		File.WriteAllText(Path.Combine(root, "worlds", "s0", "world.dat"), "{\"wset\":{\"misc\":{\"name\":\"Default Slot 0\",\"story\":\"thrones\"}}}");
		string cfg = Path.Combine(root, "srv.ini");
		// The web service URL points at a port where nothing listens.
		File.WriteAllText(cfg, "rooturl = http://127.0.0.1:" + free_port() + "/\n");
		int port = free_port();
		// Starts the current process's executable with the game assembly as the first argument,
		// followed by the server options.
		var psi = new System.Diagnostics.ProcessStartInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName,
			string.Format("\"{0}\" -server -root \"{1}\" -config \"{2}\" -port {3} -user alice", typeof(Reality).Assembly.Location, root, cfg, port));
		psi.UseShellExecute = false;
		var srv = System.Diagnostics.Process.Start(psi);
		try
		{
			Glink g = new Glink();
			string ip;
			// It listens once its world is open.
			for (int i = 0; i < 300 && !g.open("127.0.0.1", port, out ip); i++)
				Thread.Sleep(100);
			join(g, port, "alice");
			// Writing shutdown.txt must make the server process exit within 30 s, with alice still
			// connected.
			File.WriteAllText(Path.Combine(root, "shutdown.txt"), "");
			Assert.True(srv.WaitForExit(30000), "the server process is still running");
			g.netclose("test");
		}
		finally
		{
			// Kills a process that is still running and waits for it, so the folder can be
			// deleted.
			if (!srv.HasExited)
				srv.Kill();
			srv.WaitForExit();
			Directory.Delete(root, true);
		}
	}

	[Fact]
	public void MyBufferGivesWholeLinesOnly()
	{
		MyBuffer bf = new MyBuffer();
		Assert.Null(bf.getline());
		byte[] a = Encoding.UTF8.GetBytes("isready:{}\r\nlog");
		// Nothing ends a line before the "\r\n", so getline returns "isready:{}" and keeps "log"
		// back.
		bf.add(a, a.Length);
		Assert.Equal("isready:{}", Encoding.UTF8.GetString(bf.getline()));
		Assert.Null(bf.getline());
		byte[] b = Encoding.UTF8.GetBytes("in:x\n\r\nunused");
		// Only the first 5 bytes, "in:x\n", are added, completing "login:x"; a bare "\n" ends a
		// line.
		bf.add(b, 5);
		Assert.Equal("login:x", Encoding.UTF8.GetString(bf.getline()));
		Assert.Null(bf.getline());
		bf.add(Encoding.UTF8.GetBytes("\r\n"), 2);
		// The "\r\n" on its own gives an empty line, a zero-length array rather than null.
		Assert.Empty(bf.getline());
	}

	// In a domain of its own (the window's statics and log): find_servers listens as the window
	// does, the server announces itself as its loop does, and the log tells what find_servers made
	// of it; on one machine the hostnames match, so it is taken for the window's own.
	static void hear_announcement()
	{
		string log = Path.Combine(Path.GetTempPath(), "lantest_" + Guid.NewGuid().ToString("N"), "lan.log");
		Loger.init(log);
		Reality.worlds = new balls.world.Worlds();
		// Flushes and rereads the log every 100 ms, up to 50 times, and returns the last text
		// whether or not it contains what.
		Func<string, string> wait_log = (what) =>
		{
			string text = "";
			for (int i = 0; i < 50 && !text.Contains(what); i++)
			{
				Thread.Sleep(100);
				Loger.flush();
				text = File.ReadAllText(log);
			}
			return text;
		};
		// find_servers listens on its own thread; the test waits for its "listening" log line
		// before the announcement is sent.
		Thread t = new Thread(Reality.find_servers);
		t.Start();
		wait_log("listening");
		// The announced port is 2003, which shows up first in the expected message.
		Reality.port = 2003;
		Reality.announce("lanworld");
		string heard = wait_log("Ignoring");
		// Setting isexit lets the find_servers thread end, so Join returns.
		View.isexit = true;
		t.Join();
		// The log text goes back to the calling domain as a string in domain data.
		AppDomain.CurrentDomain.SetData("result", heard);
	}

	[Fact]
	public void AServersAnnouncementReachesFindServers()
	{
		// A separate domain with the same setup gets its own statics and log, and unloading it
		// discards them.
		AppDomain d = AppDomain.CreateDomain("lan", null, AppDomain.CurrentDomain.SetupInformation);
		try
		{
			d.DoCallBack(hear_announcement);
			// The expected line is port|hostname|world name, ignored because the host names match.
			Assert.Contains("Ignoring udp message from me 2003|" + Tcp.get_hostname() + "|lanworld", (string)d.GetData("result"));
		}
		finally
		{
			AppDomain.Unload(d);
		}
	}
}
