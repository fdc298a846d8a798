using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    /// <summary>
    /// A walking humanoid: head with a face, a dressed body, two arms and two legs. As "lurker"
    /// it hunts the nearest player and hits them; as an NPC ("person") it walks to the target its
    /// behaviour sets and wears the bag's face and skin; as a player's toy it only moves its arms
    /// and legs. The other humanoid monsters are Persons with their own skin and face.
    /// </summary>
    public class Person : Creature
    {
        protected Tname face_t = Tname.face;
        protected Tname skin_t = Tname.skin;
        protected Tname dress_t = Tname.dress;

        public Person(float size, Motion m, bool invisible, Bag bag)
            : this(size, m, invisible, bag, Tname.face, Tname.skin, bag.vname == "lurker" ? Tname.lurker_dress : Tname.dress)
        {
        }

        protected Person(float size, Motion m, bool invisible, Bag bag, Tname face, Tname skin, Tname dress)
            : base(m, invisible, bag)
        {
            toyname = bag.vname;
            this.size = size;
            face_t = face;
            skin_t = skin;
            dress_t = dress;
            iscreature = true;
            if (invisible) return;

            drawit();
        }

        protected void drawit()
        {
            if (invisible) return;
            body.clear();
            body.cleanup();
            body.add_scale = size;
            body.light = drawnlight;

            Mtexture face = bag.face != null ? bag.face : Tlist.get(face_t);
            Mtexture skin = bag.skin != null ? bag.skin : Tlist.get(skin_t);
            Mtexture dress = bag.skin != null ? bag.skin : Tlist.get(dress_t);

            // body, from the hips to the shoulders
            Bpart p1 = body.add();
            p1.offset = new Vector3(-0.3f, 0.75f, -0.15f) * size;
            p1.add_box(0.6f * size, 0.7f * size, 0.3f * size, dress, drawnlight);
            bodyonly = p1;

            // head, turning on the neck
            p1 = body.add();
            p1.offset = new Vector3(0, 1.7f, 0) * size;
            p1.add_head(0.25f, 0.3f, 9, drawnlight, face, skin, Matrix4.Identity);
            head = p1;

            for (int i = 0; i < 2; i++)
            {
                // arm 0 is the right one: facing +Z, the right is -X
                float dd = (i == 0) ? -1 : 1;

                // arms hang from the shoulders and swing about the X axis
                p1 = body.add();
                p1.offset = new Vector3(dd * 0.38f, 1.4f, 0) * size;
                p1.axis = new Vector3(1, 0, 0);
                p1.add_hexagon(0.08f, 0.65f, skin);
                arms[i] = p1;

                // legs hang from the hips
                p1 = body.add();
                p1.offset = new Vector3(dd * 0.15f, 0.75f, 0) * size;
                p1.axis = new Vector3(1, 0, 0);
                p1.add_hexagon(0.1f, 0.75f, dress);
                legs[i] = p1;
            }

            // what the right hand holds
            tool = arms[0].add();
            tool.offset = new Vector3(0, 0.65f, 0) * size;
            if (holding.blockid != Blockid.Air)
                tool.add_tool(holding, drawnlight);

            // flames, bubbles or ice, shown by base_motion while burning, in water or frozen
            onfire = body.add();
            onfire.offset = new Vector3(-0.5f, 0.2f, -0.5f) * size;
            Tname ft = Tname.flames;
            if (bag.isfrozen) ft = Tname.ice;
            else if (isinwater) ft = Tname.bubbles;
            onfire.add_flower(size, drawnlight, Tlist.get(ft));
            onfire.invisible = !(bag.isonfire || isfire || isinwater || bag.isfrozen);
        }

        public override void domotion(float elap, string whence)
        {
            if (bag.isplayer)
            {
                // the local player's toy walks it; other players glide to where the server last put
                // them (World.moveuser, Motion.apply_client)
                if (bag == Reality.me)
                    player_walk(elap);
                else
                    motion.do_adjust();
                humanoid_leg_motion(elap);
                if (!invisible)
                {
                    player_move_arms(elap);
                    // the local player is seen from inside its head: only the right arm and what it holds
                    bodyonly.invisible = head.invisible = legs[0].invisible = legs[1].invisible = arms[1].invisible = isme;
                }
                return;
            }
            if (bag.isnpc)
                humanoid_domotion(elap);
            else
                toward_player_motion(elap);
        }

        // Keys set uspeed: Z forward along the look, X to the right, Y up or down while flying;
        // 4 units a second, twice that running. Walls stop the player, steps up to 0.4 are climbed.
        void player_walk(float elap)
        {
            Vector3 fwd = new Vector3(motion.look.X, 0, motion.look.Z);
            if (fwd.LengthSquared > 0)
                fwd.Normalize();
            float sp = motion.isrun ? 8 : 4;
            motion.speed_x = (fwd.X * motion.uspeed.Z - fwd.Z * motion.uspeed.X) * sp;
            motion.speed_z = (fwd.Z * motion.uspeed.Z + fwd.X * motion.uspeed.X) * sp;
            motion.do_adjust();
            if (motion.mode != MMode.Flying)
                move_gravity(elap);
            else
            {
                float depth;
                Vector3 up = new Vector3(0, motion.uspeed.Y * sp * elap, 0);
                motion.speed_y = 0;
                if (!player_wall_collision(motion.at, up, out depth, 0))
                    motion.at += up;
            }
            move_xz(motion, elap, 0);
        }

        public override void redraw()
        {
            drawit();
        }
    }
}
