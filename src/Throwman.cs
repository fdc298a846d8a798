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
    /// A humanoid that does not slap (Creature.creature_hit_aperson leaves it out) but throws
    /// rockballs at the nearest player it can see, one every 3 seconds from up to 15 away.
    /// </summary>
    public class Throwman : Person
    {
        float throwtime;
        const float THROWGAP = 3f;
        const float THROWRANGE = 15f;
        const float THROWSPEED = 12f;

        public Throwman(float size, Motion m, bool invisible, Bag bag)
            : base(size, m, invisible, bag, Tname.face_throwman, Tname.skin, Tname.dress)
        {
        }

        public override void domotion(float elap, string whence)
        {
            toward_player_motion(elap);
            if (world.isserver)
                throw_server(elap);
        }

        void throw_server(float elap)
        {
            throwtime += elap;
            if (throwtime < THROWGAP)
                return;
            if (enemy == null || enemy.dead)
                return;
            Vector3 from = eyepnt();
            Vector3 aim = enemy.motion.eyepnt() - from;
            float d = aim.Length;
            if (d > THROWRANGE || d < 1)
                return;
            if (!monster_cansee(enemy))
                return;
            throwtime = 0;

            Motion mm = new Motion();
            aim.Normalize();
            mm.at = from + aim;
            // aimed straight at the eyes, lifted to make up for the drop on the way
            mm.speed = aim * THROWSPEED;
            mm.speed_y += 0.5f * mm.gravity * (d / THROWSPEED);
            world.create_thing_send(mm, "rockball", false, false);
            world.send_event(new EventBag(EventID.Swing, bag.uid));
            world.send_sound(from, "sounds/swish.wav");
        }
    }
}
