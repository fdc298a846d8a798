using System;
using System.Collections.Generic;
using OpenTK;
using balls;
using balls.server;
using balls.world;
using balls.obj;

namespace balls.ui
{
    public class UForm
    {
        public bool keep_ui;
        public bool close_now;
        public bool isescape;
        public object obj;
        public UForm() { throw new NotImplementedException(); }
        public void add(string name, string label, string value, InputType type = InputType.Text) { throw new NotImplementedException(); }
        public void set_cb(Action<UForm> cb) { throw new NotImplementedException(); }
        public void set_cb2(Action<string> cb) { throw new NotImplementedException(); }
        public string get_field(string name) { throw new NotImplementedException(); }
        public bool istrue(string name) { throw new NotImplementedException(); }
        public bool get_true(string name) { throw new NotImplementedException(); }
        public int get_selected() { throw new NotImplementedException(); }
        public void set_selected(int n) { throw new NotImplementedException(); }
        public void field_cb(int selected, bool b) { throw new NotImplementedException(); }
        public bool isclose() { throw new NotImplementedException(); }
        public void keypress(string text) { throw new NotImplementedException(); }
        public void escape() { throw new NotImplementedException(); }
        public void tab() { throw new NotImplementedException(); }
        public void enter() { throw new NotImplementedException(); }
        public void closing() { throw new NotImplementedException(); }
    }
}
