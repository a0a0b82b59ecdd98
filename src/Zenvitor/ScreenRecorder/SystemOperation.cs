/*
 * Wraps the Win32 calls that log off, shut down or restart Windows, plus an operating-system
 * version check. Each of the three actions first enables the shutdown privilege in the current
 * process token: it opens the token, looks up the privilege's LUID, then adjusts the token. It
 * then calls ExitWindowsEx with the matching flag, and only ExitWindowsEx's result is returned.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenvitor.ScreenRecorder
{
	/// <summary>
	/// 用于操作系统。
	/// </summary>	
	public static class SystemOperation 
	{
		/// <summary>
		/// Mirrors TOKEN_PRIVILEGES with exactly one LUID_AND_ATTRIBUTES entry, which is why Count
		/// is set to 1. Pack=1 puts the 8-byte Luid right after Count with no padding, matching the
		/// native layout.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=1)]
		private struct TokPriv1Luid
		{
			public int Count;
			public long Luid;
			public int Attr;
		}

		const int SE_PRIVILEGE_ENABLED = 0x00000002;
		const int TOKEN_QUERY = 0x00000008;
		const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
		const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

		/// <summary>
		/// Values for ExitWindowsEx's first argument; EWX_LOGOFF is zero, so logging off passes no
		/// flag bits.
		/// </summary>
		const int EWX_LOGOFF = 0x00000000;
		const int EWX_SHUTDOWN = 0x00000001;
		const int EWX_REBOOT = 0x00000002;
		const int EWX_FORCE = 0x00000004;
		const int EWX_POWEROFF = 0x00000008;
		const int EWX_FORCEIFHUNG = 0x00000010;
	
		[DllImport("kernel32.dll", ExactSpelling=true)]
		private static extern IntPtr GetCurrentProcess();
	
		[DllImport("advapi32.dll", ExactSpelling=true, SetLastError=true)]
		private static extern bool OpenProcessToken(IntPtr h,int acc, ref IntPtr phtok);
		[DllImport("advapi32.dll", SetLastError=true)]
		private static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);
		[DllImport("advapi32.dll", ExactSpelling=true, SetLastError=true)]
		private static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);


		[DllImport("user32.dll", ExactSpelling=true, SetLastError=true)]
		private static extern bool ExitWindowsEx(int flg, int rea);
	
		/// <summary>
		/// 注销
		/// </summary>
		/// <returns>调用系统API成功或失败</returns>
		public static bool LogOff()
		{		
			TokPriv1Luid tp;
			IntPtr hproc = GetCurrentProcess();
			IntPtr htok = IntPtr.Zero;
			OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
			tp.Count = 1;
			tp.Luid = 0;
			tp.Attr = SE_PRIVILEGE_ENABLED;
			// A null host looks the privilege up on the local system, and passing tp.Luid by ref
			// writes the LUID straight into the struct before it is applied.
			LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid);
			// With disall false, only the privilege in tp is changed; zero length and null
			// pointers mean the previous token state is not returned.
			AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
			return ExitWindowsEx(EWX_LOGOFF,0);
		}

		/// <summary>
		/// 关闭计算机
		/// </summary>
		/// <returns>调用系统API成功或失败</returns>
		public static bool ShutDown()
		{
			TokPriv1Luid tp;
			IntPtr hproc = GetCurrentProcess();
			IntPtr htok = IntPtr.Zero;
			OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
			tp.Count = 1;
			tp.Luid = 0;
			tp.Attr = SE_PRIVILEGE_ENABLED;
			LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid);
			AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);	
			// Same privilege steps as LogOff; only the ExitWindowsEx flag differs, and Reboot
			// below differs in the same way.
			return ExitWindowsEx(EWX_SHUTDOWN,0);
		}

		/// <summary>
		/// 重起启动计算机
		/// </summary>
		/// <returns>调用系统API成功或失败</returns>
		public static bool Reboot()
		{
			TokPriv1Luid tp;
			IntPtr hproc = GetCurrentProcess();
			IntPtr htok = IntPtr.Zero;
			OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
			tp.Count = 1;
			tp.Luid = 0;
			tp.Attr = SE_PRIVILEGE_ENABLED;
			LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid);
			AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
			return ExitWindowsEx(EWX_REBOOT,0);
		}

		/// <summary>
		/// 判断当前系统操作系统版本是否为"Windows XP"或者更旧的系统
		/// </summary>
		/// <returns>true(是)false(不是)</returns>
		public static bool IsXPorOlder()
		{
			OperatingSystem rOSInfo = Environment.OSVersion;
			// Windows XP and older report a major version of 5 or lower, Vista and later 6 or
			// higher; e.g. XP's 5.1 gives true.
			return rOSInfo.Version.Major < 6;
		}
	}
}
