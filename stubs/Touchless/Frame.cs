using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace Touchless.Vision.Contracts
{
    public class Frame
    {
        public System.Drawing.Bitmap Image { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    }
}
