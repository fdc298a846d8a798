using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using balls;
using balls.server;
using balls.ui;
using balls.world;
using Xunit;

/// <summary>
/// Starts the web service stand-in (stubs/WebService/webservice.py) on a free 127.0.0.1 port for the
/// tests of one class, and points Reality.ROOTURL at it through a -config file.
/// </summary>
public class WebService : IDisposable
{
	public Process proc;
	public string url;
	public string dir;
	string oldurl = Reality.ROOTURL;
	Ini oldini = Reality.ini;

	public WebService() : this("")
	{
	}

	// args: more stand-in options, e.g. --storage for the cloud tests
	internal WebService(string args)
	{
		string top = AppDomain.CurrentDomain.BaseDirectory;
		while (!File.Exists(Path.Combine(top, "stubs/WebService/webservice.py")))
			top = Path.GetDirectoryName(top.TrimEnd('/'));
		dir = Path.Combine(Path.GetTempPath(), "webtests-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		var psi = new ProcessStartInfo("python3", string.Format("stubs/WebService/webservice.py --port 0 --data \"{0}\" {1}", Path.Combine(dir, "service"), args));
		psi.WorkingDirectory = top;
		psi.UseShellExecute = false;
		psi.RedirectStandardOutput = true;
		psi.RedirectStandardError = true;
		proc = Process.Start(psi);
		// Standard error is read and dropped in the background, so the script does not stop on a
		// full pipe.
		proc.ErrorDataReceived += (s, e) => { };
		proc.BeginErrorReadLine();
		string line = proc.StandardOutput.ReadLine();
		url = "http://" + line.Split(' ').Last() + "/";

		string cfg = Path.Combine(dir, "Reality.ini");
		File.WriteAllText(cfg, "rooturl = " + url + "\n");
		Reality.ini = new Ini();
		Reality.set_config(cfg);
	}

	public void Dispose()
	{
		Reality.ROOTURL = oldurl;
		Reality.ini = oldini;
		proc.Kill();
		proc.WaitForExit();
		Directory.Delete(dir, true);
	}
}

public class WebTests : IClassFixture<WebService>
{
	WebService ws;

	public WebTests(WebService ws)
	{
		this.ws = ws;
	}

	/// <summary>
	/// Runs fn logged in as user through Menus.login_main, with the client statics it sets put back
	/// afterwards.
	/// </summary>
	void as_user(string user, string pass, Action fn)
	{
		var olduinfo = Reality.uinfo;
		var oldroot = Reality.root;
		var oldworlds = Reality.worlds;
		var oldsettings = Reality.gsettings;
		var oldwlist = Reality.wlist;
		var oldhubs = Reality.hubs;
		try
		{
			// Each user gets a root of its own under the fixture's folder, so one user's settings
			// and worlds.dat never reach another's.
			Reality.root = Path.Combine(ws.dir, user);
			Directory.CreateDirectory(Reality.root);
			Reality.load_settings();
			Reality.worlds = Worlds.load(Reality.root + "/worlds.dat");
			Reality.uinfo = new UserInfo(user);
			Reality.uinfo.pass = pass;
			Menus.login_main();
			fn();
		}
		finally
		{
			Reality.uinfo = olduinfo;
			Reality.root = oldroot;
			Reality.worlds = oldworlds;
			Reality.gsettings = oldsettings;
			Reality.wlist = oldwlist;
			Reality.hubs = oldhubs;
			// These two are cleared rather than set back to their earlier values.
			Reality.istrial = false;
			Reality.login_token = null;
		}
	}

	[Fact]
	public void LoginFromTheConfiguredServiceGivesATrialPlanAndAToken()
	{
		Assert.Equal(ws.url, Reality.ROOTURL);
		string token = null;
		as_user("amy", "secret", () =>
		{
			Assert.True(Reality.istrial);
			token = Reality.login_token;
			Assert.False(string.IsNullOrEmpty(token));
			Assert.Empty(Reality.wlist.list);
		});
		string reason;
		int score;
		Assert.True(WebUtil.token_check("amy", token, out reason, out score));
		Assert.Equal("ok", reason);
	}

	[Fact]
	public void ALoginWithAnotherPasswordIsRefusedWithTheServicesReason()
	{
		as_user("ben", "first", () => Assert.NotNull(Reality.login_token));
		// Drains the scroll text left by the first login, so said gets only the second login's
		// lines.
		while (Reality.scroll_next() != null) { }
		var said = new List<string>();
		// The register page goes to xdg-open: its browser here does nothing.
		string browser = Environment.GetEnvironmentVariable("BROWSER");
		Environment.SetEnvironmentVariable("BROWSER", "true");
		try
		{
			as_user("ben", "second", () =>
			{
				Assert.Null(Reality.login_token);
				for (string l = Reality.scroll_next(); l != null; l = Reality.scroll_next())
					said.Add(l);
			});
		}
		finally
		{
			Environment.SetEnvironmentVariable("BROWSER", browser);
		}
		Assert.Contains("Wrong password for ben", said);
	}

