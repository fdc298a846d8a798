/*
 * Runs a creature's per-frame behaviour: movement with damping, gravity and wall handling,
 * steering toward a target or player, melee hits on nearby local players, and the animation of its
 * body, head, arms, legs and held tool. The motion entry points (humanoid_domotion,
 * screamer_motion, creature_motion and the others) add elapsed time to bag.tpassed and ttotal,
 * advance the arm and leg phases, run creature_hitperson when on the server, move through
 * simple_motion, steer with head_towards_player, and finish with wave_body_parts. Animation reads
 * state written earlier in the same frame, so humanoid_leg_motion has to run before
 * wave_body_rest.
 */
using System;
using OpenTK;
using System.Xml.Serialization;

namespace balls
{
	/// <summary>
	/// A Toy of kind "tcreature"; the fields below carry animation phases, hit timing and the
	/// body-part handles that the animation methods rotate.
	/// </summary>
	public class Creature:Toy
	{
		/// <summary>
		/// When set, simple_body_parts adds a sinusoidal wobble to the head angle.
		/// </summary>
		public bool isfish;
		/// <summary>
		/// Receives the breathing scale matrix in wave_body_rest.
		/// </summary>
		public Bpart bodyonly;
		/// <summary>
		/// Running total of elapsed seconds; wave_body_rest uses it as the clock for the breathing
		/// and sway swings.
		/// </summary>
		public float ttotal;
		/// <summary>
		/// Time of the last hit; together with primed it enforces the 2000 ms gap between hits in
		/// creature_hitperson.
		/// </summary>
		public DateTime lasthit;
		public bool primed;
		/// <summary>
		/// Arm and leg swing phases in radians; humanoid_leg_motion sets them back to 0 once they
		/// pass 2π.
		/// </summary>
		public float armangle;
		public float legangle;
		public float movement_angle;
		/// <summary>
		/// Multiplies the rate at which legangle advances.
		/// </summary>
		public float legspeed = 1f;
		public float target_speed = 1f;	// for bush etc
		public Bpart head;
		public Bpart tool;
		/// <summary>
		/// Index 0 is the arm that holds and swings the tool; index 1 swings in opposite phase.
		/// </summary>
		public Bpart[] legs = new Bpart[2];
		public Bpart[] arms = new Bpart[2];
		public Bpart[] feet = new Bpart[2];
		public float size;
		bool wascan;
		public bool flying;
		/// <summary>
		/// bag must not be null, because bag.world is read before the body runs; every creature
		/// starts out hostile and collidable.
		/// </summary>
		public Creature(Motion m,bool invisible,Bag bag) : base("tcreature",m,invisible,bag.world,bag)
		{
            iscreature = true;
            bag.ishostile = true;
			collide = true;
		}
		
		// for creatures our head is shifted up...
		public Vector3 eyepnt()
		{
			// Eye point: the motion position raised by motion.eyes on Y.
			Vector3 ans = new Vector3(motion.at);
			ans.Y += motion.eyes;

			return ans;
		}
		
        /// <summary>
        /// Returns true once within 0.2 units of target; otherwise blends speed toward the wanted
        /// speed and picks a new wanted speed. Example with follow_speed 2: if the speed measured
        /// before the blend is under 3, uspeed becomes 4 units toward the target, otherwise 0.3.
        /// </summary>
        public bool simple_head_towards(Vector3 target)
        {
            Vector3 dir = target - motion.at;
		    float speed = Math.Abs(motion.speed.Length);
		    float d =  Math.Abs(dir.Length);
			
			if (d < 0.2) {
                return true;
            }
            _ = motion.uspeed * 0.05F + motion.speed * 0.95F;
            // Exponential smoothing: each call moves speed 5% of the way toward uspeed.
            motion.speed = motion.uspeed*0.05F + motion.speed*0.95F;
            dir.Normalize();
            if (speed < 1.5F * bag.follow_speed) {
                // move fast
                motion.set_uspeed(dir * 2F * bag.follow_speed);
            } else {
                // move slow
                motion.set_uspeed(dir * 0.3F);
            }
            return false;
        }

		
		
