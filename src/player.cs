/*
 * Models a player for both the server and the client. Persisted state (score, realm, flag bits,
 * magic, oxygen, hydrogen, spawn, quest and stacks) sits beside per-session input, dig and
 * animation state marked JsonIgnore. On the server, player_tick runs once a second and drives
 * quests, hunger, drowning, lava, shield, forcefield and wall checks. On the client, onupdate runs
 * per frame and drives eating, digging and wand spells from the mouse state that setmouse and
 * event_fire set. Most mutators branch on world.isserver: the client forwards EventBags through
 * View.client, while the server pushes updates with world.send_*. Saving flattens inventory and
 * fashion into lstack before JSON, and loading rebuilds them and copies the result in through
 * apply_all.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using OpenTK;
using JalranoLib;
using Newtonsoft.Json;
using balls;
using balls.server;

using System.IO;

namespace balls {
public class Player : Bag {

	/// <summary>
	/// Sets the inventory array length and the key offset for fashion stacks in lstack, so keys
	/// 0..35 are inventory slots and keys 36..38 are the three fashion slots.
	/// </summary>
	public static int MAXINVENT = 36;

	/// <summary>
	/// The values are bit positions, not masks: set_flag and get_flag shift 1 left by them, so
	/// nodig (4) is bit mask 16 inside flags.
	/// </summary>
	public enum Pflags : int {
		canfly = 0,
		notouch = 1,
		isghost = 2,
		noplace = 3,
		nodig = 4,
		locked = 5,
		invisible = 6,
	}

	public int score = 0;
	public float dig_speed =1.0f;

	public int realm = 0;
	/// <summary>
	/// Bit set of Pflags; it is persisted and copied whole by apply, so set_flag changes survive a
	/// save and load.
	/// </summary>
	public int flags = 0;

	[JsonIgnore]
	public int acl = 0; /* 0 means use flags, 1 means allow all,2 means readonly */
	public string username = "";
	public UQuest uquest = new balls.server.UQuest();

	[JsonIgnore]
	public Vector3 lastspeed = new Vector3(0.0f,0.0f,0.0f);
	/// <summary>
	/// Respawn point; respawn moves here and then snaps to ground height plus one, and
	/// create_pointers measures the death direction from it.
	/// </summary>
	public Vec3 spawn = new Vec3(0.0f,250.0f,0.0f);
	[JsonIgnore]
	private DateTime dig_timer = DateTime.UtcNow;
	
	[JsonIgnore]
	private DateTime swing_finish;

	[JsonIgnore]
	private bool done_idiot;
	[JsonIgnore]
	private bool swing_doing;
	
	[JsonIgnore]
	public DateTime lastjump;
	
	[JsonIgnore]
	public string chatgroup;
	
	[JsonIgnore]
	public string whokilledme;
	
	[JsonIgnore]
	public bool ui_dirty =false;


	/// <summary>
	/// Hunger meter kept in 0..1 by magic_used; hunger_tick drains it and food refills it.
	/// </summary>
	public float magic = 1.0f;
	/// <summary>
	/// Air meter in 0..1; drowning lowers it by 0.2 per second underwater and resets it to 1 above
	/// water.
	/// </summary>
	public float oxygen=1.0f;

	[JsonIgnore]
	public bool position_valid = false;

	[JsonIgnore]
	private int dig_show = 0;

	[JsonIgnore]
	private DateTime lastsound;

	[JsonIgnore]
	private Vector3 dig_point = new Vector3(0.0f,0.0f,0.0f);

	[JsonIgnore]
	private DateTime hunger_warning;

	/// <summary>
	/// Not serialized directly; set_lstack copies the non-null slots into lstack for JSON and
	/// get_lstack puts them back.
	/// </summary>
	[JsonIgnore]
	public Stack[] inventory = new Stack[MAXINVENT];

	/// <summary>
	/// Jetpack fuel; use_hydrogen sets it to 1 from an inventory Hydrogen stack, and jet_jump and
	/// jetpackon need it above zero.
	/// </summary>
	public float hydrogen;
	[JsonIgnore]
	public bool isjet;

	/// <summary>
	/// Slot 0 is boots, 1 pants and 2 chestplate, going by the placeholders fashion_get returns;
	/// shieldfn sums their shield values.
	/// </summary>
	[JsonIgnore]
	public Stack[] fashion = new Stack[3];

	/* selected tool in hotbarA */ 
	public int selected = 0;

    [JsonIgnore]
	public Blockid last_used;

    /// <summary>
    /// Set once a transport or realm change starts, so later transport() calls return at once; the
    /// constructor also sets it.
    /// </summary>
    [JsonIgnore]
	public bool intransport;

    [JsonIgnore]
	private DateTime last_transport;

	public void fashion_set(int i,Stack stk) {
		fashion[i] = stk;
	}
	
	/// <summary>
	/// Serialized form of inventory plus fashion, keyed by slot index with fashion offset by
	/// MAXINVENT; set_lstack rebuilds it before each serialization.
	/// </summary>
	public Dictionary<int,Stack> lstack = new Dictionary<int,Stack>();

	/// <summary>
	/// Static, so this walk accumulator, last_walk and lastfall are shared by every Player in the
	/// process rather than kept per player.
	/// </summary>
	[JsonIgnore]
	private static float total_walk;
	[JsonIgnore]
	private static Vector3 last_walk;
	[JsonIgnore]
	private static DateTime lastfall;

	[JsonIgnore]
	private float totdown;
	[JsonIgnore]
	private bool isdown;

	[JsonIgnore]
	private Spell spell = new Spell();
	[JsonIgnore]
	public bool inwater = false;
	[JsonIgnore]
	public bool inlava = false;
	
	[JsonIgnore]
	public bool isstuck = false;
	[JsonIgnore]
	private bool iseating = false;
	

    /// <summary>
    /// Returns shieldfn's freshly recomputed value, never above 1, and updates the stored shield as
    /// a side effect.
    /// </summary>
    public float shieldfn2()
    {
	    float shield = shieldfn();
	    if(shield >1.0f ) shield = 1.0f;
	    return shield;
    }

	/// <summary>
	/// Clears the bit first so passing false leaves other flags intact; e.g. set_flag(locked,true)
	/// ORs in 32.
	/// </summary>
	public void set_flag(Pflags f, bool istrue) {
		int val = 1<<(int) f;
		flags &= ~val;
		if(istrue) flags |= val;
	}

	/// <summary>
	/// The comparison with zero is enough because every defined position (0..6) yields a positive
	/// mask.
	/// </summary>
	public bool get_flag(Pflags f) {
		int val = 1<<(int) f;
		if((flags & val)>0)return true;
		return false;
	}

    public void set_isreadonly(bool x)
    {
    }


	/// <summary>
	/// Shorthand for get_flag(Pflags.notouch).
	/// </summary>
	public bool notouch() {
		if(get_flag(Pflags.notouch)) return true;
		return false;
	}
	
