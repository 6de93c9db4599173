/*
 * Keeps resumable session entries in a Hashtable keyed by the encoded session id, and every read
 * and write runs under a monitor on syncRoot. Add stores or replaces an entry by key and trims the
 * table once it passes maxEntries. Get clears an entry it finds no longer valid and returns null
 * in its place.
 */
namespace Asn1Codec {
    sealed class SessionCache {
        public void Add(SessionEntry entry)
        {
			object lockObject;

            System.Threading.Monitor.Enter(lockObject = syncRoot);

			try 
			{
				NetworkHelper.SetDictionaryValue(entries, entry.GetSessionIdHex(), entry);

                // Past 200 entries one trim pass runs; for example, adding the 201st entry clears
                // the oldest entry plus any invalid ones.
                if (NetworkHelper.GetDictionaryCount(entries) > maxEntries)
                {
					this.RemoveStaleEntries();
                }
			}
			finally 
			{
				System.Threading.Monitor.Exit(lockObject);
			}
		}

        public SessionEntry Get(byte[] sessionId)
        {
            string key;

            SessionEntry entry;

			object lockObject;
			
			System.Threading.Monitor.Enter(lockObject = syncRoot);

			try 
			{
				key = SessionEntry.EncodeSessionId(sessionId);

				entry = (SessionEntry)NetworkHelper.GetDictionaryValue(entries, key);

                if (entry != null)
                {
                    if (!entry.IsValid())
                    {
						// The stale slot is cleared during the lookup itself, so later reads of
						// this id miss without checking validity again.
						NetworkHelper.SetDictionaryValue(entries, key, null);

						entry = null;
                    }
                }

				return entry;
			}
			finally 
			{
				System.Threading.Monitor.Exit(lockObject);
			}
        }

		/// <summary>
		/// This method is only reached from Add with the lock held. Clears wait until after the
		/// loop so the Hashtable is not changed while its enumerator runs.
		/// </summary>
		private void RemoveStaleEntries()
		{
			SessionEntry oldest = null;

            System.Collections.IEnumerator keys = NetworkHelper.GetDictionaryEnumerator(entries);

			ObjectList expired = new ObjectList();

            while (keys . MoveNext())
            {
				string key = (string)keys . Current;

				SessionEntry entry = (SessionEntry)NetworkHelper.GetDictionaryValue(entries, key);

                if (entry != null)
                {
                    if (!entry.IsValid())
                    {
                        expired.Add(key);
                    }

                    // IsOlderThan(null) returns true, so the first non-null entry seeds oldest and
                    // each later entry replaces it only if strictly older.
                    if (entry.IsOlderThan(oldest))
                    {
						oldest = entry;
                    }
                }
            }

            if (oldest != null)
            {
				NetworkHelper.SetDictionaryValue(entries, oldest.GetSessionIdHex(), null);
            }

            for (int index = 0; index < expired.Y(); ++index)
            {
				NetworkHelper.SetDictionaryValue(entries, (string)expired.e(index), null);
            }
		}

		private System.Collections.Hashtable entries = new System.Collections.Hashtable();

		private object syncRoot = new object();

		private int maxEntries = 200;
    }
}
