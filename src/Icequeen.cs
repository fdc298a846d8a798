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
    /// is Scared and runs straight off towards a far place until its safe_till time has passed; Bag.idle then turns it back to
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
                bag.tpassed += elap;
                ttotal += elap;
                runaway_motion(elap);
                bag.idle();
                // straight for the far-off place, as a scared duck does
                if (bag.target != null)
                    simple_head_towards(bag.target.vector3());
                humanoid_leg_motion(elap);
                simple_motion(elap);
                if (!invisible)
                    wave_body_parts(elap);
                return;
            }
            toward_player_motion(elap);
        }
    }
}