/// <summary>
/// Right-clicking a Wishstone while holding coins spends the whole selected coin stack for a gift
/// whose size grows with the square root of the count. With 90 coins, sqrt is about 9.49, so
/// Next(3,9) gives 3 to 8, since the upper bound is exclusive. Other blocks or an empty hand do
/// nothing.
/// </summary>
public void rightclick(Blockid bid, Vector3 at) {
 var rnd = new Random();
	if(bid == Blockid.Wishstone) {
		int count = current_n();
		if(count >0) {
			if(current_action().blockid == Blockid.Coin) {
				current_useup(count);
				var c = System.Math.Sqrt(count);
				c = rnd.Next((int) (c/3.0),(int) c);
				world.create_gift(at ,c);
		}
	}
	}
}


  /// <summary>
  /// Decrements bullets on the Item from current_action; the count persists only when the selected
  /// stack carries its own Item, because current_action otherwise builds a new one per call.
  /// </summary>
  public bool gun_use_bullet() {
	if(current_action().bullets >0) {
	  current_action().bullets--;
	  return true;
	}
	return false;
  }
  
  /// <summary>
  /// Pushes the player opposite to the look direction with a unit-length force, doubled for
  /// Rockball, adds it to speed and tells the server through send_move.
  /// </summary>
  public void backlash(Blockid bid) {
	/* push back the thrower (e.g. grenade backkash, or rock throw backlash) */
  	Vector3 force = -motion.look;
  	force.Normalize();
  	force*=1.0f;
  	if (bid==Blockid.Rockball) {
  		force *=2.0f;
  	}
  	
  	Loger.log("throw: backlash {0}",force);
  	motion.speed +=force;
  	View.client.send_move("backlash");
  	}
  
  
	/// <summary>
	/// Sums each worn piece's Blockdb shield value as a percentage. For example, pieces rated 30
	/// and 50 give 0.8. The total is capped at 1 and cached in shield.
	/// </summary>
	public float shieldfn() {
		int i;
		float ss = 0.0f;
		for (i=0;i<fashion.Count();i++) {
			if (fashion[i] == null) continue;
			ss += Blockdb.get_shield(fashion[i].blockid)/100.0f;
		}
		if(ss>1.0f) ss = 1.0f;
		shield = ss;
		return ss;
	}

	/// <summary>
	/// Reads the sign text on the Extra and acts on its first space-separated word. "random" visits
	/// a random active world. "game" needs a name resolved to a host and port. "realm" needs a
	/// number for set_realm. "move" needs a position string passed to teleport. intransport blocks
	/// repeats once a transfer starts, except for "move", which never sets it.
	/// </summary>
	public void transport(Extra ex) {
		if (intransport)return;
		string str = ex.sign_get_text();
		Loger.log("Transport: to place {0}, block type {1} coord {2} {3} {4}",str,ex.bid,ex.x,ex.y,ex.z);
		// Splits on single spaces, so "realm 1" gives two parts; only "random" can act on one
		// word.
		string[] parts = str.Split(" ".ToArray());
		if (parts[0]=="random"){
			Loger.log("transport block:  destionation is random");
			var e = Reality.choose_random();
			if(e == null) {
				world.send_event(new EventBag(EventID.ScrollText,"No active world found to join sorry"),this);
				return;
			}
			intransport = true;
			Loger.log("Transport: TO {0}",e.host);
			world.send_event(new EventBag(EventID.ScrollText,String.Format("Visiting random world {0}/{1}",e.user,e.slot)),this);
			world.send_event(new EventBag(EventID.Visit,e.ToString()),this);
		}
		// Every remaining action needs an argument in parts[1].
		if (parts.Count() <2)return;
		if (parts[0]=="game") {
			string game_hostport = Cloud.game_hostport(parts[1]);
			if(game_hostport !=null) {
				intransport = true;
				Loger.log("Transport: TO {0}",game_hostport);
				world.send_event(new EventBag(EventID.Transport,game_hostport),this);
				return;
			}
			Loger.log("Transport: game_hostport failed to find address for {0}",parts[1]);
			world.send_event(new EventBag(EventID.ScrollSilent,"FATAL game_hostport not found"),this);
			return;
		}
		if (parts[0]=="realm") {
			intransport = true;
			// set_realm applies its own 10-second cooldown, yet intransport is already set here,
			// so a refused change still blocks later transports.
			this.set_realm(JalranoLib.clib.atoi(parts[1]));
			return;
		}
		if (parts[0] == "move") {
			Loger.log("transport: move action {0} ",parts[1]);
			teleport(Util.tovector3(parts[1]));
			last_sent = 0.0f;
			return;
		}
	}
	
	/// <summary>
	/// Tests the block at eye level; the out flag reports an Oxygen block separately from water,
	/// and the water result is mirrored to toy for its rendering state.
	/// </summary>
	public bool eyesinwater(out bool isoxygen) {
		isoxygen = false;
		Blockid bid = world.chunks.get_blockid(motion.eyepnt());
		bool rc = Blockdb.iswater(bid);
		 if(bid == Blockid.Oxygen){
		 	isoxygen = true;
		 }
		if(toy !=null) toy.isinwater = rc;
		return rc;
	}
	
	/// <summary>
	/// Horizontal distance only, ignoring height; from (0,y,0) to x=3, z=4 gives 5.
	/// </summary>
	public double distance(float x,float z)
	{
		var a = Math.Pow(x - motion.at.X, 2) + Math.Pow(motion.at.Z - z, 2);
		var dist  = Math.Sqrt(a);
		return dist;
	}
	
	/// <summary>
	/// Full 3D distance from the player position.
	/// </summary>
	public double distance(Vector3 at) {
		return Vector3.Subtract(at, motion.at).Length;
	}
	
	public bool eyesinlava() {
		Blockid bid = world.chunks.get_blockid(motion.eyepnt());
		bool rc = Blockdb.islava(bid);
		return rc;
	}

	/// <summary>
	/// An empty slot yields a placeholder stack (No_Boots, No_Pants, No_Chestplate) rather than
	/// null; an index outside 0..2 throws, since the array has three slots.
	/// </summary>
	public Stack fashion_get(int i) {
		if(fashion[i] == null) {
			if(i == 0) return new Stack(Blockid.No_Boots,1);
			if(i == 1) return new Stack(Blockid.No_Pants,1);
			if(i == 2) return new Stack(Blockid.No_Chestplate,1);
		}
		return fashion[i];
	}

	/// <summary>
	/// In safemode, standing outside the wayward-safe area at the truncated X/Z counts as breaking
	/// the wall there.
	/// </summary>
	public void wall_check() {
		if(!world.wayward_safe((int) motion.at.X,(int) motion.at.Z) && world.safemode) {
			world.wayward_wall_broken(new Vector3i(motion.at));
		}
	}

	/// <summary>
	/// Past the world radius, the horizontal position is turned into a unit vector with a small 0.1
	/// Y and negated at speed 200, flinging the player back toward the X/Z origin. For example, at
	/// (300,y,400) the speed becomes about (-120,-0.04,-160).
	/// </summary>
	public void radius_bounce() {
		if(world.radius_exceeded(motion.at,0.0f)) {
			var push = new Vector3(motion.at.X,0.1f,motion.at.Z);
			push.Normalize();
			push *= -200.0f;
			motion.speed = push;
			world.send_player_speed(this);
			world.send_event(new EventBag(EventID.ScrollSilent,"Forcefield hit"));
		}
	}

	/// <summary>
	/// Server-only once-a-second update. Drowning is called with an elapsed time of one second.
	/// Lava contact only ignites here, and burning() then applies the fire each tick.
	/// </summary>
	public void player_tick() {
		if(!world.isserver) return;
		quest_tick();
		hunger_tick();
		// the tick runs once a second
		drowning(1.0f,eyesinwater(out bool isoxygen));
		if(eyesinlava()) onfire_start();
		burning();
		shieldfn();
		radius_bounce();
		wall_check();
	}

	/// <summary>
	/// Above 0.4 magic, each tick spends 0.003 magic and heals 0.012 when health is below full.
	/// Moving faster than 0.5 costs another 0.001, tripled when running, so a well-fed runner loses
	/// 0.006 per second. At zero magic, each moving tick costs 0.1 health while health is above
	/// 0.1. The "Starving" text repeats at most every 30 seconds, and the eating hint is shown only
	/// once, when a Blackberry_fruit is carried.
	/// </summary>
	private void hunger_tick() {
		if(magic > 0.4f) {
			if(health < 1.0f) health_add(0.012f,Hit.starving);
			magic_used(0.003f);
		}
		double moving = Math.Abs(motion.uspeed.Length);
		if(moving < 0.5) return;
		float use = 0.001f;
		if(motion.isrun) use *= 3.0f;
		magic_used(use);
		if(magic <= 0.0f && health > 0.1f) {
			health_add(-0.1f,Hit.starving);
			if(hunger_warning.age().TotalSeconds > 30) {
				if(world.isserver) {
					world.send_event(new EventBag(EventID.ScrollText,"Starving"),this);
				}
				hunger_warning = DateTime.UtcNow;
				if(!done_idiot && inventory_has(Blockid.Blackberry_fruit)) {
					done_idiot = true;
					if(world.isserver) {
						world.send_event(new EventBag(EventID.ScrollText,"With food in hand, hold right mouse button down to eat"),this);
					}
				}
			}
		}
	}

	/// <summary>
	/// Health is changed through hit with a negated amount, so a positive f heals. The server only
	/// resends the player when the tenths digit changes: 0.71 to 0.72 stays at 7 and sends nothing,
	/// while 0.79 to 0.80 sends.
	/// </summary>
	public void health_add(float f,Hit hhit) {
		float before = health;
		Loger.log("health_add {0}",f);
		hit(-f,new Vector3(0.0f,0.0f,0.0f),hhit,null);
		Loger.log("health_add, worldset={0}",world != null);
		if(world == null) return;
		if(world.isserver) {
			Loger.log("health_add, send");
			if((int) (before*10.0f) != (int) (health*10.0f) && isplayer) {
				world.send_player(this,true,"health_add");
			}
		}
	}

	/// <summary>
	/// Strictly less than, so a cost exactly equal to the remaining magic is refused.
	/// </summary>
	public bool magic_canuse(float use) {
		if(use < magic) return true;
		return false;
	}

	/// <summary>
	/// Clamps to 0..1, so a negative use refills, and only resends the player when the tenths digit
	/// changes, as health_add does.
	/// </summary>
	public void magic_used(float use) {
		float before = magic;
		magic -= use;
		if(magic < 0.0f) magic = 0.0f;
		if(magic > 1.0f) magic = 1.0f;
		if((int) (before*10.0f) != (int) (magic*10.0f)) {
			world.send_player(this,true,"hunger_tick");
		}
	}

	/// <summary>
	/// Runs the quest step only on the server in tutorial worlds; the second null check logs when
	/// run() left uquest unset.
	/// </summary>
	public void quest_tick() {
		if(!world.wset.istutorial) return;
		if(!world.isserver) return;
		if(uquest == null) {
			Loger.log("QUEST: tick, uquest is null");
			return;
		}
		uquest.run(this,world);
		if(uquest == null) {
			Loger.log("QUEST: IS NOW NULL");
		}
	}

	/// <summary>
	/// First scans the column above the head up to y 254, and any solid block counts as cover. If
	/// there is cover, it checks nine blocks each way along X at head height and needs both
	/// directions clear. It then does the same along Z. Any clear axis means the player can be
	/// seen.
	/// </summary>
	public bool inopen() {
		int x = (int) motion.at.X;
		int z = (int) motion.at.Z;
		int y;
		int i;
		bool covered = false;
		for (y=(int) motion.at.Y+1;y<255;y++) {
			if(Blockdb.issolid(world.chunks.get_blockid(x,y,z))) {
				covered = true;
				break;
			}
		}
		if(!covered) {
			Loger.log("Player is IN THE OPEN {0}",motion.at);
			return true;
		}
		y = (int) motion.at.Y+1;
		bool blocked = false;
		for (i=x;i<x+10;i++) {
			if(Blockdb.issolid(world.chunks.get_blockid(i,y,z))) blocked = true;
		}
		for (i=x;i>x-10;i--) {
			if(Blockdb.issolid(world.chunks.get_blockid(i,y,z))) blocked = true;
		}
		if(!blocked) {
			Loger.log("Player can see out x");
			return true;
		}
		blocked = false;
		for (i=z;i<z+10;i++) {
			if(Blockdb.issolid(world.chunks.get_blockid(x,y,i))) blocked = true;
		}
		for (i=z;i>z-10;i--) {
			if(Blockdb.issolid(world.chunks.get_blockid(x,y,i))) blocked = true;
		}
		if(!blocked) {
			Loger.log("Player can see out z");
			return true;
		}
		Loger.log("Player is WELL HIDDEN");
		return false;
	}

	/// <summary>
	/// Overwrites the first 17 slots with a fixed kit, leaving slot 0 as Air and the rest
	/// untouched.
	/// </summary>
	public void populate_inventory() {
		int i = 0;
		inventory[i++] = new Stack(Blockid.Air,1);
		inventory[i++] = new Stack(Blockid.Wand,1);
		inventory[i++] = new Stack(Blockid.Daisy2,32);
		inventory[i++] = new Stack(Blockid.Shop,32);
		inventory[i++] = new Stack(Blockid.Cauldron,32);
		inventory[i++] = new Stack(Blockid.Sign,32);
		inventory[i++] = new Stack(Blockid.Water,32);
		inventory[i++] = new Stack(Blockid.Lava,32);
		inventory[i++] = new Stack(Blockid.Switch,32);
		inventory[i++] = new Stack(Blockid.Catapult,4);
		inventory[i++] = new Stack(Blockid.Hover,32);
		inventory[i++] = new Stack(Blockid.Expander,32);
		inventory[i++] = new Stack(Blockid.BubbleMaker,32);
		inventory[i++] = new Stack(Blockid.Balloon,32);
		inventory[i++] = new Stack(Blockid.Dragon,32);
		inventory[i++] = new Stack(Blockid.Chocmilk,32);
		inventory[i++] = new Stack(Blockid.Ball,32);
	}

	/// <summary>
	/// Unlike inventory_has, this also counts stacks whose count is zero.
	/// </summary>
	private bool hasgot(Blockid b) {
		int i;
		for(i=0;i<MAXINVENT;i++) {
			if(inventory[i] != null && inventory[i].blockid == b) return true;
		}
		return false;
	}

	/// <summary>
	/// Returns the first slot that is null, of the same block type with fewer than 60, or empty. It
	/// never returns -1: when nothing fits it returns the last slot (35).
	/// </summary>
	public int inventory_find_space(Blockid bid) {
		int i;
		for(i=0;i<MAXINVENT;i++) {
			if(inventory[i] == null) return i;
			if(inventory[i].blockid == bid && inventory[i].n < 60) return i;
			if(inventory[i].n == 0) return i;
		}
		return MAXINVENT-1;
	}

	/// <summary>
	/// Same search, but a same-type stack must stay under 60 after adding: 50 plus 9 fits, while 50
	/// plus 10 does not.
	/// </summary>
	public int inventory_find_space(Blockid bid,int want) {
		int i;
		for(i=0;i<MAXINVENT;i++) {
			if(inventory[i] == null) return i;
			if(inventory[i].blockid == bid && inventory[i].n + want < 60) return i;
			if(inventory[i].n == 0) return i;
		}
		return MAXINVENT-1;
	}

	/// <summary>
	/// Parameterless constructor, the one Json.NET uses in FromString; it only sets identity fields
	/// and never reads from disk.
	/// </summary>
	public Player() {
		vname = "player";
		newuid();
		isplayer = true;
		Loger.log("New player created2, health is {0} {1} {2}",username,health,uid);
	}

	/// <summary>
	/// Scans an 80 by 80 grid of offsets around the player, loading each chunk, and moves to the
	/// first column whose ground height plus one exceeds 10; if none qualifies, the position is
	/// unchanged.
	/// </summary>
	private void find_safe_place() {
		int ix,iz;
		for (ix=-40;ix<40;ix++){
			for (iz=-40;iz <40;iz++){
				world.chunks.load_chunk((int) motion.at.X+ix,(int) motion.at.Z+iz,"new player");
				var h = world.ground_height(motion.at.X + ix ,255,motion.at.Z + iz);
				h+=1f;
				if(h > 10) {
					motion.at_set(motion.at.X + ix,h,motion.at.Z + iz);
					return;
				}
			}
		}
		
	}
	/// <summary>
	/// Server-side construction: tries the saved file first, and on failure loads the current chunk
	/// and stands the player one unit above the ground there.
	/// </summary>
	public Player(World world,string username) {
		this.world = world;
		this.username = username;
		vname = "player";
		newuid();
		isplayer = true;
		Loger.log("New player created3, health is {0} {1} {2}",username,health,uid);

		/* server side only */
		if(!load_disk()) {
				Loger.log("New player created, load failed health is {0} {1}",username,health);
		if(world != null) {
		world.chunks.load_chunk((int) motion.at.X,(int) motion.at.Z,"new player");
			motion.at_sety(world.ground_height(motion.at.X,255,motion.at.Z)+1.0f);
			Loger.log("New Player, found best y position {0}",motion.at.Y);
		}
		}
		/* We have no concept of chat bubbles unless in toy
		 * so we trick it into thinking we're in transport  */
		intransport = true;
	}