       /// <summary>
       /// Turns body and head toward the target and the direction of travel; it stops early while
       /// exploding or when body or head is missing.
       /// </summary>
       public void simple_body_parts(float elap)
        {

            if (doing_explode(elap)) {
                return;
            }
			if (body == null) {
				return;
			}
			
            Vector3 delta = new Vector3(0F, 0F, 0F);
            if (bag != null) {
                if (bag.target != null) {
                    delta = bag.target.vector3() - motion.at;
                }
            }

            _ = Math.Abs(delta.Length);


            float na=0F;
			float angle=0F;
			
			// A zero delta (no target, or standing on it) normalizes to NaN, which the IsNaN check
			// below turns into angle 0.
			delta.Normalize();

            // Atan2(X, Z) measures yaw from +Z, the convention used by every angle in this class.
            angle = (float)Math.Atan2(delta.X, delta.Z);
            if (float.IsNaN(angle)) {
                angle = 0F;
            }
            float delta_angle = 0F;
            // The intended heading is only taken when uspeed has an X component; travel straight
            // along Z leaves it at 0.
            if (motion.uspeed.X != 0F) {
                delta_angle = (float)Math.Atan2((double) motion.uspeed.X, (double) motion.uspeed.Z);
            }

            movement_angle = (float)Math.Atan2((double) motion.speed_x, (double) motion.speed_z);
            if (float.IsNaN(movement_angle)) {
                movement_angle = 0F;
            }
            if (float.IsNaN(delta_angle)) {
                delta_angle = 0F;
            }


            // With no intended heading, bag.headangle stands in for it.
            if (delta_angle == 0F && bag.headangle != 0F) {
                delta_angle = bag.headangle;
            }


            // When intended and actual travel differ by more than 90°, the body faces the intended
            // way, so sliding backwards does not turn the creature round.
            float ma = Math.Abs(delta_angle - movement_angle);
            if (ma > Math.PI / 2 && delta_angle != 0F) {
                movement_angle = delta_angle;
            }

            // Body yaw eases 10% per call toward movement_angle.
            body.angle = (9F * body.angle / 10F) + (movement_angle / 10F);
			
			if (head == null) {
				return;
			}
			
			na = head.angle;
			
			
            // Head yaw is kept relative to the body. An explicit bag.headangle is followed at 1/10
            // per call; the target direction is followed much more slowly, at 1/80.
            if (bag.headangle != 0F) {
                angle = bag.headangle;
                angle -= body.angle;
                head.angle = (angle + na * 9F) / 10F;
            } else {
                angle -= body.angle;
                head.angle = (angle + na * 79F) / 80F;
            }
			
            if (isfish) {
                // Fish heads wobble by ±0.25 rad at 6 rad per second of world time.
                head.angle += (float)(0.25 * Math.Cos(world.time_seconds() * 6F));
            }

		}
		
		
		
		/// <summary>
		/// Line-of-sight test: marches from this creature's eye toward the player's eye in 0.2-unit
		/// steps and fails on the first solid block. A 1.0-unit gap samples at 0.2, 0.4 … 1.0. A
		/// second ray, offset by (+0.3, +0.3, −0.3) and using the same direction and length, must
		/// also be clear.
		/// </summary>
		public bool monster_cansee(Player me)
        {
            Vector3 start = eyepnt();
            Vector3 end = me.motion.eyepnt();
            Vector3 eye_to_eye = new Vector3(end - start);


            const float isize = 0.2F;
            Vector3 del = new Vector3(eye_to_eye);
            Vector3 ans = new Vector3(0F, 0F, 0F);

            del.Normalize();
            del *= isize;
            while (ans.Length < eye_to_eye.Length) {
                ans += del;
                Vector3 to = start + ans;
                if (world.chunks.issolid(to)) {
                    return false;
                }
            }

            start = eyepnt();
            start.X += 0.3F;
            start.Y += 0.3F;
            start.Z -= 0.3F;
            ans = new Vector3(0F, 0F, 0F);
            while (ans.Length < eye_to_eye.Length) {
                ans += del;
                Vector3 to = start + ans;
                if (world.chunks.issolid(to)) {
                    return false;
                }
            }
            return true;
        }
		
        /// <summary>
        /// Server-only melee pass over the local players, made under a lock on the list. A creature
        /// closer than 1 unit stops horizontally; one within 3 units and hostile may hit, after a
        /// 2000 ms cooldown. At most one player is hit per call.
        /// </summary>
        public void creature_hitperson()
        {
            if (!world.isserver) {
                return;
            }


            lock(world.lclplayers) {
            foreach (Player i in world.lclplayers) {
                if (!i.dead) {
                    Vector3 toplayer = i.motion.at - motion.at;

                    if (float.IsNaN(toplayer.X)) {
                        Loger.log("tome is nan, that's odd {0} {1}", i.username, toplayer);
                        continue;
                    }

                    if (Math.Abs(toplayer.Length) < 1F) {
                        motion.uspeed.X = 0F;
                        motion.uspeed.Z = 0F;
                    }


                    // Visibility is sampled within 10 units; it is only recorded into wascan when
                    // the creature has a sound.
                    if (Math.Abs(toplayer.Length) < 10F) {
                        bool cansee = monster_cansee(i);
                        if (sound != null) {
                            if (cansee != wascan) {
                                wascan = cansee;
                            }
                        }
                    }



                    if (Math.Abs(toplayer.Length) < 3.0 && bag.ishostile) {
                        toplayer.Normalize();
                        // Knockback direction gets lift: Y becomes min(0.4, Y + 0.4), so a level
                        // push (Y 0) becomes 0.4 and Y −0.2 becomes 0.2.
                        toplayer.Y = (float) Math.Min(0.4F, toplayer.Y + 0.4F);

                        if (float.IsNaN(toplayer.X) || float.IsNaN(toplayer.Z)) {
                            continue;
                        }

                        // since is measured before priming. Priming back-dates lasthit by a random
                        // 0–1999 ms, so the wait that follows is 2000 ms minus that offset, which
                        // staggers creatures that arrive together.
                        TimeSpan since = DateTime.UtcNow.Subtract(lasthit);
                        const int hitdelay = 2000;
                        if (!primed) {
                            lasthit = DateTime.UtcNow;
                            lasthit = lasthit.Subtract(new TimeSpan(0, 0, 0, 0, rand.Next(hitdelay)));
                            primed = true;
                        }

                        if (since.TotalMilliseconds > hitdelay) {
                            // hit person
                            if (bag.vname == "alienbot") {
                                bag.timer_bang();
                                break;
                            }


                            // Only a player who is also visible can be hit.
                            if (!monster_cansee(i)) {
                                continue;
                            }
                            Loger.log("DOING HIT ON PLAYER {0} {1} tome={2} meat={3} at={4}",
                                      i.health,
                                      i.username,
                                      toplayer,
                                      i.motion.at,
                                      motion.at
                                     );

                            creature_hit_aperson(i, toplayer);

                            // Clearing primed makes the next approach draw a new random offset.
                            lasthit = DateTime.UtcNow;
                            primed = false;
                            break;
                        }
                    }
                }
            }
            }

        }

