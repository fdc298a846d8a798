/*
 * Defines five creatures on the Creature base: a jumping springray, a clonebot that copies other
 * creatures, a water-bound fishbot, a drifting black hole and a rocket-flying alienbot. Each
 * builds its body from Bpart pieces in drawit, which the constructor calls unless the creature is
 * invisible and redraw calls again. Every domotion tick advances bag.tpassed, runs behaviour,
 * steers toward bag.target, moves through the base-class helpers and animates body parts.
 * Server-side branches choose modes and targets and zero bag.last_sent after changing bag state;
 * client-side branches react to the mode with sounds and part visibility.
 */
using System;
using System.Linq;
using OpenTK;


namespace balls
{
	public class Springray : Creature
	{
		/// <summary>
		/// Radius is half the size, and yoffset shifts the body down by that much; an invisible
		/// springray skips building its body.
		/// </summary>
		public Springray(float size,  Motion m, bool invisible, Bag bag ) : base(m, invisible, bag)
		{
			radius = size/2.0f;
			hradius = radius;
			yoffset = -size/2.0f;

			iscreature = true;

			if (invisible == true)
				return;	

			drawit();
		}

		float roartime=0.0f;
		bool wasrocket;
		private Bpart big;
		private Bpart small;
		
		/// <summary>
		/// The tall coil sits below the body and the short coil above it. Through the big and small
		/// fields, do_behaviour shows the tall one while flying and the short one while idle.
		/// </summary>
		private void drawit()
		{
			float s = radius * 2;
			body.clear();
			body.cleanup();
		 
		    body.offset = new Vector3(-radius*1.0f,0.0f,-radius*1.0f);
		    body.hinge = new Vector3(-radius,0.0f,-radius);
		
		    Bpart bigcoil = new Bpart(body,drawnlight);
	   	 	bigcoil.offset = new Vector3(0.0f,-s,0.0f);
		    bigcoil.add_box(s,s*2,s ,
		    			Mtexture.findadd("blocks/expander.png"), 
			    		drawnlight);
		    body.parts_add(bigcoil);	
		    this.big = bigcoil;
		    
		    Bpart s_bigcoil = new Bpart(body,drawnlight);
	   	 	s_bigcoil.offset = new Vector3(0.0f,0.5f*s,0.0f);
		    s_bigcoil.add_box(s,s*0.5f,s ,
		    			Mtexture.findadd("blocks/expander.png"), 
			    		drawnlight);
		    body.parts_add(s_bigcoil);		
		    this.small = s_bigcoil;
		
		    Bpart ray = new Bpart(body,drawnlight);
		
		    ray.add_wedge( s*3, 0.2f, 0.2f,0.2f,s*2,
				    		 Mtexture.findadd("blocks/springray.png"),
							 Matrix4.Identity);
		
		    body.parts_add(ray);
		    
		    float x = 0.0f;
		    float z = -1.0f;
		    ray.hinge = new  Vector3(x*s,0,z*s);
		    ray.offset = new Vector3(s*0.5f+x*s,s*(1.1f),s*0.5f+z*s);
		
		}   

		double normalize(double d)
		{
			if (d < 0)
				d = (Math.PI * 2)- d;
			
			if (d > Math.PI*2)
				d = d - (Math.PI*2);
			
			return d;
		}

		
		public override void domotion(float elap, string whence)
		{
			if (body == null)
				drawit();

			
			springray_motion(elap);
		}

