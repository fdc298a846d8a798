// Stand-in for the Touchless SDK's camera (a webcam device library): a camera whose pictures are
// the image files of one folder, taken in name order.
namespace Touchless.Vision.Camera
{
    public class Camera
    {
        public int CaptureWidth;
        public int CaptureHeight;
        public int Fps;
        internal string folder;

        internal Camera(string folder)
        {
            this.folder = folder;
        }
    }
}
