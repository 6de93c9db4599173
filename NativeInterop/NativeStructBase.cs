using System;
using System.ComponentModel;
using System.Net;

namespace NativeInterop
{
	/// <summary>
	/// Base of the IP helper structures (IP_ADAPTER_INFO, IP_ADAPTER_ADDRESSES and the lists hanging off them): adds to
	/// <see cref="StructBase"/> the readers that follow the structures' pointers to the next structure of a list and
	/// that decode the addresses they hold.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal abstract class NativeStructBase : StructBase
	{
		protected internal const int IP_ADDRESS_STRING_SIZE = 16;

		protected NativeStructBase() : base()
		{
		}

		protected NativeStructBase(bool ownsMemory, IntPtr pointer) : base(ownsMemory, pointer)
		{
		}

		/// <summary>
		/// The IP_ADDR_STRING a pointer points to, or null at the end of the list.
		/// </summary>
		protected AddressBlock i(IntPtr pointer)
		{
			return pointer == IntPtr.Zero ? null : new AddressBlock(false, pointer);
		}

		/// <summary>
		/// The IP_ADDR_STRING embedded at the given offset.
		/// </summary>
		protected AddressBlock S(int offset)
		{
			return new AddressBlock(false, new IntPtr(p.ToInt64() + offset));
		}

		/// <summary>
		/// The IP_ADAPTER_INFO a pointer points to, or null at the end of the list.
		/// </summary>
		protected CertificateRecord C(IntPtr pointer)
		{
			return pointer == IntPtr.Zero ? null : new CertificateRecord(false, pointer);
		}

		/// <summary>
		/// The IP_ADAPTER_ADDRESSES a pointer points to, or null at the end of the list.
		/// </summary>
		protected NetworkConfigRecord N(IntPtr pointer)
		{
			return pointer == IntPtr.Zero ? null : new NetworkConfigRecord(false, pointer);
		}

		/// <summary>
		/// The IP_ADAPTER_UNICAST_ADDRESS a pointer points to, or null at the end of the list.
		/// </summary>
		protected ConnectionRecord j(IntPtr pointer)
		{
			return pointer == IntPtr.Zero ? null : new ConnectionRecord(false, pointer);
		}

		/// <summary>
		/// The address list entry (IP_ADAPTER_PREFIX, IP_ADAPTER_GATEWAY_ADDRESS ...) a pointer points to, or null at
		/// the end of the list.
		/// </summary>
		protected RouteEntry G(IntPtr pointer)
		{
			return pointer == IntPtr.Zero ? null : new RouteEntry(false, pointer);
		}

		/// <summary>
		/// The dotted IPv4 address held as an IP_ADDRESS_STRING (16 ANSI characters) at the given offset, or null when
		/// the field holds no address.
		/// </summary>
		protected SocketAddress am(int offset)
		{
			string text = ReadCString(offset, IP_ADDRESS_STRING_SIZE).Trim();
			IPAddress address;
			if (text.Length == 0 || !IPAddress.TryParse(text, out address))
			{
				return null;
			}
			return new IPEndPoint(address, 0).Serialize();
		}

		/// <summary>
		/// The address of the SOCKET_ADDRESS (sockaddr pointer and length) at the given offset, or null when it holds
		/// none.
		/// </summary>
		protected IPAddress t(int offset)
		{
			IntPtr sockaddr = ReadIntPtr(offset);
			int length = ReadInt32(offset + PTR_SIZE);
			if (sockaddr == IntPtr.Zero || length < 2)
			{
				return null;
			}
			byte[] data = new byte[length];
			System.Runtime.InteropServices.Marshal.Copy(sockaddr, data, 0, length);
			int family = data[0] | (data[1] << 8);
			if (family == 2 && length >= 8)
			{
				byte[] bytes = new byte[4];
				Array.Copy(data, 4, bytes, 0, 4);
				return new IPAddress(bytes);
			}
			if (family == 23 && length >= 24)
			{
				byte[] bytes = new byte[16];
				Array.Copy(data, 8, bytes, 0, 16);
				long scope = length >= 28 ? BitConverter.ToUInt32(data, 24) : 0;
				return new IPAddress(bytes, scope);
			}
			return null;
		}
	}
}
