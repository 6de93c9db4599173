/*
 * Holds one session's id, master secret, creation stamp and optional cache key, and answers
 * validity, age and id-match questions for the session cache.
 */
using System;

namespace Asn1Codec {
    sealed class SessionEntry {
        private byte[] sessionId, masterSecret;

        private long createdAt;

        private string cacheKey;

        public SessionEntry(byte[] id, byte[] secret)
        {
			sessionId = id;

			this.masterSecret = secret;

			createdAt = ArrayCopier.c();
        }

		public byte[] GetSessionId() {
            return sessionId;
        }

		public byte[] GetMasterSecret() {
            return this.masterSecret;
        }

		public void SetCacheKey(string key)
		{
			this.cacheKey = key;
		}

		public bool HasCacheKey(string key)
		{
			// A null key never matches, even when no cache key was stored.
			if (key != null) return key.Equals(this.cacheKey);

			return false;
		}

        public string GetSessionIdHex()
        {
			return EncodeSessionId(sessionId);
        }

		public bool IsValid() {
            if (sessionId == null || sessionId.Length == 0)
            {
				return false;
            }

			// Validity ends once ArrayCopier.c() reaches createdAt plus 36,000,000, which is 10 ×
			// 60 × 60 × 1000.
			if (ArrayCopier.c() >= createdAt + 10L * 60L * 60L * 1000L)
			{
				return false;
			}

			return true;
        }

        public bool IsOlderThan(SessionEntry other)
        {
            // A missing entry counts as newer than any other, and equal stamps are not older.
            if (other == null)
            {
				return true;
            }

			return createdAt < other.createdAt;
		}

		public static string EncodeSessionId(byte[] id) {
            return TextUtil.kV(MultiFormatCodec.ToHex(id, true));
        }

		/// <summary>
		/// Compares byte by byte after the length check; a null id throws rather than returning
		/// false.
		/// </summary>
		public bool MatchesSessionId(byte[] id) {
			if (id.Length != sessionId.Length)
			{
				return false;
			}

            for (int index = 0; index < id.Length; ++index)
            {
                if (id[index] != sessionId[index])
                {
                    return false;
                }
            }

			return true;
        }
    }
}
