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
    /// A humanoid that meanders slowly about and, every few seconds, lays a Gateway block
    /// (through Bag.gateman_meander) from which more monsters come.
    /// </summary>
    public class Gateman : Person
    {
        public Gateman(float size, Motion m, bool invisible, Bag bag)
            : base(size, m, invisible, bag, Tname.face_gateman, Tname.gateman_skin, Tname.gateman_skin)
        {
        }

        public override void domotion(float elap, string whence)
        {
            if (world.isserver)
                bag.gateman_meander(elap);
            humanoid_domotion(elap);
        }
    }
}
