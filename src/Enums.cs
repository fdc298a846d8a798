/*
 * Declares the shared enums and plain value types of the game: block ids, block kinds and bit
 * flags, event and player-event codes, hit causes, texture names, and movement and creature modes.
 * It then declares vertex, material and light structs with a fixed byte layout, and structs of
 * integers with a loaded flag. Two script and story enums sit in a separate server namespace.
 * Members without an explicit value are numbered by their position, so inserting one renumbers
 * every later member.
 */
using OpenTK;
using System.Runtime.InteropServices;
namespace balls
	{
#region Enums
	/// <summary>
	/// Air is set to 0 explicitly, so a default or zero-filled Blocktype reads as Air.
	/// </summary>
	public enum Blocktype
		{
		Air=0,
		Normal,
		Special,
		Tool,
		Armor,
		Food
		}
	/// <summary>
	/// Each member is its own power of two, so flags combine with | and are tested with &amp;. For
	/// example, Flower|Leaves is 24, and (value &amp; Leaves) != 0 tests for leaves. A new flag
	/// needs the next free bit, 65536.
	/// </summary>
	public enum Blockflag
		{

		Translucent=1,
		Something=2,
		otherthing=4,
		Flower=8,
		Leaves=16,
		Smooth=32,
		WaterLava=64,
		Input=128,
		Output=256,
		Drawrot=512,
		Flower2d=1024,
		Seed=2048,
		Branch=4096,
		Transparent=8192,
		NoSmooth=16384,
		Builtin=32768
		}

	/// <summary>
	/// Values are positional: Sound is 0 and none works out to 48. The client compares values that
	/// come from the server, so inserting a member shifts every later value for both sides.
	/// </summary>
	public enum EventID
		{
		Sound,
		Message,
		Hit,
		Mode,
		HitPlayer,
		PlayerMode,
		ThrowBlock,
		Destroy,
		GuiRefresh,
		Pickdrop,
		Ate,
		Hint,
		Used,
		WorldDisk,
		SetSpawn,
		Swing,
		Menu,
		Menupick,
		PlaceBlock,
		UserTyped,
		ScrollText,
		ScrollSilent,
		Transport,
		Flash,
		Guide,
		Settings,
		Login_failed,
		Setacl,
		Access,
		SetTime,
		ScriptRun,
		ScriptStop,
		Teleport,
		Gravity,
		Jetpack,
		Setrealm,
		Joining,
		NextQuest,
		Transmog,
		Rightclick,
		MagicFeather,
		Selected,
		Setmouse,
		Visit,
		Upgrade,
		JetJump,
		Explosion,
		Reload,
		none,
		// The server sends Sound; the client's check reads it under this name.
		PLAYSOUND = Sound
		}

	public enum InputType
		{
		Text,
		Bool,
		Submit,
		Label
		}

	/// <summary>
	/// This enum shares its name with EventID.Hit; within the namespace, a bare Hit means this
	/// enum.
	/// </summary>
	public enum Hit
		{
		fireball,
		sword,
		slap,
		drowning,
		explosion,
		starving,
		ground,
		gun
		}
	 /// <summary>
	 /// The implicit run goes from Air at 0 to Jetpack at 108, then come explicit values: 250 and
	 /// 240, items from 300 to 378, and Last at 999. A member inserted before Jetpack shifts every
	 /// implicit value after it.
	 /// </summary>
	 public  enum Blockid
		{
		Air,
		Dirt,
		Stone,
		Brick,
		Concrete_block,
		Iron_ore,
		Diamond_ore,
		Copper_ore,
		Fluorite
		,
		Clay,														//9
		Glass,
		Water
		,
		Marble,
		Marble_green,
		Grass,
		GrassSm,
		Lime,
		Dragon_egg
		,
		Tree,
		Ice,
		Orange_tree,
		Fire
		,
		Flame								
		,
		Snow,
		SnowSm,
		Lush,
		LushSm,
		Sand,														//27
		SandSm,
		Rock,
		RockSm,
		Green_quartz,
		Rose,
		Shrub,
		Weed,														//34
		Small_Flower,
		Small_bush,
		Daisy,
		Bush
		,
		Fill,
		Hal									//40
		,
		Door,															//41
		Light,															//42
		Water2,
		Lava,
		Lava2
		,
		Wooden,														//46
		Plank,
		Stick																//48
		,
		Plywood
		,
		BubbleMaker,													//50

		Gold,															//51
		Chocmilk,
		Chest,															//53
		Sign,															//54 
		Daisy2
		,
		Dirtwand,
		Blackberry
		,															//57
		White_flower,													//58
		Oak_sapling,													//59
		Oak_wood,														//60
		Oak_plank,														//61
		Oak_leaves,														//62
		Oak_branch,														//63
		Ice_sapling,													//64
		Ice_wood,														//65
		Ice_plank,														//66
		Ice_leaves,														//67
		Ice_branch,														//68
		Elm_sapling,													//69
		Elm_wood,														//70
		Elm_plank,														//71
		Elm_leaves,														//72
		Elm_branch,														//73
		Wire,															//74
		Battery,														//75
		And,															//76
		Not,															//77
		Xor,															//78
		SAVED_Div2,														//79
		SAVED_Delay,													//80
		Expander,														//81
		Expander_open,													//82
		Switch,															//83
		Level,															//84
		Cauldron,														//85
		NotLoaded,														//86
		Hatchery,
		Catapult,
		Resurrection,
		Transporter,
		Podium,
		Cobweb,
		Marble_red,
		Sensor,
		Wifi,
		Script,
		Iron_wall,
		Oxygen,
		Electrolyzer,
		Airlock,
		Egg_Lavaman,
		Egg_Shadowman,
		Egg_Screamer,
		Bread,
		Cheese,
		Gateway,
		Wishstone,
		Jetpack,

		
		/// <summary>
		/// Explicit values need not be in order: Shop is 240 though it follows 250. A member added
		/// after Shop without a value would get 241.
		/// </summary>
		Extra_Solid = 250,
		Shop = 240,
		Balloon=300,															//300
		Wooden_Sword=301,
		Stone_Sword=302,
		Iron_Sword=303,
		Diamond_Sword=304,
		Wand=305,
		DuckBot=306,
		CloneBot=307,
		Springray=308,
		FishBot=309,
		Blackhole=310,
		AlienBot=311,
		Iron_Axe_REUSE=312,
		Diamond_Axe_REUSE=313,
		Wooden_Disrupter=314,
		Stone_Disrupter=315,
		Iron_Disrupter=316,
		Diamond_Disrupter=317,
		Lurker=318,
		Dragon=319,
		Smooth=320,							//320
		Ball=321,							//321
		Select=322,
		Paste=323,
		Hover=324,						
		Coin=325,
		Lavaman=326,
		Shadowman=327,
		Screamer=328,
		Throwman=329,
		Rockball=330,
		Fireball=331,
		Grenade=332,
	Guidewraith=333,
	Eraser=334,
	Big_Eraser=335,
		No_Boots=336,	// 336
		Wooden_Boots=337,
		Copper_Boots=338,
		Iron_Boots=339,
		Diamond_Boots=340,
		No_Pants=341,
		Wooden_Pants=342,
		Copper_Pants=343,
		Iron_Pants=344,
		Diamond_Pants=345,
		No_Chestplate=346,
		Wooden_Chestplate=347,
		Copper_Chestplate=348,
		Iron_Chestplate=349,
		Diamond_Chestplate=350,
		Diamond=351			,
		Iron=352			,
		Copper=353,
		Blackberry_seeds=354,	//354
		Orange_seeds=355	,
		Oranges=356			,
		Blackberry_fruit=357,
		White_flower_seeds=358 ,
		Empty_Bucket=359,
		Water_Bucket=360,
		Lava_Bucket=361,
		Rose_seeds=362,
		Rose_petals=363, //363
		Spell5=364,
		Freeze_Ray=365,
		Raw_duck=366,
		DuckalOrange=367,
		Magic_Feather=368,
		Invisibility=369,
		Glider=370,
		Gastool=371,
		Hydrogen=372,
		Shotgun=373,
		Transmog=374,
		Gateman=375,
		Icequeen=376,
		Rifle=377,
		Bullet=378,
		
		/// <summary>
		/// Last sits far above the highest item, 378, so unlike LAST in PlayerEvent it is not a
		/// count of members.
		/// </summary>
		Last=999,
		/// <summary>
		/// What Blockdb.findname gives for a name it does not know: the same value as Air.
		/// </summary>
		Unknown=Air
		}



	public  enum Biome
		{
		DryGrass,
		LushGrass,
		Rock,
		Snow
		}

	/// <summary>
	/// last works out to 32, the number of names before it, as long as it stays the final member.
	/// </summary>
	public  enum Tname
		{
		face,
		skin,
		gold,
		lurker_dress,
		dress,
		flames,
		coin,
		cell,
		crosshair,
		turtle_start,
		magicdust,
		plank,
		wand,
		dragon_body,				//Dragon Skin
		dragon_wing,
		dragon_head,
		diamond_skin,
		lavaman_skin,
		shadow_skin,
		screamer_skin,
		face_diamond,
		bubbles,
		face_throwman,
		face_shadowman,
		face_screamer,
		face_lavaman,
		face_hit,
		ice,
		gateman_skin,
		face_gateman,
		face_icequeen,
		icequeen_skin,	//31
		last
		}
	/// <summary>
	/// A zero-filled MMode reads as Normal, and a zero-filled ToyMode reads as Aimless.
	/// </summary>
	public enum MMode
		{
		Normal,
		Flying,
		Hoverboard,
		Bubble
		}

	public enum ToyMode
		{
		Aimless,
		Scared,
		Follow,
		Fight,
		Frisky,
		Stay,
		Fly,
		Explode
		}

	/// <summary>
	/// LAST works out to 14 and equals the number of real events, provided it stays final.
	/// </summary>
	public  enum PlayerEvent
		{
		move,
		jump,
		run,
		down,
		stop,
		fly,
		unfly,
		hit,
		place,
		dig,	
		look,
		mouseup,
		eat,
		timer,
		LAST,	

		}

	#endregion
	//--------------------------------------------	Vars, structs & Classes ------------------------------------------
	#region Vars


	#region vertex buffers

	[StructLayout(LayoutKind.Sequential,Pack = 1)]
	public struct MyPoint
		{
		/// <summary>
		/// With sequential layout and Pack=1 there is no padding. The byte offsets are TexCoord 0,
		/// Normal 8, Position 20 and Color 32, giving 44 bytes per vertex, and reordering these
		/// fields moves every offset.
		/// </summary>
		public Vector2 TexCoord;
		public Vector3 Normal,Position,Color;

		}

	/// <summary>
	/// Four Vector4 fields of 16 bytes each put shininess at offset 64, so the struct is 68 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential,Pack = 1)]
	public struct MaterialProperties
		{
		public Vector4 ambient, specular, diffuse, emission;
		public float shininess;
		}

	/// <summary>
	/// The offsets are ambient 0, diffuse 16, specular 32, direction 48, directiont 60, lamplevel
	/// 72 and fog 76, so the struct is 92 bytes. With Pack=1, fog is not aligned to 16.
	/// </summary>
	[StructLayout(LayoutKind.Sequential,Pack = 1)]
	public struct LightProperties
		{
		public Vector4 ambient,diffuse,specular;
		public Vector3 direction,directiont;
		public float lamplevel;

		public Vector4 fog;
		}

	/// <summary>
	/// Vthingvbo and Vthingloc have identical fields. A default instance has every int at 0 and
	/// loaded false.
	/// </summary>
	public struct Vthingvbo
		{
		public int vertex,normal,texcoord;
		public int level,fixedlight;
		public int index;
		public bool loaded;
		}
	public struct Vthingloc
		{
		public int vertex,normal,texcoord;
		public int level,fixedlight;
		public int index;
		public bool loaded;
		}

	public struct Vworldloc
		{
		public int proj,view,norm;
		public int light;
		public bool loaded;
		}
	public struct Vlightloc
		{
		public int ambient,diffuse,specular,direction,lamplevel,fog;
		public bool loaded;
		}

	public struct Vmaterialloc
		{
		public int  ambient,specular,diffuse,emission,shininess;
		public bool loaded;
		}

	#endregion
	#endregion
	}
namespace balls.server
	{
	/// <summary>
	/// None is 13, not 0, so a default Scode is Fn rather than None. The last member, Skin, is 28.
	/// </summary>
	public enum Scode
		{
		Fn,
		Story,
		Character,
		End,
		Run,
		Setmode,
		Setevent,
		Open_menu,
		Intro,
		Setguide,
		Justsay,
		Cuboid,
		Create_character,
		None,
		Options_clear,
		Option,
		Error,
		Drop,
		Scriptend,
		Theend,
		Chain,
		Builtin,
		Transport,
		Globalname,
		Next_quest,
		Hint_clear,
		Hint_add,
		Face,
		Skin
		}
	/// <summary>
	/// With no access modifier, StoryEvent is internal to its assembly, unlike the public enums
	/// here. Its values are explicit, so reordering the members keeps them.
	/// </summary>
	enum StoryEvent
		{
		Place=0,
		Hungry=1,
		Hit=2
		}
	}
