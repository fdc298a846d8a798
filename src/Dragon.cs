/*
 * Hostile flying creature built from wedge and hexagon parts, with flapping wings, swinging legs
 * and a head that turns toward its target. dragon_domotion drives each domotion call. On the
 * invisible instance it advances a once-per-second mode machine that sets bag.target and
 * target_speed, aims the head and breathes fireballs while fighting. Visible instances animate the
 * parts and roar. State is shared through the bag (target, toymode, headangle) and the arm and leg
 * phase angles, and baby dragons rebuild their mesh every call so size follows age.
 */
using System;
using OpenTK;

namespace balls
{
    public class Dragon : Creature
    {
        
        /// <summary>
        /// Time since the last fireball; shots are at least 0.1 s apart.
        /// </summary>
        float firetime;
        /// <summary>
        /// Position within the 4 s fire cycle; fireballs are sent only in its first second.
        /// </summary>
        float firelen;
        float roartime;
        /// <summary>
        /// Set once the fire sound plays, so it sounds once per cycle.
        /// </summary>
        bool done_sound = false;
        /// <summary>
        /// Ticks of do_mode_tick (one per second) since the last wander target was picked; compared
        /// with modeat.
        /// </summary>
        int tmode;
        /// <summary>
        /// Wander interval in ticks, re-rolled to 5..24 whenever a wander target is chosen. It
        /// starts at 0, so the first check picks one at once.
        /// </summary>
        int modeat;
        /// <summary>
        /// Accumulates elap so the mode logic runs once per second.
        /// </summary>
        float ttick;

        public Dragon(float size, Motion m, bool invisible, Bag bag)
            : base(m,invisible,bag)
        {
            toyname = "dragon";
            this.size = size;
            iscreature = true;
            bag.ishostile = true;
            if (invisible) return;
            
            drawit();
        }
     
        void drawit()
        {
            // A baby's size is its age in minutes plus 0.1, capped at 1. For example, 30 s gives
            // 0.6 and legspeed 1/0.6 ≈ 1.67, so smaller dragons step faster.
            if (bag.isbaby)
            {
                
                double totsec = (DateTime.UtcNow - this.created).TotalSeconds;
                this.size = (float)(totsec/60)+0.1f;
                if (this.size > 1)  this.size = 1;
                this.legspeed = 1f / this.size; 
            }
            this.radius = size*1.4f ;
            body.clear();
            body.cleanup();
            body.add_scale = size;
            body.light = drawnlight;
            // The torso is kept as bodyonly so the breathing scale in dragon_wave_body_parts
            // applies to it alone.
            Bpart p1 = body.add();
            p1.add_wedge(0.5f, 0.5f, 0.7f, 1.0f, 1.0f, Tlist.get(Tname.dragon_body), new Vector3(0, 0, 0));
             p1.add_wedge(0.7f, 1.0f, 0.5f, 0.5f, 1.0f, Tlist.get(Tname.dragon_body), new Vector3(0, 0, 1));
            bodyonly = p1;

            // tail
            p1 = body.add();
            p1.add_wedge(0.1f, 0.1f, 0.5f, 0.5f, 3, Tlist.get(Tname.dragon_body), new Vector3(0, 0, -3));

            // head
            p1 = body.add();
            p1.add_wedge(0.5f, 0.25f, 0.5f, 0.15f, 1, Tlist.get(Tname.dragon_body), new Vector3(0, 0, 2));
              p1.add_wedge(0.5f, 0.6f, 0.5f, 0.25f, 1, Tlist.get(Tname.dragon_head), new Vector3(0, 0.25f, 2));
            head = p1;
            head.hinge = new Vector3(0, 0, -2*size);
            // arms
            // legs
            for (int i = 0; i < 2; i++)
            {
                // dd mirrors each side: +1 for i=0, -1 for i=1.
                int dd = 1;
                if (i == 1) dd = -1;

                // Wing part: arms[i] turns about Z, driven by armangle.
                p1 = body.add();
                p1.axis = new Vector3(0, 0, 1f);
                this.arms[i] = p1;
                Matrix4 mt = Matrix4.CreateTranslation(new Vector3(dd * 1.5f*size, 0, 0));
                mt *= Matrix4.CreateRotationY(0f);
                p1.add_wedge(3f, 0.1f, 0.1f, 0.1f, 2, Tname.dragon_wing, mt);
                mt = Matrix4.CreateTranslation(new Vector3(0.5f * dd * size, 0, 0));
                mt *= Matrix4.CreateRotationY(0f);
                p1.add_wedge(1f, 0.1f, 1f, 0.1f, 1, Tname.dragon_wing, mt);


                // Leg part placed 1.5*size forward, turning about X and driven by legangle. It has
                // three hexagon segments stepping downward.
                p1 = body.add();
                p1.offset = new Vector3(0, 0, 1.5f*size);
                p1.axis = new Vector3(1, 0, 0);
                p1.add_hexagon(0.18f, 0.8f,Tname.dragon_body, new Vector3(dd * 0.2f, 0f, 0), 0, (float)(Math.PI * 1.2));
                p1.add_hexagon(0.10f, 0.7f, Tname.dragon_body, new Vector3(dd * 0.2f, -0.6f, -0.4f), 0, (float)(Math.PI * 0.8));
                p1.add_hexagon(0.14f, 0.7f, Tname.dragon_body, new Vector3(dd * 0.2f, -1.3f, 0.0f), 0, (float)(Math.PI * 0.5));
                legs[i] = p1;
            }
        }

