/*
 * Uploads a cuboid file with its PNG thumbnail, name, description and the stored user credentials
 * as a multipart POST to the cube upload endpoint under Reality.ROOTURL. The boolean result and
 * out text come from WebHelpers.MultipartPost.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
namespace balls.lib
{
    public class webstuff
    {
        public static bool send_cuboid(string fname, string name, string desc, out string result)
        {
            string url;
            string host = Reality.ROOTURL;
            url = string.Format("{0}/cube/upload.ashx", host);
            // The out parameter must be assigned on every path, and MultipartPost overwrites it
            // with its own result.
            result = "notyet";
            FileStream fs = new FileStream(fname, FileMode.Open, FileAccess.Read);
            byte[] data = new byte[fs.Length];
            fs.Read(data, 0, data.Length);
            fs.Close();
            Dictionary<string, object> post = new Dictionary<string, object>();
            post.Add("user", Reality.uinfo.user.ToString());
            post.Add("pass", Reality.uinfo.pass.ToString());
            post.Add("name", (string)(name.ToString()));
            post.Add("desc", (string)(desc.ToString()));
            post.Add("file", balls.world.WebHelpers.getfilebytes(fname));
            // The thumbnail path is derived from fname by Utable.pngname, so that file must exist
            // beside the cuboid.
            post.Add("thumb", balls.world.WebHelpers.getfilebytes(balls.Utable.pngname(fname)));
            Loger.log("uploading with user={0} files {1} {2}", (string)Reality.uinfo.user, fname, Utable.pngname(fname));
            return balls.world.WebHelpers.MultipartPost(url, post, out result);

        }
    }
}