		/// <summary>
		/// Server only. Decides when to jump. chance is the probability a roll passes: 0 when no enemy is
		/// near, 2.0 inside attack range, so any roll then passes.
		/// </summary>
		void do_random_target()
		{
			double chance = 0.00;

			if (world.isserver)
			{
				if (enemy != null)
				{
					int attack_distance = 15;
					// d0 points from the enemy to the springray, and Atan2(X, Z) turns it into a
					// heading for comparison with bag.headangle.
					Vector3 d0 = bag.motion.at - enemy.motion.at;
					double a = Math.Atan2(d0.X,d0.Z);

					// When the two headings, each passed through normalize, differ by under 0.5
					// radians, the attack range shrinks from 15 to 3.
					if (Math.Abs(normalize(a) - normalize(bag.headangle)) < 0.5)
					{
						attack_distance = 3;
					}


					double dist = Math.Abs(bag.motion.distance(enemy.motion));
					if (dist < attack_distance)
					{
						chance = Math.Pow(attack_distance-dist,2.0);
						chance /= (attack_distance*attack_distance);
						chance = 2.0;

						// Pulling lastdir back 4 seconds after more than 1 second idle makes the
						// gap exceed 5, so the 4-second check below passes on this same call.
						if (bag.toymode == ToyMode.Aimless && (bag.tpassed - lastdir) > 1.0f)
							lastdir -= 4.0f;
					}
				}


				if (bag.tpassed - lastdir > 4.0f )
				{
					if (enemy == null)
						enemy = world.find_nearest_player(motion.at);

					// A flying springray that has come within 0.2 of the ground lands: horizontal
					// speed stops, a random heading is picked and the decision clock restarts.
					if (bag.toymode == ToyMode.Fly)
					{
						float height = height_creature();
						if (height < 0.2f)
						{
							bag.toymode = ToyMode.Aimless;
							motion.speed_x = motion.speed_z = 0;
							bag.headangle = (float)Toy.rand.NextDouble() * (float)Math.PI *2.0f;
							bag.last_sent = 0.0f;
							bag.target = null;
							lastdir = bag.tpassed;
						}
					}
					else if (bag.toymode == ToyMode.Aimless)
					{
						Player x = enemy;
						lastdir = bag.tpassed;
						
						// The aim point is 100 units along the heading from the current position.
						Vector3 v = new Vector3((float)Math.Cos(bag.headangle),0,(float)Math.Sin(bag.headangle));
						v *= 100.0f;
						v += motion.at;
						
						bag.target = null;
						double test = Toy.rand.NextDouble();
						Loger.log("Jump test {0} {1}",test,chance);
						if (test < chance)
						{
							bag.toymode = ToyMode.Fly;
							
							// A jump launches straight up at speed 20 from one unit higher, and
							// the runaway target then steers the glide.
							bag.set_target_slow(new Vec3(v), "runaway");
							bag.motion.speed = new Vector3(0,20.0f,0);
							bag.motion.at_addy(1.0f);
							bag.last_sent = 0;
							Loger.log("springray bounced {0} ", bag.motion.speed);
						}
						else
							bag.toymode = ToyMode.Aimless;
					
						bag.last_sent = 0;
					}
				}
			}
		}
		
		/// <summary>
		/// Unknown modes fall back to Aimless, and Scared turns into Fly with upward speed 6.
		/// wasrocket makes the client play the boing sound once per flight rather than on every
		/// tick.
		/// </summary>
		void do_behaviour(float elap)
		{
			do_random_target();
		
			switch (bag.toymode)
			{
				default:
					bag.toymode = ToyMode.Aimless;
					break;
				case ToyMode.Aimless:
					wasrocket = false;
					motion.gravity = 10.0f;
					bag.follow_speed = 1;
					if (big != null)
						big.invisible = true;
					if (small != null)
						small.invisible = false;
					break;
				case ToyMode.Fly:
					bag.follow_speed = 6.0f;
					if (small != null)
						small.invisible = true;
					if (big != null)
						big.invisible = false;
					
					if (world.isserver == false && wasrocket == false)
						sound.play("sounds/boing.wav", motion.at);
					wasrocket = true;
					break;
				case ToyMode.Scared:
					bag.toymode = ToyMode.Fly;
					motion.speed_y = 6.0f;
					break;
			}
		}
		
		
		/// <summary>
		/// Time advances first, then behaviour may change the mode and target, glide_to steers, and
		/// simple_motion moves with factor 0.99. Body parts animate only when the creature is
		/// visible.
		/// </summary>
		private void springray_motion(float elap )
		{

			bag.tpassed += elap;

			
			do_behaviour(elap);
			
			if (bag.target != null)
			{
				glide_to(bag.target.vector3(), elap);
			}
			
			totelap += elap;
			
			
			simple_motion(elap, 0.99f);
			if (invisible)
				return;
		
			
			roartime += elap;
			 
			simple_body_parts(elap);
		}
	
	
		public override void redraw()
		{
			drawit();
		}