        public override void  domotion(float elap, string whence)
        {
            ticker++;
                dragon_domotion(elap);
        }

        /// <summary>
        /// Visible baby dragons redraw each call to show growth. Everything after that runs only on
        /// the invisible instance, once per second of accumulated elap.
        /// </summary>
        void do_mode_tick(float elap)
        {
            if (bag.isbaby && !invisible)
                redraw();

            if (!invisible) return;

            ttick  += elap;
            if (ttick < 1) return;
            ttick = 0;
            tmode += 1;
            Loger.log("TOYMODE {0}", bag.toymode);
            
            // enemy is found once and kept; with no player, modes are not updated.
            if (enemy == null) enemy = world.find_nearest_player(motion.at);
            if (enemy == null) return;

            Vector3 diff = enemy.motion.at - motion.at;

            switch (bag.toymode)
            {

                case ToyMode.Follow:
                    // Follow: beyond 20 units it heads to the player at speed 0.3. Closer, it
                    // wanders to a nearby point every modeat ticks.
                    if (Math.Abs(diff.Length) > 20)
                    {
                        bag.set_target(new Vec3(enemy.motion.at), "mode_tick");
                        target_speed = 0.3f;
                    }
                    else
                    {
                        if (tmode >= modeat)
                        {
                            bag.set_target(new Vec3(motion.at), "mode_tick2");
                            // Toy.rand.Next(1, 20) gives 1..19, so each offset is -9..9.
                            bag.target.X += Toy.rand.Next(1, 20) - 10;
                            bag.target.Z += Toy.rand.Next(1, 20) - 10;
                            target_speed = 0.3f;
                            modeat = Toy.rand.Next(5, 25);
                            tmode = 0;
                        }
                    }


                    break;

                case ToyMode.Aimless:
                    // Aimless switches to Fight as soon as the player is within 20.
                    if (Math.Abs(diff.Length) < 20)
                    {
                        bag.toymode = ToyMode.Fight;
                    }
                    else
                    {


                        if (tmode >= modeat)
                        {
                            bag.set_target(new Vec3(motion.at), "mode_tick3");
                            bag.target.X += Toy.rand.Next(1, 20) - 10;
                            bag.target.Z += Toy.rand.Next(1, 20) - 10;
                            target_speed = 0.3f;

                            modeat = Toy.rand.Next(5, 25);
                            tmode = 0;
                        }
                    }

                    break;

                // Fight chases the player; beyond 20 it targets its own position and goes Aimless.
                // Otherwise each tick has a 1 in 5 chance (Next(1,6) gives 1..5) of a 2.0 speed
                // dash, else 0.6.
                case ToyMode.Fight:
                    bag.set_target(new Vec3(enemy.motion.at),"mode_fight");
                    if (Math.Abs(diff.Length) > 20)
                    {
                        bag.set_target(new Vec3(motion.at), "modefight2");
                        bag.toymode = ToyMode.Aimless;
                    }
                    else
                    {
                        if (Toy.rand.Next(1,6) == 3)
                            target_speed = 2.0f;  
                        else
                        target_speed = 0.6f; // don't want to go too crazy with the breath of fire
                    }
                    break;

                // Frisky seeks the nearest creature with the same vname. Within 3 units a new one
                // of that kind is created here, and both switch to Follow.
                case ToyMode.Frisky:
                    {

                        target_speed = 0.8f;
                        Bag ll = world.find_nearest_creature(this.bag, motion.at, bag.vname);
                        if (ll != null)
                            bag.set_target(new Vec3(ll.motion.at), "frisky");
                        diff = bag.target.vector3() - motion.at;
                        if (Math.Abs(diff.Length) < 3)
                        {
                            Motion mm = new Motion();
                            mm.at = motion.at;


                            ll = world.create_thing_send(mm, bag.vname, true, false);
                            ll.toymode = ToyMode.Follow;
                            bag.toymode = ToyMode.Follow;
                        }
                    }
                    break;
            }

        }
        void do_mode_every(float elap)
        {
            
            if (!invisible) return;
            

            switch (bag.toymode)
            {

                case ToyMode.Aimless:
                    break;

                case ToyMode.Scared:
                    break;

                case ToyMode.Follow:
                    break;

                case ToyMode.Fight:
                    break;

                case ToyMode.Frisky:
                    break;

                case ToyMode.Stay:
                    break;
            }

        }
        void dragon_domotion(float elap)
        {
        
            // Phase angles advance with speed, so a still dragon stops flapping. They snap back to
            // 0 once past 2π.
            bag.tpassed += elap;
            ttotal += elap;
            armangle += 3 * elap * Math.Abs(motion.speed.Length);
            legangle += 2 * legspeed * elap * Math.Abs(motion.speed.Length);
            if (armangle > Math.PI * 2) armangle = 0;
            if (legangle > Math.PI * 2) legangle = 0;

            // Mode logic and fly_motion run before the target check, so movement continues with no
            // target.
            do_mode_tick(elap);
            do_mode_every(elap);
            fly_motion(elap);
            if (bag == null) return;
            if (bag.target == null)
            {
                return;
            }

                // Only the invisible instance steers and breathes fire. move_head runs for both,
                // so headangle is smoothed everywhere.
                if (invisible)
                    head_towards_target(bag.target.vector3());

            if (invisible && bag.toymode == ToyMode.Fight)
                    breath_fire_server(elap);

                move_head(elap);
            
            // Visible instances also animate their parts and roar every 9 s.
            if (invisible) return;

            dragon_wave_body_parts(elap);
            roartime += elap;

            if (roartime > 9)
            {
                sound.play("sounds/dragon_roar.wav", motion.at);
                roartime = 0;
            }

            
        }
        /// <summary>
        /// Fires in bursts: firelen loops every 4 s and shots go out only while it is at most 1 s.
        /// With one shot per 0.1 s of firetime, that is about ten fireballs per burst.
        /// </summary>
        void breath_fire_server(float elap)
        {

            // Atan2(x, z) means sin gives the X part and cos the Z part, which is why dz is added
            // to X below.
            float angle = (float)Math.Atan2(motion.speed_x, motion.speed_z);
            firetime += elap;
            firelen += elap;
            if (firelen > 4)
            {
                firelen = 0;
                done_sound = false;
            }
            if (firelen > 1)
                return;
            if (firetime < 0.1) return;

            firetime = 0;

            Vector3 fireat = motion.at;           
            fireat.Y = fireat.Y + 0;
            float dx = (float)Math.Cos(angle);
            float dz = (float)Math.Sin(angle);

            // The muzzle is 2 units ahead along the body heading, then 1 unit along the head
            // direction (heading plus bag.headangle).
            fireat.X = fireat.X + dz * 2;
            fireat.Z = fireat.Z + dx * 2;

            dx = (float)Math.Cos(angle+bag.headangle);
            dz = (float)Math.Sin(angle+bag.headangle);

            fireat.X = fireat.X + dz * (1f);
            fireat.Z = fireat.Z + dx * (1f);

            // Jitter is 0.2*(r - 1) with r in 0..0.999, so each axis shifts by -0.2 up to just
            // under 0.
            fireat.X += 0.2f * ((Toy.rand.Next(1000) / 1000.0f) - 1.0f);
            fireat.Y += 0.2f * ((Toy.rand.Next(1000) / 1000.0f) - 1.0f);
            fireat.Z += 0.2f * ((Toy.rand.Next(1000) / 1000.0f) - 1.0f);

            if (!done_sound)
                sound.play("sounds/fire_send.wav", fireat);
            done_sound = true;


            // Aims 1 unit above the target. If that point lies behind the direction of travel
            // (negative dot product), no fireball is sent, though the sound may already have
            // played.
            Vector3 aimfor = bag.target.vector3() + new Vector3(0, 1, 0) - fireat;
            if (Vector3.Dot(aimfor, motion.speed) < 0)
            {
                return;
            }


                Motion mm = new Motion();
                mm.gravity = 0f;
                mm.at = fireat;
                aimfor.Normalize();
                // Horizontal direction comes from the head and vertical from the normalised aim,
                // times 4. Gravity is off, so the fireball flies straight.
                mm.speed = new Vector3(dz, aimfor.Y, dx) *4;
                world.create_thing_send(mm, "fireball", false, false);
            

        }
        void breath_fire_notused(float elap)
        {
           
  
        }
        public override void redraw()
        {
            drawit();
        }
        public override void explode()
        {
            normal_explode();
        }
   
