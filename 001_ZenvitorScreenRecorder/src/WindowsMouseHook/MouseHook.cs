using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using Zenvitor.WinAPI;

namespace Zenvitor.ScreenRecorder.WindowsMouseHook
{
	/// <summary>
	/// Global mouse events: every press, move and release anywhere on the screen, in screen
	/// coordinates, raised on the thread that enabled the hook. On Windows a low-level mouse hook
	/// (WH_MOUSE_LL), where a handled event is kept from the window under the pointer; on X11 the
	/// pointer and button state of the root window polled by a UI timer (X has no hook that can
	/// swallow another client's events, so Handled has no effect there).
	/// </summary>
	public static class MouseHook
	{
		/// <summary>
		/// One global mouse event.
		/// </summary>
		public class MouseEventArgs : EventArgs
		{
			/// <summary>
			/// Creates the event for <paramref name="button"/> at the screen point (x, y).
			/// </summary>
			public MouseEventArgs(Buttons button, int x, int y)
			{
				Button = button;
				X = x;
				Y = y;
			}

			/// <summary>
			/// Screen X.
			/// </summary>
			public int X { get; private set; }

			/// <summary>
			/// Screen Y.
			/// </summary>
			public int Y { get; private set; }

			/// <summary>
			/// The button pressed or released; None for a move.
			/// </summary>
			public Buttons Button { get; private set; }

			/// <summary>
			/// Set by a handler to keep the event from the window under the pointer (Windows only).
			/// </summary>
			public bool Handled { get; set; }
		}

		/// <summary>
		/// A button was pressed.
		/// </summary>
		public static event EventHandler<MouseEventArgs> GlobalMouseDown = delegate { };

		/// <summary>
		/// The pointer moved.
		/// </summary>
		public static event EventHandler<MouseEventArgs> GlobalMouseMove = delegate { };

		/// <summary>
		/// A button was released.
		/// </summary>
		public static event EventHandler<MouseEventArgs> GlobalMouseUp = delegate { };

		/// <summary>
		/// A button was released where it was pressed.
		/// </summary>
		public static event EventHandler<MouseEventArgs> GlobalMouseClick = delegate { };

		/// <summary>
		/// When true every event counts as handled, so no other window gets the mouse.
		/// </summary>
		public static bool Monopolize { get; set; }

		private static bool enabled;

		/// <summary>
		/// Installs (true) or removes (false) the hook.
		/// </summary>
		public static bool Enabled
		{
			get
			{
				return enabled;
			}
			set
			{
				if (enabled == value)
				{
					return;
				}
				if (value)
				{
					Install();
				}
				else
				{
					Uninstall();
				}
				enabled = value;
			}
		}

		private static readonly Point[] downPoints = new Point[4];
		private static Point lastPoint = new Point(int.MinValue, int.MinValue);

		private enum EventKind
		{
			Down,
			Move,
			Up
		}

		/// <summary>
		/// Raises the event (and a click after an up where the button went down) and returns
		/// whether a handler set Handled.
		/// </summary>
		private static bool Raise(EventKind kind, Buttons button, Point pt)
		{
			MouseEventArgs e = new MouseEventArgs(button, pt.X, pt.Y);
			e.Handled = Monopolize;
			switch (kind)
			{
				case EventKind.Down:
					downPoints[(int)button] = pt;
					GlobalMouseDown(null, e);
					break;
				case EventKind.Move:
					GlobalMouseMove(null, e);
					break;
				case EventKind.Up:
					GlobalMouseUp(null, e);
					if (downPoints[(int)button] == pt)
					{
						GlobalMouseClick(null, new MouseEventArgs(button, pt.X, pt.Y));
					}
					break;
			}
			return e.Handled || Monopolize;
		}

		private static bool IsWindows
		{
			get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
		}

		private static void Install()
		{
			if (IsWindows)
			{
				hookProc = LowLevelMouseProc;
				hookHandle = SetWindowsHookEx(WH_MOUSE_LL, hookProc, GetModuleHandle(Process.GetCurrentProcess().MainModule.ModuleName), 0);
				if (hookHandle == IntPtr.Zero)
				{
					throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
				}
				return;
			}
			display = X11.Display;
			if (display == IntPtr.Zero)
			{
				throw new InvalidOperationException("Cannot open the X display.");
			}
			lastMask = 0;
			lastPoint = new Point(int.MinValue, int.MinValue);
			pollTimer = new System.Windows.Forms.Timer();
			pollTimer.Interval = PollMillis;
			pollTimer.Tick += delegate { Poll(); };
			pollTimer.Start();
		}