/*  Change where we live */
	public void set_realm(int n) {
		if (!world.isserver) {
			throw new Exception("set_realm on client oops");
		}
		TimeSpan elap = DateTime.Now - last_transport;
		if(elap.TotalSeconds < 10.0 ) {
			Loger.log("Not transporting as did so recently");
			return;}
		Loger.log("player: set_realm, elapsed {0}",elap);
		last_transport = DateTime.Now;
		Loger.log("Player: set_realm {0}",n);
		motion.set_uspeed(new Vector3(0.0f,0.0f,0.0f));
		motion.speed = new Vector3(0.0f,0.0f,0.0f);
		realm = n;
		world.send_event(new EventBag(EventID.Setrealm,String.Format("{0}",n)),this);
		/* Make sure we have a way back */ 
		if(n == 1) {
		var world2 = World.witch(n);
		var at = motion.at;
		if(!world2.find_portal(at)){
			Loger.log("No portal found in the other world - creating one");
			world2.build_portal(at,"realm 0");
			world2.cuboid_load(Util.basepath("cuboids/space.blk"),new Vector3i(at.X + 5.0f,at.Y ,at.Z + 5.0f),0);
		}
		else {
			Loger.log("Portal at other end already exists");
		}
		}
	}

 /// <summary>
 /// Treats the player as airborne (Air) when more than 0.6 above the ground found from one block
 /// up. Otherwise it samples 0.1 below the feet, and one block lower if that is Air, so edges still
 /// report a floor.
 /// </summary>
 public Blockid standing_on() {
  var at = new Vector3(motion.at);
  
  /* is there anything above us  */
  at.Y +=1.0f;
  var height = ground_heightf(at);
  var delta = motion.at.Y - height;
  if (delta >0.6f) return Blockid.Air;
  
  at.Y =  motion.at.Y-0.1f;
  var bid =  world.chunks.get_blockid(at);
  if (bid == Blockid.Air) {
  	at.Y -= 1.0f;
  	bid =  world.chunks.get_blockid(at);
  }
  return bid;
 }
 
 /// <summary>
 /// Adds the distance moved since the last call and plays a step sound every 2 units, or at once
 /// when force is set. Calls within 400 ms of the last forced one return early, though the distance
 /// is still counted. Standing in water or lava replaces the floor sound, and standing on Air is
 /// silent.
 /// </summary>
 public void do_walking(bool force) {
	var dist = last_walk - motion.at ;
	total_walk += dist.Length;
	last_walk = motion.at;
	if(lastfall.age().TotalMilliseconds <400) return;
	if(force) lastfall = DateTime.UtcNow;
	if(total_walk>2.0f || force) {
		total_walk = 0.0f;
		var inblock = standing_in();
		var bid = standing_on();
		var sound = Blockdb.walk_sound(bid);
		if(bid == Blockid.Air)sound="";
		if(Blockdb.iswater(inblock)) {
			sound = Blockdb.walk_sound(inblock);
		}
		else 
		if(Blockdb.islava(inblock)) {	
			sound  =Blockdb.walk_sound(inblock);
		}
		if(sound !="") {
			toy.sound.play(sound,motion.at);
		}
	}

 }