		public override void do_drops()
		{
			Motion dm = new Motion();
			dm.at = motion.at;
			dm.at_addy(2);
			drop_something("glider,fluorite,resurrection",10);
		}


		/// <summary>
		/// No steering happens while rising, so gliding only takes over on the way down, with
		/// gravity eased to 3. The direction comes from bag.headangle, and speed blends toward 20
		/// units along it: with elap 0.05 the new speed is 2% of that and 98% of the old.
		/// </summary>
		public void glide_to( Vector3 target, float elap)
		{
			target.Y = motion.at.Y;
			Vector3 vectogoal = target - motion.at;
			double gspeed = Math.Abs(motion.speed.Length);
			double glen =  Math.Abs (vectogoal.Length);

			vectogoal.Normalize();
			if (motion.speed.Y > 0 )
				return;

			motion.gravity = 3.0f;
			
			vectogoal = new Vector3((float)Math.Sin(bag.headangle),0.0f,(float)Math.Cos(bag.headangle));
			motion.set_uspeed(vectogoal * 20.0f);
			float follow = 0.4f;
			motion.speed = (motion.uspeed * elap * follow) + (motion.speed * (1.0f - elap * follow)) ;
		}
	}
	
	
	/// <summary>
	/// When empty, it eats a fluorite block within 3 units. When full, it latches onto a nearby
	/// duckbot and rides it for 10 seconds while enlarged. The server then spawns a copy of that
	/// creature and the clonebot empties again.
	/// </summary>
	public class Clonebot : Creature
	{
		
		public Clonebot(float size,  Motion m, bool invisible, Bag bag ) : base(m, invisible, bag)
		{
			radius = size/2.0f;
			hradius = radius;
			iscreature = true;
			collide = false;
			if (invisible == true)
				return;	
			
			drawit();
		}

		float clonetime = 0.0f;

		Bag chasing;

		/// <summary>
		/// Remembers whether drawit used the empty texture, so do_behaviour redraws once
		/// bag.isempty differs.
		/// </summary>
		bool wasempty;
		
