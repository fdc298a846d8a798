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
    /// A humanoid whose hit freezes the player (Creature.creature_hit_aperson). After a freeze it
    /// is Scared and runs off until its safe_till time has passed; Bag.idle then turns it back to
    /// Fight and it hunts again.
    /// </summary>
    public class Icequeen : Person
    {
        public Icequeen(float size, Motion m, bool invisible, Bag bag)
            : base(size, m, invisible, bag, Tname.face_icequeen, Tname.icequeen_skin, Tname.icequeen_skin)
        {
        }

        public override void domotion(float elap, string whence)
        {
            if (bag.toymode == ToyMode.Scared)
            {
                runaway_motion(elap);
                bag.idle();
                humanoid_domotion(elap);
                return;
            }
            toward_player_motion(elap);
        }
    }
}