/// <summary>
/// Single sample 0.3 below the feet, without standing_on's height test.
/// </summary>
public Blockid standing_on_old() {
  var at = new Vector3(motion.at);
  at.Y -=0.3f;
  return world.chunks.get_blockid(at);
 }
public Blockid standing_in() {
  var at = motion.at;
  return world.chunks.get_blockid(at);
 }
 /// <summary>
 /// Builds the save path from the world path and the raw username.
 /// </summary>
 string player_path()
	{
     return String.Format("{0}/players/{1}.dat",world.path(),username);
	}
 /// <summary>
 /// Resolves both paths to full form and requires the file to lie under the players directory plus
 /// a trailing separator, compared case-insensitively. Any path-resolution exception returns false.
 /// </summary>
 private bool player_path_inside(string fname)
	{
     try {
       var dir = Path.GetFullPath(String.Format("{0}/players",world.path())).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
       return Path.GetFullPath(fname).StartsWith(dir,StringComparison.OrdinalIgnoreCase);
     }
     catch (Exception) {
       return false;
     }
	}
    /// <summary>
    /// Path.GetFileName strips any directory part of the username, so the face image is always
    /// looked for directly under faces.
    /// </summary>
    public string player_face_path()
	{
     return Path.Combine(Reality.root,"faces/" + Path.GetFileName(username) + ".png");
	}

/// <summary>
/// Returns false without changing anything on the hub, with no world, on a client, for a path
/// outside the players folder, for a missing file or for unparsable JSON. On success it copies the
/// loaded player in and re-issues the quest hint.
/// </summary>
private bool load_disk() {
	if (Reality.ishub) return false;
	if (world == null) return false;
		if(!world.isserver)return false;
		var fname = player_path();
		if(!player_path_inside(fname)) return false;
		if(!File.Exists(fname)) return false;
		var data = File.ReadAllText(fname);
		Loger.log("load_disk DATA:{0}",data);
		Player newme = Player.FromString(data);
		
		if(newme == null) {
			return false;
		}
		newme.deleted = false;
		Loger.log("player: load_disk position is {0} disk_at {1}",newme.motion.at,newme.disk_at);
		apply_all(newme);

		if(uquest !=null) uquest.rehint();
	return true;
	}


  /// <summary>
  /// Writes the JSON to a ".new" file with up to four tries 30 ms apart. count only reaches 4 when
  /// every try failed, since a success breaks early (success on the third try leaves count at 2).
  /// The old file is then deleted and the temporary file moved into place, again with up to four
  /// tries.
  /// </summary>
  public void save_disk() {
    int count=0;


    if(!world.isserver)return;



    var fname = player_path();
    if(!player_path_inside(fname)) {
      Loger.log("Not writing player file outside players folder {0}",fname);
      return;
    }
    var tname = fname + ".new";

    if(!Directory.Exists(fname.path_only())) Directory.CreateDirectory(fname.path_only());
    for (count=0;count<4;count++) {
	try {
		File.WriteAllText(tname,todisk());
		Loger.log("Successfully wrote  {0} {1}",fname,count);
	}
   
	catch (Exception e) {
		Loger.log("Failed writing {0} {1}",fname,e.Message);
		System.Threading.Thread.Sleep(30);
		continue;
	}
		break;
	}
    if(count>=4)return;

	for (count=0;count<4;count++) {
	  try {
	   	if(File.Exists(fname)) File.Delete(fname);
	  	File.Move(tname,fname);
	  }
	  catch (Exception e ) {
		  Loger.log("File move failed {0} {1}",e.Message,fname);
		  System.Threading.Thread.Sleep(30);
		  continue;
		}
		break;
	}

  }


  /// <summary>
  /// Toggles between Hoverboard and Normal; only the client reports the new mode to the server.
  /// </summary>
  public void hover_click() {
	if(motion.mode == MMode.Hoverboard) {
		motion.mode = MMode.Normal;
	}
	else  {
		motion.mode = MMode.Hoverboard;
	}
	if(!world.isserver) {
		View.client.send_eventbag(new EventBag(EventID.Mode,motion.mode));
	}
  }
  
  /// <summary>
  /// Enters Bubble mode, announces it with a sound event, and does nothing if the player is already
  /// in Bubble mode.
  /// </summary>
  public void ride(Toy t) {
  	if(motion.mode != MMode.Bubble) {
  		Loger.log("RIDE STARTED ********************* server={0}",world.isserver);
  	motion.mode = MMode.Bubble;
  	world.send_event(new EventBag(EventID.Mode,motion.mode),this);
  	world.send_event(new EventBag(EventID.Sound,motion.at,"sounds/fart.wav"));
  	}
  	else {
  		Loger.log("No Ride, motion mode is {0}",motion.mode);
  	}
  }
  
  /// <summary>
  /// Checks magic and ingredients before touching anything. Each required stack is then drained
  /// from matching slots in order, spilling across stacks: needing 5 from stacks of 3 and 4 leaves
  /// 0 and 2. ui_dirty is set so the client refreshes, and the cost is charged last.
  /// </summary>
  public bool spell_used(Aspell spell) {
  
  	if(!magic_canuse(spell.cost)) return false;
  	if(!spell.haveingredients(inventory_get())) return false;
  	foreach(var stk in spell.used) {
  		int need = stk.n;
		foreach(var stk2 in inventory) {
			if(stk2 == null) continue;
  			if(Blockdb.matches(stk.blockid,stk2.blockid)) {
  				if(need >stk2.n) {
  					need -= stk2.n;
  					stk2.n = 0;
  				}
  				else {
  					stk2.n -= need;
  					need = 0;
  				}
  			}
  			if(need == 0) break;
  		}
  	}
  	/* need to tell the player to fix his UI */
  	ui_dirty = true;
  	magic_used(spell.cost);
  	return true;
  }
  
   /// <summary>
   /// Client side, wand only, and not while a UI window is open. A recognised gesture is refused
   /// locally with a sound if magic is short; otherwise it is sent to the server. An unrecognised
   /// one shows the hint from spell_find when it is non-empty.
   /// </summary>
   public void check_spell() {
	if(current_action().blockid != Blockid.Wand) return;
  	if(View.ui.is_open()) return;
  	Loger.log("check_spell() called");
  	string hint;
  	var asp = spell.spell_find(this,out hint);
  	Loger.log("check_spell() called-finished");
  	if(asp != null) {
  	 Loger.log("Spell found {0} SENDING IT TO SERVER",asp.ToString());
  		if(magic < asp.cost) {
  			Reality.hint_show("Not enough magic, eat something");
  			toy.sound.play("sounds/nomagic.wav",this.motion.at);
  			return;
  		}
  	 toy.sound.play("sounds/spell.wav",this.motion.at);
  	 	View.client.send_spell(asp);
  	}
  	else {
	if(hint.Length > 0) {
		Loger.log("check_spell()-send hint");
		Reality.hint_show(hint);
		Loger.log("check_spell()-play sound");
		toy.sound.play("sounds/nospell.wav",this.motion.at);
		Loger.log("check_spell()-play sound-done");
	}
  	}
   }
   
	/// <summary>
	/// Uses the configured hub_host and falls back to a built-in default when the setting is
	/// missing or empty.
	/// </summary>
	public void send_tohub() {
		var destination = Reality.ini.get("hub_host");
		if (string.IsNullOrEmpty(destination)) destination = "m1.hub.example:2000";
		world.send_event(new EventBag(EventID.Transport,destination),this);
	}
	
	/// <summary>
	/// Ignored while the nodig flag is set, and always returns false. The button state goes to the
	/// wand spell only when a wand is held, and to toy when there is one; a client forwards it to
	/// the server when andsend is set.
	/// </summary>
	public bool setmouse(bool x,bool andsend) {
		if(get_flag(Pflags.nodig)) return false;
		isdown = x;
		if(current_blockid() == Blockid.Wand) {
		spell.setmouse(x);
		}
		if(toy != null) toy.isdown = x;
		if(!world.isserver) {
		if(andsend) {
			View.client.send_eventbag(new EventBag(EventID.Setmouse,x));
		}
		}
		return false;
	}


	/// <summary>
	/// Callers pass 10 for left-button thrust, -10 for right-button and 0 on release; the client
	/// plays the rocket sound for any non-zero value.
	/// </summary>
	public void set_jetpack(int n) {
		Loger.log("set_jetpacak {0}",n);
		jet = n;
		if(!world.isserver) {
			View.client.send_eventbag(new EventBag(EventID.Jetpack,n));
			if(jet!=0) toy.sound.play("sounds/rocket.wav",this.motion.at);
			}
				
	}
	
	/// <summary>
	/// Raises the hand for 160 ms; swing_done, called from onupdate, lowers it once that time has
	/// passed.
	/// </summary>
	public void swing_hand() {
		if(toy != null) {
			toy.isup = true;
		}
		swing_finish = DateTime.UtcNow.AddMilliseconds(160);
		swing_doing = true;
	}
	
	/// <summary>
	/// Ending a swing also clears isdown, so a click that only swung the hand stops dig_more on the
	/// next frame.
	/// </summary>
	public void swing_done() {
		if(!swing_doing) return;
		if(DateTime.UtcNow > swing_finish) {
			swing_doing = false;
			isdown = false;
			if(toy != null) {
				toy.isup = false;
			}
		}
	}
	
	public void mousemove(int x,int y) {
		if (current_blockid() == Blockid.Wand){
			spell.mousemove(x,y);
		}
	}
	/// <summary>
	/// Per-frame update, with elap as the frame time. It drains air at the same rate as the server
	/// tick and continues eating and digging. While a wand is held down, it spawns a particle about
	/// every 0.03 s of held time, two units ahead of the eyes along the look direction.
	/// </summary>
	public void onupdate(float elap) {
		if(toy != null && toy.sound !=null) toy.sound.idle();
		swing_done();
		// the window's air bar drains as the server's (player_tick) does
		drowning(elap,eyesinwater(out bool isoxygen));
		if(iseating) {
			eat_more();
		}
		if(isdown) {
			dig_more();
			if (current_blockid() == Blockid.Wand){
				spell.onupdate(elap);
				totdown +=elap;

				if(totdown > 0.03f) {
					var tmp = new Motion();
					tmp.gravity = 0.1f;
					tmp.at =  new Vector3(motion.eyepnt() + motion.look*2 );
					var tp = new TParticle(tmp,false,world);
					Reality.particles_add(tp);
					totdown = 0;
				}
			}
		}
			else {
				totdown = 0;
			}
	}
   
	/// <summary>
	/// Releasing turns the jet off. Pressing first refills fuel from inventory when the tank is
	/// empty, and switches the jet on only when fuel is then present, telling the server on a
	/// client.
	/// </summary>
	public bool jet_jump(bool jump ) {
		if(!jump) {
			isjet = false;
			if(!world.isserver) {
				View.client.send_eventbag(new EventBag(EventID.JetJump,false));
			}
			return false;
		}
		if(hydrogen <= 0) {
			use_hydrogen();
		}
		if(hydrogen > 0) {
			isjet = true;
			Loger.log("jet set ON   {0} svr={1}",isjet,world.isserver);
			if(!world.isserver) {
				View.client.send_eventbag(new EventBag(EventID.JetJump,true));
					 View.client.send_move("jump");
			}
			return true;
		}
		return false;
	}
	
   /// <summary>
   /// Needs a non-empty Hydrogen stack; the fuel is set on both sides, but only the client
   /// decrements the stack, which inventory_used reports to the server as a Used event.
   /// </summary>
   public void use_hydrogen() {
	int idx = inventory_findsome(Blockid.Hydrogen);
	if(idx < 0)   return;
	   hydrogen =1f;
		if(!world.isserver) {
   		 inventory_used(Blockid.Hydrogen);
   		}
   }
   
	/// <summary>
	/// True only with a Jetpack selected and fuel above zero.
	/// </summary>
	public bool jetpackon() {
		if(current_blockid() == Blockid.Jetpack) {
		if (hydrogen <= 0) return false;
		return true;
		}
		return false;
   }

 	public Blockid current_blockid() {
		return current_action().blockid;
	}
   

   /// <summary>
   /// Uses n items from the selected slot; false for an empty slot.
   /// </summary>
   public bool current_useup(int n) {
	if(inventory[selected] == null) return false;
	return inventory_used(selected,n);
   }

   /// <summary>
   /// Out-of-range or empty selection counts as 0.
   /// </summary>
   public int current_n () {
   		if(selected >= inventory.Count()) return 0;
   		if(selected<0) return 0;
		if(inventory[selected]== null)  return 0;
		return inventory[selected].n;
   }
   
   /// <summary>
   /// An index past the end, an empty slot or a zero count all act as bare hands (Air). A negative
   /// index is clamped to 0 as a side effect. A stack's own Item is returned as-is, so changes to
   /// it stick; otherwise a new Item is built each call.
   /// </summary>
   public Item current_action() {
	   if(selected >= inventory.Count()) {
		      return new Item(Blockid.Air);
   			}
   		if(selected<0) selected = 0;
		if(inventory[selected]== null)  return new Item(Blockid.Air);
		if(inventory[selected].n <= 0) return new Item(Blockid.Air);
		if(inventory[selected].item != null) return inventory[selected].item;
		return new Item(inventory[selected].blockid);
   }

   /// <summary>
   /// Tests the four corners of the feet square, each feetsize away in X and Z, against the block.
   /// </summary>
   public bool wouldhit(Vector3 blockat ) {
	if(wouldhit_one(blockat,toy.feetsize,toy.feetsize)) return true;
	if(wouldhit_one(blockat,-toy.feetsize,toy.feetsize)) return true;
	if(wouldhit_one(blockat,toy.feetsize,-toy.feetsize))return true;
	if(wouldhit_one(blockat,-toy.feetsize,-toy.feetsize)) return true;
	return false;
  }

