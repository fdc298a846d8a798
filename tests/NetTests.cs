using System;
using System.Collections.Generic;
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
		public static List<string> events = new List<string>();
		public int timeout;
		MyBuffer bf = new MyBuffer();
		string name = "";

		public override int get_timeout() { return timeout; }
		public override object Clone() { EchoService e = new EchoService(); e.timeout = timeout; return e; }
		public override void OnAcceptConnection(ConnectionState state)
		{
			state.write("hello\r\n");
		}
		public override void OnReceiveData(ConnectionState state)
		{
			byte[] buff = new byte[3];
			while (state.AvailableData > 0)
			{
				int got = state.Read(buff, 0, buff.Length);
				bf.add(buff, got);
				byte[] line;
				while ((line = bf.getline()) != null)
				{
					string s = Encoding.UTF8.GetString(line);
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
		Assert.True(g.readline(out line, "test", 3000, out wouldblock, out last), "no line within 3s");
		return line;
	}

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
		g.netprintf("name {0}\r\nping {1}\r\n", "ann", 7);
		Assert.Equal("ann:ping 7", wait_line(g));
		g.netclose("test done");
		Assert.False(g.canread());
	}

	[Fact]
	public void EachConnectionHasItsOwnCloneOfTheProvider()
	{
		int port = start_server(0);
		Glink a = new Glink();
		Glink b = new Glink();
		string ip;
		Assert.True(a.open("127.0.0.1:" + port, 1, out ip));
		Assert.True(b.open("127.0.0.1", port, out ip));
		wait_line(a);
		wait_line(b);
		// A line split over two sends is rebuilt, and one connection's name is not the other's.
		a.send("name a\r\nx");
		b.send("name b\r\nx\r\n");
		Assert.Equal("b:x", wait_line(b));
		a.send("y\r\n");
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
		Assert.False(b.readline(out line, "test", 1000, out wouldblock, out last));
		Assert.False(wouldblock);
		Assert.Equal("hello", last);
		a.send("ping\r\n");
		Assert.Equal("peerclose:ping", wait_line(a));
		a.netclose("test");
		Assert.True(wait_for(() => { lock (EchoService.events) return EchoService.events.Contains("drop peerclose"); }));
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
		Assert.True(wait_for(() => { lock (EchoService.events) return EchoService.events.Contains("drop silent"); }));
		a.netclose("test");
	}

	[Fact]
	public void ReadlineDoesNotWaitForAWholeLine()
	{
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
		Assert.False(g.readline(out line, "test", 0, out wouldblock, out last));
		Assert.True(wouldblock);
		peer.Send(Encoding.UTF8.GetBytes("half"));
		Assert.True(wait_for(() => g.canread()));
		Assert.False(g.readline(out line, "test", 0, out wouldblock, out last));
		Assert.True(wouldblock);
		Assert.True((DateTime.UtcNow - st).TotalMilliseconds < 1000);
		peer.Send(Encoding.UTF8.GetBytes(" a line\r\nnext caf\u00e9\n"));
		Assert.Equal("half a line", wait_line(g));
		// The second line came in the same read: canread must still offer it.
		Assert.True(g.canread());
		Assert.Equal("next caf\u00e9", wait_line(g));
		peer.Close();
		Assert.True(wait_for(() => g.canread()));
		Assert.False(g.readline(out line, "test", 0, out wouldblock, out last));
		Assert.False(wouldblock);
		g.netclose("test");
	}

	[Fact]
	public void OpenFailsWithAReasonWhenNothingListens()
	{
		int port = free_port();
		Link g = new Link();
		string why, line, last;
		bool wouldblock;
		Assert.False(g.open("127.0.0.1:" + port, 1, out why));
		Assert.Contains(port.ToString(), why);
		Assert.Equal(0, g.socketid());
		Assert.False(g.readline(out line, "test", 0, out wouldblock, out last));
		Assert.False(wouldblock);
		g.send("nothing\r\n");
	}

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
		Reality.bounce_connections = true;
		try
		{
			Link g = new Link();
			string ip, line, last;
			bool wouldblock;
			Assert.True(g.open("127.0.0.1", port, out ip));
			Assert.Equal("bounce:uploading", wait_line(g));
			Assert.False(g.readline(out line, "test", 2000, out wouldblock, out last));
			Assert.False(wouldblock);
			g.netclose("test");
		}
		finally
		{
			Reality.bounce_connections = false;
		}
	}

	[Fact]
	public void MyBufferGivesWholeLinesOnly()
	{
		MyBuffer bf = new MyBuffer();
		Assert.Null(bf.getline());
		byte[] a = Encoding.UTF8.GetBytes("isready:{}\r\nlog");
		bf.add(a, a.Length);
		Assert.Equal("isready:{}", Encoding.UTF8.GetString(bf.getline()));
		Assert.Null(bf.getline());
		byte[] b = Encoding.UTF8.GetBytes("in:x\n\r\nunused");
		bf.add(b, 5);
		Assert.Equal("login:x", Encoding.UTF8.GetString(bf.getline()));
		Assert.Null(bf.getline());
		bf.add(Encoding.UTF8.GetBytes("\r\n"), 2);
		Assert.Empty(bf.getline());
	}
}