		private void drawit()
		{
			float s = radius * 2;
			body.clear();
			body.cleanup();

			wasempty = bag.isempty;
		    body.offset = new Vector3(-radius*1.0f,0.0f,-radius*1.0f);
		    body.hinge = new Vector3(-radius,0.0f,-radius);
		
		   	if (bag.isempty)
				body.add_box(s,s,s, Mtexture.findadd("blocks/clonebot_empty.png"),drawnlight);
			else
				body.add_box(s,s,s, Mtexture.findadd("blocks/clonebot.png"),drawnlight);

		        
		}   
		
		
		public override void domotion(float elap, string whence)
		{
			clonebot_motion(elap);
		}
		

		
		void do_behaviour(float elap)
		{
			if (wasempty != bag.isempty)
				redraw();
		

			//look for crystals
			if (world.isserver)
			{
				if (bag.isempty == true)
				{
					// Searches run at most once a second. Both searches share lastdir, so after a
					// fluorite is eaten the duckbot search cannot run in the same call.
					if ((bag.tpassed - lastdir) > 1)
					{
						lastdir = bag.tpassed;

						Bag other = world.find_nearest_creature(bag, motion.at, "block_fluorite");
						// This return leaves do_behaviour entirely, skipping the client code and
						// the mode switch for this tick.
						if (other == null)
						    return;

						Vector3 diff = motion.at - other.motion.at;
						float len =  Math.Abs(diff.Length);
						if (len < 3.0f)
						{
							world.remove_bag_server(other, "dobehaviour");
							bag.isempty = false;
							bag.last_sent = 0;
						}
					}
				}

				if (bag.isempty == false)
				{
					if ((bag.tpassed - lastdir) > 1)
					{
						lastdir = bag.tpassed;

						Bag other = world.find_nearest_creature(bag, motion.at, "duckbot");
						if (other == null)
						    return;

						Vector3 diff = motion.at - other.motion.at;
						float len =  Math.Abs(diff.Length);
						if (len < 3.0f)
						{
							chasing = other;
							// The chase target reaches clients only as this text: "chasing"
							// followed by the bag's uid.
							bag.behaviour = String.Format("chasing {0}", other.uid);
							bag.last_sent = 0;
							Loger.log("Server is setting chasing bag to {0}",bag.behaviour);
						}				
					}
				}
			} // if world.isserver

			

			//client code
			if (world.isserver == false)
			{
				// The server clears behaviour when a clone finishes, so a client that is still
				// chasing sees the empty text, stops and plays the cloned sound.
				if (chasing != null && bag.behaviour.Length == 0)
				{
					chasing = null;
					motion.speed_x = 0;
					motion.speed_z = 0;
					motion.set_uspeed(new Vector3(0,0,0));
					sound.play("sounds/cloned.wav",motion.at);
				}


				if (chasing == null)
				{
					// Clients rebuild chasing by looking up the uid given as the second word.
					string [] words = bag.behaviour.string_words();

					if (words.Count() > 0)
						if ( words[0] == "chasing")
					    {
							string uid = words[1];
							chasing = world.bag_find(uid);
							Loger.log("do_behaviour, found uid to chase {0}",uid);
						}

				}
			}


			//do whats next.
			switch (bag.toymode)
			{
				case ToyMode.Aimless:
				// Aimless forces radius to 0.5 with a single redraw. Within 1.1 units of the
				// chased bag the clonebot switches to Fly.
				if (this.radius > 0.5f)
				{
					this.radius = 0.5f;
					redraw();
				}
					if (chasing != null)
					{
						Vector3 v = chasing.motion.at;
						bag.set_target_slow(new Vec3(v), "chaseit");
						bag.follow_speed =2.0f;

						Vector3 dist = motion.at - chasing.motion.at;
						float len =  Math.Abs (dist.Length);
						if (len < 1.1f)
						{
							bag.toymode = ToyMode.Fly;
							clonetime = 0.0f;

						}
					}
					break;
					
				
				case ToyMode.Fly:
					// Fly grows the radius to 2.0 once, then copies the chased bag's position and
					// speed every tick so the clonebot rides with it.
					if (this.radius < 0.6f)
					{
						this.radius = 2.0f;
						redraw ();
					}


					if (chasing != null)
					{
						bag.motion.at = new Vector3(chasing.motion.at);
						bag.motion.speed = new Vector3(chasing.motion.speed);
						clonetime += elap;

						// Only the server ends the clone, after 10 seconds of riding. State is
						// reset, a creature named by chasing.vname spawns where the clonebot
						// stands, and the chase is dropped.
						if (world.isserver == true && (clonetime > 10.0f))
						{
							bag.toymode = ToyMode.Aimless;
							clonetime = 0.0f;
							bag.behaviour = "";
							bag.isempty = true;
							bag.last_sent = 0;
							bag.target = null;
							radius = 0.5f;
							redraw();
							motion.speed_x = 0;
							motion.speed_z = 0;
							motion.uspeed= new Vector3(0,0,0);
							world.spawn_creature(motion.at, chasing.vname);		
							chasing = null;
						}
					}
					break;

				}
		}
		
		
		private void clonebot_motion(float elap )
		{
			bag.tpassed += elap;
			
			do_behaviour(elap);
			
			if (bag.target != null)
			{
				head_towards( bag.target.vector3());
			}
			
			motion.do_adjust();
			
			totelap += elap;
			
			simple_motion(elap);
			if (invisible)
				return;
		
			simple_body_parts(elap);
		}
	
	
		public override void redraw()
		{
			drawit();
		}

