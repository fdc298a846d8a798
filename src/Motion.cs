/*
 * Holds an entity's position, look direction, speed, user-driven speed uspeed, mode, eye height
 * and gravity, and applies updates received from another Motion. The apply_* methods copy
 * different subsets of fields. apply_client, apply_me and apply_other do not move the position at
 * once: they split the gap into nadjust equal steps stored in adjust, which do_adjust then applies
 * one per call. ToString writes a compact {"atlook":[...]} JSON array, and FromString deserializes
 * that array and fix unpacks it into the fields.
 */
using System;
using OpenTK;

using Newtonsoft.Json;
using System.Globalization;


using System.Windows.Forms;
namespace balls
    {
    public class Motion
        {
        /// <summary>
        /// The value is stored before the checks. Only the X components of the new speed and of
        /// uspeed are tested for NaN, and either failure logs and throws.
        /// </summary>
        [JsonIgnore]
        public OpenTK.Vector3 speed
            {
            get { return _speed; }
            set
                {
                _speed = value;
                if (float.IsNaN(_speed.X))
                    {
                    Loger.log("Setting 'x' to bad value\n");
                    throw new Exception("Seting x to bad value");
                    }
                if (float.IsNaN(uspeed.X))
                    {
                    Loger.log("USPEED  'x' to bad value\n");
                    throw new Exception("Seting x to bad value");
                    }
                }
            }
        /// <summary>
        /// Writes _speed directly, with no NaN check.
        /// </summary>
        [JsonIgnore]
        public float speed_x { get { return _speed.X; } set { _speed.X = value; } }

        [JsonIgnore]
        public float speed_y { get { return _speed.Y; } set { _speed.Y = value; } }

        /// <summary>
        /// Unlike the speed setter, this tests the value before storing it, so a NaN never reaches
        /// _speed.Z.
        /// </summary>
        [JsonIgnore]
        public float speed_z
            {
            get { return _speed.Z; }
            set
                {
                if (float.IsNaN(value))
                    {
                    Loger.log("Setting 'z' to bad value\n");
                    throw new Exception("Seting z to bad value");
                    }
                if (float.IsNaN(uspeed.X))
                    {
                    Loger.log("Setting 'zx' to bad value uspeed\n");
                    throw new Exception("Seting z to bad value");
                    }
                _speed.Z = value;
                }
            }
        /// <summary>
        /// The attribute applies to mode despite the blank line, so mode is excluded from Json.NET
        /// output and travels only inside atlook.
        /// </summary>
        [JsonIgnore]

        public MMode mode;

        [JsonIgnore]
        private OpenTK.Vector3 _at = new Vector3(0, 0, 0);
        [JsonIgnore]
        public OpenTK.Vector3 at
            {
            get { return _at; }
            set
                {
                _at = value;
                }
            }

        /// <summary>
        /// The only member Json.NET serializes. fix reads it as at, look, speed and uspeed (three
        /// values each), then mode, eyes, gravity, isrun and isshift, for 17 values in all.
        /// </summary>
        public float[] atlook = new float[16];

        [JsonIgnore]
        public OpenTK.Vector3 look = new Vector3(1, 0, 0);

        /// <summary>
        /// Height added to at.Y to get the eye point.
        /// </summary>
        [JsonIgnore]
        public float eyes = 1.56f;


        [JsonIgnore]
        public float gravity = 19.6f;
        [JsonIgnore]
        private OpenTK.Vector3 _speed = new Vector3(0, 0, 0);

        /// <summary>
        /// Copied and serialized alongside speed. Several setters throw when its X is NaN.
        /// </summary>
        [JsonIgnore]
        public OpenTK.Vector3 uspeed = new Vector3(0, 0, 0);

        /// <summary>
        /// Per-step correction added to at by each do_adjust call.
        /// </summary>
        [JsonIgnore]
        public OpenTK.Vector3 adjust = new Vector3(0, 0, 0);


        [JsonIgnore]
        public bool isrun;

        [JsonIgnore]
        public bool isshift;

        [JsonIgnore]
        public bool adjusting;

        [JsonIgnore]
        public int tick;
        /// <summary>
        /// Correction steps still to apply. Zero means no correction is pending.
        /// </summary>
        [JsonIgnore]
        public int nadjust = 0;

        /// <summary>
        /// Set while a correction is pending and cleared by do_adjust once nadjust reaches zero.
        /// </summary>
        [JsonIgnore]
        public bool adjustonly;


        public Motion()
            {
            at = new OpenTK.Vector3(0, 0, 0);
            look = new OpenTK.Vector3(1, 0, 0);
            _speed = new OpenTK.Vector3(0, 0, 0);
            uspeed = new OpenTK.Vector3(0, 0, 0);
            adjust = new OpenTK.Vector3(0, 0, 0);
            }

        /// <summary>
        /// Changes _at directly.
        /// </summary>
        public void at_add(float x, float y, float z, string whence)
            {

            _at.X += x;
            _at.Z += z;
            _at.Y += y;
            }
        public void at_addy(float y)
            {
            _at.Y += y;
            }

        public void at_set(float x, float y, float z)
            {
            _at.X = x;
            _at.Z = z;
            _at.Y = y;

            }

        public void at_sety(float y)
            {
            _at.Y = y;
            }

        public void set_uspeed(OpenTK.Vector3 u)
            {
            uspeed = u;
            if (float.IsNaN(uspeed.X))
                throw new Exception("set uspeed fault");
            }

        /// <summary>
        /// Copies only position, speeds, look, mode, gravity and the run and shift flags. eyes and
        /// the correction state keep their defaults.
        /// </summary>
        public Motion(Motion m)
            {
            this.mode = m.mode;
            this.gravity = m.gravity;
            this.uspeed = m.uspeed;
            this.at = m.at;
            this._speed = m._speed;
            if (float.IsNaN(_speed.X))
                throw new Exception("motion from motion x bad");
            if (float.IsNaN(uspeed.X))
                throw new Exception("uspeed x bad");
            this.look = m.look;
            this.isrun = m.isrun;
            this.isshift = m.isshift;
            }

        /// <summary>
        /// Adds 6.6 to vertical speed through _speed, skipping the NaN checks.
        /// </summary>
        public void jump()
            {
            _speed.Y += 0.66f * 10.0f;
            }

        public OpenTK.Vector3 eyepnt()
            {
            OpenTK.Vector3 eyepnt = new Vector3(at);
            eyepnt.Y += eyes;
            return eyepnt;
            }


        /// <summary>
        /// right is look turned a quarter turn about the vertical axis, so look (1,0,0) gives
        /// (0,0,-1). The eye moves half of Reality.headshift along that vector and
        /// Reality.headshifty along look. Both shifts scale with the length of look.
        /// </summary>
        public OpenTK.Vector3 eyepnt_offset()
            {
            OpenTK.Vector3 eyepnt = new Vector3(at);
            eyepnt.Y += eyes;
            Vector3 right = new Vector3(look.Z, 0, -look.X);
            Vector3 right2 = Vector3.Multiply(right, Reality.headshift / 2);
            eyepnt += right2;

            eyepnt += look * Reality.headshifty;
            return eyepnt;
            }

        /// <summary>
        /// Moves the eye 0.05 against the right vector: with look (1,0,0), Z rises by 0.05.
        /// </summary>
        public OpenTK.Vector3 eyepnt_right()
            {
            OpenTK.Vector3 eyepnt = new Vector3(at);
            eyepnt.Y += eyes;
            Vector3 right = new Vector3(look.Z, 0, -look.X);
            Vector3 right2 = Vector3.Multiply(right, .05f);

            eyepnt -= right2;
            return eyepnt;
            }

        /// <summary>
        /// When locked, the position and both speeds are kept, but mode, look and the run and shift
        /// flags are still taken, and the method returns false.
        /// </summary>
        public bool apply_fromclient(Motion m, bool islocked)
            {
            if (islocked == false)
                {
                at = m.at;
                speed = m.speed;
                uspeed = m.uspeed;
                if (float.IsNaN(uspeed.X))
                    throw new Exception("uspeed x bad");

                }
            mode = m.mode;
            look = m.look;
            isrun = m.isrun;
            isshift = m.isshift;
            if (islocked)
                {
                Loger.log("apply_fromclient: rejected as isloced");
                return false;
                }
            return true;
            }

        public float distance(Vector3i mat)
            {
            Vector3 m = new Vector3(at);
            m -= mat.tovec3();
            return m.Length;
            }
        public float distance(Vector3 mat)
            {
            Vector3 m = new Vector3(at);
            m -= mat;
            return m.Length;
            }

        public float distance(Motion m)
            {
            Vector3 m2 = new Vector3(at);
            m2 -= m.at;
            return m2.Length;
            }

        /// <summary>
        /// Apply motions from server
        /// </summary>
        /// <param name="m"></param>
        public void apply_client(Motion m)
            {
            Vector3 diff = m.at - at;
            Loger.log("apply_client: motion at was {0} new goal {1}", at, m.at);
            nadjust = 20;
            adjust = diff * (1.0f / (float)nadjust);

            adjustonly = true;
            speed = m.speed;
            look = m.look;
            uspeed = m.uspeed;
            if (float.IsNaN(uspeed.X))
                throw new Exception("uspeed x bad");
            mode = m.mode;
            isrun = m.isrun;
            isshift = m.isshift;
            }

        public void apply_me_not(Motion m)
            {
            }
        /// <summary>
        /// Apply motions from server
        /// </summary>
        /// <param name="m"></param>
        public void apply_me(Motion m)
            {
            if (nadjust != 0)
                {
                Loger.log("LOOSING EXISTING CORRECTION2 {0}", nadjust);
                }

            Vector3 diff = m.at - at;
            nadjust = 20;
            adjustonly = true;
            if (adjust.Length > 10)
                nadjust *= 3;
            adjust = diff * (1.0f / (float)nadjust);

            speed = m.speed;
            mode = m.mode;
            }

        /// <summary>
        /// Apply motion - far away - interpolate
        /// </summary>
        /// <param name="m"></param>
        public void apply_other(Motion m)
            {
            Vector3 diff = m.at - at;
            if (nadjust != 0)
                {
                Loger.log("LOOSING EXISTING CORRECTION3 {0}", nadjust);
                }
            nadjust = 20;
            if (adjust.Length > 10)
                nadjust *= 3;

            if (adjust.Length < 5)
                nadjust /= 2;
            if (adjust.Length < 1)
                nadjust /= 2;

            if (nadjust < 1)
                nadjust = 1;
            adjust = diff * (1.0f / (float)nadjust);

            speed = m.speed;
            mode = m.mode;
            uspeed = m.uspeed;
            if (float.IsNaN(uspeed.X))
                throw new Exception("uspeed x bad");
            look = m.look;
            }
        public void apply_speed(Motion m)
            {
            speed = m.speed;
            }


        /// <summary>
        /// Moves at by speed times elapsed time; speed (0,2,0) over 0.5 raises Y by 1.
        /// </summary>
        public void space(float elap)
            {
            at += speed * elap;
            }

        /// <summary>
        /// Applies one correction step. adjustonly is cleared on the call that uses the last step,
        /// or on any call when none remain.
        /// </summary>
        public void do_adjust()
            {
            if (nadjust > 0)
                {
                at += adjust;
                nadjust--;
                }
            if (nadjust == 0)
                {
                adjustonly = false;
                }
            }

        /// <summary>
        /// Applies all remaining steps at once, so at lands on the correction target and adjustonly
        /// ends false.
        /// </summary>
        public void do_adjust_all()
            {
            while (nadjust > 0)
                do_adjust();
            }
        /// <summary>
        /// Reports whether an update is worth sending: position moved over 1 unit, uspeed moved
        /// over 0.5, or look differs at all. speed is not compared.
        /// </summary>
        public bool changed(Motion last)
            {
            Vector3 diff = at - last.at;
            Vector3 diffu = uspeed - last.uspeed;
            if (Math.Abs(diff.LengthFast) > 1)
                return true;
            if (Math.Abs(diffu.LengthFast) > .5)
                return true;

            if (last.look != look)
                return true;
            return false;
            }
        /// <summary>
        /// elevation and camera to match server - otherwise only changes need comm.
        /// </summary>
        /// <param name="m"></param>
        public void apply_misc(Motion m)
            {
            this.eyes = m.eyes;
            this.gravity = m.gravity;
            this.look = m.look;
            speed = m.speed;
            uspeed = m.uspeed;
            if (float.IsNaN(uspeed.X))
                throw new Exception("uspeed x bad");
            }




        public void apply(Motion m)
            {

            apply_misc(m);
            at = m.at;
            speed = m.speed;
            set_uspeed(m.uspeed);
            }

        /// <summary>
        /// Values follow the order fix expects. Numbers are written in invariant culture with at
        /// most two decimals, so 3.14159 becomes 3.14. The two flags are written as 1 or 0.
        /// </summary>
        public override string ToString()
            {
            string x = String.Format(CultureInfo.InvariantCulture, "{{\"atlook\":[{0:0.##},{1:0.##},{2:0.##},", at.X, at.Y, at.Z);
            x += String.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##},{2:0.##},", look.X, look.Y, look.Z);
            x += String.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##},{2:0.##},", _speed.X, _speed.Y, _speed.Z);
            x += String.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##},{2:0.##},", uspeed.X, uspeed.Y, uspeed.Z);
            x += String.Format(CultureInfo.InvariantCulture, "{0},{1:0.##},{2:0.##},",
                (int)mode,
                eyes, gravity);

            x += String.Format("{0},{1}", isrun ? "1" : "0",
                isshift ? "1" : "0");
            x += "]}";
            return x;
            }

        /// <summary>
        /// Fewer than 12 values leave every field as constructed. Mode, eyes, gravity and isrun
        /// need at least 16 values, and isshift is read only when a 17th exists. C# evaluates the
        /// i++ arguments left to right, so at_set receives X, Y and Z in array order. Mode is
        /// truncated from its float.
        /// </summary>
        private void fix()
            {
            int i = 0;
            if (atlook == null || atlook.Length < 12)
                return;
            at_set(atlook[i++], atlook[i++], atlook[i++]);
            look.X = atlook[i++];
            look.Y = atlook[i++];
            look.Z = atlook[i++];

            _speed.X = atlook[i++];
            _speed.Y = atlook[i++];
            _speed.Z = atlook[i++];

            uspeed.X = atlook[i++];
            uspeed.Y = atlook[i++];
            uspeed.Z = atlook[i++];
            if (atlook.Length >= i + 4)
                {
                mode = (MMode)((int)atlook[i++]);
                eyes = atlook[i++];
                gravity = atlook[i++];
                isrun = false;
                if (atlook[i++] > 0)
                    isrun = true;
                if (atlook.Length > i)
                    {
                    isshift = false;
                    if (atlook[i++] > 0)
                        isshift = true;

                    }
                }
            }
        /// <summary>
        /// Json.NET fills only atlook, so fix must run to populate the fields.
        /// </summary>
        public static Motion FromString(string s)
            {
            Motion ret = JsonConvert.DeserializeObject<Motion>(s);
            ret.fix();
            return ret;
            }
        }
    }
