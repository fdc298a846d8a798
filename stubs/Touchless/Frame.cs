// Stand-in for the Touchless SDK's frame (a webcam device library): one captured picture.
namespace Touchless.Vision.Contracts
{
    public class Frame
    {
        public System.Drawing.Bitmap Image { get; set; }

        public Frame(System.Drawing.Bitmap image)
        {
            Image = image;
        }
    }
}
