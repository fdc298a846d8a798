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
    /// A burning humanoid from the deep (spawned below y 50): it is a fire, so its flames always
    /// show, and it hunts the nearest player like a lurker.
    /// </summary>
    public class Lavaman : Person
    {
        public Lavaman(float size, Motion m, bool invisible, Bag bag)
            : base(size, m, invisible, bag, Tname.face_lavaman, Tname.lavaman_skin, Tname.lavaman_skin)
        {
            isfire = true;
            if (onfire != null) onfire.invisible = false;
        }
    }
}
