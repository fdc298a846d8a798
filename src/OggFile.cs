/*
 * Decodes an Ogg file into raw audio bytes in a second file, reading from the decoder stream in
 * 4096-byte chunks until it returns no more data.
 */
using System;
using System.IO;

namespace balls
{
    class OggFile
    {
        public static void decode_file(string fin, string fout) {
            TextWriter errstream = Console.Error;
            FileStream infile = null;
            FileStream outfile = null;

            try {
                infile = new FileStream(fin, FileMode.Open, FileAccess.Read);
                outfile = new FileStream(fout, FileMode.Create);
            }
            catch (Exception e) {
                errstream.WriteLine(e);
                // If creating the output fails after the input was opened, the input is closed
                // here and nothing is decoded.
                if (infile != null)
                    infile.Close();
                return;
            }

            OggDecoder.OggDecodeStream odecoder = new OggDecoder.OggDecodeStream(infile, true);

            byte[] wavdata = new byte[4096];
            int ret;

            while ((ret = odecoder.Read(wavdata, 0, wavdata.Length)) > 0)
                outfile.Write(wavdata, 0, ret);

            infile.Close();
            outfile.Close();
        }
    }
}
