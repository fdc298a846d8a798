using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using balls;
using balls.server;
using balls.ui;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Starts Azurite's blob service (installed by .ci/run into .azurite/, see README) and the web service
/// stand-in on free 127.0.0.1 ports, and points StorageConnectionString and rooturl at them as a
/// -config file does. Without Azurite the fixture throws, so every cloud test fails.
/// </summary>
public class CloudStore : IDisposable
{
	public WebService ws;
	public string dir;
	Process azurite;

	public CloudStore()
	{
		string top = AppDomain.CurrentDomain.BaseDirectory;
		while (!File.Exists(Path.Combine(top, "balls.csproj")))
			top = Path.GetDirectoryName(top.TrimEnd('/'));
		string exe = Path.Combine(top, ".azurite/node_modules/.bin/azurite-blob");
		if (!File.Exists(exe))
			throw new Exception("azurite is not installed: " + exe);
		dir = Path.Combine(Path.GetTempPath(), "cloudtests-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		var psi = new ProcessStartInfo(exe, string.Format("--blobHost 127.0.0.1 --blobPort {0} --location \"{1}\" --silent", port, Path.Combine(dir, "az")));
		psi.UseShellExecute = false;
		psi.RedirectStandardOutput = true;
		azurite = Process.Start(psi);
		azurite.OutputDataReceived += (s, e) => { };
		azurite.BeginOutputReadLine();
		for (int i = 0; ; i++) {
			try {
				new TcpClient("127.0.0.1", port).Close();
				break;
			} catch (SocketException) {
				if (i == 100) throw;
				Thread.Sleep(100);
			}
		}
		ws = new WebService();
		string cfg = Path.Combine(dir, "Reality.ini");
		File.WriteAllText(cfg, "StorageConnectionString = " + connection(port) + "\n");
		Reality.ini.load(cfg);
	}

	public int port;

	// Azurite's well-known development account
	public static string connection(int port, string key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==")
	{
		return "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=" + key + ";BlobEndpoint=http://127.0.0.1:" + port + "/devstoreaccount1;";
	}

	public void Dispose()
	{
		ws.Dispose();
		azurite.Kill();
		azurite.WaitForExit();
		Directory.Delete(dir, true);
	}
}

public class CloudTests : IClassFixture<CloudStore>
{
	CloudStore cs;
	static int nextport = 2700;
	static readonly object blocks_loaded = load_blocks();

	static object load_blocks()
	{
		var was = Util.getcommon();
		Util.setcommon(Path.GetTempPath());
		try {
			Blockdb.load();
		} finally {
			Util.setcommon(was);
		}
		return true;
	}

	public CloudTests(CloudStore cs)
	{
		this.cs = cs;
	}