        /// <summary>
        /// Applies the hit according to bag.vname. An icequeen freezes the player at most once
        /// every 20 seconds, then turns scared and broadcasts the player update and the freeze
        /// sound. A throwman does nothing here; every other kind deals a 0.1 slap with knockback
        /// tome × 7.
        /// </summary>
        void creature_hit_aperson(Player me, Vector3 tome)
        {
            Loger.log("creature_hit_aperson {0} bagvname={1}", me.username, bag.vname);
            if (bag.vname == "icequeen") {
                if (bag.safe_till < world.time_secondsi()) {
                    Loger.log("creature_hit_aperson {0} bagvname={1} - doing freeze ray hit", me.username, bag.vname);
                    // go into freeze ray mode
                    // and send a message to the person to say they are wounded
                    me.freeze();
                    bag.safe_till = world.time_secondsi() + 20;
                    bag.toymode = ToyMode.Scared;
                    world.send_player(me, true, "create_hit_aperson");
                    world.send_sound(motion.at, "sounds/freeze.wav");
                }
            } else if (bag.vname != "throwman") {
                Loger.log("creature_hit_aperson {0} bagvname={1} - doing normal hit", me.username, bag.vname);
                me.hit(0.1F, tome * 7F, Hit.slap, bag);
            }
        }

        public float ground_heightf(Vector3 at)
        {
            return world.chunks.find_groundf(at.X, at.Y, at.Z);
        }

		/// <summary>
		/// All-or-nothing move: the whole offset is applied only when player_wall_collision reports
		/// no contact, with no partial slide.
		/// </summary>
		public override void movesafe(Vector3 add) {
            Loger.log("creatyre.movesafe add({0})", add);
            float depth;
	        if (!player_wall_collision(motion.at,add,out depth,0F)) {
                motion.at += add;
            }
		}
		
        // move the player out of any walls or objects they have bumpped into
        public void creature_unjam(Motion motion, float elap)
        {


			// still colliding
			float depth=0F;
			
            // Works only while the creature already collides at its current spot, tested with jump
            // 1. The loops try x and z in {−0.5, 0.5}, so there are four diagonal probes, and the
            // first free one decides.
            if (player_wall_collision(motion.at, new Vector3(0F, 0F, 0F), out depth, 1F)) {
                for (float x = -0.5F; x < 0.6F; x++) {
                    for (float z = -0.5F; z < 0.6F; z++) {
                        if (!player_wall_collision(motion.at, new Vector3(x, 0F, z), out depth,0F)) {
                            // if we are only slightly in the cube below us, we move up
                            // out of it
                            if (depth < 1F && depth > 0.1F) {
                                // Shallow overlap (depth between 0.1 and 1) means the creature is
                                // sunk into the block below, so it is lifted a full unit.
                                motion.at_addy(1F);
                                if (bag.isnpc) {
                                    Loger.log("Unjam moved up {0} depth {1}", motion.at, depth);
                                }
                                return;
                            }

                            // otherwise we jump back one place
                            motion.at_add(x / 5F, 0F, z / 5F,"creature_unjam");
                            if (bag.isnpc) {
                                Loger.log("Unjam moved back {0} depth {1}", motion.at, depth);
                            }
                            return;
                        }
                    }
                }
            }
        }
		
