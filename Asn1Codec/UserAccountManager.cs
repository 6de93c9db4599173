using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Asn1Codec
{
	/// <summary>
	/// Runs the calling thread as another Windows user account (log on and impersonate), so that the current
	/// user's certificate stores are those of that account, and goes back to the process's own account.
	/// </summary>
	internal class UserAccountManager
	{
		private IntPtr token = IntPtr.Zero;
		private WindowsImpersonationContext context = null;

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr handle);

		/// <summary> Logs on as the given user (user, DOMAIN\user or user@domain) and impersonates it. </summary>
		public void ChangeUser(string userName, string password)
		{
			Restore();
			string domain = ".";
			int slash = userName.IndexOf('\\');
			if (slash >= 0)
			{
				domain = userName.Substring(0, slash);
				userName = userName.Substring(slash + 1);
			}
			else if (userName.IndexOf('@') >= 0)
			{
				domain = null;
			}
			if (!LogonUser(userName, domain, password, 2, 0, out token))
			{
				token = IntPtr.Zero;
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			context = WindowsIdentity.Impersonate(token);
		}

		/// <summary> Ends any impersonation, back to the process's own user account. </summary>
		public void Restore()
		{
			if (context != null)
			{
				context.Undo();
				context = null;
			}
			if (token != IntPtr.Zero)
			{
				CloseHandle(token);
				token = IntPtr.Zero;
			}
		}
	}
}
