using System;
using System.Drawing;
using System.Drawing.Imaging;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;

namespace balls
	{
	/// <summary>
	/// The game window: holds the View and hands it the window's frames, mouse and keys.
	/// While Reality.intextmode is set, keys go only to View.keypress.
	/// </summary>
	public class GameWin : GameWindow
		{
		View view;
		int wkey, skey, akey, dkey;

		public GameWin(int width, int height, bool fullscreen, bool isstereo)
			: base(width, height, new GraphicsMode(new ColorFormat(32), 24, 8, 0, 0, 2, isstereo), "BTale",
				fullscreen ? GameWindowFlags.Fullscreen : GameWindowFlags.Default)
			{
			Reality.isstereo = isstereo;
			view = new View(width, height);
			Reality.view = view;
			KeyPress += (s, e) => view.keypress(e.KeyChar);
			KeyDown += key_down;
			KeyUp += key_up;
			MouseDown += (s, e) => view.mousedown(e.X, e.Y, e.Button == MouseButton.Left, e.Button == MouseButton.Right,
				Keyboard.GetState().IsKeyDown(Key.ShiftLeft) || Keyboard.GetState().IsKeyDown(Key.ShiftRight));
			MouseUp += (s, e) => view.mouseup(e.X, e.Y);
			MouseMove += mouse_move;
			}

		protected override void OnLoad(EventArgs e)
			{
			view.OnLoad(Width, Height);
			view.do_resize(Width, Height);
			}

		protected override void OnResize(EventArgs e)
			{
			view.do_resize(Width, Height);
			}

		protected override void OnUpdateFrame(FrameEventArgs e)
			{
			view.OnUpdateFrame(e.Time);
			if (View.isexit)
				Exit();
			}

		protected override void OnRenderFrame(FrameEventArgs e)
			{
			view.OnRenderFrame(e.Time);
			SwapBuffers();
			}

		protected override void OnUnload(EventArgs e)
			{
			view.exit();
			}

		// The window's input thread would keep the process alive after the window is gone:
		// disposing the toolkit stops it (and disposes this window again, hence the flag).
		// A crash out of Run is left to Program's catch (Util.crash).
		bool disposed;
		public override void Dispose()
			{
			if (disposed)
				return;
			disposed = true;
			base.Dispose();
			Toolkit.Init().Dispose();
			}

		// While the cursor is hidden the mouse looks around, and is kept in the window's middle;
		// the first move after the cursor was shown only brings it back to the middle.
		bool looking;
		void mouse_move(object sender, MouseMoveEventArgs e)
			{
			if (Reality.showing_mouse)
				{
				looking = false;
				view.mousemove(e.X, e.Y);
				return;
				}
			int cx = Width / 2, cy = Height / 2;
			if (e.X == cx && e.Y == cy)
				return;
			// View takes y growing upwards, as the 2-D interface does: moving the mouse up looks up.
			if (looking)
				view.mouseshift(e.X - cx, cy - e.Y);
			looking = true;
			if (Focused)
				{
				Point p = PointToScreen(new Point(cx, cy));
				OpenTK.Input.Mouse.SetPosition(p.X, p.Y);
				}
			}

		void moving()
			{
			view.keymoving(dkey - akey, wkey - skey);
			}

		void key_down(object sender, KeyboardKeyEventArgs e)
			{
			if (e.IsRepeat)
				return;
			if (e.Key == Key.F2)
				{
				screenshot();
				return;
				}
			if (Reality.intextmode)
				{
				// Keyboard escape, backspace, tab and enter give no KeyPress character here.
				if (e.Key == Key.Escape) view.keypress((char)27);
				if (e.Key == Key.BackSpace) view.keypress((char)8);
				if (e.Key == Key.Tab) view.keypress((char)9);
				if (e.Key == Key.Enter || e.Key == Key.KeypadEnter) view.keypress((char)13);
				return;
				}
			switch (e.Key)
				{
				case Key.W: wkey = 1; view.action_forward(); moving(); break;
				case Key.S: skey = 1; moving(); break;
				case Key.A: akey = 1; moving(); break;
				case Key.D: dkey = 1; moving(); break;
				case Key.Space: view.keydown(Buttons.jump); break;
				case Key.ShiftLeft:
				case Key.ShiftRight: view.keydown(Buttons.down); break;
				case Key.F: if (Reality.me != null) Reality.me.toggle_fly(); break;
				case Key.G: if (Reality.me != null) Reality.me.toggle_gravity(); break;
				case Key.F1: Reality.help_toggle(); break;
				case Key.M:
					// The trial plan's refusal of creative (Menus.settings_cb) holds for the key too.
					if (Reality.me == null) break;
					if (Reality.istrial && !Reality.me.iscreative) Reality.scroll_add("Sorry purchase required for creative mode");
					else Reality.me.mode_change();
					break;
				case Key.E: view.inventory_toggle(); break;
				case Key.Z: Reality.paste_undo_cuboid(); break;
				case Key.Escape: view.escape(); break;
				default:
					if (e.Key >= Key.Number1 && e.Key <= Key.Number9)
						view.action_number(e.Key - Key.Number1 + 1);
					break;
				}
			}

		void key_up(object sender, KeyboardKeyEventArgs e)
			{
			switch (e.Key)
				{
				case Key.W: wkey = 0; moving(); break;
				case Key.S: skey = 0; moving(); break;
				case Key.A: akey = 0; moving(); break;
				case Key.D: dkey = 0; moving(); break;
				case Key.Space: view.keyup(Buttons.jump); break;
				case Key.ShiftLeft:
				case Key.ShiftRight: view.keyup(Buttons.down); break;
				}
			}

		void screenshot()
			{
			Bitmap bmp = new Bitmap(ClientSize.Width, ClientSize.Height);
			BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly,
				System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			GL.ReadPixels(0, 0, bmp.Width, bmp.Height, OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
			bmp.UnlockBits(data);
			bmp.RotateFlip(RotateFlipType.RotateNoneFlipY);
			Reality.save_screenshot(bmp);
			}
		}
	}
