using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Asn1Codec
{
	/// <summary>
	/// Windows QoS (qWAVE) flows for sockets: adds a socket to a traffic flow and removes it again.
	/// The QoS handle and the flow id are kept by the caller.
	/// </summary>
	internal static class BufferSender
	{
		[StructLayout(LayoutKind.Sequential)]
		private struct QosVersion
		{
			public ushort MajorVersion;
			public ushort MinorVersion;
		}

		[DllImport("qwave.dll", SetLastError = true)]
		private static extern bool QOSCreateHandle(ref QosVersion version, out IntPtr handle);

		[DllImport("qwave.dll", SetLastError = true)]
		private static extern bool QOSCloseHandle(IntPtr handle);

		[DllImport("qwave.dll", SetLastError = true)]
		private static extern bool QOSAddSocketToFlow(IntPtr handle, IntPtr socket, IntPtr destination, int trafficType, int flags, ref uint flowId);

		[DllImport("qwave.dll", SetLastError = true)]
		private static extern bool QOSRemoveSocketFromFlow(IntPtr handle, IntPtr socket, uint flowId, int flags);

		/// <summary>
		/// Removes oldSocket from its flow (when not null) and adds newSocket to a flow of the given traffic
		/// type (when not null). handle is the QoS handle (created on first use), flowId the flow of the socket.
		/// </summary>
		public static void b(Socket oldSocket, Socket newSocket, ref IntPtr handle, short trafficType, ref int flowId, int flags)
		{
			try
			{
				if (oldSocket != null && handle != IntPtr.Zero && flowId != 0)
				{
					if (!QOSRemoveSocketFromFlow(handle, oldSocket.Handle, (uint)flowId, 0))
					{
						int error = Marshal.GetLastWin32Error();
						throw new ErrorCodeException(error, "Could not remove the socket from its QoS flow (error " + error + ").");
					}
					flowId = 0;
				}
				if (newSocket != null)
				{
					if (handle == IntPtr.Zero)
					{
						QosVersion version = new QosVersion();
						version.MajorVersion = 1;
						version.MinorVersion = 0;
						if (!QOSCreateHandle(ref version, out handle))
						{
							int error = Marshal.GetLastWin32Error();
							handle = IntPtr.Zero;
							throw new ErrorCodeException(error, "Could not create the QoS handle (error " + error + ").");
						}
					}
					uint flow = 0;
					if (!QOSAddSocketToFlow(handle, newSocket.Handle, IntPtr.Zero, trafficType, flags, ref flow))
					{
						int error = Marshal.GetLastWin32Error();
						throw new ErrorCodeException(error, "Could not add the socket to a QoS flow (error " + error + ").");
					}
					flowId = (int)flow;
				}
			}
			catch (DllNotFoundException ex)
			{
				throw new ErrorCodeException(ex, 0, "QoS traffic types are not available on this platform.");
			}
			catch (EntryPointNotFoundException ex)
			{
				throw new ErrorCodeException(ex, 0, "QoS traffic types are not available on this platform.");
			}
		}

		/// <summary>Closes the QoS handle.</summary>
		public static void e(ref IntPtr handle)
		{
			if (handle == IntPtr.Zero)
			{
				return;
			}
			try
			{
				QOSCloseHandle(handle);
			}
			catch (DllNotFoundException)
			{
			}
			catch (EntryPointNotFoundException)
			{
			}
			handle = IntPtr.Zero;
		}
	}
}
