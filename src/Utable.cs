using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls
{
    /// <summary>
    /// A page of cuboid rows, each with its thumbnail, under Page Up, Page Down and Close buttons.
    /// A click on a row calls back with "selected" and the row's name (its first two columns
    /// joined by "/", as owner/name, or the only column) and closes the table; the buttons call
    /// back with "pageup", "pagedown" and "quit". The caller makes the next page.
    /// </summary>
    public class Utable
    {
        public bool close_now;
        public bool keep_ui;
        List<string[]> rows = new List<string[]>();
        Action<object, string, string> cb;
        object obj;

        public Utable()
        {
        }

        /// <summary>
        /// The thumbnail beside a cuboid file: the same name ending in .png.
        /// </summary>
        public static string pngname(string text) { return System.IO.Path.ChangeExtension(text, ".png"); }

        public void add(params string[] columns)
        {
            rows.Add(columns);
        }

        public void set_callback(Action<object, string, string> cb, object obj)
        {
            this.cb = cb;
            this.obj = obj;
        }

        static string rowname(string[] row)
        {
            return row.Length > 1 ? row[0] + "/" + row[1] : row[0];
        }

        /// <summary>
        /// The row's text: its columns, less a last one that is the thumbnail's path.
        /// </summary>
        static string rowtext(string[] row)
        {
            int n = row.Length;
            if (n > 1 && System.IO.Path.IsPathRooted(row[n - 1]))
                n--;
            return string.Join("  ", row, 0, n);
        }

        /// <summary>
        /// The thumbnail: a last column that is a path, or else the picture beside the cuboid
        /// file of that name.
        /// </summary>
        static string rowimage(string[] row)
        {
            string last = row[row.Length - 1];
            if (!System.IO.Path.IsPathRooted(last))
                last = Reality.path("cuboids/" + last);
            string png = pngname(last);
            return System.IO.File.Exists(png) ? png : null;
        }

        /// <summary>
        /// Draws the table: the buttons along the top, the rows under them.
        /// </summary>
        public void update(btale.UserInterface gui)
        {
            int rowh = 40;
            int tw = 600;
            int x = Ui.width / 2 - tw / 2;
            int top = Ui.height - 40;
            Mtexture border = Mtexture.findadd(btale.UserInterface.BORDER);
            int n = rows.Count;
            gui.icon_add(border, x - 10, top - (n + 1) * rowh - 10, tw + 20, (n + 1) * rowh + 20, null, null).nohover = true;
            int by = top - rowh;
            int bw = tw / 3 - 8;
            gui.icon_add(border, x, by, bw, rowh - 4, click_button, "pageup").text = "Page Up";
            gui.icon_add(border, x + tw / 3, by, bw, rowh - 4, click_button, "pagedown").text = "Page Down";
            gui.icon_add(border, x + 2 * tw / 3, by, bw, rowh - 4, click_button, "quit").text = "Close";
            for (int i = 0; i < n; i++)
            {
                string[] row = rows[i];
                int y = top - (i + 2) * rowh;
                Icon b = gui.icon_add(border, x, y, tw, rowh - 4, click_row, rowname(row));
                b.text = rowtext(row);
                string img = rowimage(row);
                if (img != null)
                    gui.icon_add(Mtexture.findadd(img), x + tw - 52, y + 1, 48, rowh - 6, click_row, rowname(row)).nohover = true;
            }
        }

        bool click_row(Icon b, int x, int y, int flags)
        {
            if (close_now)
                return true;
            close_now = true;
            if (cb != null)
                cb(obj, "selected", (string)b.obj);
            return true;
        }

        bool click_button(Icon b, int x, int y, int flags)
        {
            string action = (string)b.obj;
            if (action == "quit")
            {
                escape();
            }
            else if (cb != null)
            {
                cb(obj, action, "");
            }
            return true;
        }

        /// <summary>
        /// Leaving the table: the callback hears "quit" and the table closes.
        /// </summary>
        public void escape()
        {
            if (close_now)
                return;
            close_now = true;
            if (cb != null)
                cb(obj, "quit", "");
        }
    }
}
