using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class GameWin : GameWindow
    {
        public GameWin(int width, int height, bool fullscreen, bool isstereo) { throw new NotImplementedException(); }
    }
}