	/// <summary>
	/// Runs body as a cloud server (-root on a new folder, -cloud -server, its own -port so the stand-in
	/// keeps it apart from the other tests' servers), putting back the statics it sets.
	/// </summary>
	void as_server(Action<string> body)
	{
		var root = Path.Combine(cs.dir, "srv" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(root);
		var was = Reality.root;
		var wascommon = Util.getcommon();
		int wasport = Reality.port;
		bool wasserver = Reality.isserver, wascloud = Reality.iscloud;
		Reality.set_root(root);
		Util.setroot(root);
		Reality.port = Interlocked.Increment(ref nextport);
		Reality.isserver = true;
		Reality.iscloud = true;
		Reality.server_state = "idle";
		try {
			body(root);
		} finally {
			World.close_all();
			Reality.set_root(was);
			Util.setroot(wascommon);
			Reality.port = wasport;
			Reality.isserver = wasserver;
			Reality.iscloud = wascloud;
			Reality.server_state = "idle";
			Reality.have_users_world = false;
			typeof(Reality).GetField("world_isgame", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
			Reality.bounce_connections = false;
			Reality.bounce_isidle = false;
		}
	}

	static object call(string name)
	{
		return typeof(Reality).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[0]);
	}

	static WorldSettings settings(string name)
	{
		var ws = new WorldSettings();
		ws.name = name;
		ws.seed = "7";
		return ws;
	}

	// The web service as the user's client drives it: login, a new shared world, a server asked for it.
	string user_world(string user, string name)
	{
		var jr = Jresponse.FromString(Menus.url_response(cs.ws.url + "user/check.ashx?user=" + user + "&pass=pw", out string reason));
		var sr = Menus.url_sresponse(cs.ws.url + "worlds/create.ashx?user=" + user + "&token=" + jr.token + "&name=" + name + "&settings=" + Uri.EscapeDataString(settings(name).tojson()));
		return user + "/" + sr.data;
	}

	static Sresponse ask_server(WebService ws, string ownerslot)
	{
		string[] p = ownerslot.Split('/');
		return Menus.url_sresponse(ws.url + "servers/getidle.ashx?user=" + p[0] + "&pass=pw&worlduser=" + p[0] + "&slot=" + p[1] + "&region=us");
	}

	JObject stand_in_world(string ownerslot)
	{
		var st = JObject.Parse(File.ReadAllText(Path.Combine(cs.ws.dir, "service", "state.json")));
		string[] p = ownerslot.Split('/');
		return (JObject)st["worlds"].First(w => (string)w["owner"] == p[0] && (string)w["slot"] == p[1]);
	}

	[Fact]
	public void put_blob_then_get_blob_gives_the_same_bytes_and_a_missing_blob_fails()
	{
		var src = Path.Combine(cs.dir, "up.bin");
		var dst = Path.Combine(cs.dir, "down", "got.bin");
		var bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
		File.WriteAllBytes(src, bytes);
		// an upper-case user still names a valid container
		Assert.True(Azure.put_blob("Erin/4", src, out string reason), reason);
		Assert.True(Azure.get_blob("Erin/4", dst, out reason), reason);
		Assert.Equal(bytes, File.ReadAllBytes(dst));
		Assert.False(Azure.get_blob("Erin/5", dst, out reason));
		Assert.StartsWith("get_blob: " + dst, reason);
	}

	[Fact]
	public void a_world_uploaded_to_blob_storage_downloads_into_the_server()
	{
		as_server(root => {
			World.makeonly(settings("roundtrip"), "networld", true);
			Cloud.save_ownerslot("Carol/3");
			World.flush();
			Assert.True(Cloud.do_upload(out string reason), reason);
			Assert.False(File.Exists(Path.Combine(root, "ownerslot.dat")));
			World.close_all();
			Directory.Delete(World.pathslot(""), true);

			Assert.True(Cloud.assigned("Carol/3", "", false, out reason), reason);
			Assert.Equal("roundtrip", World.world_server.wset.name);
			Assert.Equal(World.pathslot("networld"), World.world_server.path());
		});
	}

	[Fact]
	public void the_web_service_assigns_a_world_that_is_created_uploaded_then_downloaded()
	{
		string ownerslot = user_world("frank", "frankworld");
		as_server(root => {
			call("report_state");
			Assert.Equal("assigning", ask_server(cs.ws, ownerslot).info);
			call("report_state");
			Assert.Equal("userloaded", Reality.server_state);
			Assert.True(Reality.have_users_world);
			Assert.Equal(ownerslot, File.ReadAllText(Path.Combine(root, "ownerslot.dat")));
			Assert.Equal("frankworld", World.world_server.wset.name);
			Assert.Equal("downloaded", (string)stand_in_world(ownerslot)["status"]);

			World.flush();
			Assert.True(Cloud.do_upload(out string reason), reason);
			Assert.Equal("uploaded", (string)stand_in_world(ownerslot)["status"]);

			// the server restarts idle and is asked for the world again
			World.close_all();
			Directory.Delete(World.pathslot(""), true);
			Reality.server_state = "idle";
			Reality.have_users_world = false;
			call("report_state");
			ask_server(cs.ws, ownerslot);
			call("report_state");
			Assert.Equal("userloaded", Reality.server_state);
			Assert.True(File.Exists(Path.Combine(root, "downloading.zip")));
			Assert.Equal("frankworld", World.world_server.wset.name);
		});
	}

	[Fact]
	public void an_assigned_world_missing_from_blob_storage_is_reported_as_assignfailed()
	{
		string ownerslot = user_world("gina", "lost");
		string[] p = ownerslot.Split('/');
		// the service holds data for the world that blob storage does not have
		Menus.url_sresponse(cs.ws.url + "worlds/status.ashx?owner=gina&slot=" + p[1] + "&status=uploaded&pass=&size=1");
		as_server(root => {
			call("report_state");
			ask_server(cs.ws, ownerslot);
			call("report_state");
			Assert.Equal("assignfailed", Reality.server_state);
			Assert.False(Reality.have_users_world);
			Assert.False(File.Exists(Path.Combine(root, "ownerslot.dat")));
			Assert.Null(World.world_server);
		});
	}

	[Fact]
	public void a_second_assignment_is_refused_as_alreadyhave()
	{
		string ownerslot = user_world("hank", "second");
		as_server(root => {
			call("report_state");
			ask_server(cs.ws, ownerslot);
			Reality.have_users_world = true;
			call("report_state");
			Assert.Equal("alreadyhave", Reality.server_state);
			Assert.Null(World.world_server);
		});
	}

	[Fact]
	public void after_a_crash_the_world_named_in_ownerslot_dat_is_uploaded_at_start()
	{
		as_server(root => {
			World.makeonly(settings("crashed"), "networld", true);
			Cloud.save_ownerslot("ivan/2");
			Reality.server_state = "userloaded";
			call("report_state");
			World.flush();
			// the process dies: the slot is known only from the file
			typeof(Cloud).GetField("g_ownerslot", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

			Assert.Equal("ivan/2", Cloud.old_ownerslot());
			Assert.Equal("userloaded", call("get_state"));
			typeof(Reality).GetMethod("do_upload", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { 2 });
			Assert.False(File.Exists(Path.Combine(root, "ownerslot.dat")));
			Assert.True(Azure.get_blob("ivan/2", Path.Combine(root, "check.zip"), out string reason), reason);
		});
	}

	[Fact]
	public void a_failed_upload_keeps_the_slot_claim_on_disk()
	{
		var wasini = Reality.ini;
		as_server(root => {
			World.makeonly(settings("kept"), "networld", true);
			Cloud.save_ownerslot("judy/1");
			// storage refuses a wrong account key
			string cfg = Path.Combine(root, "bad.ini");
			File.WriteAllText(cfg, "StorageConnectionString = " + CloudStore.connection(cs.port, Convert.ToBase64String(new byte[64])) + "\n");
			Reality.ini = new Ini();
			Reality.ini.load(cfg);
			try {
				Assert.False(Cloud.do_upload(out string reason));
				Assert.StartsWith("put_blob: ", reason);
			} finally {
				Reality.ini = wasini;
			}
			Assert.Equal("judy/1", File.ReadAllText(Path.Combine(root, "ownerslot.dat")));
		});
	}

	[Fact]
	public void releasing_a_game_server_reports_restarting_and_drops_the_slot_claim()
	{
		string ownerslot = user_world("kate", "thrones");
		as_server(root => {
			Cloud.save_ownerslot(ownerslot);
			Assert.True(Cloud.release_server());
			Assert.False(File.Exists(Path.Combine(root, "ownerslot.dat")));
			Assert.Equal("restarting", (string)stand_in_world(ownerslot)["status"]);
		});
	}
}
