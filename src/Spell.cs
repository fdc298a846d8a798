using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    /// <summary>
    /// The spellbook and gesture casting. The book (static) holds every Aspell: the built-in
    /// tools, weapons, armour, gadgets and misc spells, and the block spells that blocks.txt
    /// adds through spell_add. Each player has a Spell that turns the mouse movements made
    /// while the wand is held down into strokes (Gesture, direction in eighths of a turn, 0 to
    /// the right and 2 up as the UI draws them), and spell_find matches them against the book.
    /// </summary>
    public class Spell
    {
        static List<Aspell> spells = new List<Aspell>();
        static bool builtin_wanted = false;
        static bool builtin_added = false;

        // result, ingredients, strokes, type
        static readonly string[,] builtin = {
            { "tool_wooden_sword", "oak_wood:2", "0:long,2:long", "weapon" },
            { "tool_stone_sword", "stone:2,oak_wood:1", "0:long,2:long,4:short", "weapon" },
            { "tool_iron_sword", "iron:2,oak_wood:1", "0:long,2:long,4:long", "weapon" },
            { "tool_diamond_sword", "diamond:2,oak_wood:1", "0:long,2:long,4:long,6:long", "weapon" },
            { "tool_freeze_ray", "diamond:1,iron:2", "1:long,7:long", "weapon" },
            { "tool_wooden_disrupter", "oak_wood:3", "6:long,0:long", "tool" },
            { "tool_stone_disrupter", "stone:3,oak_wood:1", "6:long,0:long,2:short", "tool" },
            { "tool_iron_disrupter", "iron:3,oak_wood:1", "6:long,0:long,2:long", "tool" },
            { "tool_diamond_disrupter", "diamond:3,oak_wood:1", "6:long,0:long,2:long,4:long", "tool" },
            { "tool_empty_bucket", "iron:3", "7:long,1:long", "tool" },
            { "tool_wooden_boots", "oak_wood:2", "6:long,0:long", "armour" },
            { "tool_copper_boots", "copper:2", "6:long,0:long,1:long", "armour" },
            { "tool_iron_boots", "iron:2", "6:long,0:long,3:long", "armour" },
            { "tool_diamond_boots", "diamond:2", "6:long,0:long,5:long", "armour" },
            { "tool_wooden_pants", "oak_wood:4", "4:long,6:long,0:long", "armour" },
            { "tool_copper_pants", "copper:4", "4:long,6:long,0:long,1:long", "armour" },
            { "tool_iron_pants", "iron:4", "4:long,6:long,0:long,3:long", "armour" },
            { "tool_diamond_pants", "diamond:4", "4:long,6:long,0:long,5:long", "armour" },
            { "tool_wooden_chestplate", "oak_wood:5", "0:long,6:long,4:long,2:long", "armour" },
            { "tool_copper_chestplate", "copper:5", "0:long,6:long,4:long,2:long,1:long", "armour" },
            { "tool_iron_chestplate", "iron:5", "0:long,6:long,4:long,2:long,3:long", "armour" },
            { "tool_diamond_chestplate", "diamond:5", "0:long,6:long,4:long,2:long,5:long", "armour" },
            { "tool_glider", "oak_plank:4", "3:long,5:long", "gadget" },
            { "tool_hover", "iron:2,fluorite:2", "2:long,0:long,6:long", "gadget" },
            { "block_light:4", "fluorite:1", "2:long,6:long,2:long", "misc" },
        };

        // a stroke is cut into steps of this many pixels; a stroke shorter than MINSTROKE is
        // dropped as a wobble
        const double STEP = 15;
        const double MINSTROKE = 30;
        const float SHOWGAP = 0.2f;

        List<Gesture> glist = new List<Gesture>();
        Gesture cur;
        bool isdown;
        bool changed;
        float showtime;
        int px, py;   // pen, UI way up
        int cx, cy;   // end of the last step

        public Spell()
        {
        }

        /// <summary>
        /// Puts the built-in spells in the book. They name their ingredients, which can only be
        /// looked up once the blocks are loaded, so they are made on the first sort or list after
        /// that. Block spells added before or after are kept.
        /// </summary>
        public static void init()
        {
            lock (spells)
            {
                builtin_wanted = true;
            }
        }

        static void add_builtin()
        {
            lock (spells)
            {
                if (!builtin_wanted || builtin_added || Blockdb.blocks[(int)Blockid.Stone] == null)
                    return;
                builtin_added = true;
                for (int i = 0; i < builtin.GetLength(0); i++)
                    spells.Add(new Aspell(builtin[i, 0], builtin[i, 1], builtin[i, 2], builtin[i, 3]));
                Loger.log("Spell: {0} built-in spells, {1} in the book", builtin.GetLength(0), spells.Count);
            }
        }

        /// <summary>
        /// Orders the book by type and then by name, the order the spellbook lists them in.
        /// </summary>
        public static void sort()
        {
            add_builtin();
            lock (spells)
            {
                var l = spells.OrderBy(s => s.type).ThenBy(s => s.name()).ToList();
                spells.Clear();
                spells.AddRange(l);
            }
        }

        public static List<Aspell> spell_list()
        {
            add_builtin();
            lock (spells)
            {
                return spells.ToList();
            }
        }

        /// <summary>
        /// Adds the spell of a block from blocks.txt: drawing the strokes in spell with the
        /// ingredients in spell_uses makes creates of the block. Blocks without a spell add none.
        /// </summary>
        public static void spell_add(Blockdef bdef, string spell, string spell_uses, int creates, string type)
        {
            if (spell == null)
                return;
            if (spell_uses == null)
            {
                Loger.log("Spell: {0} has a spell but no spell_uses, not added", bdef.rootname());
                return;
            }
            var a = new Aspell("block_" + bdef.rootname() + ":" + creates, spell_uses, spell, type);
            lock (spells)
            {
                spells.Add(a);
            }
            Loger.log("Spell: added {0} uses {1} shape {2} type {3}", a.result, spell_uses, a.showrules(), type);
        }

        /// <summary>
        /// Shows a spell in the spellbook (quests unlock spells by name, e.g. "stone_sword").
        /// </summary>
        public static void set_visible(string name)
        {
            add_builtin();
            bool found = false;
            lock (spells)
            {
                foreach (var s in spells)
                {
                    if (s.name().Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        s.visible = true;
                        found = true;
                    }
                }
            }
            if (!found)
                Loger.log("Spell: set_visible, no spell called {0}", name);
        }

        /// <summary>
        /// Mouse movement while the wand is held: x and y are the movement in pixels, y up as
        /// View.mouseshift takes it. Every STEP pixels the direction so far is rounded to an eighth
        /// of a turn; the same direction makes the stroke longer, a new one starts a new stroke.
        /// </summary>
        public void mousemove(int x, int y)
        {
            if (!isdown)
                return;
            px += x;
            py += y;
            double dx = px - cx;
            double dy = py - cy;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < STEP)
                return;
            int dir = (int)Math.Round(Math.Atan2(dy, dx) / (Math.PI / 4));
            dir = (dir + 8) % 8;
            if (cur != null && cur.dir == dir)
            {
                cur.len += len;
                cur.dx += (int)dx;
                cur.dy += (int)dy;
            }
            else
            {
                end_stroke();
                cur = new Gesture(dir, len, (int)dx, (int)dy);
            }
            cx = px;
            cy = py;
            changed = true;
        }

        void end_stroke()
        {
            if (cur == null)
                return;
            if (cur.len >= MINSTROKE)
            {
                Gesture last = glist.Count > 0 ? glist[glist.Count - 1] : null;
                // a wobble between two pieces of one stroke leaves them joined
                if (last != null && last.dir == cur.dir)
                {
                    last.len += cur.len;
                    last.dx += cur.dx;
                    last.dy += cur.dy;
                }
                else
                    glist.Add(cur);
            }
            cur = null;
        }

        /// <summary>
        /// Pressing starts a new gesture; letting go ends its last stroke.
        /// </summary>
        public void setmouse(bool down)
        {
            if (down)
            {
                glist = new List<Gesture>();
                cur = null;
                px = py = cx = cy = 0;
                showtime = 0;
            }
            else
            {
                end_stroke();
            }
            isdown = down;
            changed = true;
        }

        /// <summary>
        /// While drawing, shows the strokes so far on the screen a few times a second.
        /// </summary>
        public void onupdate(float elap)
        {
            showtime += elap;
            if (showtime < SHOWGAP || !changed)
                return;
            showtime = 0;
            changed = false;
            var l = glist.ToList();
            if (cur != null && cur.len >= MINSTROKE)
                l.Add(cur);
            Reality.show_spell(l);
        }

        /// <summary>
        /// The spell whose strokes best match the drawn ones and whose ingredients the player
        /// has, or null. With no match the hint names the spell of that shape and what it
        /// needs, or says that no spell has that shape; with nothing drawn it is empty.
        /// </summary>
        public Aspell spell_find(Player p, out string hint)
        {
            hint = "";
            end_stroke();
            if (glist.Count == 0)
                return null;
            var inv = p.inventory.ToList();
            Aspell best = null;
            Aspell shape = null;
            int bestscore = 100;
            int shapescore = 100;
            foreach (var s in spell_list())
            {
                int n = s.matches(glist, inv, false);
                if (n < bestscore)
                {
                    bestscore = n;
                    best = s;
                }
                n = s.matches(glist, inv, true);
                if (n < shapescore)
                {
                    shapescore = n;
                    shape = s;
                }
            }
            if (best != null)
            {
                Loger.log("Spell: found {0} score {1}", best.result, bestscore);
                return best;
            }
            if (shape != null)
                hint = "That shape makes " + shape.describe(inv, true);
            else
                hint = "No spell has that shape";
            return null;
        }
    }
}