        /// <summary>
        /// Moves along X and Z separately so that a blocked axis still lets the other slide along
        /// the wall; each blocked axis has its speed halved. Returns whether any wall was hit.
        /// </summary>
        public bool move_xz(Motion motion, float elap, float jump)
        {
            bool hitwall = false;
            float depth=0F;

            float savef = ground_heightf_feet(motion.at);
            Vector3 save = motion.at;
            Vector3 xmove = new Vector3(motion.speed_x * elap, 0F, 0F);
            Vector3 zmove = new Vector3(0F, 0F, motion.speed_z * elap);


            xmove = apply_frozen(xmove);
            zmove = apply_frozen(zmove);

            if (!player_wall_collision(motion.at, xmove,out depth, jump)) {
                motion.at += xmove;
            } else {
                hitwall = true;
                motion.speed_x = (motion.speed_x / 2F) ;
            }
            if (!player_wall_collision(motion.at, zmove,out depth, jump)) {
                motion.at += zmove;
            } else {
                hitwall = true;
                motion.speed_z = (motion.speed_z / 2F) ;
            }


            // jump up small heights
            float nf = ground_heightf_feet(motion.at);
            float udif = nf - savef;
            float dif = motion.at.Y - nf;


            // Step-up: if the feet were near the new ground (within 0.05) and the ground rose by
            // less than 0.6 + jump, the creature is lifted onto it. With jump 1, rises of up to
            // 1.6 are climbed.
            if (dif < 0.05 && udif > 0F && udif < 0.6F + jump) {
                motion.at_addy(udif);
                // blocks can't fit in places we can't fit...apparently...
                if (player_wall_collision(motion.at, new Vector3(0F, 0F, 0F),out depth, jump)) {
                    hitwall = true;
                    motion.at = save;
                    return hitwall;
                }
                // Landing on a step cancels any fall.
                if (motion.speed_y < 0F) {
                    motion.speed_y = 0F;
                }
            }
            return hitwall;
        }


        /// <summary>
        /// Motion for creatures that react to the local player's gaze, using Reality.me. Speed
        /// grows toward the player in proportion to look_angle, which is negative when the player
        /// looks straight at it, and the body and head then turn toward the player.
        /// </summary>
        public  void creature_motion(float elap)
        {
            bag.tpassed += elap;
            ttotal += elap;
            domotion(elap, "creature_motion");

            Vector3 dir = Reality.me.motion.at - motion.at;
            dir.Normalize();


            motion.speed = motion.speed + Vector3.Multiply(dir, 0.1F * look_angle());
            // go forwards slowly if we aren't moving very fast ?
            if (Math.Abs(motion.speed.Length) < 0.1) {
                motion.speed_x += 0.11F;
                motion.speed_z += 0.1F;
            }


            if (world.isserver) {
                creature_hitperson();
            }
            if (invisible) {
                // no sense doing missile animations on it
                return;
            }


            // do normal swing for animations
            Bpart head = body.parts_get(0);
            float angle = (float)Math.Atan2(dir.X, dir.Z);
            float na = body.angle;

            body.angle = ((angle + na * 79) / 80);


            angle = (float) Math.Atan2(dir.X, dir.Z);
            na = head.angle;
            angle -= body.angle;
            head.angle = ((angle + na * 39) / 40);




        }


        /// <summary>
        /// Rates how far the creature lies from the player's view direction. A creature behind the
        /// player (dot below −0.001) gives 0. Otherwise the angle in degrees maps to 2·(deg/90) −
        /// 0.15: −0.15 dead ahead (a slight back-off), 0.85 at 45°, 1.85 at 90°.
        /// </summary>
        public float look_angle()
        {
            Vector3 from_player = motion.at - Reality.me.motion.at;
            from_player.Normalize();


            Vector3 player_look = Reality.me.motion.look;
            float val = Vector3.Dot(player_look, from_player);
            if (val < -0.001) {
                return 0F;
            }
            // A dot product just over 1 from rounding would put Acos out of range.
            if (val > 1.0) {
                return 0F;
            }

            val = (float)(Math.Acos(val) * 180F / Math.PI);
            return 2F * (val / 90F) - 0.15F;
        }
		
		
		
		// how high is the creature above the ground right now?
		public float height_creature()
		{
			float ch = ground_heightf(motion.at);
			float dif = motion.at.Y - ch;

            return dif;
        }

        public void simple_motion(float elap)
        {
            simple_motion(elap, 0.99F);
        }
        public void simple_motion_gravity(float elap)
        {


            // Gravity applies only more than 0.1 above the ground at the feet; at or below that,
            // any downward speed is cancelled.
            float gh = ground_heightf_feet(motion.at);
            float dif = motion.at.Y - gh;


            if (dif > 0.1F) {
                motion.speed_y -= motion.gravity * elap;
            } else {
                if (motion.speed.Y < 0F) {
                    motion.speed_y = 0F;
                    dif = 0F;
                }
            }
        }




        /// <summary>
        /// Ground movement step: cobweb slowing, motion adjustment, horizontal damping (0.99 per
        /// call by default), server-side unjam, gravity, then the collided XZ move with a step
        /// allowance of 1. Unjam runs before the move so that each move starts from a free spot.
        /// </summary>
        public void simple_motion(float elap,float damp)
        {

            // if we are in a wall, jump to the surface
            float depth=0F;
            
			if (bag.isnpc) {
                // this tells us the depth...
                player_wall_collision(motion.at, new Vector3(0F, 0F, 0F), out depth, 1F);
            }

            cobweb_limit();
            motion.do_adjust();
            motion.speed_x = motion.speed_x * damp;
            motion.speed_z = motion.speed_z * damp;

            if (world.isserver) {
                creature_unjam(motion, elap);
            }
			
			move_gravity(elap);

            move_xz(motion,elap,1F);
			if (bag.isnpc) {
				// this tells us the depth...round 2
                player_wall_collision(motion.at, new Vector3(0F, 0F, 0F),out depth, 1F);
            }			
        }

