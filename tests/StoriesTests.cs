using System;
using System.IO;
using System.Linq;
using System.Threading;
using balls;
using balls.server;
using OpenTK;
using Xunit;

// Tutorial quests, story packages and their script language, NPC menus, script blocks and the
// story guide, on server worlds opened on a temporary root. World keeps its open worlds in
// statics, so every test closes them again.
public class StoriesTests
{
	static readonly bool blocks_loaded = BuiltinBlocks.loaded;

	// Runs body on a new server world (flat, on its own root, a name with capitals as the
	// window's BTale folder has); a story package <story>.zip holding story.txt may be put in
	// the root's stories folder first, where Stories.loadstories finds and unzips it.
	static void on_world(bool tutorial, string story, string storytext, Action<World> body)
	{
		var root = Path.Combine(Path.GetTempPath(), "StoriesTest" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(root);
		var was = Reality.root;
		var wascommon = Util.getcommon();
		Reality.set_root(root);
		Util.setroot(root);
		try {
			if (story != null) {
				Directory.CreateDirectory(Path.Combine(root, "stories"));
				using (var zip = new Ionic.Zip.ZipFile()) {
					zip.AddEntry("story.txt", storytext);
					zip.Save(Path.Combine(root, "stories", story + ".zip"));
				}
			}
			var ws = new WorldSettings();
			ws.name = "st";
			ws.isflat = true;
			ws.seed = "42";
			ws.istutorial = tutorial;
			if (story != null)
				ws.story = story;
			body(World.world_open_server(ws, "st", true));
		} finally {
			World.close_all();
			Reality.set_root(was);
			Util.setroot(wascommon);
			Directory.Delete(root, true);
		}
	}

	static bool wait(Func<bool> done, int seconds)
	{
		var until = DateTime.UtcNow.AddSeconds(seconds);
		while (!done()) {
			if (DateTime.UtcNow > until)
				return false;
			Thread.Sleep(50);
		}
		return true;
	}

	// A player with a connection that keeps what the server sends it.
	internal static UserQue user(World w, string name)
	{
		var uq = new UserQue(null);
		uq.player = w.player_findadd(name);
		w.add_user(uq);
		return uq;
	}

	static bool hint_sent(UserQue uq, string text)
	{
		lock (uq.sendque)
			return uq.sendque.Where(p => p.cmd == "eventbag").Select(p => EventBag.FromString(p.data))
				.Any(e => e.id == EventID.Hint && e.message == text);
	}

	// The world's tick takes uquest out of the player while it writes the player out.
	static Qstate active(Player p, string q)
	{
		var u = p.uquest;
		return u == null ? null : u.active.ToArray().FirstOrDefault(s => s.qname == q);
	}

	static bool completed(Player p, string q)
	{
		var u = p.uquest;
		return u != null && u.completed.ToArray().Contains(q);
	}

	// Starts the quest chain of a player (the tick of a non-tutorial world leaves it alone) and
	// skips to the named quest.
	static void start_at(World w, Player p, string q)
	{
		p.uquest.run(p, w);
		while (active(p, q) == null) {
			p.uquest.force_next_quest();
			p.uquest.run(p, w);
		}
	}

	[Fact]
	public void InATutorialWorldTheFirstQuestStartsAndWalkingCompletesIt()
	{
		// the world's tick runs Player.quest_tick; Move starts on "true" and ends on "moved"
		on_world(true, null, null, w => {
			var uq = user(w, "alice");
			var p = uq.player;
			p.motion.at = new Vector3(0, 100, 0);
			Assert.True(wait(() => active(p, "Move") != null, 5));
			Thread.Sleep(1500);
			Assert.False(completed(p, "Move"));
			p.motion.at = new Vector3(3, 100, 2);
			Assert.True(wait(() => completed(p, "Move"), 5));
			Assert.True(wait(() => active(p, "Break") != null, 5));
			Assert.True(hint_sent(uq, "'Move' completed"));
		});
	}

	[Fact]
	public void APickupMatchingTheQuestPatternCompletesItAndAnotherDoesNot()
	{
		// 8.1 / A.8: Wood ends on "pickup *_plank,holding *plank"
		on_world(false, null, null, w => {
			var p = w.player_findadd("bob");
			start_at(w, p, "Wood");
			p.uquest.run_event(p, w, "pickup", "dirt");
			p.uquest.run(p, w);
			Assert.NotNull(active(p, "Wood"));
			p.uquest.run_event(p, w, "pickup", "oak_plank");
			p.uquest.run(p, w);
			Assert.Contains("Wood", p.uquest.completed);
			Assert.NotNull(active(p, "Sword"));
		});
	}

	[Fact]
	public void PlacingABlockInTheWorldCompletesThePlaceQuest()
	{
		// World.place_block tells the player's quests of the placement
		on_world(false, null, null, w => {
			var p = w.player_findadd("bob");
			start_at(w, p, "Place");
			w.decorate(w.chunks.load_get_chunk(5, 5, "test"));
			w.place_block(p, new Vector3i(5, 120, 5), Blockid.Dirt, 0);
			p.uquest.run(p, w);
			Assert.Contains("Place", p.uquest.completed);
			Assert.NotNull(active(p, "Wand"));
		});
	}

	[Fact]
	public void SkippingAQuestCompletesItAndStartsTheNext()
	{
		// NextQuest -> force_next_quest; "pickup wand" is not met, the skip ends it anyway
		on_world(false, null, null, w => {
			var p = w.player_findadd("bob");
			start_at(w, p, "Wand");
			p.uquest.run(p, w);
			Assert.NotNull(active(p, "Wand"));
			p.uquest.force_next_quest();
			p.uquest.run(p, w);
			Assert.Contains("Wand", p.uquest.completed);
			Assert.NotNull(active(p, "Prewood"));
		});
	}

	[Fact]
	public void TheChainEndsAfterGuide()
	{
		// "next" follows the load order; Guide names "NoNextQuest", so nothing starts after it
		on_world(false, null, null, w => {
			Assert.Same(Quest.find("Guide"), Quest.find("jack").next());
			Assert.Null(Quest.find("Guide").next());
			var p = w.player_findadd("bob");
			start_at(w, p, "Guide");
			p.uquest.force_next_quest();
			p.uquest.run(p, w);
			Assert.Contains("Guide", p.uquest.completed);
			Assert.Empty(p.uquest.active);
		});
	}

	[Fact]
	public void TokenizeSplitsCommandFirstParameterAndPairs()
	{
		// A.7: quoted text stays one token; key=value pairs go to param
		var t = Tokens.tokenize("create_character name=bob at=2,0,2");
		Assert.Equal("create_character", t.cmd);
		Assert.Equal("name", t.p1);
		Assert.Equal("bob", t.getparam("name"));
		Assert.Equal("2,0,2", t.getparam("at"));
		Assert.Equal("", t.getparam("missing"));
		var q = Tokens.tokenize("option txt=\"yes please\" action=yes");
		Assert.Equal("yes please", q.getparam("txt"));
		Assert.Equal("yes", q.getparam("action"));
		Assert.Equal("Hi I am Bob", Tokens.tokenize("intro \"Hi I am Bob\"").p1);
	}

	const string demo = "# demo\nstory \"Demo\"\ncharacter bob\nfn onload\nintro \"Hi I am Bob\"\noption txt=\"yes\" action=yes\n" +
		"fn yes\noptions_clear\nend character\nfn onload\ncreate_character name=bob at=2,0,2\n";

	[Fact]
	public void AStoryParsesIntoFunctionsNamedByCharacter()
	{
		var s = Story.load_string("demo", demo + "frobnicate now\nrun yes\n");
		Assert.Equal("Demo", s.title);
		Assert.Equal("bob", s.characters.Single().name);
		Assert.Equal(new[] { "bob.onload", "bob.yes", "main.onload" }, s.prog.functions.Keys.OrderBy(k => k).ToArray());
		Assert.Equal(new[] { Scode.Intro, Scode.Option }, s.prog.functions["bob.onload"].code.Select(t => t.scode).ToArray());
		// the unknown keyword is reported and left out; the lines after it are kept
		Assert.Equal(Scode.Error, Statement.find("frobnicate"));
		Assert.Equal(new[] { Scode.Create_character, Scode.Run }, s.prog.functions["main.onload"].code.Select(t => t.scode).ToArray());
	}

	[Fact]
	public void TheWorldsStoryStartsAndItsCharacterAppearsAtTheOrigin()
	{
		// loadstories -> startsome starts wset.story; bob is made 2,0,2 from 10,80,10
		on_world(false, "demo", demo, w => {
			Story s = null;
			Assert.True(wait(() => (s = w.stories.find("demo")) != null && s.characters[0].bag != null && s.characters[0].bag.npcmenu.count() > 0, 5));
			Bag bob = w.bag_find(s.characters[0].baguid);
			Assert.NotNull(bob);
			Assert.Equal("bob", bob.npcname);
			Assert.True(bob.isnpc);
			Assert.Equal(12, (int)bob.motion.at.X);
			Assert.Equal(12, (int)bob.motion.at.Z);
			Assert.Equal("Hi I am Bob", bob.npcmenu.intro);
		});
	}

	[Fact]
	public void AfterTheWorldIsOpenedAgainItsStoryCharacterIsInTheWorld()
	{
		// stories.dat is saved with the world; on load the story finds or remakes its npcs
		on_world(false, "demo", demo, w => {
			Story s = null;
			Assert.True(wait(() => (s = w.stories.find("demo")) != null && s.characters[0].bag != null && s.characters[0].bag.npcmenu.count() > 0, 5));
			World.close_all();
			var again = World.world_open_server(w.wset, "st", true);
			Assert.True(wait(() => {
				var s2 = again.stories.find("demo");
				return s2 != null && s2.characters.Count == 1 && s2.characters[0].bag != null
					&& again.bag_find(s2.characters[0].bag.uid) == s2.characters[0].bag;
			}, 8));
		});
	}

	[Fact]
	public void ChoosingAnNpcOptionRunsItsFunctionInItsStory()
	{
		// Menupick{action} -> world.story_action -> "sid:fn" runs in that story
		on_world(false, "demo", demo, w => {
			Story s = null;
			Assert.True(wait(() => (s = w.stories.find("demo")) != null && s.characters[0].bag != null && s.characters[0].bag.npcmenu.count() > 0, 5));
			var bob = s.characters[0].bag;
			Assert.Equal("demo:bob.yes", bob.npcmenu.options[0].action);
			w.story_action(w.player_findadd("alice"), bob.npcmenu.options[0].action);
			Assert.True(wait(() => bob.npcmenu.count() == 0, 5));
		});
	}

	[Fact]
	public void AScriptBlockRunsItsScriptFromTheBlockAndStops()
	{
		// ScriptRun -> world.script_run; the sid is at_x_y_z and the origin the block
		on_world(false, null, null, w => {
			var at = new Vector3i(5, 120, 5);
			w.decorate(w.chunks.load_get_chunk(5, 5, "test"));
			var e = new Extra(Blockid.Script, null, null, 0, 0, false);
			e.sign_set_text("fn onload\ncreate_character name=sam at=1,0,1\n");
			w.chunks.set_block(at, e, false);
			w.script_run(at.tovec3());
			Story s = w.stories.find("at_5_120_5");
			Assert.NotNull(s);
			Assert.True(wait(() => s.characters.Count == 1 && s.characters[0].bag != null, 5));
			Assert.Equal(6, (int)s.characters[0].bag.motion.at.X);
			Assert.Equal(6, (int)s.characters[0].bag.motion.at.Z);
			w.script_stop(at.tovec3());
			Assert.True(wait(() => w.stories.find("at_5_120_5") == null, 5));
		});
	}

	[Fact]
	public void AScriptBlockNearAPlayerRunsOnceWhenItHasText()
	{
		// the chunk tick calls script_auto for script blocks; a newly placed block is empty
		on_world(false, null, null, w => {
			var at = new Vector3i(5, 120, 5);
			w.decorate(w.chunks.load_get_chunk(5, 5, "test"));
			var e = new Extra(Blockid.Script, null, null, 0, 0, false);
			w.chunks.set_block(at, e, false);
			w.script_auto(at.tovec3());
			Assert.Null(w.stories.find("at_5_120_5"));
			e.sign_set_text("fn onload\nrun other\nfn other\n");
			w.chunks.set_block(at, e, false);
			w.script_auto(at.tovec3());
			Story s = w.stories.find("at_5_120_5");
			Assert.NotNull(s);
			Assert.True(w.stories.isdone("at_5_120_5"));
			w.script_stop(at.tovec3());
			Assert.True(wait(() => w.stories.find("at_5_120_5") == null, 5));
			w.script_auto(at.tovec3());
			Assert.Null(w.stories.find("at_5_120_5"));
		});
	}

	[Fact]
	public void TheGuideStoryGivesTheGuidePoint()
	{
		// EventID.Guide{sid} -> set_guide; guide() gives that story's point, else the nearest npc
		on_world(false, "demo", demo, w => {
			Story s = null;
			Assert.True(wait(() => (s = w.stories.find("demo")) != null && s.characters[0].bag != null, 5));
			var far = new Vector3(500, 80, 500);
			Assert.Equal(12, (int)w.stories.guide(far).X);
			w.stories.set_guide("demo");
			Assert.True(s.isguide);
			Assert.Equal(10, (int)w.stories.guide(far).X);
			Assert.Equal(80, (int)w.stories.guide(far).Y);
			// a fired guidewraith flies to that point
			w.create_floating(far, new Vector3(1, 0, 0), new Vector3(14, 0, 0), "guidewraith", 1, null);
			var gw = w.find_nearest_creature(null, far, "guidewraith");
			Assert.Equal(10, (int)gw.target.X);
			Assert.Equal(10, (int)gw.target.Z);
		});
	}

	[Fact]
	public void AHoldingRuleFiresPastAnEnterEventWithNoAreaAndAnUnmetHoldingRule()
	{
		// as a script's setevent lines set them; the world's second runs each story's player_tick
		on_world(false, null, null, w => {
			string dirt = Blockdb.name(Blockid.Dirt);
			var s = Story.load_string("ev", "fn x\n");
			s.world = w;
			s.setevent("onenter", "nowhere", "main.x");
			s.setevent("holding", Blockdb.name(Blockid.Diamond), "main.x");
			s.setevent("holding", dirt, "main.x");
			var p = w.player_findadd("bob");
			p.inventory[0] = new Stack(Blockid.Dirt, 1);
			s.player_tick(p);
			Assert.DoesNotContain(s.events, e => e.name == dirt);
		});
	}

	[Fact]
	public void AnUnknownSeteventTypeThrows()
	{
		// A.7: setevent of a type the bag does not know throws "Bad setevent"
		on_world(false, null, null, w => {
			var s = Story.load_string("bad", "character cat\nfn onload\nsetevent type=bogus action=x\n");
			s.world = w;
			var ch = s.characters[0];
			s.create_character_bag(ch);
			var fn = s.prog.functions["cat.onload"];
			var ex = Assert.Throws<Exception>(() => s.prog.run_token(s, null, fn, fn.code[0], ch, null, () => { }));
			Assert.Equal("Bad setevent", ex.Message);
		});
	}
}
