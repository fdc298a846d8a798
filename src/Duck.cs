/*
 * Cube-bodied duck that wanders, flees a nearby player and sometimes rockets upward with a visible
 * flame. duck_motion drives each domotion call. do_behaviour lets the server pick a new target
 * every 3 s through do_random_target and applies the current mode's gravity, follow speed and
 * flame visibility. The head then turns toward bag.target, and the shared simple_motion and
 * simple_body_parts move and animate the duck. Visible instances quack every 9 s.
 */
using System;
using OpenTK;

namespace balls
{
    public class Duck : Creature
    {

        float roartime;
        /// <summary>
        /// True while in Fly mode, so the rocket sound plays once per flight.
        /// </summary>
        bool wasrocket = false;
        /// <summary>
        /// Flame part under the body, shown only while flying.
        /// </summary>
        Bpart flame = null;

        public Duck(float size, Motion m, bool invisible, Bag bag)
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
            float d = radius * 2;
            body.clear();
            body.cleanup();

            // Shifts the d-sided box back by half its width in X and Z.
            body.offset = new Vector3(-radius * 1, 0, -radius * 1);
            body.hinge = new Vector3(-radius, 0, -radius);

            body.add_box(d, d, d, Mtexture.findadd("blocks/duck_skin.png"), drawnlight);
            Bpart p1 = new Bpart(body, drawnlight);
            // The flame sits one body height below the body.
            p1.offset = new Vector3(0, -d, 0);
            p1.add_flower(d, new DayLight(1, 1), Mtexture.findadd("blocks/duck_flame.png"));
            flame = p1;
            body.parts_add(p1);


            p1 = new Bpart(body, drawnlight);
            p1.add_ball(d / 3, d / 2, 9, drawnlight, Mtexture.findadd("blocks/duck_face.png"), Matrix4.Identity);
            body.parts_add(p1);

            head = p1;
            // The head ball sits over the middle of the top, 1.25 body heights up.
            p1.offset = new Vector3(d * 0.5f, 1.25f * d, d * 0.5f);
        }




        public override void domotion(float elap, string whence)
        {
            if (body == null)
                drawit();
            duck_motion(elap);
        }
        /// <summary>
        /// Server only, every 3 s: the target is a random offset of up to ±1500 in X and Z from the
        /// duck. If the nearest player is within 10, it is a flee point away from them instead.
        /// </summary>
        void do_random_target()
        {
            if (world.isserver == false)
                return;

            if (bag.tpassed - lastdir > 3)
            {
                lastdir = bag.tpassed;

                Vector3 tar =
                    new Vector3(Toy.rand.Next(3000) - 1500, motion.at.Y, Toy.rand.Next(3000) - 1500);


                if (enemy != null)
                {
                    
                    Vector3 ev = motion.at - enemy.motion.at;
                    float edist =  Math.Abs(ev.Length);
                    if (edist < 10)
                    {
                        ev.Normalize();
                        // Flee distance grows as the player gets closer: 30*(12-edist), so a
                        // player 4 away gives 240 units.
                        ev = ev * 30 * (12 - edist);
                        tar = ev + new Vector3(Toy.rand.Next(12)-6, motion.at.Y, Toy.rand.Next(12)-6);
                        // headangle points back toward the player, since ev is negated.
                        bag.headangle = (float)Math.Atan2(-ev.X, -ev.Z);
                    }
                   
                }
                else
                    bag.headangle = 0;

                tar  = tar + motion.at;

                bag.set_target_slow(new Vec3(tar), "runaway");
                bag.last_sent = 0;

                int fc = Toy.rand.Next(6);
                Loger.log("bag.tpassed {0} frand {1}", bag.tpassed-lastdir, fc);

                // fc is 0..5 and only 0 or 1 pass, so each new target has a 2 in 6 chance of
                // starting a flight with an upward kick of 3.
                if (fc < 1.1)
                {
                    bag.toymode = ToyMode.Fly;
                    bag.motion.speed_y = 3;
                }
                else
                {
                    bag.toymode = ToyMode.Aimless;
                }
            }
            
        }
        void do_behaviour(float elap)
        {
           


            do_random_target();
            switch (bag.toymode)
            {
                // Aimless is the ground mode: gravity 6, follow speed 1, flame hidden.
                case ToyMode.Aimless:
                   
                    wasrocket = false;
                    motion.gravity = 6;
                    bag.follow_speed = 1;
                    if (flame != null) flame.invisible = true;
                    break;
                // Fly: below height 5 the duck accelerates upward by 12 per second. Gravity drops
                // to 3 and follow speed rises to 3.
                case ToyMode.Fly:
                    if (world.isserver == false && !wasrocket)
                        sound.play("sounds/rocket.wav", motion.at);
                    wasrocket = true;

                    float hgt = height_creature();
                    if (hgt < 5)
                        motion.speed_y += 12 * elap;

                    motion.gravity = 3;
                    bag.follow_speed = 3;
                    if (flame != null) flame.invisible = false;
                    break;

                // Scared becomes Fly at once, with an upward speed of 6.
                case ToyMode.Scared:
                    bag.toymode = ToyMode.Fly;
                    motion.speed_y = 6;
                    break;
                default:
                    do_random_target();
                    break;
            }
        }
        void duck_motion(float elap)
        {
            bag.tpassed += elap;
            if (enemy == null)
            {
                enemy = world.find_nearest_player(motion.at);
            }


            do_behaviour(elap);

            if (bag.target != null)
                simple_head_towards(bag.target.vector3());



            motion.do_adjust();

            totelap += elap;
            simple_motion(elap);

            // Sound and part animation are for visible instances only.
            if (invisible) return;

            roartime += elap;

           
            if (roartime > 9)
            {
                sound.play("sounds/duck_quack.wav", motion.at);
                roartime = 0;
            }

            


            simple_body_parts(elap);

        }

