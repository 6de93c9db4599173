/*
 * Holds one deferred notification for a ConnectionHandler: each Queue method records an action
 * code and its arguments, and Flush, under the handler's lock, takes and clears that code, calls
 * the matching handler callback, then pulses the lock. Queuing again before Flush overwrites the
 * earlier action.
 */
namespace Asn1Codec
{
	internal sealed class ActionQueue
	{
		private ConnectionHandler handler;

		private object syncRoot;

		/// <summary>
		/// Zero means nothing is pending; Flush's switch maps each nonzero code to one handler
		/// callback.
		/// </summary>
		private int pendingAction;

		private ErrorCodeException error;

		private string text;

		private object firstArg;

		private object secondArg;

		private byte[] data;

		private string firstText;

		private string secondText;

		private string message;

		private bool[] flags;

		internal ActionQueue(ConnectionHandler owner)
		{
			handler = owner;
			// Using the owner's lock object makes Flush exclusive with any other code that locks
			// the same handler.
			syncRoot = owner.SyncRoot;
		}

		internal void QueueLM(ErrorCodeException err)
		{
			pendingAction = 4;
			error = err;
		}

		internal void QueueV(string value, ErrorCodeException err)
		{
			pendingAction = 7;
			text = value;
			error = err;
		}

		internal void QueueLj(ErrorCodeException err)
		{
			pendingAction = 5;
			error = err;
		}

		internal void QueueC(byte[] bytes, string first, string second, string value, bool[] options)
		{
			pendingAction = 3;
			data = bytes;
			this.firstText = first;
			this.secondText = second;
			message = value;
			flags = options;
		}

		internal void QueueLH(string value)
		{
			pendingAction = 2;
			message = value;
		}

		internal void QueueLK(ErrorCodeException err)
		{
			pendingAction = 8;
			error = err;
			firstArg = null;
			secondArg = null;
		}

		internal void Flush()
		{
			int action;
			lock (syncRoot) {
				action = pendingAction;
				// Cleared before the callback runs, so a pending action fires at most once.
				pendingAction = 0;
				switch (action) {
				case 2: 
					handler.FireStatus(message);
					break;
				case 3: 
				handler.FireData(data, firstText, secondText, message, flags);
					break;
				case 6: 
				handler.FireError(error, firstArg, secondArg);
					break;
				case 8: 
				handler.FireDisconnected(error);
					break;
				case 4: 
				handler.FireConnected(error);
					break;
				case 7: 
				handler.FireMessage(text, error);
					break;
				case 5: 
				handler.FireReady(error);
					break;
			}
				// Pulses even when nothing was pending.
				NetworkHelper.PulseMonitor(syncRoot);
			}

		}

		internal bool IsIdle()
		{
			return pendingAction == 0;
		}
	}
}