		public override void do_drops()
		{
			drop_something(standard_drops, 10);
		}

		
		/// <summary>
		/// Below 1.5 times follow_speed, the wanted speed is 2 times follow_speed toward the
		/// target; otherwise it is a small nudge of 0.03. Speed then moves 5% toward it per call,
		/// not scaled by elap; with follow_speed 2 and current speed 2, uspeed becomes 4 toward the
		/// target.
		/// </summary>
		public  void head_towards( Vector3 target)
		{
			Vector3 vectogoal = target - motion.at;
			double gspeed = Math.Abs(motion.speed.Length);
			double glen =  Math.Abs (vectogoal.Length);
			vectogoal.Normalize();
			if (gspeed < 1.5f * bag.follow_speed)
			{
				vectogoal.Normalize();
				motion.set_uspeed(vectogoal * 2.0f * bag.follow_speed);
			}
			else
			{
				motion.set_uspeed(vectogoal * 0.03f);
			}
			float follow = 0.05f;
			motion.speed = (motion.uspeed * follow) + (motion.speed * (1.0f - follow)) ;
				
		}



		/// <summary>
		/// Eases body.angle 10% per call toward the heading of the horizontal speed; a NaN heading
		/// counts as 0.
		/// </summary>
		private void wave_body_parts_delete(float elap)
		{
			if (doing_explode(elap))
					return;
			
			if (body == null)
				return ;						

			Vector3 j = new  Vector3(0,0,0);
			if (bag != null)
				if (bag.target != null)
				j = bag.target.vector3() - motion.at ;
			
			double delta = Math.Abs(j.Length);
			j.Normalize();
			
			double headangle = Math.Atan2(j.X,j.Z); 

			double moveangle = 0;

			if (motion.uspeed.X != 0)
				moveangle = Math.Atan2( motion.uspeed.X, motion.uspeed.Z); 
			
			movement_angle =   (float) Math.Atan2(motion.speed_x, motion.speed_z);
			
			if (float.IsNaN(movement_angle))
				movement_angle = 0;
				
			body.angle = ((9.0f * body.angle)/10.0f + (movement_angle/10.0f));
		}
		
	}

	
	public class Fishbot : Creature
	{

		public  Fishbot(float size,  Motion m, bool invisible, Bag bag ) : base(m, invisible, bag)
		{
			radius = size/2.0f;
			hradius = radius;
			isfish = true;
			iscreature = true;
			if (invisible == true)
				return;	
			
			drawit();
		}

		float roartime;

		/// <summary>
		/// Uses the fish1 texture while Aimless and fish2 in any other mode; the ball is raised by
		/// the radius.
		/// </summary>
		void drawit()
		{
			float s = radius * 2;
			body.clear();
			body.cleanup();
			body.offset = new Vector3(0.0f,radius,0.0f);
			if (bag.toymode == ToyMode.Aimless)
				body.add_ball(s/3.0f,s/2.0f,9, drawnlight, Mtexture.findadd("blocks/fish1.png"), Matrix4.Identity);
			else
				body.add_ball(s/3.0f,s/2.0f,9, drawnlight, Mtexture.findadd("blocks/fish2.png"), Matrix4.Identity);
			head = body;
		}   

		
		public override void domotion(float elap, string whence)
		{
			fishbot_motion(elap);
		}
		

