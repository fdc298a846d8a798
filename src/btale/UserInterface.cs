using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace btale
{
    public class UserInterface
    {
        public UserInterface() { throw new NotImplementedException(); }
        public List<Icon> icons;
        public Gwindow gwin;
        public Gwindow mwin;
        public object gpop;
        public void resize(int w, int h) { throw new NotImplementedException(); }
        public void setup_text() { throw new NotImplementedException(); }
        public void update() { throw new NotImplementedException(); }
        public void render() { throw new NotImplementedException(); }
        public void touch_textures() { throw new NotImplementedException(); }
        public void top() { throw new NotImplementedException(); }
        public void click(int x, int y, bool isright, bool isshift) { throw new NotImplementedException(); }
        public void hover(int x, int y) { throw new NotImplementedException(); }
        public void update_inhand(Icon ihand) { throw new NotImplementedException(); }
        public Icon icon_add(Blockid bid, int x, int y, int w, int h, Func<Icon, int, int, int, bool> cb, object obj, bool issel = false, bool backgnd = false) { throw new NotImplementedException(); }
        public Icon icon_add(Mtexture t, int x, int y, int w, int h, Func<Icon, int, int, int, bool> cb, object obj) { throw new NotImplementedException(); }
        public Icon icon_add(Mtexture t, int x, int y, int w, int h, float angle) { throw new NotImplementedException(); }
        public void icon_del(Icon i) { throw new NotImplementedException(); }
        public void apopup_start(int x, int y) { throw new NotImplementedException(); }
        public void apopup_add(string text) { throw new NotImplementedException(); }
        public void apopup_upload() { throw new NotImplementedException(); }
        public void apopup_clear() { throw new NotImplementedException(); }
        public void swin_start(int x, int y, float f) { throw new NotImplementedException(); }
        public void swin_add(string text) { throw new NotImplementedException(); }
        public void swin_upload() { throw new NotImplementedException(); }
        public void swin_clear() { throw new NotImplementedException(); }
        public void menu_start(bool b, int n, int width) { throw new NotImplementedException(); }
        public void menu_add(string label, string tag) { throw new NotImplementedException(); }
        public void menu_upload() { throw new NotImplementedException(); }
        public void menu_clear() { throw new NotImplementedException(); }
        public void text_add(string text, object tag) { throw new NotImplementedException(); }
        public void text_add_wrap(string text, object tag, int width) { throw new NotImplementedException(); }
        public void text_upload() { throw new NotImplementedException(); }
        public void text_clear() { throw new NotImplementedException(); }
        public void text_free() { throw new NotImplementedException(); }
        public void draw_uform(balls.ui.UForm uform) { throw new NotImplementedException(); }
        public void clear_uform() { throw new NotImplementedException(); }
    }
}
