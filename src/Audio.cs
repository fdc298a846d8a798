using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class Audio
    {
        public float volume;
        public Audio() { throw new NotImplementedException(); }
        public void play(string sound, Vector3 at, bool b1 = false, bool b2 = false) { throw new NotImplementedException(); }
        public void stop(string name) { throw new NotImplementedException(); }
        public bool isplaying() { throw new NotImplementedException(); }
        public void set_position(Vector3 at) { throw new NotImplementedException(); }
        public void stopnice() { throw new NotImplementedException(); }
        public void idle() { throw new NotImplementedException(); }
        public static void place_me(Vector3 at, Vector3 look, Vector3 up) { throw new NotImplementedException(); }
        public static void init_context() { throw new NotImplementedException(); }
    }
}