        /// <summary>
        /// Flying step with no gravity. At or below 0.1 above ground, or when dif is NaN, which
        /// fails the &gt; test, vertical speed stops and a creature below ground is pushed up onto
        /// it. Horizontal speed is damped by 0.99, and the full speed, vertical included, is
        /// applied through move.
        /// </summary>
        public void fly_motion(float elap)
        {
            const float damp = 0.99f;
            motion.do_adjust();
            float ch = groundf();
            float dif = motion.at.Y - ch;
			
			if (!(dif > 0.1f))
			{
				motion.speed_y = 0;
				if (dif < 0)
				{
					move(new Vector3(0,-dif,0));
				}
				dif = 0f;
			}
			motion.speed_x = motion.speed_x * damp;
			motion.speed_z = motion.speed_z * damp;


			Vector3 amt = Vector3.Multiply(motion.speed,elap);
			move(amt);
        }

        public void humanoid_leg_motion(float elap)
        {

            // The adjustment length only counts while motion.nadjust is nonzero.
            float an = Math.Abs(motion.adjust.Length);
            if (motion.nadjust == 0) {
                an = 0F;
            }
            armangle += 5 * (an + elap * Math.Abs(motion.speed.Length));
            // Example: speed 2, elap 0.05, legspeed 1 advances legangle by 0.8 rad per frame. Past
            // 2π each phase is set back to 0 rather than wrapped, so any overshoot is dropped.
            legangle += 8 * legspeed * elap * Math.Abs(motion.speed.Length);
            if (armangle > Math.PI * 2) {
                armangle = 0F;
            }
            if (legangle > Math.PI * 2) {
                legangle = 0F;
            }
        }
		
        /// <summary>
        /// The nearest player is looked up once and cached in enemy; it is not refreshed here while
        /// enemy is non-null.
        /// </summary>
        public void hunt_player(float elap)
        {
                if (enemy == null)
                {
                    enemy = world.find_nearest_player(motion.at);
                }
                if (enemy != null)
                {
                    bag.hunt_player(enemy.motion.at);
                }
        }

        public void toward_player(float elap)
        {
                if (enemy == null)
                {
                    enemy = world.find_nearest_player(motion.at);
                }
                if (enemy != null)
                {
                    bag.set_target_slow(new Vec3(enemy.motion.at), "person motion");
                }
        }

        /// <summary>
        /// Server only: every 4 seconds of bag.tpassed it picks a random target with X and Z in
        /// 0–2999 at the current height. Setting last_sent to 0 makes the new target due for
        /// sending.
        /// </summary>
        public void runaway_motion(float elap)
        {
            if (world.isserver) {
                // run away from real hard towards random places
                if (bag.tpassed - lastdir > 4F) {
                    lastdir = bag.tpassed;
                    Vector3 v = new Vector3(rand.Next(3000), motion.at.Y, rand.Next(3000));
                    bag.set_target_slow(new Vec3(v), "runaway");
                    bag.last_sent = 0F;

                }
            }
        }

        public void toward_player_motion(float elap)
        {
			

            hunt_player(elap);
            humanoid_domotion(elap);


        }
        
		/// <summary>
		/// Standard humanoid frame. Phases advance first, then hits (server), movement, steering,
		/// and finally animation, which is skipped for invisible creatures.
		/// </summary>
		public void humanoid_domotion(float elap)
        {
            bag.tpassed += elap;
            ttotal += elap;



            humanoid_leg_motion(elap);
            if (world.isserver) {
                creature_hitperson();
            }

            simple_motion(elap);
			
            head_towards_player(elap);

			if (invisible) {
                return;
            }

            wave_body_parts(elap);
        }