        public override void redraw()
        {
            drawit();
        }


        public override void do_drops()
        {
            Motion mm = new Motion();
            mm.at = motion.at;
            mm.at_addy(2.0f);
            // Adds raw duck and oranges to the standard drop list.
            drop_something("raw_duck,oranges," + standard_drops,10);
        }

        /// <summary>
        /// The body turns 1/10 per call toward the movement heading, or toward uspeed's heading
        /// when the two differ by over π/2. The head eases 1/10 toward bag.headangle when set, else
        /// 1/80 toward the target bearing. NaN angles from zero vectors fall back to 0.
        /// </summary>
        void wave_body_parts_delete2(float elap)
        {
            if (doing_explode(elap))
                return;
            if (body == null)
                return;
            if (head == null)
                return;

            Vector3 want = new Vector3(0, 0, 0);
            if (bag != null && bag.target != null)
                want = bag.target.vector3() - motion.at;

            float lastangle;
            float a = 0;

            want.Normalize();
            a = (float)Math.Atan2(want.X, want.Z);
            if (float.IsNaN(a))
                a = 0;

            float uangle = 0;
            if (motion.uspeed.X != 0)
                uangle = (float)Math.Atan2(motion.uspeed.X, motion.uspeed.Z);

            movement_angle = (float)Math.Atan2(motion.speed_x, motion.speed_z);
            if (float.IsNaN(movement_angle))
                movement_angle = 0;
            if (float.IsNaN(uangle))
                uangle = 0;

            if (uangle == 0 && bag.headangle != 0)
                uangle = bag.headangle;

            if (Math.Abs(uangle - movement_angle) > Math.PI / 2 && uangle != 0)
                movement_angle = uangle;

            body.angle = ((body.angle * 9) + (movement_angle)) / 10;
            lastangle = head.angle;

            if (bag.headangle != 0)
            {
                a = bag.headangle;
                a = a - body.angle;
                head.angle = (a + lastangle * 9) / 10;
                return;
            }

            a = a - body.angle;
            head.angle = (a + lastangle * 79) / 80;
        }

    }
}
