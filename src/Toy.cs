/*
 * Simulates and draws one game entity tied to a Bag: physics, light, damage, death and a
 * break-apart explosion. Each frame domotion (or ball_motion) applies a ground-slope push,
 * friction and horizontal movement, and calls move_gravity, which probes a square footprint
 * through player_wall_collision before each vertical step. hit lowers the bag's health; on the
 * server a dead non-player goes through kill, which marks the bag deleted, broadcasts it and may
 * spawn drops, while a dead player calls die. tick queues light changes, and onupdate applies them
 * before redrawing the body.
 */
using System;
using OpenTK;
using OpenTK.Input;
using balls.server;
using System.Collections.Generic;
using System.Linq;
namespace balls {
	public class Toy {
		/// <summary>
		/// Size of explode_speed, so a body with more parts than this makes normal_explode throw.
		/// </summary>
		private static int MAX_SPEED = 30;
		public bool vanish_impact;
		public float lastdir;
		public float totelap;
		/// <summary>
		/// Half-width of the square footprint whose four corners the collision and ground-height
		/// checks probe.
		/// </summary>
		public float feetsize = 0.31f;
		public float lasttick;
		public bool istick;
		public bool isfire;
		/// <summary>
		/// Subtracted from height above ground everywhere, so a positive value makes the toy rest
		/// that much higher.
		/// </summary>
		public float yoffset = 0;
		public bool isfloating = false;
		public bool ismissile = false;
		/// <summary>
		/// One generator for every toy, created by the first constructor call and reused by all
		/// later toys.
		/// </summary>
		public static Random rand;
		public bool istranslucent = false;
		public float particle_life = 2;
		public Motion motion;
		public Player enemy;
		public bool isbox = false;
		public bool isme = false;
		public bool isplayer = false;
		public bool isup = false;
		public bool isdown = false;
		public bool iseating = false;
		public bool collide = false;
		public bool isflicker = false;
		public bool isflickered = false;
		public bool isdarkered = false;
		public float darker = 0;
		public float flicker = 0;
		public bool isdark = false;
		public string toyname;
		public Item holding = new Item(Blockid.Air);
		public bool iscreature = false;
		public bool done;
		public bool stable = false;
		public float damage = 1;
		public Vall vall;
		public Bpart onfire;
		public bool isinwater;
		public bool isfrozen;
		public bool wasinwater = false;
		public bool invisible = false;
		public World world;
		public int ticker;
		public Bag bag;
		public DateTime created = DateTime.UtcNow;
		public bool light_fix = false;
		public DayLight newlight;
		/// <summary>
		/// Fraction of a fast fall (speed_y below -0.1) that move_gravity turns into upward speed,
		/// e.g. -3 becomes 0.6.
		/// </summary>
		public float motion_bounce = 0.2f;
		public bool need_motion;
		public int swingtime = 0;
		/// <summary>
		/// One velocity per body part, indexed in the order body.parts_list() returns the parts.
		/// </summary>
		public Vector3[] explode_speed = new Vector3[MAX_SPEED];
		private float totexplode;
		/// <summary>
		/// Comma-separated names; drop_something_raw prefixes each with "block_" to make the
		/// spawned thing.
		/// </summary>
		public string standard_drops = "coin,copper_boots,wooden_chestplate,copper_pants,fluorite,light,stone_disrupter";
		public string special_drops = "freeze_ray,diamond_disrupter,smooth,diamond,hover";
		public float momentum = 1;
		public float radius = 0.5f;
		public float hradius = 0.5f;
		public Vector3 tsize = new Vector3(1, 1, 1);
		public bool collision_human = true;
		public Audio sound = new Audio();
		public DayLight drawnlight = new DayLight(1, 1);
		public Bpart body = new Bpart(null, new DayLight(1, 1));
		public Toy(string name, Motion m, bool invisible, World world, Bag bag) {
			this.bag = bag;
			this.created = DateTime.UtcNow;
			if (rand == null) {
				// Seed comes from the first toy's position truncated to int, e.g. X 3 and Z 2 give
				// 203.
				rand = new Random((int)(m.at.X + m.at.Z * 100));
			}
			toyname = name;
			this.world = world;
			vall = world.vall;
			motion = m;
			this.invisible = invisible;
			sound.volume = Reality.volume_monsters;
		}
		/// <summary>
		/// While isflicker is set, the countdown toggles isflickered each time it goes negative:
		/// the unflickered phase lasts 0.3 s and the flickered phase 1.3 to 4.3 s, because Next(1,
		/// 5) adds 1 to 4. Each toggle redraws.
		/// </summary>
		public void do_flicker(float elap) {
			if (isflicker) {
				flicker -= elap;
			}
			if (flicker < 0) {
				flicker = 0.3f;
				isflickered = !isflickered;
				if (isflickered) {
					flicker += rand.Next(1, 5);
				}
				redraw();
			}
		}
		public void drop_something(string list, int nrand) {
			// Once the world is old enough there is a small chance (1 in 15) of a special drop.
			if (world.world_time > 500){
				if(rand.Next( 15 ) == 2){
					list = special_drops;
				}
			}
			drop_something_raw(list, nrand);
		}
		/// <summary>
		/// The list splits on both commas and spaces. nrand is raised to at least the list length,
		/// and any pick past the end falls back to the first entry. For example, the seven standard
		/// drops with nrand 10 give the first name a 4 in 10 chance. The item spawns two units
		/// above the toy.
		/// </summary>
		public void drop_something_raw(string list, int nrand) {
			var blocks = list.Split(", ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			int len = blocks.Count();
			if (nrand < len) {
				nrand = len;
			}
			int which = rand.Next(nrand);
			if (which >= len) {
				which = 0;
			}
			Motion m = new Motion();
			m.at = motion.at;
			m.at_addy(2);
			world.create_thing_send(m, "block_" + blocks[which], false, false);
		}
		/// <summary>
		/// Ends the dark effect. On a client it restores full fixed light and the default fog;
		/// start_explode and kill call it so darkness ends with the toy.
		/// </summary>
		public void do_darker_done() {
			isdark = false;
			if (!world.isserver) {
				Reality.set_fixedlight(1f);
				Reality.fog.fog = Reality.FOGLEVEL;
				Reality.fog.fogdepth = 15f;
			}
		}
		/// <summary>
		/// Client only, while isdark: darkens the view by the local player's distance to this toy.
		/// Fog is the larger of two distance curves with a floor of 2 and reverts to defaults
		/// beyond 18. Fixed light is 0.9 × range / 15 plus a sine wobble of ±0.15, clamped to 0..1
		/// and applied only within 15, e.g. range 10 gives 0.6 ± 0.15.
		/// </summary>
		public void do_darker(float elap) {
			if (!isdark) {
				return;
			}
			if (world.isserver) {
				return;
			}
			float range = (float)Math.Abs(Reality.me.distance(motion.at));
			float fog = range / 3f;
			fog--;
			// Very close distances count as 1, so the light stays near its darkest next to the
			// toy.
			if (range < 3) {
				range = 1;
			}
			// totelap is also advanced by domotion and ball_motion, so the wobble speed depends on
			// how many of them run each frame.
			totelap += elap;
			fog = (range - 12f) / 6 * Reality.FOGLEVEL;
			float farfog = range * 0.8f - 6f;
			// best of both these fogs
			fog = Math.Max(fog, farfog);
			if (fog < 2f) {
				fog = 2f;
			}
			if (range > 18f) {
				Reality.fog.fog = Reality.FOGLEVEL;
				Reality.fog.fogdepth = 15f;
			} else {
				Reality.fog.fog = fog;
				Reality.fog.fogdepth = 5;
			}
			float amt = (float)Math.Sin(totelap) * 0.15f;
			amt = 0.9f * (range / 15f) + amt;
			if (amt < 0f) {
				amt = 0f;
			}
			if (amt > 1f) {
				amt = 1f;
			}
			if (range < 15) {
				Reality.set_fixedlight(amt);
			} else {
				Reality.set_fixedlight(1f);
			}
		}
		public float me_range() {
			float ans;
			ans = (float)Math.Abs((Reality.me.motion.at - motion.at).Length);
			return ans;
		}
		public float groundf() {
			return world.chunks.find_groundf(motion.at);
		}
		public void show_onfire(bool x) {
			if (onfire != null) {
				onfire.invisible = !x;
			}
		}
		public string texinfo() {
			return (string.Format("Texture unknown"));
		}
		/// <summary>
		/// Negative when the toy is below the ground surface.
		/// </summary>
		public float toy_height() {
			float gh = groundf();
			float height = motion.at.Y - gh - yoffset;
			return height;
		}
		/// <summary>
		/// Variant of domotion: the slope push applies only just above the ground (0 &lt; yy &lt;
		/// 0.1), friction there is 0.5 instead of 0.9, and vanish_impact chooses between bouncing
		/// off walls and being deleted by them.
		/// </summary>
		public void ball_motion(float elap) {
			totelap += elap;
			dotick();
			motion.do_adjust();
			// Falling below y 0 lifts the toy back to 0 and kills it without drops.
			if (motion.at.Y < 0) {
				motion.at_addy(-motion.at.Y);
				motion.speed_y = 0;
				Loger.log("toy:domotion: it dropped out of the world");
				kill(false);
			}
			float gh = groundf();
			float f = 0.99f;
			float yy = motion.at.Y - gh - yoffset;
			// Slides the toy downhill by a quarter of the ground normal's horizontal part; it is
			// skipped when X or Z is exactly 0.
			if (Math.Abs(yy) < 0.1 && yy > 0) {
				if (motion.at.X != 0 && motion.at.Z != 0) {
					Vec3 norm = world.ground_normal(motion.at.X, motion.at.Y, motion.at.Z);
					motion.speed_x += norm.X * 0.25f;
					motion.speed_z += norm.Z * 0.25f;
				}
			}
			move_gravity(elap);
			if (yy == 0) {
				f = 0.9f;
			}
			if (yy < 0.1f) {
				f = 0.5f;
			}
			motion.speed_x = motion.speed_x * f;
			motion.speed_z = motion.speed_z * f;
			// Snaps a slow toy near the ground to a full stop so it can count as stable.
			if (Math.Abs(motion.speed.Length) < 0.1f && yy < 0.02) {
				motion.speed_y = 0;
				motion.speed_x = 0;
				motion.speed_z = 0;
			}
			Vector3 m = Vector3.Multiply(motion.speed, elap);
			// Vertical movement was already done by move_gravity, so only the horizontal step
			// remains.
			m.Y = 0;
			if (vanish_impact) {
				move_noreflect(m);
			} else {
				move_reflect(m);
			}
		}
		/// <summary>
		/// Moving toys face their velocity; still ones face the enemy as a unit vector, otherwise
		/// (1, 1, 1), which is not normalised.
		/// </summary>
		public Vector3 facing() {
			if (motion.speed.Length > 0) {
				return motion.speed;
			}
			if (enemy != null) {
				Vector3 d = enemy.motion.at;
				d -= motion.at;
				d.Normalize();
				return d;
			} else {
				return new Vector3(1, 1, 1);
			}
		}
		public void hit_object() {
			world.send_sound(motion.at, "sounds/hit_slap.wav");
		}
		/// <summary>
		/// Applies a missile's impact: 0.1 × its damage, knockback of its speed × momentum, fire
		/// for hostile or player bags hit by a fire missile, and a bag update. The missile's bag is
		/// then removed from the server world.
		/// </summary>
		public void hitbytoy(Toy t) {
			Vector3 push = new Vector3(t.motion.speed);
			push *= t.momentum;
			hit(0.1f * t.damage, push, Hit.fireball, t.bag);
			Bag b = bag;
			if (b != null) {
				if (b.ishostile || b.isplayer) {
					if (t.isfire) {
						b.onfire_start();
					}
					world.send_bag(null, b, "hitbytoy");
				}
			}
			t.hit_object();
			t.world.remove_bag_server(t.bag, "misile");
		}
		/// <summary>
		/// Switches the bag to Explode mode and resets the timer that doing_explode counts.
		/// </summary>
		public void start_explode() {
			Loger.log("Start_explode for this toy");
			bag.toymode = ToyMode.Explode;
			totexplode = 0;
			sound.stop("explode");
			do_darker_done();
		}
		/// <summary>
		/// Caps speed at 0.35 inside a cobweb at the feet or one block up, keeping direction, e.g.
		/// speed 1.4 is scaled by 0.25.
		/// </summary>
		public void cobweb_limit() {
			Blockid bh = world.chunks.get_blockid(motion.at);
			if (bh == Blockid.Cobweb) {
				Vector3 m = motion.speed;
				float mx = Math.Abs((m.Length));
				if (mx > 0.35f) {
					motion.speed *= 0.35f / mx;
				}
			}
			bh = world.chunks.get_blockid(new Vector3(motion.at.X, motion.at.Y + 1, motion.at.Z));
			if (bh == Blockid.Cobweb) {
				float mx = Math.Abs((motion.speed.Length));
				if (mx > 0.35f) {
					motion.speed *= 0.35f / mx;
				}
			}
		}
		/// <summary>
		/// While in Explode mode, moves each part by its explode_speed, pulls that speed down by 10
		/// per second, and spins the part, with later parts spinning faster. After 5 seconds it
		/// returns the bag to Aimless. It returns true only in Explode mode.
		/// </summary>
		public bool doing_explode(float elap) {
			if (bag.toymode == ToyMode.Explode) {
				int qq = 0;
				foreach (Bpart p in body.parts_list()) {
					p.offset = p.offset + explode_speed[qq] * elap;
					explode_speed[qq].Y -= 10 * elap;
					p.angle += 0.1f * elap * (qq / 3f);
					p.angle2 += 0.1f * elap;
					qq++;
				}
				totexplode += elap;
				if (totexplode > 5) {
					bag.toymode = ToyMode.Aimless;
				}
				return true;
			}
			return false;
		}
		public void swing() {
			Loger.log("Toy swing event on client worked");
			// Counted down once per call to tick.
			swingtime = 10;
		}
		/// <summary>
		/// Four named bag kinds become Scared. Positive damage is cut by the shield, e.g. shield
		/// 0.5 keeps 60%. Negative f heals, and knockback is still added. The client only darkens
		/// the drawn light, redraws and plays a sound, so death is decided on the server.
		/// </summary>
		public virtual void hit(float f, Vector3 dir, Hit hittype, Bag hitter) {
			if (bag.vname == "balloon") {
				bag.toymode = ToyMode.Scared;
			}
			if (bag.vname == "duckbot") {
				bag.toymode = ToyMode.Scared;
			}
			if (bag.vname == "alienbot") {
				bag.toymode = ToyMode.Scared;
			}
			if (bag.vname == "fishbot") {
				bag.toymode = ToyMode.Scared;
			}
			if (f > 0) {
				f *= (1f - bag.shield * 0.8f);
			}
			bag.raw_health_add(-f);
			if (dir.Length != 0) {
				motion.speed += dir * 5.3f;
			}
			if (f < 0) {
				return;
			}
			if (!world.isserver) { // Client
				drawnlight.sunlight *= 0.7f;
				redraw();
				string hit = Blockdb.hit_sound(hittype);
				sound.play(hit, motion.at);
				return;
			}
			if (bag.health <= 0) {
				Loger.log("SOMETHING DIED");
				Player p = bag as Player;
				if (p == null) {
					kill(true);
				} else if (!p.dead) {
					// A player is not deleted: it dies once and waits to respawn.
					p.whokilledme = (hitter as Player)?.username;
					p.die();
				}
			}
		}
		/// <summary>
		/// Default drops for a fancy kill; overriding changes what dies leave behind.
		/// </summary>
		public virtual void do_drops() {
			drop_something(standard_drops, 10);
		}
		/// <summary>
		/// Repeat calls do nothing once bag.deleted is set. animate_death is set only around
		/// send_bag, so only the kill message carries it. Drops and the death animation happen only
		/// when fancy is true.
		/// </summary>
		public void kill(bool fancy) {
			do_darker_done();
			Loger.log("toy: KILL called for this toy {0}", toyname);
			if (bag == null) {
				throw new Exception("bag is null for this object");
			}
			if (bag.deleted) {
				return;
			}
			Loger.log("KILL HAPPENNED for bag {0} on server={1} {2}", bag.uid, world.isserver, bag.npcname);
			bag.deleted = true;
			if (fancy) {
				bag.animate_death = true;
			}
			world.send_bag(null, bag, "Kill");
			bag.animate_death = false;
			if (fancy) {
				do_drops();
			}
			bag.ondeath();
		}
		/// <summary>
		/// Tests X and Z separately at the target point. A blocked axis loses its step and reverses
		/// with 70% of its speed, e.g. speed_x 2 becomes -1.4.
		/// </summary>
		public void move_reflect(Vector3 m) {
			var movex = motion.at;
			movex.X += m.X;
			var movez = motion.at;
			movez.Z += m.Z;
			if (world.chunks.issolid(movex)) {
				motion.speed_x = -motion.speed.X * 0.7f;
				m.X = 0f;
			}
			if (world.chunks.issolid(movez)) {
				motion.speed_z = -motion.speed.Z * 0.7f;
				m.Z = 0f;
			}
			move(m);
		}
		/// <summary>
		/// Any blocked axis stops the toy and marks its bag deleted instead of bouncing it.
		/// </summary>
		public void move_noreflect(Vector3 m) {
			var movex = motion.at;
			movex.X += m.X;
			var movez = motion.at;
			movez.Z += m.Z;
			if (world.chunks.issolid(movex)) {
				motion.speed = new Vector3(0, 0, 0);
				Loger.log("Move noreflet {0}", bag.npcname);
				bag.deleted = true;
				return;
			}
			if (world.chunks.issolid(movez)) {
				motion.speed = new Vector3(0, 0, 0);
				Loger.log("reflected {0}", bag.npcname);
				bag.deleted = true;
				return;
			}
			move(m);
		}
		public void move(Vector3 m) {
			motion.at += m;
		}
		/// <summary>
		/// Uses exact zeros, so the snap to rest in domotion and ball_motion is what lets a toy
		/// count as stable.
		/// </summary>
		public bool isstable() {
			if (motion.speed_x != 0) {
				return false;
			}
			if (motion.speed_y != 0) {
				return false;
			}
			if (motion.speed_z != 0) {
				return false;
			}
			return true;
		}
		public virtual void movesafe(Vector3 add) {
			Loger.log("toy.movesafe add({0}) NOT SAFE this hsould check if it's stuck in something...", add);
			motion.at += add;
		}
		public virtual void redraw() {
		}
		public virtual void explode() {
			Loger.log("TOY explode function called");
			sound.stop("explode");
			normal_explode();
		}
		/// <summary>
		/// Gives each body part a random velocity: X and Z from -5 to 4.995, Y from -1 to 9.99. It
		/// then sets gravity to 5, registers the toy as particles and plays the pop sound.
		/// </summary>
		public void normal_explode() {
			sound.stop("explode");
			created = DateTime.UtcNow;
			motion.gravity = 5;
			start_explode();
			int ii = 0;
			foreach (Bpart p in body.parts_list()) {
				if (ii >= MAX_SPEED) {
					throw new Exception("That's a lot of parts");
				}
				explode_speed[ii] = new Vector3(rand.Next(-1000, 1000) / 200f, rand.Next(-100, 1000) / 100f, rand.Next(-1000, 1000) / 200f);
				ii++;
			}
			Reality.particles_add(this);
			sound.play("sounds/popping.wav", motion.at);
		}
		/// <summary>
		/// Skipped while the motion is adjusting or the toy rests near the ground. Above the ground
		/// it accelerates downward. At or below the ground a vanishing toy is deleted; otherwise
		/// the toy is lifted back if less than 1 below. Then a fall faster than 0.1 bounces by
		/// motion_bounce, and a slower fall bounces at 0.2.
		/// </summary>
		public void move_gravity(float elap) {
			if (motion.adjusting) {
				return;
			}
			float ground = groundf();
			float height = motion.at.Y - ground - yoffset;
			if (height < 0.1 && height > -0.5f && isstable()) {
				return;
			}
			if (height > 0) {
				if (height > 0.01) {
					// the world's gravity (1, or 0.1 once a player toggles it) scales every fall
					motion.speed_y -= motion.gravity * world.gravity * elap;
				}
			} else {
				if (vanish_impact) {
					motion.speed = new Vector3(0, 0, 0);
					Loger.log("vanish imapct {0}", bag.npcname);
					bag.deleted = true;
					return;
				}
				if (height > -1f) {
					move(new Vector3(0f, -height, 0f));
					height = 0f;
				}
				if (motion.speed_y < -0.1) {
					motion.speed_y = -motion.speed_y * motion_bounce;
				} else {
					if (motion.speed_y > 0) {
					} else {
						motion.speed_y = -motion.speed_y * 0.2f;
					}
				}
			}
			// Keeps the toy out of the space below y 0 while it is not rising.
			if (motion.at.Y < 0 && motion.speed_y <= 0) {
				motion.at_sety(0);
				motion.speed_y = 0;
			}
			float add = motion.speed_y * elap;
			// Shortens a falling step that would pass the ground so the toy lands exactly on it.
			if (height + add < 0 && height > 0 && motion.speed_y < 0) {
				add = -height;
				motion.speed_y = 0;
			}
			float addy;
			// The vertical step is taken only if the footprint is clear. When blocked while rising
			// the upward speed is dropped; a blocked fall leaves both position and speed
			// unchanged.
			if (player_wall_collision(motion.at, new Vector3(0, add, 0), out addy, 0) == false) {
				motion.at_addy(add);
				return;
			}
			if (add > 0) {
				motion.speed_y = 0;
			}
		}
		/// <summary>
		/// Probes the four footprint corners at y + addy and is true if any is solid. depth gets
		/// the largest amount by which a solid corner's surface rises above that point, never less
		/// than 0.
		/// </summary>
		private bool player_test_four(Vector3 at, float addy, out float depth) {
			bool ret = false;
			depth = 0;
			at.Y += addy;
			if (player_test_one(at, feetsize, feetsize, ref depth)) {
				ret = true;
			}
			if (player_test_one(at, -feetsize, feetsize, ref depth)) {
				ret = true;
			}
			if (player_test_one(at, feetsize, -feetsize, ref depth)) {
				ret = true;
			}
			if (player_test_one(at, -feetsize, -feetsize, ref depth)) {
				ret = true;
			}
			return ret;
		}
		private bool player_test_one(Vector3 at, float addx, float addz, ref float depth) {
			at.X += addx;
			at.Z += addz;
			float curbreak;
			if (world.chunks.issolid(at, out curbreak)) {
				float hh = world.chunks.find_height(at);
				float yy = hh - at.Y;
				if (yy > depth) {
					depth = yy;
				}
				return true;
			}
			return false;
		}
		/// <summary>
		/// Blocks a step into ground that rises more than 0.40 + jump above the feet. A toy already
		/// deeper at its start point is still allowed to move, so it can get out. For human-shaped
		/// toys it also tests 1 up, eye height and just above. addy reports the step-up depth for
		/// the caller.
		/// </summary>
		public bool player_wall_collision(Vector3 me, Vector3 add, out float addy, float jump) {
			addy = 0;
			float depth = 0;
			var guess = new Vector3(me);
			guess += add;
			if (player_test_four(guess, 0, out depth)) {
				addy = depth;
				if (depth > 0.40 + jump) {
					guess -= add;
					float depth2;
					if (player_test_four(guess, 0f, out depth2)) {
						if (depth2 > depth) {
							return false;
						}
					}
					return true;
				}
			}
			if (collision_human) {
				if (player_test_four(guess, 1, out depth)) {
					if (depth > 0) {
						return true;
					}
				}
				if (player_test_four(guess, motion.eyes, out depth)) {
					return true;
				}
				if (player_test_four(guess, motion.eyes + 0.2f, out depth)) {
					return true;
				}
			}
			//we can't go off any edge when holding shift.
			if (motion.isshift) {
				float hh0 = ground_heightf_feet(me);
				float hh = ground_heightf_feet(guess);
				if (hh < hh0 - 0.5f) {
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Highest ground under the centre and the four footprint corners, so a toy counts as
		/// supported if any corner is.
		/// </summary>
		public float ground_heightf_feet(Vector3 at) {
			float h0 = world.chunks.find_groundf(at.X, at.Y, at.Z);
			float h1 = world.chunks.find_groundf(at.X + feetsize, at.Y, at.Z + feetsize);
			float h2 = world.chunks.find_groundf(at.X - feetsize, at.Y, at.Z + feetsize);
			float h3 = world.chunks.find_groundf(at.X + feetsize, at.Y, at.Z - feetsize);
			float h4 = world.chunks.find_groundf(at.X - feetsize, at.Y, at.Z - feetsize);
			if (h0 < h1) {
				h0 = h1;
			}
			if (h0 < h2) {
				h0 = h2;
			}
			if (h0 < h3) {
				h0 = h3;
			}
			if (h0 < h4) {
				h0 = h4;
			}
			return h0;
		}
		/// <summary>
		/// Samples light and blocks 0.3 above the feet. A light change is only queued for onupdate
		/// to apply. A Sensor block there turns on the wifi channel named by its sign text.
		/// </summary>
		public void tick() {
			if (swingtime > 0) {
				swingtime--;
			}
			var at = new Vector3(motion.at);
			at.Y += 0.3f;
			var light = world.chunks.get_light(at);
			if (light.sunlight != drawnlight.sunlight || light.fixedlight != drawnlight.fixedlight) {
				newlight = light;
				light_fix = true;
			}
			var bh = world.chunks.get_blockid(at);
			if (bh == Blockid.Sensor) {
				var e = world.chunks.get_eblock(at);
				Loger.log("sensor detected something {0} {1}", e.sign_get_text(), e.json);
				world.wifi_set(e.sign_get_text(), true, 1f);
			}
		}
		/// <summary>
		/// Client only: while istick, plays one tock per second of totelap.
		/// </summary>
		private void dotick() {
			if (!istick) {
				return;
			}
			if (!bag.world.isserver) {
				if (totelap - lasttick > 1f) {
					lasttick = totelap;
					sound.play("sounds/tock.wav", motion.at);
				}
			}
		}
		/// <summary>
		/// Shallow copy: a new list holding the same Toy objects.
		/// </summary>
		public static List<Toy> copy(List<Toy> list) {
			List<Toy> ans = new List<Toy>();
			foreach (Toy one in list) {
				ans.Add(one);
			}
			return ans;
		}
		/// <summary>
		/// Client sounds follow the toy. The fire overlay shows when the bag burns, is in water, is
		/// frozen, is a fire toy, or is the local player in Bubble mode. A change in frozen state
		/// requests a redraw. Every other black hole pulls this toy toward it.
		/// </summary>
		public void base_motion(double elap) {
			if (bag != null) {
				if ((!world.isserver) && sound != null && sound.isplaying()) {
					sound.set_position(this.motion.at);
				}
				if (onfire != null) {
					bool OO = (!bag.isonfire);
					if (isfrozen != bag.isfrozen) {
						isfrozen = bag.isfrozen;
						bag.need_redraw = true;
					}
					onfire.invisible = OO;
					if ((isinwater) || (isfrozen) || (isfire)) {
						onfire.invisible = false;
					}
					if (Reality.me == bag && motion.mode == MMode.Bubble) {
						onfire.invisible = false;
					}
				}
			}
			if (bag != null) {
				if (world.blackholes != null) {
					if (bag.vname != "blackhole")
						foreach (Bag b in world.blackholes) {
							if (b != bag) {
								var dist = b.motion.at - this.motion.at;
								if (dist.LengthSquared != 0) {
									double d = dist.LengthSquared;
									if (d < 1) {
										d = 1;
									}
									// Squared distance, at least 1, so the pull is 30 / distance
									// per second, e.g. distance 3 at elap 0.1 adds 1 to the speed.
									double slowly = 30 / d;
									this.motion.speed += dist * (float)(slowly * elap);
								}
							}
						}
				}
			}
		}
		/// <summary>
		/// Default per-frame motion. The slope push acts within 0.5 of the ground except for boxes,
		/// friction is 0.9 near the ground, freezing slows the horizontal step, and walls always
		/// bounce the toy.
		/// </summary>
		public virtual void domotion(float elap, string whence) {
			totelap += elap;
			motion.do_adjust();
			if (motion.at.Y < 0) {
				motion.at_sety(0);
				motion.speed_y = 0;
				Loger.log("toy:domotion: it dropped out of the world");
				kill(false);
			}
			float gh = groundf();
			float f = 0.99f;
			float yy = motion.at.Y - gh - yoffset;
			if (!isbox && Math.Abs(yy) < 0.5) {
				if (motion.at.X != 0 && motion.at.Z != 0) {
					Vec3 norm = world.ground_normal(motion.at.X, motion.at.Y, motion.at.Z);
					motion.speed_x += norm.X * 0.25f;
					motion.speed_z += norm.Z * 0.25f;
				}
			}
			move_gravity(elap);
			if (yy < 0.1f) {
				f = 0.9f;
			}
			motion.speed_x = motion.speed_x * f;
			motion.speed_z = motion.speed_z * f;
			if (Math.Abs(motion.speed.Length) < 0.1f && Math.Abs(yy) < 0.03) {
				motion.speed_y = 0;
				motion.speed_x = 0;
				motion.speed_z = 0;
			}
			Vector3 m = Vector3.Multiply(motion.speed, elap);
			// A frozen bag moves 1% as far but keeps its speed.
			m = apply_frozen(m);
			m.Y = 0;
			move_reflect(m);
		}
		public Vector3 apply_frozen(Vector3 a) {
			if (bag.isfrozen) {
				return a * 0.01f;
			}
			return a;
		}
		/// <summary>
		/// Sphere test: true when the distance is at most rad + hradius.
		/// </summary>
		public bool contains(Vector3 p, float rad) {
			float l = (p - this.motion.at).Length;
			if (l < 0) {
				l = -l;
			}
			if (l > rad + hradius) {
				return false;
			}
			return true;
		}
		/// <summary>
		/// True when a cube of half-side rad around p overlaps this toy's cube of half-side radius;
		/// touching counts.
		/// </summary>
		public bool contains_box(Vector3 p, float rad) {
			if (p.X + rad < this.motion.at.X - radius) {
				return false;
			}
			if (p.X - rad > this.motion.at.X + radius) {
				return false;
			}
			if (p.Y - rad > this.motion.at.Y + radius) {
				return false;
			}
			if (p.Y + rad < this.motion.at.Y - radius) {
				return false;
			}
			if (p.Z + rad < this.motion.at.Z - radius) {
				return false;
			}
			if (p.Z - rad > this.motion.at.Z + radius) {
				return false;
			}
			return true;
		}
		/// <summary>
		/// Render-side update. Players with the invisible flag are skipped entirely. Pending
		/// redraws and queued light are applied, and need_motion reruns domotion with a tiny elap
		/// to settle the toy. Invisible toys still take these updates but do not update their body.
		/// </summary>
		public void onupdate(double elap, Vthing vthing) {
			if (bag != null) {
				if (bag.isplayer) {
					Player p = (Player)bag;
					if (p != null)
						if (p.get_flag(Player.Pflags.invisible)) {
							return;
						}
				}
				if (bag.need_redraw) {
					Loger.log("toy: need_redraw occuring {0} {1}", bag.vname, bag.face_path);
					bag.need_redraw = false;
					redraw();
				}
			}
			if (light_fix) {
				drawnlight = newlight;
				light_fix = false;
				redraw();
				if (need_motion) {
					need_motion = false;
					Loger.log("light need fix");
					domotion(0.00001f, "lightfix");
				}
			}
			body.center = motion.at;
			if (invisible) {
				return;
			}
			body.onupdate(elap, vthing);
		}
	}
}
