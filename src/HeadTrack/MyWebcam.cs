/*
 * Tracks a point from webcam motion: start opens a camera and subscribes OnImageCaptured, which
 * then runs once per frame. Each frame is shrunk to 200x200, turned into a Myimage, diffed against
 * the previous frame and thresholded to a black and white motion mask. Two successive masks are
 * compared by Myimage's shift finders to get a movement, which feeds damped speeds and a position
 * held in 0..100 on each axis. The mask, with a crosshair drawn at that position, becomes
 * output_image. lastframe and lastdiff carry state between frames, so the first frame only primes
 * lastframe and the second only primes lastdiff.
 */
using System;
using System.Drawing;

using balls;

using Touchless.Vision.Camera;

namespace HeadTrack
{
    public class MyWebcam
        {
            public System.Drawing.Bitmap output_image;
            private CameraFrameSource _frameSource = null;
            static Bitmap _latestFrame = null;
              /// <summary>
              /// Tracked position, clamped to 0..100 on every frame after the first; starts at the
              /// centre.
              /// </summary>
              public double atx = 50;
            public double aty = 50;
            private Myimage lastframe=null;
            private Myimage lastdiff=null;
            /// <summary>
            /// Per-axis velocity added to atx/aty each frame; halved every frame, so it dies away
            /// when no new motion is found.
            /// </summary>
            private double speedx=0;
            private double speedy=0;




            public void start(int cameraindex)
            {
                int index=0;
                Camera camera = null;
                try
                {
                // Walks the camera list up to the requested index; if cameraindex is past the end,
                // the loop finishes with camera set to the last one listed.
                foreach (var c in CameraService.AvailableCameras)
                {
                    camera = c;                    
                    if (index == cameraindex) break;
                    index++;
                }
                setFrameSource(new CameraFrameSource(camera));
                // Capture size and rate are set before capture starts; each frame is resized to
                // 200x200 later whatever the capture size.
                _frameSource.Camera.CaptureWidth = 320;
                _frameSource.Camera.CaptureHeight = 240;
                _frameSource.Camera.Fps = 20;
                _frameSource.NewFrame += OnImageCaptured;
                _frameSource.StartFrameCapture();
                }
                catch (Exception e)
                {
                    // Any exception while picking or starting the camera is logged and swallowed,
                    // leaving no running capture.
                    Loger.log("Could not select camera {0}",e.Message);
                }

            }

            private void setFrameSource(CameraFrameSource cameraFrameSource)
            {
                if (_frameSource == cameraFrameSource) return;

                _frameSource = cameraFrameSource;
            }

            public static Bitmap resizeImage(Image imgToResize, Size size)
            {
                // new Bitmap(image, size) already scales; the DrawImage below redraws the whole
                // source over it with bilinear interpolation.
                Bitmap b = new Bitmap(imgToResize, size);
                Graphics g = Graphics.FromImage((Image)b);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                // Draw image with new width and height  
                g.DrawImage(imgToResize, new Rectangle(0, 0, size.Width, size.Height), 0, 0, imgToResize.Width, imgToResize.Height, GraphicsUnit.Pixel);
                return b;
            }


            public void OnImageCaptured(Touchless.Vision.Contracts.IFrameSource frameSource,
                                                   Touchless.Vision.Contracts.Frame frame,
                                                   double fps)
            {
                 _latestFrame = frame.Image;

                Bitmap new_image = resizeImage(frame.Image,new Size(200,200));
                
                Myimage myimage = new Myimage(new_image);

                

                if (lastframe != null)
                {
                    Myimage diff = Myimage.subtract(myimage,lastframe);
                    diff.threshold(30);
                    System.Drawing.Bitmap dimage = diff.get_bitmap();
                    
                    if (lastdiff != null)
                    {                        
                        double shiftx = diff.find_shiftx_avg(lastdiff);
                        double shifty = diff.find_shifty_avg(lastdiff);
                        // The dominant axis keeps its full shift and the other is halved, e.g.
                        // shiftx 6 and shifty 2 give shifty 1, favouring movement along one axis.
                        if (Math.Abs(shiftx)>Math.Abs(shifty))
                        {
                            shifty *= 0.5;
                        }
                        else
                        {
                            shiftx *= 0.5;
                        }
                        speedx += shiftx/3;
                        speedy += shifty/3;
                    }

                    // Runs on every frame after the first, even when lastdiff is missing, so speed
                    // always decays; e.g. speedx 0 plus 6/3 gives 2, halved to 1, moving atx from
                    // 50 to 51. Values under 0.3 snap to zero so drift stops.
                    speedx *= 0.5;
                    speedy *= 0.5;
                    if (Math.Abs(speedx)<0.3) {speedx = 0;}
                    if (Math.Abs(speedy)<0.3) {speedy = 0;}
                

                    atx += speedx;
                    aty += speedy;
                    if (atx<0) {atx = 0;}
                    if (atx>100) {atx = 100;}
                    if (aty<0) {aty = 0;}
                    if (aty>100) {aty = 100;}

                    // (int)atx is truncated before doubling, mapping 0..100 onto the 0..200 pixels
                    // of the mask; e.g. atx 51.7 gives 102.
                    add_box((int)atx*2,(int)aty*2,dimage);

                    output_image = dimage;
                    lastdiff = diff;
                }

                // Stored after the diff so the next frame is compared against this one.
                lastframe = myimage;
            }

            /// <summary>
            /// Draws a green vertical line at column atx and a yellow horizontal line at row aty
            /// onto the bitmap in place.
            /// </summary>
            void add_box(int atx,int aty,System.Drawing.Bitmap image)
            {
                using (var graph = Graphics.FromImage(image))
                {
                    Pen tpen = new Pen(Brushes.Green);
                    graph.DrawLine(tpen,new Point(atx,0),new Point(atx,100));
                    
                    Pen tpen2 = new Pen(Brushes.Yellow);
                    graph.DrawLine(tpen2,new Point(0,aty),new Point(100,aty));
                }
            }
    }
}
