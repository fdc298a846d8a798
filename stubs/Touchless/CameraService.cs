using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace Touchless.Vision.Camera
{
    public static class CameraService
    {
        public static IList<Camera> AvailableCameras { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    }
}