        /// <summary>
        /// True when the point at the offset plus the pending move lies in a solid block.
        /// </summary>
        bool still_hidden(float dx, float dy, float dz, Vector3 tomove)
        {
            Vector3 pos = new Vector3(motion.at);
            pos.X += dx;
            pos.Y += dy;
            pos.Z += dz;
            pos += tomove;

            Blockid canget = world.chunks.get_blockid(pos);
            if (Blockdb.issolid(canget)) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Burrowing creature. It counts as hiding when the blocks 0.5 and 1.5 above its position
        /// are both solid; while hiding it cannot be selected, does not attack, and moves through
        /// blocks without collision or gravity.
        /// </summary>
        public void screamer_motion(float elap)
        {
            bool hiding = false;
            Vector3 m = new Vector3(motion.at);
            m.Y += 0.5F;
            Blockid canget = world.chunks.get_blockid(m);
            if ((Blockdb.issolid(canget))) {
                hiding = true;
            }
            if (hiding) {
                m.Y += 1F;
                canget = world.chunks.get_blockid(m);
                if (!Blockdb.issolid(canget)) {
                    hiding = false;
                }
            }


            // noselect follows hiding every frame.
            bag.noselect = hiding;

            bag.tpassed += elap;
            ttotal += elap;




            if (enemy == null) {
                enemy = world.find_nearest_player(motion.at);
            }




            if (enemy != null) {
                bag.set_target_slow(new Vec3(enemy.motion.at), "person motion");
            }


            humanoid_leg_motion(elap);


            if (!hiding & world.isserver) {
                creature_hitperson();
            }


            motion.do_adjust();


            if (hiding == false) {
                simple_motion(elap);
            } else {
                Vector3 move = Vector3.Multiply(motion.speed, elap);
                // The move is allowed only if all 12 sample points (x and z in {−0.5, 0.5}, y in
                // {0, 0.8, 1.6}) stay inside solid blocks after it; any exposed point zeroes the
                // speed.
                if (motion.speed.Length != 0) {
                    // we don't move if it would break free of the blocks
                    for (float ox = -0.5F; ox < 1F; ox++) {
                        for (float y = 0F; y < 2F; y += 0.8F) {
                            for (float oz = -0.5F; oz < 1F; oz++) {
                                if (!still_hidden(ox, y, oz, move)) {
                                    motion.speed = new Vector3(0F, 0F, 0F);
                                }
                            }
                        }
                    }



                    // was it set to no movement by the loop?
                    move = Vector3.Multiply(motion.speed, elap);
                    Vector3i curp = new Vector3i(motion.at);
                    motion.at += move;


                    // if we moved into a new block leave a mess?
                    if (world.isserver) {
                        Vector3i newp = new Vector3i(motion.at);
                        // On the server, entering a new block cell leaves Marble_red in the old
                        // cell 6 times in 10 (Next(10) gives 4–9), unless canget, here the block
                        // 1.5 above from the hiding test, is Diamond_ore.
                        if ((newp != curp) && (rand.Next(10) > 3) && (canget != Blockid.Diamond_ore)) {
                            world.chunks.set_block_far(curp, Blockid.Marble_red, 0);
                        }

                    }
                }
            }


            head_towards_player(elap);

			if (invisible) {
                return;
            }

            wave_body_parts(elap);
        }

        public void head_towards_player(float elap)
        {
            if (bag.target != null) {
                head_towards_target(bag.target.vector3());
            } 
        }

        /// <summary>
        /// Steers toward target. A route in progress takes precedence. Within 4 units a creature
        /// without target_fast keeps its current speed; d &lt; 1 is therefore only reached with
        /// target_fast and stops it dead. Speed is read before blending.
        /// </summary>
        public void head_towards_target(Vector3 target)
        {
            Vector3 dir = target - motion.at;
            float speed =  Math.Abs(motion.speed.Length);
		    float d = (float) Math.Abs(dir.Length);
			
			if (bag.follow_route()) {
				return;
			}
			
			// the closer we are the slower we go
			// but we can go a small distance closer
			
			// if they are hostile they always attack quickly - this is a bot
			
			if (d < 4F && !bag.target_fast) {
				return;
			}
			if (d < 1) {
				motion.speed = new Vector3(0F,0F,0F);
				motion.uspeed = new Vector3(0F,0F,0F);
				return;
			}

			
			
            motion.speed = motion.uspeed * 0.05F + motion.speed * 0.95F;
			
            int ifollow_max = (int) bag.follow_max;
			float fspeed = bag.follow_speed;
			// During a wave the reach grows by 25 and the chase speed doubles.
			if (world.iswave()) {
				ifollow_max += 25;
				fspeed *= 2;
			}

			if (d > (ifollow_max) && !bag.target_fast) {
				// too far
				// if they have been there a few seconds...
				if (bag.tpassed > 7F && world.isserver) {
                    // Beyond reach, after 7 seconds, the server picks a random heading: rf =
                    // n/50·π for n in 0–299, about 0 to 6π, with a speed of 2. Backdating
                    // last_sent by 90 seconds of age makes it due for sending.
                    double rf = rand.Next(300) / 50.0 * Math.PI;
                    motion.set_uspeed(new Vector3((float)(Math.Sin(rf) * 2.0), 0.0F, (float)(Math.Cos(rf) * 2.0)));
					bag.tpassed = 0;
					bag.last_sent = bag.age_seconds() - 90F;
				}
				return;
			}
        	
            // Throwmen start chasing after 1 second; the general rule below, from 2 seconds, then
            // overrides them.
            if (bag.vname == "throwman") {
                if (bag.tpassed > 1F || bag.target_fast) {
                    if (speed < 1.5F * fspeed) {
                        // move fast

                        dir.Normalize();
                        motion.set_uspeed(dir * 2F * fspeed);
                    } else {
                        // move slow
                        motion.set_uspeed(dir * 0.03F);
                    }
                }
            }


			if (bag.tpassed > 2F || bag.target_fast) {

                // move as fast as we can
                if (speed < 1.5F * fspeed) {
                    // move fast

                    dir.Normalize();
                    // In the slow branch dir is not normalized, so uspeed scales with distance: at
                    // d = 10 it is 0.3.
                    motion.set_uspeed(dir*2F*fspeed);
                } else {
                    // move slow
                    motion.set_uspeed(dir*0.03F);
                }
			}
			// After 6 seconds tpassed restarts, so the chase runs in cycles with a pause before
			// each.
			if (bag.tpassed > 6F) {
                // cycle back around and try for a direct route
                bag.tpassed = 0F;
            }
        }

        /// <summary>
        /// Like simple_body_parts, but the head is clamped afterwards and the rest of the body is
        /// swung. movement_angle is updated even when body is null.
        /// </summary>
        public void wave_body_parts(float elap)
        {

            if (doing_explode(elap)) {
                return;
            }
			
            Vector3 delta = new Vector3(0F, 0F, 0F);
            if (bag != null) {
                if (bag.target != null) {
                    delta = bag.target.vector3() - motion.at;
                }
            }


            _ = Math.Abs(delta.Length);


            float na=0F;
			float angle=0F;
			
			delta.Normalize();
						
			angle = (float) Math.Atan2(delta.X,delta.Z);
			
            float delta_angle = 0F;
            if (motion.uspeed.X != 0F) {
                delta_angle = (float) Math.Atan2(motion.uspeed.X, motion.uspeed.Z);
            }

            movement_angle = (float)Math.Atan2(motion.speed_x, motion.speed_z);
            if (float.IsNaN(movement_angle)) {
                movement_angle = 0F;
            }

            if (delta_angle == 0F && bag.headangle != 0F) {
                delta_angle = bag.headangle;
            }


            float ma = Math.Abs(delta_angle - movement_angle);
            if (ma > Math.PI / 2 && delta_angle != 0F) {
                movement_angle = delta_angle;
            }

            if (body == null) {
                return;
            }

            body.angle = (9F * body.angle / 10F) + (movement_angle / 10F);
			
			
			if (head == null) {
				return;
			}
			
			na = head.angle;
			
			
            if (bag.headangle != 0F) {
                angle = bag.headangle;
                angle -= body.angle;
                head.angle = (angle + na * 9F) / 10F;
            } else {
                angle -= body.angle;
                head.angle = (angle + na * 79F) / 80F;
            }
			
            limit_head_angle();

            wave_body_rest();
        }
        /// <summary>
        /// Clamps head yaw to ±60°. NaN fails both comparisons, so the last check is what turns it
        /// into 0.
        /// </summary>
        public void limit_head_angle()
        {
            if (head.angle > (Math.PI / 3)) {
                head.angle = (float) (Math.PI / 3);
            }
            if (head.angle < -(Math.PI / 3)) {
                head.angle = -(float) (Math.PI / 3);
            }
            if (float.IsNaN(head.angle)) {
                head.angle = 0F;
            }

		}
		
		/// <summary>
		/// Idle animation: bodyonly gets a breathing scale of 1 + swing/50, and body gets a small
		/// sideways sway, both clocked by ttotal.
		/// </summary>
		public void wave_body_rest() {
            // lets try wave with the body too...and all that would be left to
            // animate are feet and misc
            // special modification
            Matrix4 jm;


            jm = Matrix4.CreateScale(1F + Glib.time_to_swing(ttotal * 1.5F,2) / 50F);
            bodyonly.misc = jm;


			jm = Matrix4.Mult(Matrix4.Identity,Matrix4.CreateTranslation( new Vector3((Glib.time_to_swing(ttotal * 1.3F,3) - 1.5F) * 0.05F,0F,0F)));
			
            body.misc = jm;

            // standard arm and leg animations are still working
            float ang = armangle;

            for (int i = 0; i < 2; i++) {
                float phase = ang;
                // Folding the phase above π (φ → 2π − φ) turns the 0–2π phase into a triangle wave
                // over 0–π; side 1 uses π − φ, so the limbs swing in opposition.
                if (phase > (Math.PI)) {
                    phase = (float) ((Math.PI * 2) - phase);
                }
                if (i == 1) {
                    phase = (float)(Math.PI - phase);
                }

                // Example: armangle 0 gives arm 0 −π − 0.7 ≈ −3.84 and arm 1 0.4π − π − 0.7 ≈
                // −2.59.
                arms[i].angle = (float) (phase * 0.4F + (-Math.PI - 0.7F));

                // Holding any block fixes arm 0 at 0.7π, replacing the swing.
                if (i == 0 && (int) holding.blockid != 0) {
                    arms[i].angle = ((float)Math.PI * 7 / 10);
                }

                phase = legangle;
                if (phase > (Math.PI)) {
                    phase = (float) ((Math.PI * 2) - phase);
                }
                if (i == 1) {
                    phase = (float)(Math.PI - phase);
                }
                legs[i].angle = (float)(phase * 0.4F + (-Math.PI - 0.3));
            }
			// An active swing lowers arm 0 by 2.6 × swingtime/10, so 2.6 rad at swingtime 10.
			if (swingtime > 0) {
				arms[0].angle -= 2.6F * (swingtime / 10.0F);
			}
        }
		
        /// <summary>
        /// Aims a player's parts from the look vector: yaw from look X/Z, pitch from −look.Y over
        /// its horizontal length. The body eases toward travel, or toward the look direction when
        /// speed is under 0.2; the local player's body snaps to the look yaw. The head keeps yaw
        /// relative to the body and takes the pitch as angle2.
        /// </summary>
        public void player_move_arms(float elap)
        {

            if (doing_explode(elap)) {
                return;
            }


            float angle = (float) Math.Atan2(motion.look.X,motion.look.Z);
			float angle_updown = (float) Math.Atan2(-motion.look.Y,Math.Sqrt(Math.Pow(motion.look.X,2) + Math.Pow(motion.look.Z,2)));
			
            movement_angle = (float)Math.Atan2(motion.speed_x, motion.speed_z);
			
			
            if (Math.Abs(motion.speed.Length) < 0.2F) {
                movement_angle = (float)Math.Atan2(motion.look.X, motion.look.Z);
            }

            body.angle = (9F * body.angle / 10F) + (movement_angle / 10F);
			
			if (this.isme) {
				body.angle = angle;
			}

            angle -= body.angle;
            head.angle = angle;

            head.angle2 = angle_updown;
            Player p = (Player)bag;
            wave_body_rest();
            player_move_tool(elap, -angle_updown);
        }
        /// <summary>
        /// Poses arm 0 and the tool. axeangle = −angle·1.3 + π − 1.09956, about 2.04 when looking
        /// level; the local player's arm starts 0.7 below that. A raised, held 3D item lifts the
        /// arm by 0.17π. Pressing down lowers it by π/100, or by π/20 for items shown in the face.
        /// Eating, lifting, digging, the wand and other items held down each get their own pose;
        /// guns and disrupters held down keep the current one.
        /// </summary>
        public void player_move_tool(float elap, float angle)
        {

            // the 1.4 is so the angle is a bit more steep as it's rotated down...
            float axeangle = (float)(-angle * 1.3F + (Math.PI - 1.09956));
			
			if (this.isme) {
				arms[0].angle = axeangle - 0.7f; 
			}


            if ((isdown == false) && ((int) holding.blockid != 0) && (Blockdb.isinface(holding.blockid) == false) && (Blockdb.inhand2d(holding.blockid) == false)) {
                // if not in face mode OR neither up or down
                // then the arm needs to be raised quite a bit
                // and then pointing down 30 degrees (or so)
                arms[0].angle += (float)(Math.PI * 0.17);
            }

            if (isdown == true) {

                if (Blockdb.isinface(holding.blockid) == false) {
                    arms[0].angle -= (float)(Math.PI / 100);
                } else {
                    arms[0].angle -= (float)(Math.PI / 20);
                }
            }


            if (iseating) {
                arms[0].axis = new Vector3(1F, 0F, -0.15F);
				// Eating runs the chop cycle at twice the digging rate.
				arms[0].angle = cycle(axeangle - (Math.PI / 10),(Math.PI / 10),totelap * 2);
				if (tool != null) {
				tool.angle = cycle(-(Math.PI/2.5),(Math.PI/5),totelap * 2);
				}

            } else {

                if (isup) {
                    // lift up...
                    arms[0].angle = (float)(arms[0].angle - ((1F * (Math.PI / 10.0))));
                    arms[0].axis = new Vector3(1F, 0F, -0.15F);
                } else {
                    if (isdown && Blockdb.isgun(holding.blockid)) {
                    } else
                    if (isdown && Blockdb.isdisrupter(holding.blockid)) {
                    } else
                    if (isdown && Blockdb.isdig(holding.blockid)) {
                        arms[0].axis = new Vector3(1F, 0F, -0.15F);
						arms[0].angle = cycle(axeangle - (Math.PI / 10),(Math.PI / 10),totelap);
						if (tool != null) {
							tool.angle = cycle((-(Math.PI/2.5)),(Math.PI/5),totelap);
						} else {
							Loger.log("tool is null");
						}
                    } else
					if (isdown && holding.blockid == Blockid.Wand) {
                        arms[0].axis = new Vector3(1F, 0F, -0.15F);
						arms[0].angle = (float)(axeangle - (Math.PI * 0.055));
						if (tool != null) {
							tool.angle = (float) (-(Math.PI/2.5));
						}	
					} else
					if (isdown)
					{
						arms[0].axis = new Vector3(1F,0F,-0.15F);
						axeangle -= 0.9f;
						arms[0].angle = cycle(axeangle - (Math.PI / 10),(Math.PI / 10),totelap);
						if (tool != null) {
							tool.angle = cycle((-(Math.PI/2.5)),(Math.PI/5),totelap) + 0.5f;
						}
                    } else {
                        arms[0].axis = new Vector3(1F, 0F, 0F);
                    }
                }
            }
        }
        /// <summary>
        /// Chopping oscillation: start + add/3 − add·|sin(12·elap)|, ranging from start + add/3
        /// down to start − 2·add/3. Example: start 2, add 0.3 swings between 2.1 and 1.8, repeating
        /// every π/12 ≈ 0.26 time units.
        /// </summary>
        float cycle(double start,double add,double elap)
        {
			start += add/3;
            float v = (float)Math.Sin((elap * 12));
            if (v < 0F) {
                v = -v;
            }
            return (float)(start - (add * v));

        }
		
		

		
	}
}