/// <summary>
/// For one corner, tests three heights: the feet, one unit up, and just above the eye point.
/// </summary>
private bool wouldhit_one(Vector3 blockat ,float addx,float addz ) {
	var at = new Vector3(motion.at);
	at.X += addx;
	at.Z += addz;

	/* hit just above you and below you */
	if(Glib.inside(at,blockat)) {
		return true;
	}
	at = new Vector3(motion.at);
	at.Y +=1;
	at.X += addx;
	at.Z += addz;
	if(Glib.inside(at,blockat)) {
		return true;
	}
	at = new Vector3(motion.eyepnt());
	at.Y +=0.1f;
	at.X += addx;
	at.Z += addz;
	if(Glib.inside(at,blockat)) {
		return true;
	}
	return false;
  }
  
   /// <summary>
   /// Zeroes motion, drops everything and notifies the world. animate_death is true only around the
   /// one send_player call, so just that message carries the death animation; the inventory
   /// broadcast follows.
   /// </summary>
   public void die() {
   Loger.log("player: die() function called --- YES");
    dead = true;
    motion.uspeed =  new Vector3(0,0,0);
    motion.speed =  new Vector3(0,0,0);
    motion.gravity = -0.1f;
    drop_all();
    isfrozen = false;
    world.ondead(this);
    Loger.log("Player: died, sending with animate flag set ");
    animate_death = true;
    world.send_player(this,true,"die");
    animate_death = false;
    world.send_inventory_toothers(this,true);
    }

  /// <summary>
  /// Outside space, places red marble on the ground 10 and 30 units from spawn toward the death
  /// position. For example, dying 100 units east of spawn marks spawn+10 and spawn+30 east. Nothing
  /// is placed when the player died exactly at spawn.
  /// </summary>
  private void create_pointers() {
     if(world.inspace())return;
    var delta = motion.at - spawn.vector3();
    if(Math.Abs(delta.Length) >0) {
      delta.Normalize();
      var nn = spawn.vector3();
      nn+= delta * 10;
      var vv = new Vector3i(nn);
      vv.Y = (int)world.ground_height(vv);
      world.set_block(vv ,Blockid.Marble_red,0);
      nn+= delta * 20;
       vv = new Vector3i(nn);
       vv.Y = (int) world.ground_height(vv);;
      world.set_block(vv ,Blockid.Marble_red,0);
    }
  }
  /// <summary>
  /// create_pointers runs first because it needs the death position before motion.at is moved. All
  /// meters are refilled, alive_at is set six ticks ahead, and a non-zero realm triggers
  /// set_realm(0), which is subject to its 10-second cooldown.
  /// </summary>
  public void respawn() {

  /* client respanws when player informed */
   create_pointers();
   motion.at = new Vector3 (spawn.X,spawn.Y,spawn.Z);
   motion.at_sety(ground_heightf(motion.at) +1);
   motion.speed = new Vector3(0,0,0);
    health = 1.0f;
    magic = 1.0f;
    oxygen = 1.0f;
    ui_dirty = true;
    dead = false;
    isfrozen = false;
    alive_at = age_ticks() + 6 ;
   if(realm !=0 ) {
		Loger.log("In wrong realm, so goint back to realm zero");
   		set_realm(0);
   		}
  }

 	/// <summary>
 	/// Returns the first slot of that type even if its count is zero, or -1; inventory_findsome
 	/// also requires a positive count.
 	/// </summary>
 	public int inventory_find(Blockid bid) {
		int i;
		for(i=0;i<inventory.Count();i++) {
			if(inventory[i] == null) continue;
			if(inventory[i].blockid == bid) return i;
		}
		return -1;
	}
 	public int inventory_findsome(Blockid bid) {
		int i;
		for(i=0;i<inventory.Count();i++) {
			if(inventory[i] == null) continue;
			if(inventory[i].blockid == bid) {
				if(inventory[i].n>0)return i;
				}
		}
		return -1;
	 }

	/// <summary>
	/// New list holding the same Stack references, so changing a stack through it changes the
	/// inventory.
	/// </summary>
	public List<Stack> inventory_get() {
		return inventory.ToList();
	}
	/// <summary>
	/// Takes a comma-separated list of names, matched by wildcard, exact name or "*". Only
	/// non-empty, non-Air stacks are considered, so "*" needs at least one real item.
	/// </summary>
	public bool inventory_exists(string bnamelist ){
		int i;
		var nl = bnamelist.Split(",".ToCharArray());
		foreach(var bname in nl){
			for(i=0;i<inventory.Count();i++) {
				if(inventory[i] == null) continue;
				if(inventory[i].n <=0)continue;
				if(inventory[i].blockid == Blockid.Air)continue;
				if(Blockdb.name(inventory[i].blockid).WildcardMatch(bname, false)) {
					Loger.log("Match wild worked {0} {1}",Blockdb.name(inventory[i].blockid),bname);
					return true;
				}
				if(bname == "*") return true;
				if(Blockdb.name(inventory[i].blockid) == bname) return true;
			}
		}
		return false;
	}
	
	
  /// <summary>
  /// Uses one item from the first non-empty stack of that type; false if none.
  /// </summary>
  public bool inventory_used(Blockid bid) {
	var idx = inventory_findsome(bid) ;
  	if(idx <0) return false;
	  return inventory_used(idx,1);
   }
   
	/// <summary>
	/// Forwards with no replacement block and with the slot update sent on the server.
	/// </summary>
	public bool inventory_used(int idx,int n) {
		return inventory_used(idx,Blockid.Air,n,true);
	}

	/// <summary>
	/// Returns false for a negative index, a null slot or an empty slot. Otherwise it records
	/// last_used and subtracts nused. A non-Air changed block refills the same slot when it just
	/// emptied, or goes elsewhere via inventory_add. A client reports the use and refreshes the UI;
	/// the server sends the slot unless sendit is false.
	/// </summary>
	public bool inventory_used(int idx,Blockid changed,int nused ,bool sendit) {

	if(idx < 0) return false;
	if(inventory[idx] == null) return false;
	if(inventory[idx].n <=0) return false;
	last_used = inventory[idx].blockid;
	inventory[idx].n -= nused;
	if(changed != Blockid.Air) {
		if(inventory[idx].n == 0 ) {
			inventory_add(idx,changed,1,new Item(changed));
		}
		else {
			inventory_add(changed,1,new Item(changed));
		}
	}
	if(!world.isserver) {
		View.client.send_eventbag(new EventBag(EventID.Used,idx,changed,nused));
		Reality.que_refresh("inventory_used");
		sel_update();
	}
		else {
		if(sendit) world.send_inventory_item(this,idx);
		}
	return true;
	}
   
	/// <summary>
	/// Zeroes counts but keeps the stack objects and their block types.
	/// </summary>
	public void inventory_clear() {
		int i;

		for(i=0;i<inventory.Count();i++) {
				if(inventory[i] != null)
				 inventory[i].n = 0; 
		}
	}
	/// <summary>
	/// A null slot or a different type is replaced by a new stack of n, and the item argument is
	/// not stored; a matching type just gains n.
	/// </summary>
	public void inventory_add(int idx,Blockid bid,int n,Item item) {
		var v = inventory[idx];
		if((v == null) || (v.blockid != bid)) {
		inventory[idx] = new Stack(bid,n);
		return;
		}
		inventory[idx].n +=n;
	}
   	public bool inventory_add(Blockid bid,int n,Item item) {
   		var rc = inventory_add_local(bid,n,item);
   		return rc;
  }
  
  
	/// <summary>
	/// Merges into a stack of the same block with the same item (compared with ==) while the total
	/// stays below 65. Otherwise it fills the earliest null, zero-count or Air slot, adding n to
	/// whatever count is there. It returns false only when no slot qualifies.
	/// </summary>
	public bool inventory_add_local(Blockid bid,int n,Item item) {
		
		int i;
		int gap=-1;

		for(i=0;i<inventory.Count();i++) {
			if(gap<0) {
			if(inventory[i]== null) {
			gap=i;
			}
			}
			if(inventory[i] == null) continue;
			if(inventory[i].blockid ==bid && inventory[i].item == item) {
				if(inventory[i].n +n<65) {
				inventory[i].n+=n;
				Loger.log("Inventory added to existign one {0}, total {1}",i,inventory[i].n);
				return true;
				}
			}
			if(gap<0) {
			if(inventory[i].n == 0) gap = i;
			if(inventory[i].blockid == Blockid.Air)gap=i;
			}
			}
		if(gap >=0) {
			if(inventory[gap] == null) inventory[gap] = new Stack();
			inventory[gap].blockid =bid;
			inventory[gap].item = item;
			inventory[gap].n += n;
			Loger.log("Inventory added at gap {0}",gap);
			return true;
		}
		Loger.log("Inventory was FULL, CRAP");
		return false;
	}

	public string mode_string() {
		if(iscreative) return("true");
		else return "false";
	}

	public void mode_set(bool xx) {
	 iscreative = xx;
	 View.client.send_eventbag(new EventBag(EventID.PlayerMode,iscreative));
	}
	
	/// <summary>
	/// Works on Reality.me rather than this, and only when can_fly allows it.
	/// </summary>
	public void toggle_fly() {
	 if(can_fly()) {
		if(Reality.me.motion.mode == MMode.Flying) {
				Reality.me.motion.mode = MMode.Normal;
		}
		else {
			Reality.me.motion.mode = MMode.Flying;
		}
		}
	}
	/// <summary>
	/// Flips creative mode, drops the local player back to Normal movement, and reports the new
	/// mode to the server.
	/// </summary>
	public void mode_change() {
	 iscreative = ! iscreative;
	 Reality.me.motion.mode = MMode.Normal;
	 View.client.send_eventbag(new EventBag(EventID.PlayerMode,iscreative));

	}

	public void toggle_gravity() {
		Loger.log("toggle_gravity, sending to server");
		View.client.send_eventbag(new EventBag(EventID.Gravity));
	}


	/// <summary>
	/// On the server, each non-empty, non-Air stack becomes a floating drop with a random spin
	/// vector (components 0 to 0.99) and duration 1200. Coins are first divided by 2 or 3, so 10
	/// coins drop as 5 or 3. Both sides then zero every count.
	/// </summary>
	public void drop_all() {
		int i;
		int duration = 1200;
		var rnd = new Random();
		if(world.isserver) {
		Loger.log("drop all as server ++++++++++++++");
		for(i=0;i<inventory.Count();i++) {
			if(inventory[i]== null) continue;
			if(inventory[i].blockid == Blockid.Air)continue;
			/* dont let the player ream off too much gold */
			if(inventory[i].blockid == Blockid.Coin) {
				inventory[i].n = inventory[i].n / rnd.Next(2,4);
				
			}
			world.create_floating(motion.eyepnt(),motion.look ,new  Vector3(rnd.Next(100)/100.0f,rnd.Next(100)/100.0f,rnd.Next(100)/100.0f),"block_" + Blockdb.name(inventory[i].blockid),inventory[i].n,inventory[i].item,duration);
		}
		}
		else {
		Loger.log("drop all as client *********************");
		}
		for(i=0;i<inventory.Count();i++) {
			if(inventory[i] == null) continue;
			inventory[i].n = 0;
		}
	}

   /// <summary>
   /// Clamps to the nine hotbar slots 0..8; a client then refreshes the held item and tells the
   /// server.
   /// </summary>
   public void sel(int x) {
   	 if(x<0)x=0;
   	 if(x>=9)
   	 x = 8;
	selected = x;
	Loger.log("player: selected tool {0} on server={1} action={2}",x,world.isserver,current_blockid());
	if(!world.isserver) {
	  sel_update();
	  View.client.send_selected(x);
	}
   }

	/// <summary>
	/// Reads Reality.me's tool to set the eraser size (1 or 4), then redraws this player's toy with
	/// what it holds.
	/// </summary>
	public void sel_update() {
		var bid    = Reality.me.current_blockid();
			if(bid == Blockid.Eraser)  {
				Reality.iserase = true;
				Reality.erase_size = 1;
			}
			else if (bid == Blockid.Big_Eraser)  {
				Reality.iserase = true;
				Reality.erase_size = 4;
			}
			else {
				Reality.iserase = false;
			}

		if(toy == null) return;
		toy.holding = current_action();
		toy.redraw();
	}

	/// <summary>
	/// Swaps only the block type and count; each slot's item stays where it was, and both slots
	/// must be non-null.
	/// </summary>
	public void inventory_swap(int from,int to) {
		int tempn;
		Blockid tempb;

		tempb = inventory[to].blockid;
		tempn = inventory[to].n;
		inventory[to].blockid = inventory[from].blockid;
		inventory[to].n = inventory[from].n;
		inventory[from].blockid = tempb;
		inventory[from].n = tempn;

		return;
	}
	/// <summary>
	/// Ignores stacks with a zero count, unlike hasgot.
	/// </summary>
	public bool inventory_has(Blockid bid){
		int i;
		for(i=0;i<inventory.Count();i++) {
			var stk = inventory[i];
			if(stk == null) continue;
			if(stk.n == 0) continue;
			if(stk.blockid == bid) return true;
		}
		return false;
	}


	public void send_inventory() {
		world.send_inventory_tome(this);
	}



	/// <summary>
	/// Motion is zeroed before the move so the old velocity does not carry over; the forced move
	/// goes out before the full player update.
	/// </summary>
	public void teleport(Vector3 at) {
		/* Must be FAST as lag can cause server unresponsiveness *
		 */
		/* Stop the player movement and reset the mode to normal */
		motion.uspeed =  new Vector3(0,0,0);
		motion.speed  = new Vector3(0,0,0);
		motion.mode = MMode.Normal;
		motion.at = at;

		/* Send notifications */ 
		world.force_player_move(this);
		world.send_player(this,true,"teleport");
	}

	/// <summary>
	/// Takes the other player's inventory array and quest by reference, then copies the rest
	/// through apply. A saved disk_at replaces the position and clears the pending adjustment, then
	/// is nulled so it is not applied twice.
	/// </summary>
	public void apply_all(Player m) {
		inventory = m.inventory;
		uquest = m.uquest;
		Loger.log("QUEST: Assign uquest svr={0} uquest={1}",world.isserver,uquest);
		apply(m);
		Loger.log("apply_all: loading player: {0} {1}",m.place.place_story,place.place_story);
		if(m.disk_at !=null) {
			motion.at = m.disk_at.vector3();
			motion.adjust = new Vector3(0.0f,0.0f,0.0f);
			motion.nadjust = 0;
			Loger.log("Apply new player disk position {0}",motion.at);
			m.disk_at=null;
			}
	}