	/// <summary>
	/// Sends a login with the token to a server-side UserCmd whose peer connects from the given
	/// address; returns whether it closes the link, and what it sent back.
	/// </summary>
	bool server_login(string from, string user, string token, out string reply)
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		using (var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
		{
			client.Bind(new IPEndPoint(IPAddress.Parse(from), 0));
			client.Connect((IPEndPoint)listener.LocalEndpoint);
			var peer = listener.AcceptSocket();
			listener.Stop();
			var us = new UserService();
			us.chan = new TcpLib.ConnectionState(peer);
			var uc = new UserCmd(us);
			var m = new ProMisc();
			m.rest.Add("user", user);
			m.rest.Add("token", token);
			// The login runs through UserCmd.do_cmd on this thread and writes its answer to peer,
			// where client reads it.
			uc.do_cmd(new ProCmd("login", m.ToString()).ToString());
			var buf = new byte[4096];
			client.ReceiveTimeout = 5000;
			reply = Encoding.UTF8.GetString(buf, 0, client.Receive(buf));
			peer.Close();
			return uc.closing;
		}
	}

	[Fact]
	public void TheServerClosesOnAMadeUpTokenUnlessThePeerIsLocal()
	{
		string token = null;
		as_user("fay", "pw", () => { token = Reality.login_token; });
		string reply;
		Assert.True(server_login("127.0.0.2", "fay", "0123456789abcdef", out reply));
		Assert.Contains("Invalid token", reply);
		Assert.False(server_login("127.0.0.1", "fay", "0123456789abcdef", out reply));
		Assert.False(server_login("127.0.0.2", "fay", token, out reply));
		Assert.Contains("Account Verified", reply);
	}

	[Fact]
	public void ASharedWorldCreatedOnTheServiceIsInTheNextLoginsList()
	{
		var create = typeof(Menus).GetMethod("cloud_create_world", BindingFlags.NonPublic | BindingFlags.Static);
		as_user("cat", "pw", () =>
		{
			var wset = new WorldSettings();
			wset.name = "Cat Castle";
			wset.seed = "7";
			wset.misc.Add("guestmode", "play");
			// The nulls are the method's out slots; after Invoke they hold what it wrote, so
			// args[1] is the new world's slot.
			object[] args = { wset, null, null };
			Assert.True((bool)create.Invoke(null, args));
			Assert.Equal("1", args[1]);
		});
		as_user("cat", "pw", () =>
		{
			var w = Reality.wlist.list.Single();
			Assert.Equal("Cat Castle", w.name);
			Assert.Equal("cat", w.owner);
			Assert.Equal(1, w.slot);
		});
	}

	[Fact]
	public void AnUploadedWorldIsListedAndDownloadsWhole()
	{
		string zip = Path.Combine(ws.dir, "eve.zip");
		// A seeded Random gives the same 20000 bytes on every run, so comparing them byte by byte
		// shows that the download is whole.
		byte[] data = new byte[20000];
		new Random(5).NextBytes(data);
		File.WriteAllBytes(zip, data);
		as_user("eve", "pw", () =>
		{
			string reason;
			Assert.True(Cloud.upload_asuser(zip, "eve", Reality.login_token, "Eve Isle", "{\"misc\":{}}", out reason));
		});
		as_user("eve", "pw", () =>
		{
			var w = Reality.wlist.list.Single();
			Assert.Equal("Eve Isle", w.name);
			string fetched = Path.Combine(ws.dir, "eve-back.zip");
			int downloaded;
			string reason;
			string url = string.Format("{0}/user/cmd.ashx?user=eve&token={1}&cmd=get_world&slot={2}", Reality.ROOTURL, Reality.login_token, w.slot);
			Assert.True(WebHelpers.get_file(url, fetched, out downloaded, out reason));
			Assert.Equal(data, File.ReadAllBytes(fetched));
		});
	}

	[Fact]
	public void ASharedCuboidIsKeptByTheServiceAndComesBackWhole()
	{
		string blk = Path.Combine(ws.dir, "tower.blk");
		byte[] data = new byte[5000];
		new Random(3).NextBytes(data);
		File.WriteAllBytes(blk, data);
		// The picture file that Utable.pngname names next to the block file holds only the
		// eight-byte PNG signature.
		File.WriteAllBytes(Utable.pngname(blk), new byte[] { 0x89, 0x50, 0x4e, 0x47, 13, 10, 26, 10 });
		as_user("dan", "pw", () =>
		{
			string result;
			Assert.True(balls.lib.webstuff.send_cuboid(blk, "tower", "a tall tower", out result));
			Assert.Contains("\"result\": true", result);
		});
		string fetched = Path.Combine(ws.dir, "fetched.blk");
		int downloaded;
		string reason;
		Assert.True(WebHelpers.get_file(ws.url + "cube/cuboidfile.ashx?user=dan&file=tower", fetched, out downloaded, out reason));
		Assert.Equal(data.Length, downloaded);
		Assert.Equal(data, File.ReadAllBytes(fetched));
		// A file name the service does not have makes get_file fail, and no file is left at
		// fetched even though the earlier download wrote one there.
		Assert.False(WebHelpers.get_file(ws.url + "cube/cuboidfile.ashx?user=dan&file=nothing", fetched, out downloaded, out reason));
		Assert.False(File.Exists(fetched));
	}
}
