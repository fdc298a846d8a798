using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace Touchless.Vision.Camera
{
    public class Camera
    {
        public int CaptureWidth;
        public int CaptureHeight;
        public int Fps;
    }
}
