using System;
using System.Collections.Generic;

namespace balls.ui
{
	/// <summary>
	/// One line of a form: a text box, a yes/no box, a button or a plain label.
	/// </summary>
	public class Ufield
	{
		public string name;
		public string label;
		public string value;
		public InputType type;
		public bool pressed;
	}

	/// <summary>
	/// A form of typed fields, drawn by UserInterface.draw_uform. Typing goes to the selected text
	/// field, tab moves on, a click or enter on a button submits the form: its callback runs and the
	/// form closes (Ui closes it at the next render, through close_now).
	/// </summary>
	public class UForm
	{
		public bool keep_ui;
		public bool close_now;
		public bool isescape;
		public object obj;
		public List<Ufield> fields = new List<Ufield>();
		int selected = -1;
		Action<UForm> cb;
		Action<string> cb2;
		string last_text = "";

		public UForm()
		{
		}

		public void add(string name, string label, string value, InputType type = InputType.Text)
		{
			fields.Add(new Ufield { name = name, label = label, value = value ?? "", type = type });
			if (selected < 0 && type != InputType.Label)
				selected = fields.Count - 1;
		}

		public void set_cb(Action<UForm> cb)
		{
			this.cb = cb;
		}

		/// <summary>
		/// A callback that is given the text of the field "input".
		/// </summary>
		public void set_cb2(Action<string> cb)
		{
			cb2 = cb;
		}

		/// <summary>
		/// A text or yes/no field's value; a button's value only when it was the one pressed, else
		/// "". Several buttons may share a name: the pressed one answers.
		/// </summary>
		public string get_field(string name)
		{
			string found = null;
			foreach (Ufield f in fields)
			{
				if (f.name != name)
					continue;
				if (f.type == InputType.Submit)
				{
					if (f.pressed)
						return f.value;
				}
				else if (found == null)
					found = f.value;
			}
			return found ?? "";
		}

		public bool istrue(string name)
		{
			return get_field(name) == "true";
		}

		public bool get_true(string name)
		{
			return istrue(name);
		}

		public int get_selected()
		{
			return selected;
		}

		public void set_selected(int n)
		{
			if (n >= 0 && n < fields.Count)
				selected = n;
		}

		/// <summary>
		/// A field was picked: with clicked false it is only selected; a click also toggles a
		/// yes/no field and presses a button.
		/// </summary>
		public void field_cb(int selected, bool clicked)
		{
			if (selected < 0 || selected >= fields.Count || fields[selected].type == InputType.Label)
				return;
			this.selected = selected;
			take_keys();
			if (!clicked)
				return;
			Ufield f = fields[selected];
			if (f.type == InputType.Bool)
				f.value = f.value == "true" ? "false" : "true";
			else if (f.type == InputType.Submit)
				press(f);
		}

		/// <summary>
		/// The form was left by its close button or by escape.
		/// </summary>
		public bool isclose()
		{
			return isescape || istrue("close");
		}

		/// <summary>
		/// Ui hands over its whole typing buffer after every key: what was added to it since the
		/// last call goes into the selected text field, one backspace takes one character off.
		/// </summary>
		public void keypress(string text)
		{
			string before = last_text;
			last_text = text;
			if (selected < 0 || fields[selected].type != InputType.Text || close_now)
				return;
			Ufield f = fields[selected];
			if (text.StartsWith(before))
				f.value += text.Substring(before.Length);
			else if (before.Length - text.Length == 1 && f.value.Length > 0)
				f.value = f.value.Substring(0, f.value.Length - 1);
		}

		/// <summary>
		/// Escape leaves the form: a form callback still runs and sees isescape.
		/// </summary>
		public void escape()
		{
			if (close_now)
				return;
			isescape = true;
			close_now = true;
			if (cb != null)
				cb(this);
		}

		/// <summary>
		/// Moves to the next field that takes input.
		/// </summary>
		public void tab()
		{
			for (int i = 1; i <= fields.Count; i++)
			{
				int n = (selected + i) % fields.Count;
				if (fields[n].type == InputType.Text || fields[n].type == InputType.Bool)
				{
					selected = n;
					take_keys();
					return;
				}
			}
		}

		/// <summary>
		/// Presses the selected button, or else the first button after the selected field.
		/// </summary>
		public void enter()
		{
			for (int n = Math.Max(selected, 0); n < fields.Count; n++)
			{
				if (fields[n].type == InputType.Submit)
				{
					press(fields[n]);
					return;
				}
			}
		}

		/// <summary>
		/// Typed keys reach the form only in text mode, and Ui's typing buffer starts over from
		/// the selected text field's value, so that backspace takes off its last character.
		/// </summary>
		void take_keys()
		{
			Ufield f = fields[selected];
			last_text = f.type == InputType.Text ? f.value : "";
			View.ui.text_start(last_text);
		}

		void press(Ufield f)
		{
			if (close_now)
				return;
			f.pressed = true;
			close_now = true;
			if (cb != null)
				cb(this);
			if (cb2 != null)
				cb2(get_field("input"));
		}

		/// <summary>
		/// Ui is taking the form down: nothing more is taken from it.
		/// </summary>
		public void closing()
		{
			close_now = true;
		}
	}
}
