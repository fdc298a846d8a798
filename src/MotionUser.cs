/*
 * Pairs a user name with a Motion. The motion travels as its own compact string in mdata inside
 * the JSON object, so ToString refreshes mdata from motion before serializing and FromString
 * parses mdata back into motion.
 */
using OpenTK;
using System.Drawing.Imaging;
using Ionic.Zip;
using Newtonsoft.Json;
namespace balls
    {
    public class MotionUser
        {
        public string user;
        public string mdata;

        [JsonIgnore]
        public Motion motion;

        public static MotionUser FromString(string s)
            {
            MotionUser ret = JsonConvert.DeserializeObject<MotionUser>(s);
            ret.motion = Motion.FromString(ret.mdata);
            return ret;
            }
        public override string ToString()
            {
            mdata = motion.ToString();
            string ret = JsonConvert.SerializeObject(this);
            return ret;
            }
        }
    }