        /// <summary>
        /// Eases bag.headangle 1/80 of the way per call toward the target's bearing relative to the
        /// movement heading, clamped to ±π/3. For example, from 0 with a relative bearing of 0.8 it
        /// becomes 0.01.
        /// </summary>
        void move_head(float elap)
        {
            Vector3 want = bag.target.vector3() - motion.at;
            float headangle = bag.headangle;
            
          
            // a is relative to the body
             float aa = (float)Math.Atan2(want.X, want.Z);
            float thisspeed = (float)Math.Atan2(motion.speed_x, motion.speed_z);

            // how does head relate to body


            aa = aa - thisspeed;
                bag.headangle = (aa + headangle*79) / 80;
            if (bag.headangle > (float)(Math.PI*1.0/3.0)) bag.headangle = (float)(Math.PI / 3.0);
            if (bag.headangle < -(float)(Math.PI * 1.0 / 3.0)) bag.headangle = -(float)(Math.PI / 3.0);
            
        }
        /// <summary>
        /// Skipped while an explosion runs. The body turns 1/10 of the way per call toward the
        /// movement heading and the head copies bag.headangle. The torso gets a breathing scale and
        /// the whole body a sideways sway, both from Glib.time_to_swing on ttotal.
        /// </summary>
        void dragon_wave_body_parts(float elap)
        {


            if (doing_explode(elap))
                return;
           
            if (bag.target == null) return;

            Vector3 want = bag.target.vector3() - motion.at;

            float a = 0;

            want.Normalize();
            a = (float)Math.Atan2(want.X, want.Z);

            movement_angle = (float)Math.Atan2(motion.speed_x, motion.speed_z);
            body.angle =  ((body.angle*9) + (movement_angle))/10;
            float thisspeed = head.angle;

            a = a - body.angle;

            // a is relative to the body
            head.angle = bag.headangle;

            Matrix4 mm = Matrix4.CreateScale(1f + Glib.time_to_swing(ttotal*1.5f, 2.0f) / 50.0f);
            bodyonly.misc = mm;

            mm = Matrix4.Mult(Matrix4.Identity, Matrix4.CreateTranslation(new Vector3((Glib.time_to_swing(ttotal*1.3f, 3.0f) - 1.5f)*0.05f, 0, 0)));
            body.misc = mm;



            for (int i = 0; i < 2; i++)
            {
                // armangle is folded into a triangle wave over 0..π, scaled by 0.3 and negated for
                // the second wing, so the wings flap as mirror images.
                float aa = armangle;
                if (aa > Math.PI)
                    aa = (float)(Math.PI * 2 - aa);
                aa = aa*0.3f;
                if (i == 1)
                    aa = -aa;
                arms[i].angle = aa;

          float ll = legangle;
                if (ll > Math.PI)
                    ll = (float)(Math.PI * 2 - ll);

                // The second leg uses π minus the folded angle, putting it out of step with the
                // first. For example, legangle 1 gives 0.3 and (π-1)*0.3 ≈ 0.64.
                if (i == 1) 
                    ll = (float)(Math.PI - ll);

                legs[i].angle = (float)(ll * 0.3);
            }


        }
    }
}