		/// <summary>
		/// The target depth is the water surface minus 0, 1 or 2, taken from the integer part of
		/// abs(x + z) mod 3. At x + z = 7.6 that is 1, so with the surface at 10 the fish aims for
		/// 9, and from Y 8 with elap 0.1 its vertical speed grows by 0.5. Upward speed above 2 is
		/// damped by 1% per tick. Gravity is 1 under the surface and 10 above it.
		/// </summary>
		void water_bobbing(float elap)
		{
			int localhillyness = (int)Math.Abs(motion.at.X + motion.at.Z ) % 3;
			float slow = 0.99f;
			float accel = 5;
			float groundheight = ground_heightf(motion.at);
			float waterheight = world.chunks.find_groundf_water(motion.at);
			
			float balloonheight = motion.at.Y;
			float target = waterheight - localhillyness;
			float gap = target - balloonheight;
			
			if (target < groundheight)
				target = groundheight;

			Loger.log("water_bobbing: {0} watertop={1} bal={2} h={3} accel={4} ",groundheight,waterheight,target,balloonheight,gap);
			motion.speed_y += elap * gap * accel;
			if (motion.speed_y > 2.0f)
				motion.speed_y *= slow;
			
			motion.gravity = 1;
			if (balloonheight > waterheight)
				motion.gravity = 10;
			
		}
			

		
		private void fishbot_motion(float elap )
		{
			bag.tpassed += elap;
			
			// With no player found, the whole tick returns before any movement.
			if (enemy == null)
				enemy = world.find_nearest_player(motion.at);
			Player x = enemy;
			if (x == null)
				return ;
		
			if ( 		bag.ishostile)
			{
				creature_hitperson();
			}

			
			if (world.isserver)
			{
				if ((bag.tpassed - lastdir) > 4.0f )
				{
					
					// Every 4 seconds the server tries a random offset of -8 to 7 on X and Z; in
					// Fight the offset is instead 60% of the way to the enemy.
					Vector3 temp = new Vector3(Toy.rand.Next(16) - 8,0,Toy.rand.Next(16)-8);
					if (bag.toymode == ToyMode.Fight)
					{
						temp = enemy.motion.at;
						
						Vector3 v = temp - motion.at;
						v *= 0.6f;
						temp = v;
					}
					
					temp += motion.at;
					
					// A point that is not water is dropped without updating lastdir, so a new
					// point is tried on the next tick.
					if (Blockdb.iswater(world.chunks.get_blockid(temp)))
					{
						bag.set_target_slow( new Vec3(temp),"runaway");
						bag.follow_speed =1.8f;
						bag.last_sent = 0;
						lastdir = bag.tpassed;
					}
					
					
				}
			}

		
			water_bobbing(elap);
					
			switch (bag.toymode)
			{
				
				// Scared turns into a fight of about 9 seconds, with hostility, shield 0.9 and the
				// fish2 look, until the roartime check below calms it back to Aimless.
				case ToyMode.Scared:
					bag.toymode = ToyMode.Fight;
					bag.ishostile = true;
					bag.shield = 0.9f;
					sound.play("sounds/fish2.wav",motion.at);
					roartime = 0.0f;
					drawit();

				break;
			}
			
			motion.do_adjust();
			
			totelap += elap;

			if (bag.target != null)
			{
				Loger.log("fishbot: moving to target at={0} to={1}",motion.at,bag.target);
				// Setting lastdir to 0 counts the 4-second wait as already over once tpassed
				// exceeds 4, so a new target comes on the next server tick.
				if (simple_head_towards( bag.target.vector3()))
					lastdir = 0;
			}
			
			simple_motion(elap);
				
			
			roartime += elap;

			if (roartime > 9.0f)
			{
				bag.ishostile = false;
				bag.shield = 0.0f;
				sound.play("sounds/fish1.wav",motion.at);
				roartime = 0.0f;
				bag.toymode = ToyMode.Aimless;
				drawit();
			}
		
			simple_body_parts(elap);

		}
	
	
		public override void redraw()
		{
			drawit();
		}

		public override void do_drops()
		{
			Motion dm = new Motion();
			dm.at = motion.at;
			dm.at_addy(2);
			drop_something(standard_drops,10);
		}

	}

	
	public class Blackhole : Creature
	{
		