/* 
Do they physically have the right to fly - for e.g. using a
jetpack machine or a broomstick */ 
public bool can_fly() {
			if(iscreative) return true;
			if(get_flag(Pflags.canfly)) return true;
			return false;
}
	/// <summary>
	/// Copies identity, flags, meters, fashion and mode from m. Motion is merged with apply_me_not
	/// for the local player on the client and with apply_client everywhere else, and toy is
	/// re-pointed at the player's motion afterwards.
	/// </summary>
	public void apply(Player m) {
		Loger.log("Applying player {0} health={1} magic={2} canfly {3} isreadonly {4} islocked {5} dead={6}",m.username,m.health,m.magic,m.get_flag(Pflags.canfly),m.get_flag(Pflags.notouch),m.get_flag(Pflags.locked),dead);
		if(uid != m.uid) {
			Loger.log("Updating 'uid' for this player was {0}  now={1}",uid,m.uid);
		}
		uid = m.uid;
		tpassed = m.tpassed;

		flags = m.flags;

		bflags = m.bflags;
		dead = m.dead ;
		score = m.score;
		realm = m.realm;
		username = m.username;
		health = m.health;

		magic = m.magic;
		oxygen = m.oxygen;
		hydrogen = m.hydrogen;

		fashion = m.fashion;
		if(!world.isserver && this == Reality.me) {
			motion.apply_me_not(m.motion);
		}
		else {
			motion.apply_client(m.motion);
		}
		if(toy != null) toy.motion = motion;
		ui_dirty = true;
		iscreative = m.iscreative;
		place.copy(m.place);
		npcmenu = m.npcmenu;
	}

	public float ground_heightf(Vector3 at) {
		return world.chunks.find_groundf(at.X,at.Y,at.Z);
	}


