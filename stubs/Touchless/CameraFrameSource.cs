// Stand-in for the Touchless SDK's camera frame source (a webcam device library): once started,
// a background thread hands each image file of the camera's folder, in name order, to NewFrame,
// scaled to the capture size, Fps times a second. It stops after the last file.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Touchless.Vision.Contracts;

namespace Touchless.Vision.Camera
{
    public class CameraFrameSource : IFrameSource
    {
        public Camera Camera { get; set; }
        public event Action<IFrameSource, Frame, double> NewFrame;

        public CameraFrameSource(Camera camera)
        {
            if (camera == null)
                throw new ArgumentNullException("camera", "no camera");
            Camera = camera;
        }

        public bool StartFrameCapture()
        {
            string[] files = Directory.GetFiles(Camera.folder)
                .Where(f => new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif" }.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.Ordinal).ToArray();
            Thread thread = new Thread(() => capture(files));
            thread.IsBackground = true;
            thread.Start();
            return true;
        }

        void capture(string[] files)
        {
            int fps = Math.Max(1, Camera.Fps);
            DateTime next = DateTime.UtcNow;
            foreach (string f in files)
            {
                TimeSpan wait = next - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
                next = next.AddMilliseconds(1000.0 / fps);
                try
                {
                    Bitmap image;
                    using (Bitmap file = new Bitmap(f))
                    {
                        if (Camera.CaptureWidth > 0 && Camera.CaptureHeight > 0)
                            image = new Bitmap(file, Camera.CaptureWidth, Camera.CaptureHeight);
                        else
                            image = new Bitmap(file);
                    }
                    var handler = NewFrame;
                    if (handler != null)
                        handler(this, new Frame(image), fps);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("camera: frame {0}: {1}", f, e.Message);
                }
            }
        }
    }
}