		/// <summary>
		/// Floats with zero gravity and no collision; the ball texture covers the full size.
		/// </summary>
		public  Blackhole(float size,  Motion m, bool invisible, Bag bag ) : base(m, invisible, bag)
		{
			radius = size/2.0f;
			hradius = radius;
			motion.gravity = 0;
			collide = false;
			iscreature = true;
			if (invisible == true)
				return;	
			
			drawit();

		}


		float roartime;
		
		void drawit()
		{
			float s = radius * 2;
			body.clear();
			body.cleanup();
			body.add_ball(s,s,9, drawnlight, Mtexture.findadd("blocks/blackhole.png"), Matrix4.Identity);
			head = body;
		}   
		
		
		public override void domotion(float elap, string whence)
		{
			if (body == null)
				drawit();

			black_motion(elap);
		}
	


	private void black_motion(float elap )
		{
			// guaranteed no gravity.
			motion.gravity = 0;


			bag.tpassed += elap;
					
			motion.do_adjust();
			
			totelap += elap;
			
			simple_motion(elap);
			if (invisible)
				return;
		
			roartime += elap;
			
			
			// Plays the quack sound every 9 seconds of visible time.
			if (roartime > 9.0f)
			{
				sound.play("sounds/duck_quack.wav",motion.at);
				roartime = 0.0f;
			}
			
			simple_body_parts(elap);
		}
	
	
		public override void redraw()
		{
			drawit();
		}

		public override void do_drops()
		{
			Motion dm = new Motion();
			dm.at = motion.at;
			dm.at_addy(2);
			drop_something("blackhole",10);
		}

	}
	
	public class Alienbot : Creature
	{

		public  Alienbot(float size,  Motion m, bool invisible, Bag bag ) : base(m, invisible, bag)
		{
			radius = size/2.0f;
			hradius = radius;

			iscreature = true;
			
			bag.ishostile = true;
			
			if (invisible == true)
				return;
			
			drawit();
		}

		float roartime;
		private bool wasrocket;
		private Bpart flame;
		
		/// <summary>
		/// The flame flower hangs below the box and the alienbot.png ball sits on top as the head;
		/// flame visibility follows the mode.
		/// </summary>
		void drawit()
		{
			float s = radius * 2 ;
			body.clear();
			body.cleanup();
		    body.offset = new Vector3(-radius*1.0f,0.0f,-radius*1.0f);
		    body.hinge = new Vector3(-radius,0.0f,-radius);
		    body.axis2 = new Vector3(1,0,0);

		    body.add_box(s,s,s ,
		    			Mtexture.findadd("blocks/and.png"), 
			    		drawnlight);

		    Bpart bigcoil = new Bpart(body,drawnlight);
		    bigcoil.offset = new Vector3(0.0f,-s,0.0f);
		    bigcoil.add_flower(s,new DayLight(1.0f,1.0f) , Mtexture.findadd("blocks/duck_flame.png"));
		    this.flame = bigcoil;
		    body.parts_add(bigcoil);		

		    Bpart texas = new Bpart(body,drawnlight);
		
			texas.add_ball(s/3.0f ,s/2.0f,9, drawnlight, Mtexture.findadd("blocks/alienbot.png"), Matrix4.Identity);
			body.parts_add(texas);
			head = texas;
			texas.offset = new Vector3(s*0.5f,s*(1.25f),s*0.5f);
			
		}   
		
		
		public override void domotion(float elap, string whence)
		{
			if (body == null)
				drawit();
			
			
			alien_motion(elap);
		}
		


