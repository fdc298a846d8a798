using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace Touchless.Vision.Camera
{
    public class CameraFrameSource : Touchless.Vision.Contracts.IFrameSource
    {
        public Camera Camera { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public event System.Action<Touchless.Vision.Contracts.IFrameSource, Touchless.Vision.Contracts.Frame, double> NewFrame;
        public CameraFrameSource(Camera camera) { throw new NotImplementedException(); }
        public bool StartFrameCapture() { throw new NotImplementedException(); }
    }
}
