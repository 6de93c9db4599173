using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// servent of winsock2.h, as getservbyname/getservbyport return it. The last two members swap places between
	/// 32-bit (s_port, s_proto) and 64-bit (s_proto, s_port) Windows, so they are kept as two pointer-sized slots
	/// and <see cref="port"/> reads the one that holds the port on the running platform.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct servent
	{
		public IntPtr name;
		public IntPtr aliases;
		private IntPtr slot3;
		private IntPtr slot4;

		/// <summary>
		/// s_port: the port number, in network byte order as the system returns it.
		/// </summary>
		public short port
		{
			get
			{
				IntPtr slot = IntPtr.Size == 8 ? slot4 : slot3;
				return (short)(slot.ToInt64() & 0xFFFF);
			}
			set
			{
				IntPtr slot = IntPtr.Size == 8 ? slot4 : slot3;
				IntPtr updated = new IntPtr((slot.ToInt64() & ~0xFFFFL) | (ushort)value);
				if (IntPtr.Size == 8)
				{
					slot4 = updated;
				}
				else
				{
					slot3 = updated;
				}
			}
		}
	}
}
