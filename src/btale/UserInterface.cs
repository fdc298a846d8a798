using System;
using System.Collections.Generic;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace btale
{
    /// <summary>
    /// The 2-D overlay (Ui's gui): icons, the side menu (mwin), the text page (gwin), the hover
    /// popup (gpop), the chat scroll and the open form. Ui rebuilds it on every refresh through
    /// icon_add and the *_start/add/upload calls, which only record what to show; render() makes
    /// the geometry on the render thread when something changed, into 2-D Vthings (y up, 0 at the
    /// bottom), each thing a little nearer than the one before so later ones cover earlier ones.
    /// </summary>
    public class UserInterface
    {
        public const string BORDER = "blocks/border.png";
        public const string PANEL = "blocks/parchment.png";

        public List<Icon> icons = new List<Icon>();
        public Gwindow gwin;
        public Gwindow mwin;
        public object gpop;
        Gwindow swin;
        int swin_top;
        balls.ui.UForm uform;
        int uform_hover = -1;
        Icon hovered;
        int width = 1040;
        int height = 780;
        // three layers drawn in turn, so that see-through frames and text blend over what lies
        // under them: pictures, then frames (border.png), then text
        Vthing vt;
        Vthing vtb;
        Vthing vtt;
        volatile bool dirty = true;
        float z;
        static Dictionary<Blockid, Mtexture> blocktex = new Dictionary<Blockid, Mtexture>();

        public UserInterface()
        {
        }

        public void resize(int w, int h)
        {
            width = w;
            height = h;
            dirty = true;
        }

        /// <summary>
        /// A refresh starts: the side menu is shown again only if this refresh builds it.
        /// </summary>
        public void setup_text()
        {
            mwin = null;
            dirty = true;
        }

        public void update()
        {
            dirty = true;
        }

        public void render()
        {
            if (dirty)
            {
                dirty = false;
                build();
            }
            // the overlay is drawn over whatever the 3D scene left in the depth buffer
            GL.Clear(ClearBufferMask.DepthBufferBit);
            vt.render();
            vtb.render();
            vtt.render();
        }

        public void touch_textures()
        {
            if (vt != null)
            {
                vt.touch_textures();
                vtb.touch_textures();
                vtt.touch_textures();
            }
        }

        /// <summary>
        /// Back to the first page of the text window.
        /// </summary>
        public void top()
        {
            if (gwin != null)
                gwin.page = 0;
            dirty = true;
        }

        /// <summary>
        /// The open form, the menu and the text window take a click first, then the icons under
        /// the pointer in the order they were added until a callback answers true: a cell's frame
        /// or grid (armour, chest) is added before the items drawn over it, and the items' callback
        /// (Ui.clickcb) is the inventory's. The icon held in hand is tried last, so a click on
        /// nothing else goes to it (a throw). flags: 1 right button, 2 shift.
        /// </summary>
        public void click(int x, int y, bool isright, bool isshift)
        {
            int flags = (isright ? 1 : 0) | (isshift ? 2 : 0);
            dirty = true;
            if (uform != null && uform_click(x, y))
                return;
            if (mwin != null && mwin.click(x, y))
                return;
            if (gwin != null && gwin.lines.Count + gwin.buttons.Count > 0 && gwin.click(x, y))
                return;
            List<Icon> order = ordered();
            foreach (Icon i in order)
            {
                if (!i.inhand && i.cb != null && i.contains(x, y) && i.cb(i, x, y, flags))
                    return;
            }
            foreach (Icon i in order)
            {
                if (i.inhand && i.cb != null && i.cb(i, x, y, flags))
                    return;
            }
        }

        public void hover(int x, int y)
        {
            Icon h = null;
            List<Icon> order = ordered();
            order.Reverse();
            foreach (Icon i in order)
            {
                if (!i.inhand && !i.nohover && (i.cangrow || i.text != null) && i.contains(x, y))
                {
                    h = i;
                    break;
                }
            }
            int fh = uform != null ? uform_field_at(x, y) : -1;
            int mh = mwin != null ? mwin.line_at(x, y) : -1;
            int gh = gwin != null ? gwin.line_at(x, y) : -1;
            if (h != hovered || fh != uform_hover || (mwin != null && mh != mwin.hover) || (gwin != null && gh != gwin.hover))
            {
                hovered = h;
                uform_hover = fh;
                if (mwin != null) mwin.hover = mh;
                if (gwin != null) gwin.hover = gh;
                dirty = true;
            }
        }

        public void update_inhand(Icon ihand)
        {
            dirty = true;
        }

        /// <summary>
        /// The icons in drawing order: those marked ontop last.
        /// </summary>
        List<Icon> ordered()
        {
            List<Icon> list = new List<Icon>();
            lock (icons)
            {
                foreach (Icon i in icons)
                    if (!i.ontop) list.Add(i);
                foreach (Icon i in icons)
                    if (i.ontop) list.Add(i);
            }
            return list;
        }

        Icon add(Icon i)
        {
            lock (icons)
            {
                icons.Add(i);
            }
            dirty = true;
            return i;
        }

        /// <summary>
        /// An inventory cell showing block bid (Air shows none), on a cell background if backgnd,
        /// framed if issel.
        /// </summary>
        public Icon icon_add(Blockid bid, int x, int y, int w, int h, Func<Icon, int, int, int, bool> cb, object obj, bool issel = false, bool backgnd = false)
        {
            return add(new Icon { isblock = true, bid = bid, x = x, y = y, w = w, h = h, cb = cb, obj = obj, issel = issel, backgnd = backgnd });
        }

        public Icon icon_add(Mtexture t, int x, int y, int w, int h, Func<Icon, int, int, int, bool> cb, object obj)
        {
            return add(new Icon { texture = t, x = x, y = y, w = w, h = h, cb = cb, obj = obj });
        }

        /// <summary>
        /// A picture turned by angle (radians) round the middle of its bottom w by w square.
        /// </summary>
        public Icon icon_add(Mtexture t, int x, int y, int w, int h, float angle)
        {
            return add(new Icon { texture = t, x = x, y = y, w = w, h = h, angle = angle, nohover = true });
        }

        public void icon_del(Icon i)
        {
            lock (icons)
            {
                icons.Remove(i);
            }
            dirty = true;
        }

        public void apopup_start(int x, int y)
        {
            Gwindow pop = new Gwindow(x, y, 0, 0, 4, 6, Vtexture.findadd(PANEL));
            pop.lineh = 18;
            gpop = pop;
        }

        public void apopup_add(string text)
        {
            Gwindow pop = gpop as Gwindow;
            if (pop != null)
                pop.text_add(text, null);
        }

        public void apopup_upload()
        {
            Gwindow pop = gpop as Gwindow;
            if (pop != null)
                pop.fit();
            dirty = true;
        }

        public void apopup_clear()
        {
            if (gpop != null)
                dirty = true;
            gpop = null;
        }

        /// <summary>
        /// The chat scroll: lines of height f going down from y, with no background.
        /// </summary>
        public void swin_start(int x, int y, float f)
        {
            swin = new Gwindow(x, y, 0, 0, (int)(f * 0.3f), 4, Vtexture.findadd(BORDER));
            swin.lineh = f;
            swin_top = y;
        }

        public void swin_add(string text)
        {
            if (swin != null)
                swin.text_add(text, null);
        }

        public void swin_upload()
        {
            if (swin != null)
            {
                swin.fit();
                swin.y = swin_top - swin.h;
            }
            dirty = true;
        }

        public void swin_clear()
        {
            if (swin != null)
                swin.clear();
            dirty = true;
        }

        /// <summary>
        /// A menu of n lines, width wide, beside the inventory grid: on its right, or on its left
        /// when right is false, with its top level with the top of the grid.
        /// </summary>
        public void menu_start(bool right, int n, int width)
        {
            int lineh = 22;
            int gap = 6;
            int buffer = 8;
            int h = n * (lineh + gap) + 2 * buffer;
            int gridtop = 6 + 4 * 50;
            int x = right ? this.width / 2 + 9 * 50 / 2 + 12 : this.width / 2 - 11 * 50 / 2 - width - 12;
            int y = Math.Max(6, gridtop - h);
            mwin = new Gwindow(x, y, width, h, gap, buffer, Vtexture.findadd(PANEL));
            mwin.lineh = lineh;
        }

        public void menu_add(string label, string tag)
        {
            if (mwin != null)
                mwin.text_add(label, tag);
        }

        public void menu_upload()
        {
            if (mwin != null)
                mwin.fit();
            dirty = true;
        }

        public void menu_clear()
        {
            mwin = null;
            dirty = true;
        }

        /// <summary>
        /// The text window (spell and quest pages), made on first use in the middle of the screen.
        /// </summary>
        Gwindow text_window()
        {
            if (gwin == null)
            {
                int w = 600;
                int h = 440;
                gwin = new Gwindow(width / 2 - w / 2, Math.Max(66, height - 40 - h), w, h, 4, 10, Vtexture.findadd(PANEL));
                gwin.lineh = 16;
            }
            return gwin;
        }

        public void text_add(string text, object tag)
        {
            text_window().text_add(text, tag);
        }

        public void text_add_wrap(string text, object tag, int width)
        {
            text_window().text_add_wrap(text, tag, width);
        }

        public void text_upload()
        {
            dirty = true;
        }

        /// <summary>
        /// Empties the text window; the page it is on stays (top() goes back to the first).
        /// </summary>
        public void text_clear()
        {
            text_window().clear();
            gwin.text_cb = null;
            dirty = true;
        }

        public void text_free()
        {
            gwin = null;
            dirty = true;
        }

        public void draw_uform(balls.ui.UForm uform)
        {
            if (this.uform != uform)
                uform_hover = -1;
            this.uform = uform;
            dirty = true;
        }

        public void clear_uform()
        {
            uform = null;
            uform_hover = -1;
            dirty = true;
        }

        // ---- the form: one row per field, down from near the top, in the middle

        int uform_rowh()
        {
            int n = Math.Max(uform.fields.Count, 1);
            return Math.Min(36, (height - 80) / n);
        }

        int uform_x()
        {
            return width / 2 - 220;
        }

        const int UFORM_W = 440;

        int uform_top()
        {
            return height - 40;
        }

        int uform_field_at(int x, int y)
        {
            int rowh = uform_rowh();
            if (x < uform_x() || x >= uform_x() + UFORM_W)
                return -1;
            for (int i = 0; i < uform.fields.Count; i++)
            {
                int fy = uform_top() - (i + 1) * rowh;
                if (y >= fy && y < fy + rowh - 4)
                    return i;
            }
            return -1;
        }

        bool uform_click(int x, int y)
        {
            int i = uform_field_at(x, y);
            if (i >= 0)
            {
                uform.field_cb(i, true);
                return true;
            }
            int rowh = uform_rowh();
            int bottom = uform_top() - uform.fields.Count * rowh - 10;
            return x >= uform_x() - 10 && x < uform_x() + UFORM_W + 10 && y >= bottom && y < uform_top() + 10;
        }

        void draw_form(balls.ui.UForm form)
        {
            List<balls.ui.Ufield> fields = form.fields;
            int n = fields.Count;
            int rowh = uform_rowh();
            int px = uform_x();
            int top = uform_top();
            quad(PANEL, px - 10, top - n * rowh - 10, UFORM_W + 20, n * rowh + 20, 0.35f);
            up();
            float ch = Math.Min(18, rowh - 12);
            float cw = ch * 0.6f;
            int sel = form.get_selected();
            for (int i = 0; i < n; i++)
            {
                balls.ui.Ufield f = fields[i];
                int fy = top - (i + 1) * rowh;
                int fh = rowh - 4;
                float ty = fy + (fh - ch) / 2;
                bool lit = i == sel || i == uform_hover;
                int bx = px + UFORM_W / 2;
                int bw = UFORM_W / 2 - 6;
                switch (f.type)
                {
                    case InputType.Label:
                        text(clip(f.label + "  " + f.value, (int)((UFORM_W - 16) / cw)), px + 8, ty, ch);
                        break;
                    case InputType.Text:
                        text(clip(f.label, (int)((UFORM_W / 2 - 12) / cw)), px + 8, ty, ch);
                        quad(BORDER, bx, fy, bw, fh, lit ? 2.5f : 1f);
                        up();
                        string v = f.name == "pass" ? new string('*', f.value.Length) : f.value;
                        if (i == sel)
                            v += "_";
                        int max = (int)((bw - 10) / cw);
                        if (v.Length > max)
                            v = v.Substring(v.Length - max);
                        text(v, bx + 5, ty, ch);
                        break;
                    case InputType.Bool:
                        text(clip(f.label, (int)((UFORM_W / 2 - 12) / cw)), px + 8, ty, ch);
                        quad(BORDER, bx, fy, bw, fh, lit ? 2.5f : 1f);
                        up();
                        text(f.value == "true" ? "[X] Yes" : "[ ] No", bx + 5, ty, ch);
                        break;
                    case InputType.Submit:
                        quad(BORDER, px, fy, UFORM_W, fh, lit ? 2.5f : 1f);
                        up();
                        string label = clip(f.label, (int)((UFORM_W - 16) / cw));
                        text(label, px + (UFORM_W - label.Length * cw) / 2, ty, ch);
                        break;
                }
                up();
            }
        }

        static string clip(string s, int n)
        {
            if (s == null)
                return "";
            return s.Length > n ? s.Substring(0, Math.Max(n, 0)) : s;
        }

        // ---- geometry

        void build()
        {
            if (vt == null)
            {
                vt = new Vthing(true);
                vtb = new Vthing(true);
                vtt = new Vthing(true);
            }
            else
            {
                vt.init();
                vtb.init();
                vtt.init();
            }
            z = 0;
            if (swin != null && swin.lines.Count > 0)
                swin.draw(this, false);
            List<Icon> order = ordered();
            List<Icon> top = new List<Icon>();
            foreach (Icon i in order)
            {
                if (i.ontop)
                    top.Add(i);
                else
                    draw_icon(i);
            }
            if (gwin != null && gwin.lines.Count + gwin.buttons.Count > 0)
                gwin.draw(this, true);
            if (mwin != null)
                mwin.draw(this, true);
            balls.ui.UForm form = uform;
            if (form != null)
                draw_form(form);
            Gwindow pop = gpop as Gwindow;
            if (pop != null)
                pop.draw(this, false);
            foreach (Icon i in top)
                draw_icon(i);
            vt.upload();
            vtb.upload();
            vtt.upload();
        }

        /// <summary>
        /// Later geometry is drawn nearer.
        /// </summary>
        public void up()
        {
            z += 0.05f;
        }

        static Mtexture block_texture(Blockid bid)
        {
            lock (blocktex)
            {
                Mtexture t;
                if (!blocktex.TryGetValue(bid, out t))
                {
                    Blockdef d = Blockdb.blocks[(int)bid];
                    t = d == null ? null : Mtexture.findadd(d.iconfile());
                    blocktex[bid] = t;
                }
                return t;
            }
        }

        void draw_icon(Icon i)
        {
            float x = i.x, y = i.y, w = i.w, h = i.h;
            if (i == hovered && i.cangrow)
            {
                x -= w * 0.1f;
                y -= h * 0.1f;
                w *= 1.2f;
                h *= 1.2f;
            }
            if (i.isblock)
            {
                if (i.issel)
                    quad(BORDER, x - 4, y - 4, w + 8, h + 8, 4f);
                if (i.backgnd || i.issel)
                    quad(BORDER, x + 2, y + 2, w - 4, h - 4, 1f);
                up();
                Mtexture t = i.bid == Blockid.Air ? null : block_texture(i.bid);
                if (t != null)
                    quad(vt.findadd(t), x + w * 0.12f, y + h * 0.12f, w * 0.76f, h * 0.76f, 1f, 0, 0, 1, 1, 0);
            }
            else if (i.texture != null)
            {
                float light = i == hovered && i.text != null ? 2.5f : 1f;
                float fill = i.texture.value;
                // a gauge shows the bottom part of its picture, as full as its value
                quad((i.texture.path == BORDER ? vtb : vt).findadd(i.texture), x, y, w, h * fill, light, 0, 1 - fill, 1, 1, i.angle);
            }
            up();
            if (i.text != null)
            {
                float ch = Math.Min(18, i.h - 8);
                text(clip(i.text, (int)((i.w - 12) / (ch * 0.6f))), i.x + 8, i.y + (i.h - ch) / 2, ch);
            }
            if (i.vnum != null)
            {
                new Vstring(vtt, Reality.bfont, i.vnum.text, new Vector3(i.x + i.vnum.at.X, i.y + i.vnum.at.Y, z), i.vnum.right, i.vnum.up);
            }
            up();
        }

        public void quad(string texture, float x, float y, float w, float h, float light)
        {
            quad((texture == BORDER ? vtb : vt).findadd(Mtexture.findadd(texture)), x, y, w, h, light, 0, 0, 1, 1, 0);
        }

        public void quad(Vtexture texture, float x, float y, float w, float h, float light)
        {
            quad(texture.fname, x, y, w, h, light);
        }

        /// <summary>
        /// A w by h rectangle at x,y showing the texture from u0,v0 (top left) to u1,v1, turned by
        /// angle round x+w/2,y+w/2; light above 1 brightens it.
        /// </summary>
        void quad(Vmesh m, float x, float y, float w, float h, float light, float u0, float v0, float u1, float v1, float angle)
        {
            Vector3[] p = {
                new Vector3(x, y + h, z), new Vector3(x + w, y + h, z), new Vector3(x + w, y, z), new Vector3(x, y, z)
            };
            if (angle != 0)
            {
                Vector3 c = new Vector3(x + w / 2, y + w / 2, z);
                Matrix4 r = Matrix4.CreateRotationZ(angle);
                for (int k = 0; k < 4; k++)
                    p[k] = Vector3.TransformPosition(p[k] - c, r) + c;
            }
            Vshape.quad(Vshape.put(m), p[0], p[1], p[2], p[3], new Vector3(0, 0, 1), new DayLight(light, light),
                new Vector2[] { new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u1, v1), new Vector2(u0, v1) });
        }

        /// <summary>
        /// A line of text ch high with its bottom left at x,y.
        /// </summary>
        public void text(string s, float x, float y, float ch)
        {
            new Vstring(vtt, Reality.bfont, s, new Vector3(x, y, z), new Vector3(ch * 0.6f, 0, 0), new Vector3(0, ch, 0));
        }

        /// <summary>
        /// A button: its picture, or a plain frame, with the label on it.
        /// </summary>
        public void button(string texture, string label, int x, int y, int w, int h, bool lit)
        {
            quad(texture, x, y, w, h, lit ? 2.5f : 1f);
            up();
            float ch = Math.Min(16, h - 8);
            label = clip(label, (int)((w - 8) / (ch * 0.6f)));
            text(label, x + (w - label.Length * ch * 0.6f) / 2, y + (h - ch) / 2, ch);
            up();
        }
    }
}
