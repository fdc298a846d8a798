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
/// Starts Azurite's blob service (installed by .ci/run into .azurite/, see README) on a free 127.0.0.1
/// port and writes a -config file whose StorageConnectionString points at it. Without Azurite the
/// fixture throws, so every cloud test fails.
/// </summary>
public class CloudStore : IDisposable
{
	/// <summary>
	/// Temporary folder for Azurite's data, the config file and files the tests write; Dispose
	/// deletes all of it.
	/// </summary>
	public string dir;
	public string cfg;
	/// <summary>
	/// Held so that Dispose can kill the emulator it started.
	/// </summary>
	Process azurite;

	public CloudStore()
	{
		// Walks up from the test binary's folder until it reaches the directory that holds
		// balls.csproj; the emulator is looked for under it.
		string top = AppDomain.CurrentDomain.BaseDirectory;
		while (!File.Exists(Path.Combine(top, "balls.csproj")))
			top = Path.GetDirectoryName(top.TrimEnd('/'));
		string exe = Path.Combine(top, ".azurite/node_modules/.bin/azurite-blob");
		if (!File.Exists(exe))
			throw new Exception("azurite is not installed: " + exe);
		dir = Path.Combine(Path.GetTempPath(), "cloudtests-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		// Binding to port 0 lets the OS pick a free port; the listener is stopped at once so
		// Azurite can bind that port.
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		// Azurite keeps its blobs under dir/az, so they go when dir is deleted.
		var psi = new ProcessStartInfo(exe, string.Format("--blobHost 127.0.0.1 --blobPort {0} --location \"{1}\" --silent", port, Path.Combine(dir, "az")));
		psi.UseShellExecute = false;
		// Both outputs are taken, so Azurite holds no pipe of the test run open.
		psi.RedirectStandardOutput = true;
		psi.RedirectStandardError = true;
		azurite = Process.Start(psi);
		// The empty handlers plus the asynchronous reads keep both redirected pipes drained, so
		// the emulator never blocks on a full output buffer.
		azurite.OutputDataReceived += (s, e) => { };
		azurite.ErrorDataReceived += (s, e) => { };
		azurite.BeginOutputReadLine();
		azurite.BeginErrorReadLine();
		// Polls until the port accepts a connection: up to 101 attempts 100 ms apart, about ten
		// seconds; on the last failure (i == 100) the SocketException is rethrown and the fixture
		// fails.
		for (int i = 0; ; i++) {
			try {
				new TcpClient("127.0.0.1", port).Close();
				break;
			} catch (SocketException) {
				if (i == 100) throw;
				Thread.Sleep(100);
			}
		}
		cfg = Path.Combine(dir, "Reality.ini");
		// Uses the default key, so every test that loads cfg reaches the same account.
		File.WriteAllText(cfg, "StorageConnectionString = " + connection(port) + "\n");
	}

	/// <summary>
	/// Set in the constructor from the port the listener was given.
	/// </summary>
	public int port;

	// Azurite's well-known development account
	public static string connection(int port, string key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==")
	{
		// The key parameter lets a test build a string for the same endpoint with another key,
		// which storage then refuses.
		return "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=" + key + ";BlobEndpoint=http://127.0.0.1:" + port + "/devstoreaccount1;";
	}

	public void Dispose()
	{
		// The process is killed and awaited before the folder is deleted, so no files are still
		// held open.
		azurite.Kill();
		azurite.WaitForExit();
		Directory.Delete(dir, true);
	}
}

/// <summary>
/// Each test has a web service stand-in of its own (the stand-in hands a world to any idle server it
/// knows), with rooturl and StorageConnectionString read from -config files.
/// </summary>
public class CloudTests : IClassFixture<CloudStore>, IDisposable
{
	/// <summary>
	/// xUnit makes one CloudStore for the whole class and hands it to every test instance.
	/// </summary>
	CloudStore cs;
	WebService ws;
	/// <summary>
	/// Shared by all tests; Interlocked.Increment hands the first server port 2701, the next 2702,
	/// and so on.
	/// </summary>
	static int nextport = 2700;
	/// <summary>
	/// Reading BuiltinBlocks.loaded makes sure the built-in blocks are loaded before any world is
	/// opened.
	/// </summary>
	static readonly bool blocks_loaded = BuiltinBlocks.loaded;

	public CloudTests(CloudStore cs)
	{
		this.cs = cs;
		ws = new WebService("--storage \"" + CloudStore.connection(cs.port) + "\"");
		// Every test instance loads the same config into Reality.ini again.
		Reality.ini.load(cs.cfg);
	}

	public void Dispose()
	{
		ws.Dispose();
	}

	/// <summary>
	/// Runs body as a cloud server (-root on a new folder, -cloud -server, its own -port so the stand-in
	/// keeps it apart from the other tests' servers), putting back the statics it sets.
	/// </summary>
	void as_server(Action<string> body)
	{
		// Each server gets a fresh folder under the fixture's dir, so its world and ownerslot.dat
		// start empty.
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
			// Worlds are closed first, while root still points at the test folder.
			World.close_all();
			Reality.set_root(was);
			Util.setroot(wascommon);
			Reality.port = wasport;
			Reality.isserver = wasserver;
			Reality.iscloud = wascloud;
			Reality.server_state = "idle";
			Reality.have_users_world = false;
			// world_isgame is private, so it is reset by reflection.
			typeof(Reality).GetField("world_isgame", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
			Reality.bounce_connections = false;
			Reality.bounce_isidle = false;
		}
	}

	/// <summary>
	/// Invokes a private, parameterless static method of Reality by name; get_state's result comes
	/// back through the returned object.
	/// </summary>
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
		// Logs in to get the token that worlds/create needs; the failure reason is not checked.
		var jr = Jresponse.FromString(Menus.url_response(ws.url + "user/check.ashx?user=" + user + "&pass=pw", out string reason));
		// The settings are JSON, so they are URL-escaped for the query string.
		var sr = Menus.url_sresponse(ws.url + "worlds/create.ashx?user=" + user + "&token=" + jr.token + "&name=" + name + "&settings=" + Uri.EscapeDataString(settings(name).tojson()));
		// sr.data is the new slot; for slot "3" the result is the user's name, then "/3".
		return user + "/" + sr.data;
	}

	Sresponse ask_server(string ownerslot)
	{
		string[] p = ownerslot.Split('/');
		// Splits "owner/slot" and asks for an idle server for that world; the Sresponse's info is
		// what tests assert on, such as "assigning".
		return Menus.url_sresponse(ws.url + "servers/getidle.ashx?user=" + p[0] + "&pass=pw&worlduser=" + p[0] + "&slot=" + p[1] + "&region=us");
	}

	JObject stand_in_world(string ownerslot)
	{
		var st = JObject.Parse(File.ReadAllText(Path.Combine(ws.dir, "service", "state.json")));
		string[] p = ownerslot.Split('/');
		return (JObject)st["worlds"].First(w => (string)w["owner"] == p[0] && (string)w["slot"] == p[1]);
	}

	[Fact]
	public void put_blob_then_get_blob_gives_the_same_bytes_and_a_missing_blob_fails()
	{
		var src = Path.Combine(cs.dir, "up.bin");
		var dst = Path.Combine(cs.dir, "down", "got.bin");
		// The byte is i * 7 truncated to eight bits; for example, i = 40 gives 280, stored as 24.
		var bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
		File.WriteAllBytes(src, bytes);
		// an upper-case user still names a valid container
		Assert.True(Azure.put_blob("Erin/4", src, out string reason), reason);
		Assert.True(Azure.get_blob("Erin/4", dst, out reason), reason);
		Assert.Equal(bytes, File.ReadAllBytes(dst));
		// Slot 5 was never put, so the download fails and the reason starts with the destination
		// path.
		Assert.False(Azure.get_blob("Erin/5", dst, out reason));
		Assert.StartsWith("get_blob: " + dst, reason);
	}

	[Fact]
	public void a_world_uploaded_to_blob_storage_downloads_into_the_server()
	{
		as_server(root => {
			// The world is created locally and claimed with ownerslot.dat; a successful upload
			// removes the claim.
			World.makeonly(settings("roundtrip"), "networld", true);
			Cloud.save_ownerslot("Carol/3");
			World.flush();
			Assert.True(Cloud.do_upload(out string reason), reason);
			Assert.False(File.Exists(Path.Combine(root, "ownerslot.dat")));
			World.close_all();
			// Deleting the local slots folder means assigned can only get the world back from blob
			// storage.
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
			Assert.Equal("assigning", ask_server(ownerslot).info);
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
			// A restart is mimicked by closing and deleting the local world and resetting the
			// state fields.
			Directory.Delete(World.pathslot(""), true);
			Reality.server_state = "idle";
			Reality.have_users_world = false;
			call("report_state");
			ask_server(ownerslot);
			call("report_state");
			Assert.Equal("userloaded", Reality.server_state);
			// After the second assignment, the downloaded zip is left in the root.
			Assert.True(File.Exists(Path.Combine(root, "downloading.zip")));
			Assert.Equal("frankworld", World.world_server.wset.name);
		});
	}

	[Fact]
	public void a_shared_world_played_on_a_cloud_server_downloads_from_blob_storage_to_local()
	{
		// the stand-in's get_world answers from the blob the cloud server saved, and the
		// window's download unzips it and names the folder after the world
		string ownerslot = user_world("olga", "olgaworld");
		as_server(root => {
			call("report_state");
			ask_server(ownerslot);
			call("report_state");
			World.flush();
			Assert.True(Cloud.do_upload(out string reason), reason);
		});
		// A token for the window's download, taken after the server block has put back the
		// statics.
		var jr = Jresponse.FromString(Menus.url_response(ws.url + "user/check.ashx?user=olga&pass=pw", out string why));
		var was = Reality.root;
		var wasworlds = Reality.worlds;
		var wasuinfo = Reality.uinfo;
		var win = Path.Combine(cs.dir, "win" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(win);
		// The window runs on its own root, with settings, the worlds list and user info loaded
		// there.
		Reality.set_root(win);
		try {
			Reality.load_settings();
			Reality.worlds = balls.world.Worlds.load(Path.Combine(win, "worlds.dat"));
			Reality.uinfo = new UserInfo("olga");
			Reality.login_token = jr.token;
			// do_download is private and takes the "owner/slot" string.
			typeof(Menus).GetMethod("do_download", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { ownerslot });
			Assert.Equal("olgaworld", WorldDisk.fromjson(File.ReadAllText(Path.Combine(World.pathslot("olgaworld"), "world.dat"))).wset.name);
			Assert.NotNull(Reality.worlds.findname("olgaworld"));
		} finally {
			// Closes the form in View.ui before the saved statics are put back.
			View.ui.close_uform();
			Reality.set_root(was);
			Reality.worlds = wasworlds;
			Reality.uinfo = wasuinfo;
			Reality.login_token = null;
		}
	}

	[Fact]
	public void a_world_a_user_uploads_is_put_in_blob_storage_for_the_server_assigned_it()
	{
		var jr = Jresponse.FromString(Menus.url_response(ws.url + "user/check.ashx?user=Nora&pass=pw", out string why));
		as_server(root => {
			World.makeonly(settings("noras"), "networld", true);
			World.flush();
			World.close_all();
			string zip = Path.Combine(cs.dir, "nora.zip");
			// The world is zipped, then its local folder is deleted, so the zip is the only copy.
			Assert.True(Util.zip_folder(zip, World.pathslot("networld"), "networld", out string reason), reason);
			Directory.Delete(World.pathslot(""), true);

			Assert.True(Cloud.upload_asuser(zip, "Nora", jr.token, "noras", settings("noras").tojson(), out reason), reason);
			string slot = (string)JObject.Parse(File.ReadAllText(Path.Combine(ws.dir, "service", "state.json")))["worlds"].Single(w => (string)w["owner"] == "Nora")["slot"];
			call("report_state");
			Assert.Equal("assigning", ask_server("Nora/" + slot).info);
			call("report_state");
			Assert.Equal("userloaded", Reality.server_state);
			Assert.Equal("noras", World.world_server.wset.name);
		});
	}

	[Fact]
	public void an_assigned_world_missing_from_blob_storage_is_reported_as_assignfailed()
	{
		string ownerslot = user_world("gina", "lost");
		string[] p = ownerslot.Split('/');
		// the service holds data for the world that blob storage does not have
		Menus.url_sresponse(ws.url + "worlds/status.ashx?owner=gina&slot=" + p[1] + "&status=uploaded&pass=&size=1");
		as_server(root => {
			call("report_state");
			ask_server(ownerslot);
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
			ask_server(ownerslot);
			// The claim is set between the ask and the report that would take it up, so the
			// assignment is refused and no world opens.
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
			// do_upload is private and takes an int argument; a successful upload removes the
			// claim file and leaves the blob readable.
			typeof(Reality).GetMethod("do_upload", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { 2 });
			Assert.False(File.Exists(Path.Combine(root, "ownerslot.dat")));
			Assert.True(Azure.get_blob("ivan/2", Path.Combine(root, "check.zip"), out string reason), reason);
		});
	}

	[Fact]
	public void a_failed_upload_keeps_the_slot_claim_on_disk()
	{
		// as_server does not put Reality.ini back, so it is saved here and restored in the finally
		// below.
		var wasini = Reality.ini;
		as_server(root => {
			World.makeonly(settings("kept"), "networld", true);
			Cloud.save_ownerslot("judy/1");
			// storage refuses a wrong account key
			string cfg = Path.Combine(root, "bad.ini");
			// Same endpoint, different key, so the upload reaches storage and is refused there.
			File.WriteAllText(cfg, "StorageConnectionString = " + CloudStore.connection(cs.port, Convert.ToBase64String(new byte[64])) + "\n");
			Reality.ini = new Ini();
			Reality.ini.load(cfg);
			try {
				Assert.False(Cloud.do_upload(out string reason));
				Assert.StartsWith("put_blob: ", reason);
			} finally {
				Reality.ini = wasini;
			}
			// After the refused upload, the claim file still names the slot.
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

	[Fact]
	public void a_game_world_is_hosted_without_a_slot_claim_and_never_uploaded()
	{
		var game = settings("thrones");
		// A story makes this a game world; the asserts that follow show it gets no claim file and
		// no blob.
		game.story = "thrones";
		var jr = Jresponse.FromString(Menus.url_response(ws.url + "user/check.ashx?user=lena&pass=pw", out string why));
		string slot = Menus.url_sresponse(ws.url + "worlds/create.ashx?user=lena&token=" + jr.token + "&name=thrones&settings=" + Uri.EscapeDataString(game.tojson())).data;
		as_server(root => {
			call("report_state");
			ask_server("lena/" + slot);
			call("report_state");
			Assert.Equal("userloaded", Reality.server_state);
			Assert.False(File.Exists(Path.Combine(root, "ownerslot.dat")));
			Cloud.save_ownerslot("lena/" + slot);
			typeof(Reality).GetMethod("do_upload", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { 1 });
			Assert.False(File.Exists(Path.Combine(root, "uploading.zip")));
			Assert.False(Azure.get_blob("lena/" + slot, Path.Combine(root, "check.zip"), out string reason));
		});
	}

	[Fact]
	public void a_hub_reports_hub_and_lists_the_loaded_public_worlds()
	{
		string ownerslot = user_world("mike", "mikeworld");
		// The hub run changes Reality.hostlist, so its list is copied here and put back at the
		// end.
		var oldlist = Reality.hostlist.list.ToList();
		as_server(root => {
			// The first server takes up the user's world, so the hub below has a loaded public
			// world to list.
			call("report_state");
			ask_server(ownerslot);
			call("report_state");
			call("report_state");
		});
		as_server(root => {
			// ishub is reset in the finally even if find_random or report_state throws.
			Reality.ishub = true;
			try {
				call("find_random");
				call("report_state");
			} finally {
				Reality.ishub = false;
			}
			var mine = Reality.hostlist.list.Single(h => h.user == "mike");
			Assert.Equal(ownerslot, mine.user + "/" + mine.slot);
			Assert.Equal("world", mine.type);
			var st = JObject.Parse(File.ReadAllText(Path.Combine(ws.dir, "service", "state.json")));
			Assert.Equal("hub", (string)st["servers"][TcpLib.Tcp.get_hostname() + ":" + Reality.port]["state"]);
			Assert.Null(World.world_server);
		});
		Reality.hostlist.list.Clear();
		Reality.hostlist.list.AddRange(oldlist);
	}

	[Fact]
	public void spawned_servers_are_cloud_servers_given_the_config_and_end_on_shutdown_txt()
	{
		var home = Path.Combine(cs.dir, "farm" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(home);
		string cfg = Path.Combine(home, "Reality.ini");
		File.WriteAllText(cfg, "rooturl = " + ws.url + "\nStorageConnectionString = " + CloudStore.connection(cs.port) + "\n");
		var wascommon = Util.getcommon();
		int wasport = Reality.port;
		Util.setroot(home);
		// The spawned server is registered under this port, which is what the poll below looks
		// for.
		Reality.port = Interlocked.Increment(ref nextport);
		string host = TcpLib.Tcp.get_hostname() + ":" + Reality.port;
		var spawner = new Thread(() => Spawn.spawn_servers(1, cfg));
		try {
			spawner.Start();
			string state = null;
			// Polls up to 150 times, 100 ms apart (about 15 seconds); ?[] keeps state null until
			// the server's entry appears.
			for (int i = 0; i < 150 && state == null; i++) {
				Thread.Sleep(100);
				string path = Path.Combine(ws.dir, "service", "state.json");
				if (File.Exists(path))
					state = (string)JObject.Parse(File.ReadAllText(path))["servers"][host]?["state"];
			}
			Assert.Equal("idle", state);
		} finally {
			// Writing shutdown.txt in the home folder ends the spawned servers; the spawner thread
			// must then finish within 20 seconds.
			File.WriteAllText(Path.Combine(home, "shutdown.txt"), "");
			Assert.True(spawner.Join(20000));
			Util.setroot(wascommon);
			Reality.port = wasport;
		}
	}
}
