// Stand-in for the Touchless SDK's camera list (a webcam device library). There is one camera
// when the environment setting TOUCHLESS_FRAMES names a folder of frame images, else none.
using System;
using System.Collections.Generic;
using System.IO;

namespace Touchless.Vision.Camera
{
    public static class CameraService
    {
        public static IList<Camera> AvailableCameras
        {
            get
            {
                List<Camera> cameras = new List<Camera>();
                string folder = Environment.GetEnvironmentVariable("TOUCHLESS_FRAMES");
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                    cameras.Add(new Camera(folder));
                return cameras;
            }
        }
    }
}
