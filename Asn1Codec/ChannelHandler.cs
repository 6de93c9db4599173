/*
 * Extends UdpComponent to forward received data, errors and connection notices to an optional
 * IChunkEvents listener, and to handle three configuration keys itself before deferring to the
 * base class. Socket open and close both wrap the base behaviour in the same BufferSender call
 * under one flag condition.
 */
namespace Asn1Codec
{
	internal class ChannelHandler : UdpComponent
	{
		private IChunkEvents chunkEvents;

		/// <summary>
		/// Events are kept only if they implement IChunkEvents; otherwise chunkEvents stays null
		/// and every callback below does nothing.
		/// </summary>
		internal ChannelHandler(object events, object owner) : base(owner)
		{
			if (events is IChunkEvents)
			{
				chunkEvents = (IChunkEvents) events;
			}
		}

		protected override string GetLocalHostName()
		{
			return "";
		}

		protected override void OpenSocket()
		{
			base.OpenSocket();
			// The call runs only when qosTrafficType is zero and extraFlags is nonzero.
			if (!(qosTrafficType != 0 || extraFlags == 0))
			{
				BufferSender.b(null, udpSocket, ref socketHandle, qosTrafficType, ref errorCode, extraFlags);
			}
		}

		protected override void CloseSocket()
		{
			if (!(qosTrafficType != 0 || extraFlags == 0))
			{
				// Uses the same condition as OpenSocket, and runs before base.CloseSocket.
				BufferSender.b(udpSocket, null, ref socketHandle, qosTrafficType, ref errorCode, extraFlags);
			}
			base.CloseSocket();
		}

		protected internal override string ApplyConfig(ConfigReader config)
		{
			byte[] data;
			if (config.Y("UseConnection"))
			{
				if (!config.a())
				{
					SetConnectOnOpen(config.M());
					return "";
				}
				// Concatenation turns the bool into text, so this returns "True" or "False".
				return "" + this.GetConnectOnOpen();
			}
			else if (config.Y("AcceptData"))
			{
				if (!config.a())
				{
					this.SetReceiveEnabled(config.M());
					return "";
				}
				return "" + this.IsReceiveEnabled();
			}
			else if (config.Y("DataToSend") && !config.a())
			{
				data = TextUtil.kr(config.N());
				Send(data);
				return "";
			}
			else
			{
				// Any key not handled above goes to the base class.
				return base.ApplyConfig(config);
			}
		}

		public override void OnDataReceived(byte[] data, string remoteHost, int remotePort)
		{
			// Incoming data is dropped while LastError is set.
			if (this.chunkEvents != null && ((SecurityProviderBase)this).LastError == null)
			{
				this.chunkEvents.ReportChunk(data, remoteHost, remotePort);
			}
		}

		public override void FireError(int code, string description)
		{
			if (this.chunkEvents != null)
			{
				this.chunkEvents.ReportOffset(code, description);
			}
		}

		public override void OnConnected()
		{
			if (this.chunkEvents != null && ((SecurityProviderBase)this).LastError == null)
			{
				this.chunkEvents.ReportEnd();
			}
		}
	}
}
