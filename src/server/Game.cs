using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.server
{
    public class Game
    {
        public virtual void second_tick() { throw new NotImplementedException(); }
        public virtual void onjoin(Player p) { throw new NotImplementedException(); }
        public virtual void ondisconnect(Player p) { throw new NotImplementedException(); }
        public virtual void ondead(Player p) { throw new NotImplementedException(); }
        public virtual void onstart() { throw new NotImplementedException(); }
    }
}
