namespace Asn1Codec
{
	/// <summary>
	/// Receiver of the Kerberos authentication log: the Kerberos exchange reports its messages and the
	/// tokens exchanged through it. The owner is the component, the context its synchronization object.
	/// </summary>
	internal abstract class MessageLoggerBase
	{
		protected object Owner;
		protected object SyncRoot;

		protected MessageLoggerBase(object owner, object context)
		{
			Owner = owner;
			SyncRoot = context;
		}

		/// <summary>A log message of the given level; source names the part that logged it.</summary>
		public abstract void LogKerberosMessage(int level, string message, string source);

		/// <summary>A token exchanged with the server (direction 0 sent, 1 received) and its description.</summary>
		public abstract void LogKerberosExchange(int direction, string description);
	}
}
