using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace balls.world
{
    /// <summary>
    /// Plain HTTP helpers for the web service: a multipart form post, a file download and
    /// url encoding.
    /// </summary>
    public static class WebHelpers
    {
        public static byte[] getfilebytes(string fname)
        {
            return File.ReadAllBytes(fname);
        }

        /// <summary>
        /// Posts the fields as multipart/form-data. byte[] values go as file parts named after
        /// their key, everything else as text fields. result is the reply text, or the error
        /// message when the post failed.
        /// </summary>
        public static bool MultipartPost(string url, Dictionary<string, object> post, out string result)
        {
            string boundary = "----------" + DateTime.UtcNow.Ticks.ToString("x");
            MemoryStream body = new MemoryStream();
            foreach (KeyValuePair<string, object> kv in post)
            {
                string head;
                if (kv.Value is byte[])
                {
                    head = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n", boundary, kv.Key);
                    write(body, head);
                    byte[] data = (byte[])kv.Value;
                    body.Write(data, 0, data.Length);
                }
                else
                {
                    head = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n", boundary, kv.Key);
                    write(body, head);
                    write(body, kv.Value == null ? "" : kv.Value.ToString());
                }
                write(body, "\r\n");
            }
            write(body, "--" + boundary + "--\r\n");

            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                req.ContentLength = body.Length;
                req.Timeout = 60000;
                using (Stream rs = req.GetRequestStream())
                {
                    body.WriteTo(rs);
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                {
                    result = sr.ReadToEnd();
                }
                Loger.log("MultipartPost: {0} reply {1}", url, result);
                return true;
            }
            catch (Exception ex)
            {
                Loger.log("MultipartPost: {0} failed {1}", url, ex.Message);
                result = ex.Message;
                WebException wex = ex as WebException;
                if (wex != null && wex.Response != null)
                {
                    wex.Response.Close();
                }
                return false;
            }
        }

        static void write(MemoryStream ms, string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            ms.Write(b, 0, b.Length);
        }

        /// <summary>
        /// Downloads url into fname. downloaded is the number of bytes written; on failure reason
        /// holds the error and a partly written file is removed.
        /// </summary>
        public static bool get_file(string url, string fname, out int downloaded, out string reason)
        {
            downloaded = 0;
            reason = "ok";
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 60000;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream rs = resp.GetResponseStream())
                using (FileStream fs = new FileStream(fname, FileMode.Create, FileAccess.Write))
                {
                    byte[] buf = new byte[65536];
                    int n;
                    while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, n);
                        downloaded += n;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Loger.log("get_file: {0} failed {1}", url.Split('?')[0], ex.Message);
                reason = ex.Message;
                WebException wex = ex as WebException;
                if (wex != null && wex.Response != null)
                {
                    wex.Response.Close();
                }
                if (File.Exists(fname))
                {
                    File.Delete(fname);
                }
                return false;
            }
        }

        public static string url_encode(string s)
        {
            return Uri.EscapeDataString(s);
        }
    }
}
