/*
 * Flameless cube duck that wanders to a new random target every 4 s of bag.tpassed while a player
 * exists. duckball_motion caches the nearest player, resets the target on that timer, and then
 * lets the shared simple_motion and simple_body_parts move and animate it toward bag.target.
 */
using System;
using OpenTK;

namespace balls
{
    public class Duckball : Creature
    {


        public Duckball(float size, Motion m, bool invisible, Bag bag)
            : base(m,invisible,bag)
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

            body.offset = new Vector3(-radius * 1, 0, -radius * 1);
            body.hinge = new Vector3(-radius,0 ,-radius);

            body.add_box(d,d, d, Mtexture.findadd("blocks/duck_skin.png"),drawnlight);
            Bpart p1 = new Bpart(body,drawnlight);
            p1.add_ball(d / 3, d / 2, 9, drawnlight, Mtexture.findadd("blocks/duck_face.png"),Matrix4.Identity);

            body.parts_add( p1);

            head = p1;
            p1.offset = new Vector3(d*0.5f, 1.25f * d, d * 0.5f);
        }




        public override void domotion(float elap,string whence)
        {
            duckball_motion(elap);
        }

        void duckball_motion(float elap)
        {
            bag.tpassed += elap;
            if (enemy == null)
            {
                enemy = world.find_nearest_player(motion.at);
            }
            Player pl = enemy;
            // Without any player the duckball does not move at all.
            if (pl == null)
                return;

            if (bag.tpassed - lastdir > 4)
            {
                lastdir = bag.tpassed;
                // X and Z are drawn from 0..2999 as absolute coordinates, not an offset from the
                // current position. last_sent is cleared along with the new target.
                Vector3 v1 = new Vector3(Toy.rand.Next(3000), motion.at.Y, Toy.rand.Next(3000));
                bag.set_target_slow(new Vec3(v1),"runaway");
                bag.last_sent = 0;
            }


           
            ToyMode mode = bag.toymode;

            motion.do_adjust();

            totelap += elap;
            simple_motion(elap);
            // Parts are animated even for invisible instances, because the invisible return comes
            // after this call.
            simple_body_parts(elap);

            if (invisible) return;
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
            // Drops from standard_drops only.
            drop_something(standard_drops,10);
        }

        /// <summary>
        /// Same turning rules as the duck: the body eases 1/10 toward the movement heading, or the
        /// uspeed heading when they differ by over π/2. The head eases 1/10 toward bag.headangle
        /// when set, else 1/80 toward the target bearing. Only movement_angle is checked for NaN
        /// here.
        /// </summary>
        void wave_body_parts_del(float elap)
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

            float uangle = 0;
            if (motion.uspeed.X != 0)
                uangle = (float)Math.Atan2(motion.uspeed.X, motion.uspeed.Z);

            movement_angle = (float)Math.Atan2(motion.speed_x, motion.speed_z);
            if (float.IsNaN(movement_angle))
                movement_angle = 0;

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
