using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    public class Spell
    {
        public Spell() { throw new NotImplementedException(); }
        public static void init() { throw new NotImplementedException(); }
        public static void sort() { throw new NotImplementedException(); }
        public static List<Aspell> spell_list() { throw new NotImplementedException(); }
        public static void spell_add(Blockdef bdef, string spell, string spell_uses, int creates, string type) { throw new NotImplementedException(); }
        public static void set_visible(string name) { throw new NotImplementedException(); }
        public void mousemove(int x, int y) { throw new NotImplementedException(); }
        public void onupdate(float elap) { throw new NotImplementedException(); }
        public void setmouse(bool down) { throw new NotImplementedException(); }
        public Aspell spell_find(Player p, out string hint) { throw new NotImplementedException(); }
    }
}
