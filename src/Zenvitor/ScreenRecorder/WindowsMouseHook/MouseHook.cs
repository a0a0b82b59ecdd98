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
	/// pointer events of all clients taken by the RECORD extension (it only observes, so Handled
	/// has no effect there).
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

		private static void Install()
		{
			if (Win32.IsWindows)
			{
				hookProc = LowLevelMouseProc;
				hookHandle = SetWindowsHookEx(WH_MOUSE_LL, hookProc, GetModuleHandle(Process.GetCurrentProcess().MainModule.ModuleName), 0);
				if (hookHandle == IntPtr.Zero)
				{
					throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
				}
				return;
			}
			InstallX11();
		}

		private static void Uninstall()
		{
			if (Win32.IsWindows)
			{
				UnhookWindowsHookEx(hookHandle);
				hookHandle = IntPtr.Zero;
				hookProc = null;
				return;
			}
			UninstallX11();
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

		#region X11: RECORD extension
		private const int PollMillis = 10;
		private const int XRecordAllClients = 3, XRecordFromServer = 0;
		private const byte ButtonPress = 4, ButtonRelease = 5, MotionNotify = 6;

		private delegate void XRecordInterceptProc(IntPtr closure, IntPtr interceptData);

		/// <summary>
		/// The connection the recorded events arrive on (the control requests go on X11.Display).
		/// </summary>
		private static IntPtr dataDisplay;
		private static IntPtr recordContext;
		private static XRecordInterceptProc interceptProc;
		private static System.Windows.Forms.Timer pollTimer;

		[DllImport("libXtst.so.6")]
		private static extern IntPtr XRecordAllocRange();

		[DllImport("libXtst.so.6")]
		private static extern IntPtr XRecordCreateContext(IntPtr display, int datum_flags, ref IntPtr clients, int nclients, ref IntPtr ranges, int nranges);

		[DllImport("libXtst.so.6")]
		private static extern int XRecordEnableContextAsync(IntPtr display, IntPtr context, XRecordInterceptProc callback, IntPtr closure);

		[DllImport("libXtst.so.6")]
		private static extern void XRecordProcessReplies(IntPtr display);

		[DllImport("libXtst.so.6")]
		private static extern int XRecordDisableContext(IntPtr display, IntPtr context);

		[DllImport("libXtst.so.6")]
		private static extern int XRecordFreeContext(IntPtr display, IntPtr context);

		[DllImport("libXtst.so.6")]
		private static extern void XRecordFreeData(IntPtr data);

		/// <summary>
		/// Records the pointer events of every client (RECORD extension) and processes the recorded
		/// events from a UI timer, so each press, move and release arrives in order with its point.
		/// </summary>
		private static void InstallX11()
		{
			IntPtr display = X11.Display;
			dataDisplay = display == IntPtr.Zero ? IntPtr.Zero : X11.XOpenDisplay(IntPtr.Zero);
			if (dataDisplay == IntPtr.Zero)
			{
				throw new InvalidOperationException("Cannot open the X display.");
			}
			IntPtr range = XRecordAllocRange();
			// XRecordRange.device_events (first, last) lie at bytes 18 and 19.
			Marshal.WriteByte(range, 18, ButtonPress);
			Marshal.WriteByte(range, 19, MotionNotify);
			IntPtr clients = (IntPtr)XRecordAllClients;
			recordContext = XRecordCreateContext(display, 0, ref clients, 1, ref range, 1);
			X11.XFree(range);
			// The context is enabled on the other connection: the server must have made it first.
			X11.XSync(display, false);
			interceptProc = OnRecordedEvent;
			if (recordContext == IntPtr.Zero || XRecordEnableContextAsync(dataDisplay, recordContext, interceptProc, IntPtr.Zero) == 0)
			{
				throw new InvalidOperationException("The X server does not record pointer events.");
			}
			pollTimer = new System.Windows.Forms.Timer();
			pollTimer.Interval = PollMillis;
			pollTimer.Tick += delegate { XRecordProcessReplies(dataDisplay); };
			pollTimer.Start();
		}

		private static void UninstallX11()
		{
			pollTimer.Dispose();
			pollTimer = null;
			XRecordDisableContext(X11.Display, recordContext);
			XRecordFreeContext(X11.Display, recordContext);
			X11.XFlush(X11.Display);
			X11.XCloseDisplay(dataDisplay);
			dataDisplay = IntPtr.Zero;
			recordContext = IntPtr.Zero;
		}

		/// <summary>
		/// One recorded protocol event: type (byte 0), button (byte 1), root x and y (INT16 at 20, 22).
		/// </summary>
		private static void OnRecordedEvent(IntPtr closure, IntPtr interceptData)
		{
			// XRecordInterceptData: category at byte 24, data pointer at 32.
			if (Marshal.ReadInt32(interceptData, 24) == XRecordFromServer)
			{
				IntPtr ev = Marshal.ReadIntPtr(interceptData, 32);
				int type = Marshal.ReadByte(ev) & 0x7F;
				int detail = Marshal.ReadByte(ev, 1);
				Point pt = new Point(Marshal.ReadInt16(ev, 20), Marshal.ReadInt16(ev, 22));
				Buttons button = detail == 1 ? Buttons.Left : detail == 2 ? Buttons.Middle : detail == 3 ? Buttons.Right : Buttons.None;
				if (type == MotionNotify)
				{
					Raise(EventKind.Move, Buttons.None, pt);
				}
				else if (button != Buttons.None)
				{
					Raise(type == ButtonPress ? EventKind.Down : EventKind.Up, button, pt);
				}
			}
			XRecordFreeData(interceptData);
		}
		#endregion
	}
}
