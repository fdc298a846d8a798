using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace btale
{
    /// <summary>
    /// A window of text lines on a background: the side menu, the NPC menu, the spell and quest
    /// pages, the hover popup and the chat scroll. x,y is the bottom left corner (y up), w,h the
    /// size; a height of 0 (or a width too small for the text) is fitted to the lines. Lines run
    /// down from the top, gap pixels apart, from line 'page' on; a click on a line hands its tag
    /// to text_cb. Buttons from add_icon are placed in fractions of the window's size.
    /// </summary>
    public class Gwindow
    {
        public int gap;
        public Action<object> text_cb;
        public int x, y, w, h;
        public int buffer;
        public Vtexture background;
        public float lineh = 24;
        public int page;
        public int hover = -1;
        public List<string> lines = new List<string>();
        public List<object> tags = new List<object>();
        public List<Gbutton> buttons = new List<Gbutton>();

        public class Gbutton
        {
            public float x, y, w, h;
            public string texture;
            public Action cb;
        }

        public Gwindow(int x, int y, int w, int h, int gap, int buffer, Vtexture background)
        {
            this.x = x;
            this.y = y;
            this.w = w;
            this.h = h;
            this.gap = gap;
            this.buffer = buffer;
            this.background = background;
        }

        public float charw()
        {
            return lineh * 0.6f;
        }

        public void text_add(string text, object tag)
        {
            lines.Add(text);
            tags.Add(tag);
        }

        public void text_add_wrap(string text, int tag, int width)
        {
            text_add_wrap(text, (object)tag, width);
        }

        /// <summary>
        /// Breaks text at spaces into lines of at most width characters, all with the same tag.
        /// </summary>
        public void text_add_wrap(string text, object tag, int width)
        {
            string line = "";
            foreach (string word in text.Split(' '))
            {
                if (line.Length > 0 && line.Length + 1 + word.Length > width)
                {
                    text_add(line, tag);
                    line = "";
                }
                line = line.Length > 0 ? line + " " + word : word;
            }
            text_add(line, tag);
        }

        public void clear()
        {
            lines.Clear();
            tags.Clear();
            buttons.Clear();
            hover = -1;
        }

        public void add_icon(float x, float y, float w, float h, string texture, Action cb)
        {
            buttons.Add(new Gbutton { x = x, y = y, w = w, h = h, texture = texture, cb = cb });
        }

        /// <summary>
        /// Fits a window given no height, or too narrow for its longest line, to its text.
        /// </summary>
        public void fit()
        {
            int longest = 0;
            foreach (string s in lines)
                longest = Math.Max(longest, s.Length);
            int tw = (int)(longest * charw()) + 2 * buffer;
            if (tw > w)
            {
                // a window given a width keeps its middle; one given none grows to the right
                if (w > 0)
                    x -= (tw - w) / 2;
                w = tw;
            }
            if (h <= 0)
                h = (int)(lines.Count * (lineh + gap)) + 2 * buffer;
        }

        float strip()
        {
            float top = 0;
            foreach (Gbutton b in buttons)
                top = Math.Max(top, b.y + b.h);
            return top * h;
        }

        /// <summary>
        /// How many lines fit above the buttons.
        /// </summary>
        public int visible()
        {
            int n = (int)((h - 2 * buffer - strip()) / (lineh + gap));
            return Math.Max(n, 1);
        }

        public void page_up()
        {
            page = Math.Max(0, page - visible());
        }

        public void page_down()
        {
            if (page + visible() < lines.Count)
                page += visible();
        }

        public bool contains(int px, int py)
        {
            return px >= x && px < x + w && py >= y && py < y + h;
        }

        /// <summary>
        /// The line under px,py, or -1.
        /// </summary>
        public int line_at(int px, int py)
        {
            if (!contains(px, py))
                return -1;
            int i = (int)((y + h - buffer - py) / (lineh + gap));
            if (i < 0 || i >= visible())
                return -1;
            i += page;
            return i < lines.Count ? i : -1;
        }

        Gbutton button_at(int px, int py)
        {
            foreach (Gbutton b in buttons)
            {
                if (px >= x + b.x * w && px < x + (b.x + b.w) * w && py >= y + b.y * h && py < y + (b.y + b.h) * h)
                    return b;
            }
            return null;
        }

        /// <summary>
        /// A click on a button runs it, on a line gives its tag to text_cb. Any click inside the
        /// window is taken.
        /// </summary>
        public bool click(int px, int py)
        {
            if (!contains(px, py))
                return false;
            Gbutton b = button_at(px, py);
            if (b != null)
            {
                if (b.cb != null)
                    b.cb();
                return true;
            }
            int i = line_at(px, py);
            if (i >= 0 && text_cb != null)
                text_cb(tags[i]);
            return true;
        }

        public void draw(UserInterface gui, bool clickable)
        {
            if (background != null)
                gui.quad(background, x, y, w, h, 0.35f);
            gui.up();
            int n = visible();
            for (int i = 0; i < n && page + i < lines.Count; i++)
            {
                float ly = y + h - buffer - (i + 1) * (lineh + gap);
                if (clickable && page + i == hover && tags[page + i] != null)
                    gui.quad(UserInterface.BORDER, x + 2, ly, w - 4, lineh + gap, 2.5f);
                gui.text(lines[page + i], x + buffer, ly + gap / 2, lineh);
            }
            gui.up();
            foreach (Gbutton b in buttons)
            {
                string label = System.IO.Path.GetFileNameWithoutExtension(b.texture).Replace("button_", "");
                gui.button(b.texture, label, (int)(x + b.x * w), (int)(y + b.y * h), (int)(b.w * w), (int)(b.h * h), false);
            }
        }
    }
}
