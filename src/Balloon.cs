/*
 * Floating creature that hovers above the ground and chases the nearest player, or runs to random
 * points when scared. While close to its target it inflates step by step until it pops.
 * balloon_motion drives each domotion call: it picks the target, calls float_motion for bobbing
 * and movement, then grows or shrinks rscale and calls redraw. redraw rebuilds the mesh at
 * modelscale*rscale.
 */
using System;
using OpenTK;
using balls.obj;

namespace balls
{
    public class Balloon : Creature
    {
        /// <summary>
        /// Current heading in radians, used for body.angle and for the direction of movement
        /// bursts. The blend in balloon_motion never lowers it except by the 2π wrap, so it stays
        /// within 0..2π.
        /// </summary>
        float bangle;
        /// <summary>
        /// bag.tpassed at the last pump. After a burst it is pushed 5 s into the future, which
        /// pauses pumping.
        /// </summary>
        float lastpump;
        OModel model;
        /// <summary>
        /// Inflation factor: multiplied by 1.1 per pump near the target and by 0.9 per call while
        /// away. It feeds the mesh scale in drawit.
        /// </summary>
        float rscale = 1;
        float modelscale = 0.6f;

        /// <summary>
        /// Invisible instances only get their radius set; the mesh is built only for visible ones.
        /// </summary>
        public Balloon(float size,Motion m, bool invisible, Bag bag)
            : base(m, invisible, bag)
        {
            radius = size / 2;
            hradius = radius;
            iscreature = true;
            if (invisible) return;

            drawit();
        }

