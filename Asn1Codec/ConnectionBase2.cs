using System;
using System.Net;
using System.Net.Sockets;

namespace Asn1Codec
{
	/// <summary>
	/// Base of the TCP listening servers. It listens on the local host and port, accepts the incoming sockets
	/// and hands each one to TryAccept, where the derived server creates the per-connection handler. The
	/// connection settings it inherits from ConnectionHandler are the defaults the server copies to every
	/// accepted connection.
	/// </summary>
	internal abstract class ConnectionBase2 : ConnectionHandler
	{
		// reuse the local address (SO_REUSEADDR)
		protected internal bool R = false;
		// bind the local address exclusively (Windows)
		protected internal bool T = true;

		private Socket listener = null;
		private int backlog = 100;
		private AsyncCallback acceptCallback = null;

		internal ConnectionBase2(object owner, object context) : base(owner, context)
		{
			acceptCallback = new AsyncCallback(OnAccept);
		}

		/// <summary>The socket options of the server, which the accepted connections start with.</summary>
		protected internal ConnectionHandler SocketOptions
		{
			get
			{
				return this;
			}
		}

		/// <summary>Starts (true) or stops (false) listening for connections.</summary>
		public virtual void Start(bool active)
		{
			lock (SyncRoot)
			{
				if (active)
				{
					if (listener != null)
					{
						return;
					}
					OpenListener();
				}
				else
				{
					CloseListener();
				}
			}
		}

		/// <summary>True while the server is listening.</summary>
		public bool l()
		{
			return listener != null;
		}

		/// <summary>Wakes whoever waits on the server; it keeps listening (Start(false) stops it).</summary>
		public void k()
		{
			lock (SyncRoot)
			{
				NetworkHelper.PulseMonitor(SyncRoot);
			}
		}

		/// <summary>The listening address: the address bound while listening, otherwise the local host set.</summary>
		public override string rD()
		{
			Socket socket = listener;
			string configured = base.rD();
			if (socket != null && configured.Length == 0)
			{
				string bound = NetworkHelper.GetLocalAddress(socket);
				if (bound.Length > 0 && bound != IPAddress.Any.ToString() && bound != IPAddress.IPv6Any.ToString())
				{
					return bound;
				}
			}
			return configured;
		}

		/// <summary>The listening port: the port bound while listening, otherwise the local port set.</summary>
		public override int rE()
		{
			Socket socket = listener;
			if (socket != null)
			{
				return NetworkHelper.GetLocalPort(socket);
			}
			return base.rE();
		}

		/// <summary>False when the server cannot take more connections; new sockets are then refused.</summary>
		protected internal virtual bool HasCapacity()
		{
			return true;
		}

		/// <summary>Takes an accepted socket; returns false to refuse it (the socket is then closed).</summary>
		protected internal abstract bool TryAccept(Socket socket);

		/// <summary>Waits up to the given time while the connections process their events and timeouts.</summary>
		public void PropagateTimeout(int milliseconds)
		{
			WaitFor(milliseconds);
		}

		/// <summary>Default TLS 1.2 supported groups of the accepted connections.</summary>
		public string b()
		{
			return tls12SupportedGroups;
		}

		/// <summary>Default for accepting weak Diffie-Hellman parameters on the accepted connections.</summary>
		public bool F()
		{
			return sslAllowWeakDh;
		}

		public override void ReleaseResources(bool disposing)
		{
			if (disposing)
			{
				try
				{
					lock (SyncRoot)
					{
						CloseListener();
					}
				}
				catch (Exception)
				{
				}
			}
			base.ReleaseResources(disposing);
		}

		private void OpenListener()
		{
			string host = base.rD();
			IPAddress address;
			if (host.Length == 0)
			{
				address = IPAddress.Any;
			}
			else if (!IPAddress.TryParse(host, out address))
			{
				address = NetworkHelper.ResolveAddress(host, false);
			}
			Socket socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				if (R)
				{
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
				}
				else if (T && SecurityProviderBase.IsWindowsPlatform() && !SecurityProviderBase.IsRunningOnMono())
				{
					try
					{
						socket.ExclusiveAddressUse = true;
					}
					catch (SocketException)
					{
					}
				}
				socket.Bind(new IPEndPoint(address, base.rE()));
				socket.Listen(backlog);
			}
			catch (Exception ex)
			{
				try
				{
					socket.Close();
				}
				catch (Exception)
				{
				}
				throw new ErrorCodeException(ex, 107, "Cannot listen on " + (host.Length == 0 ? "*" : host) + ":" + base.rE() + ": " + ex.Message);
			}
			listener = socket;
			BeginAccept(socket);
		}

		private void CloseListener()
		{
			Socket socket = listener;
			listener = null;
			if (socket != null)
			{
				try
				{
					socket.Close();
				}
				catch (Exception)
				{
				}
			}
		}

		private void BeginAccept(Socket socket)
		{
			try
			{
				socket.BeginAccept(acceptCallback, socket);
			}
			catch (Exception ex)
			{
				if (socket == listener)
				{
					ReportError(new ErrorCodeException(ex));
				}
			}
		}

		private void OnAccept(IAsyncResult result)
		{
			Socket socket = (Socket)result.AsyncState;
			Socket accepted = null;
			try
			{
				accepted = socket.EndAccept(result);
			}
			catch (Exception ex)
			{
				lock (SyncRoot)
				{
					if (socket == listener)
					{
						ReportError(new ErrorCodeException(ex));
					}
				}
			}
			lock (SyncRoot)
			{
				if (accepted != null)
				{
					bool taken = false;
					try
					{
						taken = socket == listener && HasCapacity() && TryAccept(accepted);
					}
					catch (ErrorCodeException ex)
					{
						ReportError(ex);
					}
					catch (Exception ex)
					{
						ReportError(new ErrorCodeException(ex));
					}
					if (!taken)
					{
						try
						{
							accepted.Close();
						}
						catch (Exception)
						{
						}
					}
				}
				NetworkHelper.PulseMonitor(SyncRoot);
				if (socket == listener)
				{
					BeginAccept(socket);
				}
			}
		}
	}
}
