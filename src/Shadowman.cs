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
    /// A humanoid of the deep dark: it flickers in and out of sight, darkens the fog and light
    /// around the local player as it comes near (Toy.do_darker), and hunts like a lurker.
    /// </summary>
    public class Shadowman : Person
    {
        public Shadowman(float size, Motion m, bool invisible, Bag bag)
            : base(size, m, invisible, bag, Tname.face_shadowman, Tname.shadow_skin, Tname.shadow_skin)
        {
            isdark = true;
            isflicker = true;
        }

        public override void domotion(float elap, string whence)
        {
            toward_player_motion(elap);
            if (invisible)
                return;
            do_flicker(elap);
            do_darker(elap);
        }

        public override void redraw()
        {
            drawit();
            if (isflickered)
                body.make_invisible(true);
        }
    }
}
