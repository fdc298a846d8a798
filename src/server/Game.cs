using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.server
{
    /// <summary>
    /// A game mode run by a game world (game/Thrones.cs is one): the world starts it with
    /// onstart, calls second_tick once a second and passes on players joining, dying and
    /// leaving. Each mode decides all of these itself.
    /// </summary>
    public abstract class Game
    {
        public abstract void second_tick();
        public abstract void onjoin(Player p);
        public abstract void ondisconnect(Player p);
        public abstract void ondead(Player p);
        public abstract void onstart();
    }
}
