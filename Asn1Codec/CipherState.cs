/*
 * Holds one direction's record-protection state: a CipherSuite transform, an epoch, a running
 * sequence number and an encrypting flag. The flag must be set before CreateTransform or
 * SetTransform, because both pass it to the suite when the transform is built. The key, IV and MAC
 * setters then forward into that transform, so one of those two methods must run first.
 */
namespace Asn1Codec {
    sealed class CipherState {
        public CipherSuite Transform;

        private int epoch;

        public void SetEncrypting(bool value)
        {
            encrypting = value;
        }

        public void CreateTransform(int code)
        {
            Transform = CipherSuite.GetByCode(code, encrypting);
        }

        public void SetTransform(CipherSuite suite)
        {
            Transform = suite.Copy(encrypting);
        }

        public int GetEpoch()
        {
            return epoch;
        }

        public void SetEpoch(int value)
        {
            epoch = value;
        }

        public void ResetSequence() {
            sequenceReset = true;

            this.sequenceNumber = 0L;
        }

        public bool IsSequenceReset()
        {
            return sequenceReset;
        }

        /// <summary>
        /// Post-increment: after ResetSequence the first call returns 0 and the next returns 1.
        /// </summary>
        public long NextSequenceNumber() {
            return this.sequenceNumber++;
        }

        public void Update(byte[] data)
        {
            Transform.SetMacKey(data);
        }

        public void UpdateWithHeader(byte[] key, byte[] iv)
        {
            Transform.SetKeyAndIv(key, iv);
        }

        public void Complete(byte[] data)
        {
            Transform.SetIv(data);
        }

        public byte[] GetDigest() {
            return Transform.GetIv();
        }

        private bool sequenceReset = false;
        private long sequenceNumber = 0L;
        private bool encrypting = true;
    }
}
