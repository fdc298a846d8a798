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
    /// A humanoid that lives in the rock near diamond ore: it moves through solid blocks
    /// (Creature.screamer_motion), cannot be selected or strike while hidden, and leaves red
    /// marble behind it.
    /// </summary>
    public class Screamer : Person
    {
        public Screamer(float size, Motion m, bool invisible, Bag bag)
            : base(size, m, invisible, bag, Tname.face_screamer, Tname.screamer_skin, Tname.screamer_skin)
        {
        }

        public override void domotion(float elap, string whence)
        {
            screamer_motion(elap);
        }
    }
}
