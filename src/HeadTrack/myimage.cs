/*
 * Holds a grayscale image as one int per pixel, row-major at index x+y*width, and supplies the
 * motion maths used by the webcam tracker. A Bitmap is read into brightness values, two images are
 * subtracted into an absolute difference, and threshold turns that into a 0/255 mask. The shift
 * finders compare this mask with an earlier one by locating, per row or column, the first pixel
 * brighter than 50 in each and folding the offsets into one movement scaled by 3. get_bitmap turns
 * the values back into a gray 24-bit bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace HeadTrack
{
    class Myimage
    {
        /// <summary>
        /// Brightness per pixel, 0..255 after loading; subtract and threshold keep values in that
        /// range.
        /// </summary>
        public int[] data;
        int width;
        int height;

        /// <summary>
        /// Copy constructor: duplicates data element by element so the copy can be changed without
        /// touching m.
        /// </summary>
        public Myimage(Myimage m)
        {
            this.width = m.width;
            this.height = m.height;
            this.data = new int[m.data.Length];
            for (int n = 0;n<data.Length;n++){this.data[n]=m.data[n];}
        }
       
       
        public Myimage(Bitmap bm)
            {
                this.width = bm.Width;
                this.height = bm.Height;
                data = getRGB(bm);
            }

        /// <summary>
        /// Per-pixel |a-b|; b.data is read at every index of a, so both images must be the same
        /// size. c starts as a copy of a only to get its dimensions, then every value is
        /// overwritten.
        /// </summary>
        public static Myimage subtract(Myimage a,Myimage b)
        {
            Myimage c = new Myimage(a);
            for (int n = 0;n<a.data.Length;n++)
            {
                int i = a.data[n]-b.data[n];
                if (i<0) {i=-i;}
                c.data[n]=i;
            }
            return c;
        }

        /// <summary>
        /// Binarises in place: values below limit become 0 and all others 255; e.g. limit 30 turns
        /// 29 into 0 and 30 into 255.
        /// </summary>
        public void threshold(int limit)
        {
            for (int n = 0;n<data.Length;n++)
            {
                int i = data[n];
                if (i < limit)
                {
                    i=0;
                }
                else
                {
                    i = 255;
                }
                data[n]=i;
            }
        }

        public Bitmap get_bitmap()
        {
            return setRGB(this.data,this.width,this.height);
        }

        /// <summary>
        /// Locks the bitmap as 24 bits per pixel, copies one row at a time and stores the plain
        /// mean of the three channel bytes; e.g. bytes 30, 60, 90 give 60.
        /// </summary>
        private int[] getRGB(Bitmap image) {
            int[] rgb = new int[image.Width*image.Height];
            if (image == null) throw new System.Data.NoNullAllowedException("image");
            
            int x = 0, y = 0;
            int w, h;
            w = image.Width;
            h = image.Height;
            BitmapData bitmapData = image.LockBits(new Rectangle(x, y, w, h), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            try
            {
                byte[] line= new byte[bitmapData.Stride];
                for (int i=0;i<bitmapData.Height; i++)
                {
                    // Rows start Stride bytes apart, which can include padding past Width*3, so
                    // each row is addressed from Scan0 on its own.
                    System.Runtime.InteropServices.Marshal.Copy(bitmapData.Scan0 + (i * bitmapData.Stride), line, 0, bitmapData.Stride);
                    for (int j=0;j<bitmapData.Width;j++)
                    {
                        rgb[i*w+j]= (line[j*3+2]+line[j*3+1]+line[j*3])/3;
                    }
                }
            }
            finally
            {
                // UnlockBits sits in finally so the lock is released even if the copy throws.
                image.UnlockBits(bitmapData);
            }
            return rgb;
        }

        /// <summary>
        /// Builds a 24-bit bitmap with the same value in all three channels, giving gray; values
        /// are cast to byte, so they must lie in 0..255 to come out unchanged.
        /// </summary>
        private Bitmap setRGB(int[] rgbArray, int w, int h) {
            Bitmap bitmap = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            int x = 0, y = 0;
            BitmapData bitmapData = bitmap.LockBits(new Rectangle(x, y,w, h), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            try
            {
                byte[] line = new byte[bitmapData.Stride];
                for (int i=0;i<bitmapData.Height; i++)
                {
                    for (int j=0;j<bitmapData.Width; j++){
                        line[j*3] = (byte)rgbArray[i*w+j];
                        line[j*3+1] = (byte)rgbArray[i*w+j];
                        line[j*3+2] = (byte)rgbArray[i*w+j];
                    }
                    // The whole Stride is copied, so the padding bytes after the pixels are
                    // written from line as well.
                    Marshal.Copy(line, 0, bitmapData.Scan0 + (i * bitmapData.Stride), bitmapData.Stride);
                }
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
            }
            return bitmap;
        }
             
        /// <summary>
        /// Gives the same image as setRGB, but sets pixels one by one through SetPixel and walks
        /// columns first.
        /// </summary>
        private Bitmap setRGB_slow(int[] rgbArray, int w, int h) {
            Bitmap b = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            for (int i=0;i<w; i++){
                for (int j=0;j<h;j++) {
                    int color = rgbArray[i+j*w];
                    b.SetPixel(i,j,Color.FromArgb(color,color,color));
                }
            }
            return b;
        }


        /// <summary>
        /// x must be below width; only the array's own bounds are checked.
        /// </summary>
        int pixel(int x,int y)
        {
            return data[x+y*width];
        }

        // do all lines with dx of -10==+10, get average
        public double find_shiftx_avg(Myimage last)
        {
            // Per row, at and last_at are the first columns brighter than 50 in this image and in
            // last; 0 means none found, so a hit in column 0 counts as none, and a row with no hit
            // in last counts when at is under 9. Rows shifted by less than 9 columns are averaged
            // and the mean tripled; e.g. 20 rows each shifted 2 give 6. Fewer than 15 rows returns
            // 0.
            float total = 0;
            int n=0;
            for (int y=0;y<height;y++)
            {
                int at = 0;
                int last_at=0;
                int x;
                    for (x=0;x<width;x++)
                    {
                        if (at == 0 && this.pixel(x,y)>50) {at = x;}
                        if (last_at == 0 && last.pixel(x,y)>50) {last_at = x;}
                        if (at > 0 && last_at > 0) {break;}
                    }
                    if (at > 0 && Math.Abs((int)(at-last_at)) < 9)
                    {
                        total += (float)(at-last_at);
                        n++;
                    }                
            }
            if (n < 15) {return 0;}
            else
            {
                return 3*total/n;
            }
            
        }
        
        /// <summary>
        /// Like find_shiftx_avg but takes the most common shift: offsets -9..9 go into bin
        /// offset+10, the fullest of bins 0..19 wins (the first on ties) and (bin-10)*3 is
        /// returned; e.g. most rows shifted 2 fill bin 12, giving 6. Bin 0 is never filled, so smax
        /// stays 0 only when no row counted; fewer than 10 rows also gives 0.
        /// </summary>
        public double find_shiftx(Myimage last)
        {           
            float total = 0;
            int[] how = new int[30];
            int n=0;

            for (int y=0;y<height;y++)
            {
                int at = 0;
                int last_at=0;
                for (int x=0;x<width;x++)
                {
                    if (at == 0 && this.pixel(x,y)>50) {at = x;}
                    if (last_at == 0 && last.pixel(x,y)>50) {last_at = x;}
                    if (at > 0 && last_at > 0) {break;}
                }
                if (at > 0 && Math.Abs((int)(at-last_at)) < 10)
                {
                    int dd = (at-last_at);
                    dd+=10;
                    how[dd]++;
                    total += (float)(at-last_at);
                    n++;
                }                
            }
            int smax=0;
            int smaxv=0;
            for (int k=0;k<20;k++)
            {
                if (how[k] > smaxv)
                { smaxv=how[k];    
                    smax=k;}
            }

            if (n < 10) {return 0;}
            if (smax == 0) {return 0;}

           
            return (smax-10)*3;
        }

         /// <summary>
         /// Per row, measures the span from leftmost to rightmost pixel brighter than 50 in each
         /// image, scanning the whole row. Rows where both spans exist and differ by 1 to 4 columns
         /// add span minus last span; with at least 10 such rows the mean times 3 is returned,
         /// truncated to int, e.g. spans growing by 2 in every row give 6.
         /// </summary>
         public int find_shifty_closer(Myimage last)
        {
            float total = 0;
            int n=0;
            for (int y=0;y<height;y++)
            {
                int at = 0;
                int last_at=0;
                int atr=0;
                int last_atr=0;
                int x;
                for (x=0;x<width;x++)
                {
                    if (this.pixel(x,y)>50) 
                    {
                        if (at == 0) {at = x;}
                        atr = x;
                    }
                    if (last.pixel(x,y)>50) 
                    {
                        if (last_at == 0) {last_at = x;}
                        last_atr = x;
                    }
                }
                if (at > 0 && last_at > 0 && atr>at && last_atr>last_at)
                {
                    int dx = atr-at;
                    int dlast = last_atr-last_at;

                    if (dx!=dlast && Math.Abs((dx-dlast)) < 5)
                    {
                        total += (float)(dx-dlast);
                        n++;
                    }
                }                
            }
            if (n < 10) {return 0;}
            return (int)( (3*total)/n);
        }

        // do all lines with dx of -10==+10, get average
        public double find_shifty_avg(Myimage last)
        {
            // Column-wise twin of find_shiftx_avg: per column, the first rows brighter than 50,
            // shifts under 10 rows averaged and tripled; needs at least 20 columns, otherwise 0.
            float total = 0;
            int n=0;
            for (int x=0;x<width;x++)
            {
                int at = 0;
                int last_at=0;
                int y;
                    for (y=0;y<height;y++)
                    {
                        if (at == 0 && this.pixel(x,y)>50) {at = y;}
                        if (last_at == 0 && last.pixel(x,y)>50) {last_at = y;}
                        if (at > 0 && last_at > 0) {break;}
                    }
                    if (at > 0 && Math.Abs((int)(at-last_at)) < 10)
                    {
                        total += (float)(at-last_at);
                        n++;
                    }                
            }
            if (n < 20) {return 0;}
            else
            {
                return 3*total/n;
            }
            
        }
        

        // do all lines with dy of -10==10, get most common
        public double find_shifty(Myimage last)
        {           
            // Column-wise twin of find_shiftx: vertical offsets -9..9 are binned at offset+10 and
            // the modal offset times 3 is returned, or 0 with under 10 counted columns.
            int[] how = new int[30];

            float total = 0;
            int n=0;

            for (int x=0; x<width;x++)
            {
                int at = 0;
                int last_at=0;
                for (int y=0;y<height;y++)
                {
                    if (at == 0 && this.pixel(x,y)>50) {at = y;}
                    if (last_at == 0 && last.pixel(x,y)>50) {last_at = y;}
                    if (at > 0 && last_at > 0) {break;}
                }
                if (at > 0 && Math.Abs((int)(at-last_at)) < 10)
                {
                    int dd = (at-last_at);
                    dd+=10;
                    how[dd]++;
                    total += (float)(at-last_at);
                    n++;
                }                
            }
            int smax=0;
            int smaxv=0;
            for (int k=0;k<20;k++)
            {
                if (how[k] > smaxv)
                { smaxv=how[k];    
                    smax=k;}
            }

            if (n < 10) {return 0;}
            if (smax == 0) {return 0;}

           
            return (smax-10)*3;
        }

    }
}