/// <summary>
/// Height of the feet above the floor under them, using toy's foot probe; event_fire allows a jump
/// below 0.35.
/// </summary>
public float player_height() {
	var floor_top = toy.ground_heightf_feet(motion.at);
	var have = motion.at.Y - floor_top;
	return have;
}
	/// <summary>
	/// Client input dispatcher. A jump first leaves Bubble mode. In Normal mode a held jetpack
	/// fires jet_jump even in mid-air, and a real jump needs the floor within 0.35 or water or
	/// lava. Flying jump, fly, unfly, stop and down set vertical speed directly, and each is
	/// reported with send_move.
	/// </summary>
	public void event_fire(PlayerEvent pe) {
		if (pe == PlayerEvent.jump){
			if(motion.mode == MMode.Bubble ) {
				motion.mode = MMode.Normal;
  				View.client.send_eventbag(new EventBag(EventID.Mode,motion.mode));
			}
			/* only jump if touching the ground */
			if(motion.mode == MMode.Normal) {

				var have = player_height();
				
				var ok = false;
				if(current_blockid() == Blockid.Jetpack) {
						lastjump = DateTime.UtcNow;
						jet_jump(true);
					}
				if(have < 0.35f || inwater || inlava)	{
						ok = true;
					}
					if(ok) {
						lastjump = DateTime.UtcNow;
						motion.jump();
						 View.client.send_move("jump");
					}
					}
				else if(motion.mode == MMode.Flying) {
							motion.uspeed.Y = 2.0f;
							 View.client.send_move("flying");
							
				} 
		} else 
		if(pe == PlayerEvent.fly) {
				motion.mode = MMode.Flying;
				motion.uspeed.Y = 2.0f;
				 View.client.send_eventbag(new EventBag(EventID.Mode,motion.mode));
			 View.client.send_move("fly");
		} else
	  	 if(pe == PlayerEvent.unfly) {
				motion.mode = MMode.Normal;
				 View.client.send_eventbag(new EventBag(EventID.Mode,motion.mode));
				motion.uspeed.Y = 0.5f;
			 View.client.send_move("unfly");
		} else 
		if ( pe == PlayerEvent.stop) {	

				motion.uspeed.Y = 0.0f;
				 jet_jump(false);
					Loger.log("jet set stop {0} svr={1}",isjet,world.isserver);
      	  				motion.isshift = false;
				 View.client.send_move("stop");
		} else
		if ( pe == PlayerEvent.down) {	
				motion.uspeed.Y = -2.0f;
      	  			motion.isshift = true;
				 View.client.send_move("down");
		} else
		if(pe == PlayerEvent.mouseup) {
			dig_stop();
			right_mouse_up();
		}
		else 
		if(pe == PlayerEvent.dig) {
			left_mouse_down();
		}
			else if (pe == PlayerEvent.eat) {
			right_mouse_down();
			}

		else 
		if(pe == PlayerEvent.timer) {
			View.client.send_uspeed("movevent");
		}
}

	/// <summary>
	/// In space, a held jetpack thrusts instead of digging.
	/// </summary>
	public void left_mouse_down() {
				var bid = current_blockid();
				Loger.log("player.left_mouse_down {0}",bid);
				if(inspace()  && bid == Blockid.Jetpack) {
					set_jetpack(10);
					}
				else {
					dig_start(bid);
				}
	}


	/// <summary>
	/// Releasing the right button cuts jetpack thrust and stops eating.
	/// </summary>
	public void right_mouse_up() {
					set_jetpack(0);
					eat_stop();
	}
	
	/// <summary>
	/// Air drops 0.2 per second, so a one-second server tick empties it in five ticks. Once empty,
	/// 0.06 damage is applied at most once per second. Leaving water refills air at once, and the
	/// UI refresh is only queued when the value changes.
	/// </summary>
	public void drowning(float elap,bool isunder) {
		if(!isunder) {
			if(oxygen !=1.0f)Reality.que_refresh_limit("drowning");
			oxygen = 1.0f;
			return;
		}
		 oxygen -= (0.2f * elap);
		 if(oxygen<0.0f)oxygen = 0;
		 Reality.que_refresh_limit("drowning");
		if(oxygen <= 0.0f) {
			var span = DateTime.UtcNow.Subtract(lastdrown);
			if(span.TotalSeconds>1) {
			 hit(0.06f,new Vector3(0.1f,0,0.1f),Hit.drowning ,null);
			 lastdrown = DateTime.UtcNow;
			}
		}
	}
	
	/// <summary>
	/// Adds a fixed 0.16 whatever the item, with no cap.
	/// </summary>
	public void magic_add( Item item) {
		magic += 0.16f;
	}

	/// <summary>
	/// In space with a jetpack, reverse thrust; otherwise food starts eating only while magic is
	/// below full.
	/// </summary>
	public void right_mouse_down() {
				var bid = current_blockid();
				Loger.log("player.right_mouse_down {0}",bid);
				if(inspace()  && bid == Blockid.Jetpack) {
				 set_jetpack(-10);
				 return;
				}
				if(Blockdb.isfood(bid) && magic <1.0f) {
					eat_start(bid);
				}
	}

	/// <summary>
	/// The client plays the sound and asks the server. The server tops the held gun up to 8 bullets
	/// from Bullet stacks, spanning several if needed. For example, 3 loaded with stacks of 2 and
	/// 10 takes 2, then 3. Each drained slot and the gun slot are sent back.
	/// </summary>
	public void gun_reload() {
			if(!world.isserver) {
							toy.sound.play("sounds/gunload.wav",motion.at);
					View.client.send_eventbag(new EventBag(EventID.Reload));
					return;
			}
			/* Reload from inventory  */ 
			int count = 8;
			var itm = current_action();
			count -= itm.bullets;
			if(count ==0) {
			/* gun is full */
			world.speak_player("Gun is full",this );
			return;
			}
			while(count >0) {
			 int besty = count;
				var idx =inventory_findsome(Blockid.Bullet);
				if(idx<0) break;
				if(inventory[idx].n < count) {
					besty = inventory[idx].n;
				}
				inventory[idx].n -= besty;
				
				itm.bullets += besty;
				world.send_inventory_item(this,idx);
				count = count -besty;
			}
			world.send_inventory_item(this,selected);
			
				
	}
	/// <summary>
	/// Same as the two-argument inventory_used: no replacement block, slot update sent.
	/// </summary>
	public bool inventory_used_Delte(int idx,int n) {
		return inventory_used(idx,Blockid.Air,n,true);
	}

	/// <summary>
	/// Shares dig_timer with digging and stops once magic is full. Each full second counts as one
	/// mouthful: it stops, gulps, restarts when more than one item remains, and sends Ate to the
	/// server.
	/// </summary>
	public void eat_more() {
		var span = DateTime.UtcNow.Subtract(dig_timer);
		if(magic>=1.0f){
			eat_stop();
			return;
		}
		if(span.TotalSeconds>1) {
		dig_timer = DateTime.UtcNow;
			eat_stop();

					toy.sound.play("sounds/gulp.wav",this.motion.at);
				if(current_n()>1 && magic<1.0f) {
				   eat_start(current_blockid());} 
				
				View.client.send_eventbag(new EventBag(EventID.Ate));
		}
	}
	
	/// <summary>
	/// Skips wand, jetpack, guns and the empty bucket, and does nothing while dead. Looking at a
	/// new block restarts the timer. Creative mode caps dig time at 0.3 s. The crack stage is 8
	/// times elapsed over dig time plus 1, so 1 s into a 2 s dig shows cracking5.png. After the
	/// full time the block is destroyed, the timer restarts and lastsound is moved back 10 s so the
	/// next block sounds at once.
	/// </summary>
	public void dig_more() {
	/* dont want to fire a laser beam when wand held awkwardly - looks weird */
		if(current_blockid()== Blockid.Wand) return;
		if(current_blockid()== Blockid.Jetpack) return;
		
		if(Blockdb.isgun(current_blockid()))return;
		
		if(current_blockid()== Blockid.Empty_Bucket) return;
		if(Reality.me.dead)return;
		
		Gcube mm = Reality.block_lookat;
		if(mm.p1!=dig_point){
				Reality.cracking = null;
				
				dig_timer = DateTime.UtcNow;
				dig_point = mm.p1;
		}

		
		var span = DateTime.UtcNow.Subtract(dig_timer);
		Blockid bid =  Reality.world.chunks.get_blockid(mm.p1);
		var oldshow = dig_show;
		float ftime = 2.0f;  /* defaault to bare hand */
		ftime = Blockdb.dig_speed(bid,current_action());
		if (iscreative && ftime>0.3f) ftime = 0.3f;
		dig_show = (int) (8.0d*span.TotalSeconds/ftime) +1;
		var diff = stringextensions.age(lastsound);
		var hb = current_blockid();
		if(diff.TotalMilliseconds >1000) {
		  if(Blockdb.isdisrupter(hb))
		  {
		   toy.sound.play("sounds/dig_disrupter.wav",motion.at);
		  }
		  else {
		  toy.sound.play("sounds/dig_hands.wav",motion.at);
		  }
		  lastsound = DateTime.UtcNow;
		  }
		
		if(dig_show != oldshow) {
			Reality.cracking = new Vthing("cracking");
			Extra exx = Reality.world.chunks.get_eblock(mm.p1);
			Vshape.crack(Reality.cracking,exx,new DayLight (1.0f,1.0f),
			Mtexture.findadd(String.Format("blocks/cracking{0}.png",dig_show)));
			Reality.cracking.moveabs(mm.p1);
		}
		if(span.TotalMilliseconds  >ftime*1000) {
				toy.sound.stopnice();
			lastsound=dig_timer.Subtract(new TimeSpan(0,0,10));
			dig_timer = DateTime.UtcNow;
			Reality.destroy_block();
			Reality.cracking = null;
			dig_explosion(mm.p1,bid);
		
		}
		
	}
	/// <summary>
	/// Hands the dug position and block type to the world's effect.
	/// </summary>
	private void dig_explosion(Vector3 at,Blockid bid) {
		world.dig_explosion(at, bid);
		return;
	}
	
	

	
	/// <summary>
	/// Resets dig_timer because eat_more times mouthfuls from it.
	/// </summary>
	public void eat_start(Blockid bid) {
		Loger.log("eat started");
		dig_timer = DateTime.UtcNow;
		iseating = true;
		toy.iseating = true;
		toy.sound.play("sounds/eating.wav",toy.motion.at);
	}
	
	/// <summary>
	/// Records the target and start time, and moves lastsound back 10 s so the first dig_more frame
	/// plays a sound.
	/// </summary>
	public void dig_start(Blockid bid) {
		Loger.log("dig_start {0}",bid);
		Gcube mm = Reality.block_lookat;
		if(mm.p1.Y <=0) return;		/* bedrock */
		dig_point = mm.p1;
		dig_timer = DateTime.UtcNow;
		Loger.log("dig_start {0} {1}",bid,dig_timer);
		lastsound=dig_timer.Subtract(new TimeSpan(0,0,10));
	}
	/// <summary>
	/// Removes the crack overlay; dig_more re-creates it while the button is down.
	/// </summary>
	public void dig_stop()
	{
		Reality.cracking = null;
	}
	
	public void eat_stop()
	{
		iseating = false;
		if(toy != null)toy.iseating = false;
		Loger.log("eat stopped");
	}
	
	
	
	

	public static void debug_tostring(string x)
	{
	}

  /// <summary>
  /// Serializes without the quest by nulling uquest for the call and restoring it. lock(this) keeps
  /// two ToString calls from interleaving that swap.
  /// </summary>
  public override string ToString() {
 	lock(this) {
 		var s1 = uquest;
		uquest = null;
  		set_mval();
  		set_lstack();
 		string s = JsonConvert.SerializeObject(this);
 		uquest = s1;
 		return s;
 	}
  }
  
  /// <summary>
  /// Save form: includes the quest and records the current position in disk_at, which apply_all
  /// restores on load.
  /// </summary>
  public string todisk() {
  	disk_at = new Vec3(motion.at);
  	set_mval();
	set_lstack();
	string s = JsonConvert.SerializeObject(this);
	return s;
  }
  
  /// <summary>
  /// Keys below MAXINVENT return to inventory and the rest to fashion, so key 36 is boots (fashion
  /// 0).
  /// </summary>
  public void get_lstack() {
  	if(lstack ==null) return;
  	foreach ( var stk in lstack) {
  		if(stk.Key < MAXINVENT)
  		inventory[stk.Key] = stk.Value;
  		else
  		fashion[stk.Key-MAXINVENT] = stk.Value;
  	}
  }
   /// <summary>
   /// Rebuilt from scratch each time; inventory slot 5 becomes key 5 and fashion slot 2 becomes key
   /// 38.
   /// </summary>
   public void set_lstack() {
  	lstack = new Dictionary<int,Stack>();
  	int i;
  	for(i=0;i<MAXINVENT;i++) {
  		if(inventory[i]!= null)
  		lstack.Add(i,inventory[i]);
  	}
  	for(i=0;i<3;i++) {
  		 if(fashion[i]!= null)
  		lstack.Add(i+MAXINVENT,fashion[i]);
  	}
  }
 /// <summary>
 /// Ignores unknown members and nulls in the JSON, then rebuilds the stacks and other derived
 /// fields. Any exception, including one from get_mval or get_lstack, is logged with the data and
 /// returns null.
 /// </summary>
 public static Player FromString(string s) {
  var ser = new JsonSerializerSettings();
  ser.MissingMemberHandling = MissingMemberHandling.Ignore;
  ser.NullValueHandling = NullValueHandling.Ignore;
  try {
	  var tmp = JsonConvert.DeserializeObject<Player>(s,ser);
	  tmp.get_mval();
	  tmp.get_lstack();
	  return tmp;
  }
  catch(Exception ex) {
	 Loger.log("Failed to deserialize {0}  data:  {1}",ex.ToString(), s);
	 return null;
	  }
 }
}//class
}//namespace