        void drawit()
        {
            // Final mesh scale. For example, after three pumps rscale is 1.331, giving 0.6*1.331 ≈
            // 0.80.
            float sa = modelscale * rscale;
            Loger.log("baloon redraw scale={0}", sa);
            // bodyonly is recreated on every call and attached to body at the end, after
            // body.cleanup() has run.
            bodyonly = new Bpart(body, drawnlight);
            body.cleanup();

            if (!world.isserver)
            {

                // The obj file is read once per instance and reused on later redraws; the server
                // never loads it.
                if (model == null)
                model = ReadObj.read_static("models/balloon.obj", 1f, Blockid.Balloon, 1.0);

                body.add_frommodel(model, drawnlight, sa);
                    
            }

             body.offset = new Vector3(0, -radius * 0.9f, 0);
             
               body.axis2 = new Vector3(0, 0, 1);

            body.parts_add(bodyonly);
        }
        public override void domotion(float elap,string whence)
        {
            balloon_motion(elap);
        }
        void float_motion(float elap)
        {
            // Keeps the balloon between 1.5 and 7 units above the ground. h is measured from 1.5
            // above ground, so h=0 is the resting height and 5.5 the ceiling.
            float hr = ground_heightf(motion.at);

            float waterlevel = 0.95f;
            float h = motion.at.Y - hr - 1.5f; // the 1.5 is how high to float the baloon off the ground
            // balloon_motion sets gravity to -1.6, so this adds 1.6*elap per call and the balloon
            // drifts upward.
            motion.speed_y -= motion.gravity * elap;
            // Above the ceiling vertical speed is mirrored. A balloon that was falling faster than
            // 0.3 would then shoot up, so it is sent down at 1.1 instead: speed_y -0.5 becomes
            // 0.5, then -1.1.
            if (h > 5.5f)
            {
                motion.speed_y = -motion.speed_y;
                if (motion.speed_y > 0.3f)
                    motion.speed_y = -1.1f;
            }
            // Below float height it is lifted straight back to h=0 and its vertical motion stops.
            if (h < 0)
            {
                move(new Vector3(0, -h, 0));
                h = 0;
                motion.speed_y = 0;
            }

            // This damping is applied per call and is not scaled by elap.
            motion.speed_x = motion.speed_x * waterlevel;
            motion.speed_z = motion.speed_z * waterlevel;

            // do the moving
            Vector3 del = Vector3.Multiply(motion.speed, elap);
            move(del);
        }
        /// <summary>
        /// With no player found, the method returns before anything happens, not even floating. The
        /// nearest player is looked up only while enemy is null and is then kept.
        /// </summary>
        void balloon_motion(float elap)
        {
            bag.tpassed += elap;
            if (enemy == null )
            {
                enemy = world.find_nearest_player(motion.at);
            }
            Player pl = enemy;
            if (pl == null)
                return;

            // Scared balloons pick a new random point every 4 s (X and Z in 0..2999). They turn
            // Aimless once the player is over 30 away. Both decisions are made only on the server.
            if (bag.toymode == ToyMode.Scared)
            {
                if (world.isserver)
                {
                    if (bag.tpassed - lastdir > 4)
                    {
                        lastdir = bag.tpassed;
                        Vector3 v1 = new Vector3(Toy.rand.Next(3000), motion.at.Y, Toy.rand.Next(3000));
                        bag.set_target_slow(new Vec3(v1), "runaway");
                        Loger.log("balloon scared: {0} {1} SETTING TARGET  ", world.isserver, bag.target);
                        bag.last_sent = 0;
                    }

                    Vector3 dxx = enemy.motion.at - motion.at;
                    if (dxx.Length > 30)
                    {
                        bag.toymode = ToyMode.Aimless;
                        bag.last_sent = 0;
                    }
                }
            }
            else
            {
                // Every mode other than Scared, Aimless included, follows the player directly.
                bag.set_target_slow(new Vec3(pl.motion.at), "behaviour_Follow_balloon"); // set target to the player
            }

            motion.do_adjust();

            totelap += elap;

            motion.gravity = -1.6f;

            float_motion(elap);
            Vector3 diff = bag.target.vector3() - motion.at;

            // Outside Scared mode, a target more than 25 away ends the call here: no inflating,
            // deflating, bursting or turning.
            if (bag.toymode != ToyMode.Scared)
            {
                if (Math.Abs(diff.Length) > 25)
                    return;
            }

            // Within 8 units the balloon pumps 10% every 0.5 s. From rscale 1, 1.1^8 ≈ 2.14 is the
            // first value above 2, so the eighth pump bursts it, about 4 s after arriving.
            if (Math.Abs(diff.Length) < 8)
            {
                // close to target then make sound
                if (bag.tpassed - lastpump > 0.5)
                {
                    lastpump = bag.tpassed;
                    sound.play("sounds/pump.wav", motion.at);
                    rscale *= 1.1f;
                    redraw();
                    if (rscale > 2.0f) // burst?
                    {
                        // Only the server kills the balloon and slaps the player, using diff as
                        // the hit direction.
                        if (world.isserver)
                        {
                            this.kill(true);
                            pl.hit(0.2f, diff, Hit.slap, bag);
                        }
                        
                        // With lastpump 5 s ahead, the next pump needs 5.5 s more of tpassed.
                        lastpump = bag.tpassed + 5;
                    }
                }
            }
            else
            {
                // Away from the target it shrinks 10% per call while above 1, so it can end
                // slightly below 1 (1.05 becomes 0.945).
                if (rscale > 1)
                {
                    rscale *= 0.9f;
                    redraw();
                }
            }

            double dd = Math.Abs(diff.Length);

            if (Math.Abs(diff.Length) < 6)
            {
                // the brakes
                motion.speed *= 0.95f;
            }
            
            // Beyond 7 units, a nearly stopped balloon (horizontal speed under 0.5) gets a kick of
            // 6 along its heading bangle, not straight at the target. Scared doubles the kick to
            // 12.
            if (Math.Abs(diff.Length) > 7)
            {
                diff.Normalize();
                Vector3 burst = new Vector3((float)Math.Sin(bangle), 0, (float)Math.Cos(bangle));
                burst *= 6;
                
                if (Math.Sqrt(Math.Pow(motion.speed.X, 2) + Math.Pow(motion.speed.Z, 2)) < 0.5)
                {


                    if (bag.toymode == ToyMode.Scared)
                        burst *= 2;

                    motion.speed  += burst;
                    Loger.log("balloon burst {0} {1}", world.isserver, motion.speed);
                    if (body != null)
                        sound.play("sounds/fart.wav", motion.at);
                }
            }
            
            float want = 0;
            // Steering runs only while tpassed modulo 7 is above 1, i.e. 6 of every 7 seconds.
            if (bag.tpassed % 7 > 1)
            {

                want = (float)Math.Atan2(diff.X, diff.Z);
                float c = bangle;

                // want is lifted above the current angle so the blend always turns in the
                // increasing direction. For example, bangle 6.0 and want 0.2 gives want 6.48 and
                // bangle (6.48 + 6.0*39)/40 ≈ 6.01.
                if (c > want) want += (float)(Math.PI * 2);

                bangle = (want + c * 39) / 40;

                if (bangle > Math.PI * 2)
                    bangle -= (float)(Math.PI * 2);
            }
            body.angle = bangle;
            
            if (invisible) return;
        }

        public override void redraw()
        {
            drawit();
        }
        /// <summary>
        /// Drops from standard_drops, passing 10 to drop_something.
        /// </summary>
        public override void do_drops()
        {
            Motion mm = new Motion();
            mm.at = motion.at;
            mm.at_addy(2.0f);
            drop_something(standard_drops,10);
        }

        /// <summary>
        /// Replaces the balloon with a TDead particle using the same model at half inflation (scale
        /// 0.6*0.5 = 0.3). It is thrown with X and Z speed in -2..1.98 and Y in 0..5.98, under
        /// gravity 19.6.
        /// </summary>
        public override void explode()
        {
            sound.stop("explode");
            Motion mm;
            Random ss = new Random();
            bool s1 = false;

            mm = new Motion();
            mm.gravity = 9.8f * 2;

            mm.at = new Vector3(motion.at);
            mm.speed = new Vector3((ss.Next(200) / 50f) - 2, (ss.Next(300) / 50f), (ss.Next(200) / 50f) - 2);

            rscale = 0.5f;
            TDead dead = new TDead("models/balloon.obj", "blocks/balloon.png", mm,world, modelscale*rscale);
            Reality.particles_add(dead);


            if (!s1)
            {
                s1 = true;
                dead.sound.play("sounds/popping.wav", motion.at);
            }



        }

  
    }
}
