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
    /// A four-legged hunter: it runs at the nearest player, finds a route round walls when it is
    /// stuck, and bites like a lurker hits. The front legs are the creature's arms and the back
    /// legs its legs, so the usual walking swing moves them.
    /// </summary>
    public class Wolf : Creature
    {
        public Wolf(float size, Motion m, bool invisible, Bag bag) : base(m, invisible, bag)
        {
            toyname = "wolf";
            this.size = size;
            iscreature = true;
            legspeed = 1.5f;
            if (invisible) return;

            drawit();
        }

        void drawit()
        {
            if (invisible) return;
            Mtexture fur = Mtexture.findadd("blocks/wolf.png");
            body.clear();
            body.cleanup();
            body.add_scale = size;
            body.light = drawnlight;

            // body, long along Z
            Bpart p1 = body.add();
            p1.offset = new Vector3(-0.25f, 0.45f, -0.5f) * size;
            p1.add_box(0.5f * size, 0.4f * size, 1.0f * size, fur, drawnlight);
            bodyonly = p1;

            // head and snout in front
            p1 = body.add();
            p1.offset = new Vector3(0, 0.85f, 0.6f) * size;
            p1.add_wedge(0.35f, 0.35f, 0.15f, 0.15f, 0.5f, fur, new Vector3(0, 0, 0));
            head = p1;

            // tail
            p1 = body.add();
            p1.offset = new Vector3(0, 0.75f, -0.5f) * size;
            p1.add_hexagon(0.05f, 0.4f, fur, new Vector3(0, 0, 0), 0, -(float)(Math.PI * 0.7));

            for (int i = 0; i < 2; i++)
            {
                float dd = (i == 0) ? 1 : -1;
                p1 = body.add();
                p1.offset = new Vector3(dd * 0.17f, 0.45f, 0.38f) * size;
                p1.axis = new Vector3(1, 0, 0);
                p1.add_hexagon(0.07f, 0.45f, fur);
                arms[i] = p1;

                p1 = body.add();
                p1.offset = new Vector3(dd * 0.17f, 0.45f, -0.38f) * size;
                p1.axis = new Vector3(1, 0, 0);
                p1.add_hexagon(0.07f, 0.45f, fur);
                legs[i] = p1;
            }
        }

        public override void domotion(float elap, string whence)
        {
            toward_player_motion(elap);
        }

        public override void redraw()
        {
            drawit();
        }
    }
}
