/*
 * Carries out an elliptic-curve key agreement through the KeyAgreement interface, holding the
 * peer's curve key and a local key pair. A caller first picks the curve with SetCurve, SetCurveId
 * or SetTlsCurve, which create the peer key when it is absent. GenerateRandomPrivate then builds
 * the local pair on that curve, and GetLocalPublic yields its public encoding.
 * SetRemotePublicBytes loads the peer's bytes and sets KeySizeBits. GetSharedSecret combines the
 * two keys afresh on each call, and the padded variants return the same bytes.
 */
namespace Asn1Codec {
    sealed class EcdhAgreement : KeyAgreement {
        public override byte[] GetLocalPublic()
        {
            // Weierstrass-curve keys are exported through EncodeSignature(false); other curves
            // return the raw PublicKey bytes.
            if (localKey.IsWeierstrassCurve())
            {
                return localKey.EncodeSignature(false);
            }
            else
            {
                return localKey.PublicKey;
            }
        }

        public override byte[] GetPaddedLocalPublic()
        {
            return GetLocalPublic();
        }

        public override void SetLocalPublic(BigNumber value)
        {
        }

        public override void SetRemotePublic(BigNumber value)
        {
        }

        public override void ComputeSharedSecret() { }

        /// <summary>
        /// The local pair is built on the curve already stored in peerKey, so a curve setter has to
        /// run before this call or peerKey is still null.
        /// </summary>
        public override void GenerateRandomPrivate(int bits)
        {
            LoadCurveParams();
        }

        public override byte[] GetSharedSecret()
        {
            return CryptoUtil.ComputeKeyAgreement(localKey, peerKey);
        }

        public override byte[] GetPaddedSharedSecret()
        {
            return GetSharedSecret();
        }

        public void LoadCurveParams()
        {
            localKey = (CurveKeyPair)CryptoUtil.GenerateEcdhPublicKey(peerKey.AlgorithmId);
        }

        public void SetCurveParams(CurveKeyPair key)
        {
            localKey = key;
        }

        public override void SetRemotePublicBytes(byte[] value)
        {
            if (peerKey.IsWeierstrassCurve())
            {
                peerKey.ImportSignature(value);
                // KeySizeBits comes from the imported SignatureR length, or 0 if none was set; for
                // example, 32 bytes gives 256.
                this.KeySizeBits = peerKey.SignatureR == null ? 0 : peerKey.SignatureR.Length * 8;
            }
            else
            {
                peerKey.PublicKey = value;
                this.KeySizeBits = value.Length * 8;
            }
        }

        public void SetCurve(CurveKeyPair key)
        {
            if (peerKey == null)
            {
                peerKey = new CurveKeyPair();
            }

            peerKey.CopyFrom(key, false);

            this.KeySizeBits = peerKey.GetKeyByteLength() * 8;
        }

        public void SetCurveId(int algorithmId)
        {
            if (peerKey == null)
            {
                peerKey = new CurveKeyPair();
            }

            peerKey.AlgorithmId = algorithmId;
        }

        public void SetTlsCurve(int tlsCurveId, bool remember)
        {
            int algorithmId = FromTlsCurveId(tlsCurveId);

            SetCurveId(algorithmId);

            if (remember)
            {
                // ExponentSize keeps the TLS curve id exactly as given, not the internal algorithm
                // id it maps to.
                ExponentSize = tlsCurveId;
            }
        }

        public int CurrentTlsCurveId() {
            return ToTlsCurveId(peerKey.AlgorithmId);
        }

        /// <summary>
        /// Algorithm ids 3 and 5 share TLS id 29, and 4 and 6 share 30. FromTlsCurveId maps back
        /// only to 5 and 6, so algorithm 3 goes out as 29 and comes back as 5.
        /// </summary>
        public static int ToTlsCurveId(int algorithmId) {
            switch (algorithmId) {
                case 0: {
                        return 23;
                    }
                case 1: {
                        return 24;
                    }
                case 2: {
                        return 25;
                    }
                case 3:
                case 5: {
                        return 29;
                    }
                case 4:
                case 6: {
                        return 30;
                    }
                default: {
                        throw new ErrorCodeException("Unknown ECC curve algorithm.");
                    }
            }
        }

        public static int FromTlsCurveId(int tlsCurveId) {
            switch (tlsCurveId) {
                case 23: {
                        return 0;
                    }
                case 24: {
                        return 1;
                    }
                case 25: {
                        return 2;
                    }
                case 29: {
                        return 5;
                    }
                case 30: {
                        return 6;
                    }
                default:
                    {
                        throw new ErrorCodeException("Unknown TLS ECC curve id.");
                    }
            }
        }

        private CurveKeyPair localKey = null, peerKey = null;
    }
}