		void do_behaviour(float elap)
		{
			switch (bag.toymode)
			{
				case ToyMode.Aimless:
					if (flame != null)
						flame.invisible = true;
					wasrocket = false;
					break;
				case ToyMode.Fly:
					if (flame != null)
						flame.invisible = false;
					if (world.isserver == false && wasrocket == false)
						sound.play("sounds/rocket.wav",motion.at);
					wasrocket = true;
					break;
				default:
					bag.toymode = ToyMode.Aimless;
					break;
			}
			
			// Every 3 seconds, while an enemy exists, the server toggles modes: Aimless launches
			// toward the enemy and Fly cuts thrust. tpassed is reset here, which is what makes the
			// interval repeat.
			if (world.isserver && bag.tpassed > 3.0f)
			{
				if (enemy != null)
				{
					if (bag.toymode == ToyMode.Aimless)
					{
						//aimless; 
						//pick a new enemy to fly towards
						
						Vector3 target = enemy.motion.at;
						
						Vector3 flydir = target - motion.at;
						
						if (flame != null)
							flame.invisible = false;
						
						bag.toymode = ToyMode.Fly;
						
						flydir.Normalize();
						// Thrust is the unit direction to the enemy times a random 3 to 14, minus
						// three times the current speed; alien_motion then adds a tenth of it per
						// second.
						flydir *= (Toy.rand.Next(3,15)); // Rocket Power!
						flydir -= 3.0f * motion.speed; // acceleration.
						
						motion.set_uspeed(flydir);
						bag.toymode = ToyMode.Fly;
						
					}
					else
					{
						bag.toymode = ToyMode.Aimless;
						motion.set_uspeed(new Vector3(0,0,0));
						if (flame != null)
							flame.invisible = true;

					}
				
					bag.tpassed = 0;
					bag.last_sent = 0;

				
				}
			}//if world ishost
		}

		
		
		
		private void alien_motion(float elap )
		{
			bag.tpassed += elap;
			
			if (enemy == null)
				enemy = world.find_nearest_player(motion.at);
			
			do_behaviour(elap);

			motion.do_adjust();			
			motion.speed += motion.uspeed * elap * 0.1f;
			
			totelap += elap;
			
			Loger.log("alient motion bag {0}",bag.ishostile);
			creature_hitperson();
		
			
			motion.do_adjust();
			
					
			move_xz (motion, elap, 0F);
			// Gravity is zeroed on every tick right before move_gravity runs.
			motion.gravity  = 0;
			move_gravity (elap);

			if (invisible)
				return;
		
			roartime += elap;
			
			
			if (roartime > 9.0f)
			{
				sound.play("sounds/duck_quack.wav",motion.at);
				roartime = 0.0f;
			}
			
			
			alien_body_parts(elap);
		}
		
		/// <summary>
		/// Yaw comes from uspeed's X and Z, and pitch from -Y against the horizontal length plus
		/// π/2, each eased 10% per call. A uspeed shorter than 0.1 is replaced by straight up,
		/// giving pitch atan2(-1, 0) + π/2 = 0.
		/// </summary>
		public void alien_body_parts(float elap)
		{
			if (doing_explode(elap))
				return;
			
			if (body == null)
				return ;						
			if (head == null)
				return ;						
			
			Vector3 j = motion.uspeed;
			if (Math.Abs(j.Length) < 0.1f)
				j = new Vector3(0.0f,1.0f,0.0f);
			
			double moveangle_y = 0.0;
			
			
			double moveangle = 0.0;
			
			
			movement_angle =   (float) Math.Atan2(j.X, j.Z);
			float moveangle_y2 =  (float) Math.Atan2(-j.Y, j.Z);

			moveangle = Math.Atan2( j.X, j.Z); 
			double a3 = Math.Atan2(-j.Y,Math.Sqrt((j.X*j.X)+(j.Z*j.Z)));
			
		
			movement_angle = (float)moveangle;
			moveangle_y2 = (float)a3;

			moveangle_y2 += (float)Math.PI/2;
			
			body.angle   = ((9.0f * body.angle)/10.0f + (movement_angle/10.0f));
			body.angle2   = ((9.0f * body.angle2)/10.0f + (moveangle_y2/10.0f));
		}
		
	


	
		public override void redraw()
		{
			drawit();
		}

		public override void do_drops()
		{
			Motion dm = new Motion();
			dm.at = motion.at;
			dm.at_addy(2);
			drop_something(standard_drops,10);
		}
		
	}

}