		private static void Uninstall()
		{
			if (IsWindows)
			{
				UnhookWindowsHookEx(hookHandle);
				hookHandle = IntPtr.Zero;
				hookProc = null;
				return;
			}
			pollTimer.Dispose();
			pollTimer = null;
		}

		#region Windows: low-level mouse hook
		private const int WH_MOUSE_LL = 14;
		private const int WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202,
			WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205, WM_MBUTTONDOWN = 0x0207, WM_MBUTTONUP = 0x0208;

		private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// Kept in a field so the delegate lives as long as the hook.
		/// </summary>
		private static HookProc hookProc;
		private static IntPtr hookHandle;

		[DllImport("user32.dll", SetLastError = true)]
		private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool UnhookWindowsHookEx(IntPtr hhk);

		[DllImport("user32.dll")]
		private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

		[DllImport("kernel32.dll")]
		private static extern IntPtr GetModuleHandle(string lpModuleName);

		private static IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam)
		{
			if (nCode >= 0)
			{
				// MSLLHOOKSTRUCT starts with the screen point.
				Point pt = new Point(Marshal.ReadInt32(lParam), Marshal.ReadInt32(lParam, 4));
				bool handled = false;
				switch (wParam.ToInt32())
				{
					case WM_MOUSEMOVE: handled = Raise(EventKind.Move, Buttons.None, pt); break;
					case WM_LBUTTONDOWN: handled = Raise(EventKind.Down, Buttons.Left, pt); break;
					case WM_LBUTTONUP: handled = Raise(EventKind.Up, Buttons.Left, pt); break;
					case WM_RBUTTONDOWN: handled = Raise(EventKind.Down, Buttons.Right, pt); break;
					case WM_RBUTTONUP: handled = Raise(EventKind.Up, Buttons.Right, pt); break;
					case WM_MBUTTONDOWN: handled = Raise(EventKind.Down, Buttons.Middle, pt); break;
					case WM_MBUTTONUP: handled = Raise(EventKind.Up, Buttons.Middle, pt); break;
				}
				if (handled)
				{
					return (IntPtr)1;
				}
			}
			return CallNextHookEx(hookHandle, nCode, wParam, lParam);
		}
		#endregion

		#region X11: polled pointer state
		private const int PollMillis = 10;
		private const uint Button1Mask = 1 << 8, Button2Mask = 1 << 9, Button3Mask = 1 << 10;

		private static IntPtr display;
		private static uint lastMask;
		private static System.Windows.Forms.Timer pollTimer;

		/// <summary>
		/// Compares the pointer with the last poll and raises a move, then the presses and releases.
		/// </summary>
		private static void Poll()
		{
			IntPtr root, child;
			int x, y, winX, winY;
			uint mask;
			if (display == IntPtr.Zero || !X11.XQueryPointer(display, X11.XDefaultRootWindow(display), out root, out child, out x, out y, out winX, out winY, out mask))
			{
				return;
			}
			Point pt = new Point(x, y);
			bool first = lastPoint.X == int.MinValue;
			if (pt != lastPoint)
			{
				lastPoint = pt;
				if (!first)
				{
					Raise(EventKind.Move, Buttons.None, pt);
				}
			}
			if (first)
			{
				// Buttons already down when the hook starts are not reported as new presses.
				lastMask = mask;
				return;
			}
			uint before = lastMask;
			lastMask = mask;
			RaiseButton(before, mask, Button1Mask, Buttons.Left, pt);
			RaiseButton(before, mask, Button3Mask, Buttons.Right, pt);
			RaiseButton(before, mask, Button2Mask, Buttons.Middle, pt);
		}

		private static void RaiseButton(uint before, uint now, uint buttonMask, Buttons button, Point pt)
		{
			if ((before & buttonMask) == 0 && (now & buttonMask) != 0)
			{
				Raise(EventKind.Down, button, pt);
			}
			else if ((before & buttonMask) != 0 && (now & buttonMask) == 0)
			{
				Raise(EventKind.Up, button, pt);
			}
		}
		#endregion
	}
}
