using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Asn1Codec;
using Xunit;

namespace CloudMail.Tests
{
    /// <summary>Known-answer tests of the engine's own crypto layer, with published vectors.</summary>
    public class CryptoTests
    {
        private static byte[] H(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        private static byte[] A(string text) => Encoding.ASCII.GetBytes(text);
        private static byte[] Run(ICryptoTransform transform, byte[] data) => transform.TransformFinalBlock(data, 0, data.Length);

        [Theory]
        [InlineData("sha1", "a9993e364706816aba3e25717850c26c9cd0d89d")]
        [InlineData("sha256", "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad")]
        [InlineData("sha384", "cb00753f45a35e8bb5a03d699ac65007272c32ab0eded1631a8b605a43ff5bed8086072ba1e7cc2358baeca134c825a7")]
        [InlineData("sha512", "ddaf35a193617abacc417349ae20413112e6fa4e89a97ea20a9eeee64b55d39a2192992a274fc1a836ba3c23a3feebbd454d4423643ce80e2a9ac94fa54ca49f")]
        [InlineData("sha3-256", "3a985da74fe225b2045c172d6bd390bd855f086e3e9d525b46bfe24511431532")]
        [InlineData("ripemd160", "8eb208f7e05d987a9b044a8e98c6b087f15a0bfc")]
        public void HashesMatchPublishedVectors(string name, string digestOfAbc)
        {
            Assert.Equal(H(digestOfAbc), CryptoUtil.ComputeHashOf(name, A("abc")));
        }

        [Fact]
        public void HmacsMatchRfc4231()
        {
            Assert.Equal(H("5bdcc146bf60754e6a042426089575c75a003f089d2739839dec58b964ec3843"), CryptoUtil.ComputeHmac("hmacsha256", A("Jefe"), A("what do ya want for nothing?")));
            // a key longer than the block is hashed first (test case 6)
            Assert.Equal(H("60e431591ee0b67f0d8a26aacbf5b77f8e0bc6213728c5140546040f0ee37f54"), CryptoUtil.ComputeHmac("hmacsha256", Enumerable.Repeat((byte)0xaa, 131).ToArray(), A("Test Using Larger Than Block-Size Key - Hash Key First")));
        }

        [Fact]
        public void AesCbcAndGcmMatchNistVectors()
        {
            var aes = CryptoUtil.CreateSymmetricAlgorithm("aes");
            CryptoUtil.SetCipherMode(aes, CipherMode.CBC);
            CryptoUtil.SetPaddingMode(aes, PaddingMode.None);
            var key = H("2b7e151628aed2a6abf7158809cf4f3c");
            var iv = H("000102030405060708090a0b0c0d0e0f");
            var plain = H("6bc1bee22e409f96e93d7e117393172aae2d8a571e03ac9c9eb76fac45af8e51");
            var cipher = H("7649abac8119b246cee98e9b12e9197d5086cb9b507219ee95db113a917678b2");
            Assert.Equal(cipher, Run(aes.CreateEncryptor(key, iv), plain));
            Assert.Equal(plain, Run(aes.CreateDecryptor(key, iv), cipher));

            var gcm = CryptoUtil.CreateSymmetricAlgorithm("aes-gcm");
            var aead = (AeadCipher)gcm;
            aead.SetKey(H("feffe9928665731c6d6a8f9467308308"));
            aead.SetIV(H("cafebabefacedbaddecaf888"));
            aead.SetAssociatedData(H("feedfacedeadbeeffeedfacedeadbeefabaddad2"));
            var text = H("d9313225f88406e5a55909c5aff5269a86a7a9531534f7da2e4c303d8a318a721c3c0c95956809532fcf0e2449a6b525b16aedf5aa0de657ba637b39");
            var sealedText = H("42831ec2217774244b7221b784d0d49ce3aa212f2c02a4e035c17e2329aca12e21d514b25466931c7d8f6a5aac84aa051ba30b396a0aac973d58e091");
            var encryptor = gcm.CreateEncryptor();
            Assert.Equal(sealedText, Run(encryptor, text));
            Assert.Equal(H("5bc94fbc3221a5db94fae95ae7121a47"), ((IDigestTransform)encryptor).GetDigest());
            aead.SetTag(H("5bc94fbc3221a5db94fae95ae7121a47"));
            Assert.Equal(text, Run(gcm.CreateDecryptor(), sealedText));
            aead.SetTag(H("5bc94fbc3221a5db94fae95ae7121a48"));
            Assert.Throws<CryptographicException>(() => Run(gcm.CreateDecryptor(), sealedText));
        }

        [Fact]
        public void TripleDesMatchesSp80067()
        {
            var des = CryptoUtil.CreateSymmetricAlgorithm("3des");
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.None;
            var key = H("0123456789ABCDEF23456789ABCDEF01456789ABCDEF0123");
            var cipher = H("A826FD8CE53B855FCCE21C8112256FE668D5C05DD9B6B900");
            Assert.Equal(cipher, Run(des.CreateEncryptor(key, null), A("The qufck brown fox jump")));
            Assert.Equal(A("The qufck brown fox jump"), Run(des.CreateDecryptor(key, null), cipher));
        }

        [Fact]
        public void XteaMatchesItsPublishedVector()
        {
            var key = H("000102030405060708090a0b0c0d0e0f");
            Assert.Equal(H("497df3d072612cb5"), Run(new XteaEncryptor(key, new byte[8], CipherMode.ECB, PaddingMode.None, 32, 64), A("ABCDEFGH")));
            Assert.Equal(A("ABCDEFGH"), Run(new XteaDecryptor(key, new byte[8], CipherMode.ECB, PaddingMode.None, 32, 64), H("497df3d072612cb5")));
        }

        [Fact]
        public void RsaSignaturesMatchThePlatformAndVerify()
        {
            using (var platform = new RSACryptoServiceProvider(2048))
            {
                var key = platform.ExportParameters(true);
                var publicKey = platform.ExportParameters(false);
                var hash = CryptoUtil.ComputeHashOf("sha256", A("abc"));
                var signature = CryptoUtil.SignHash(key, hash, "sha256");
                Assert.Equal(platform.SignHash(hash, CryptoConfig.MapNameToOID("SHA256")), signature);
                Assert.True(CryptoUtil.VerifyHash(publicKey, signature, hash, "sha256"));
                signature[10] ^= 1;
                Assert.False(CryptoUtil.VerifyHash(publicKey, signature, hash, "sha256"));
                var pss = CryptoUtil.SignHashWithOptions(key, hash, "sha256", true, "sha256", 32, false);
                Assert.True(CryptoUtil.VerifyHashWithOptions(publicKey, pss, hash, "sha256", true, "sha256", 32));
            }
        }

        [Fact]
        public void EcdsaP256MatchesRfc6979()
        {
            var key = new CurveKeyPair { AlgorithmId = 0, SecretKey = H("C9AFA9D845BA75166B5C215767B1D6934E50C3DB36E89B127B8A622B120F6721") };
            key.DerivePublicKey();
            Assert.Equal(H("60FED4BA255A9D31C961EB74C6356D68C049B8923B61FA6CE669622E60F29FB6"), key.SignatureR);
            Assert.Equal(H("7903FE1008B8BC99A41AE9E95628BC64F2F1B20C2D7E9F5177A3C294D4462299"), key.SignatureS);
            var publicKey = new CurveKeyPair();
            publicKey.CopyFrom(key, false);
            var hash = CryptoUtil.ComputeHashOf("sha256", A("sample"));
            var signature = H("EFD48B2AACB6A8FD1140DD9CD45E81D69D2C877B56AAF991C34D0EA84EAF3716F7CB1C942D657C41D436C7A1B6E29F65F3E900DBB9AFF4064DC4AB2F843ACDA8");
            Assert.True(CryptoUtil.VerifyHash(publicKey, signature, hash, "sha256"));
            Assert.True(CryptoUtil.VerifyHash(publicKey, CryptoUtil.SignHash(key, hash, "sha256"), hash, "sha256"));
            signature[5] ^= 1;
            Assert.False(CryptoUtil.VerifyHash(publicKey, signature, hash, "sha256"));
        }

        [Fact]
        public void Ed25519MatchesRfc8032()
        {
            var key = new CurveKeyPair { AlgorithmId = 3, PrivateKey = H("4ccd089b28ff96da9db6c346ec114e0f5b8a319f35aba624da8cf6ed4fb8a6fb") };
            key.DerivePublicKey();
            Assert.Equal(H("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c"), key.PublicKey);
            var signature = H("92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00");
            Assert.Equal(signature, CryptoUtil.SignData(key, H("72"), ""));
            var publicKey = new CurveKeyPair { AlgorithmId = 3, PublicKey = key.PublicKey };
            Assert.True(CryptoUtil.VerifyData(publicKey, signature, H("72"), ""));
            Assert.False(CryptoUtil.VerifyData(publicKey, signature, H("73"), ""));
        }

        [Fact]
        public void KeyAgreementsMatchRfc7748AndAgree()
        {
            var alice = new CurveKeyPair { AlgorithmId = 5, PrivateKey = H("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a") };
            alice.DerivePublicKey();
            var bob = new CurveKeyPair { AlgorithmId = 5, PublicKey = H("de9edb7d7b7dc1b4d35b61c2ece435373f8343c85b78674dadfc7e146f882b4f") };
            var exchange = (EcdhAgreement)KeyAgreement.CreateEcdhAgreement();
            exchange.SetCurveId(5);
            exchange.SetCurveParams(alice);
            exchange.SetRemotePublicBytes(bob.PublicKey);
            Assert.Equal(H("4a5d9d5ba4ce2de1728e3bf480350f25e07e21c947d19e3376f09b3c1e161742"), exchange.GetSharedSecret());
            Assert.Equal(H("8520f0098930a754748b7ddcb43ef75a0dbf3a0d26381af4eba4a98eaa9b4e6a"), exchange.GetLocalPublic());

            var one = (CurveKeyPair)CryptoUtil.GenerateEcdhPublicKey(0);
            var two = (CurveKeyPair)CryptoUtil.GenerateEcdhPublicKey(0);
            var onePublic = new CurveKeyPair();
            onePublic.CopyFrom(one, false);
            var twoPublic = new CurveKeyPair();
            twoPublic.CopyFrom(two, false);
            Assert.Equal(CryptoUtil.ComputeKeyAgreement(one, twoPublic), CryptoUtil.ComputeKeyAgreement(two, onePublic));
        }

        [Fact]
        public void DiffieHellmanComputesGxModP()
        {
            // RFC 7919 ffdhe2048 group, generator 2
            var p = H("ffffffffffffffffadf85458a2bb4a9aafdc5620273d3cf1d8b9c583ce2d3695a9e13641146433fbcc939dce249b3ef97d2fe363630c75d8f681b202aec4617ad3df1ed5d5fd65612433f51f5f066ed0856365553ded1af3b557135e7f57c935984f0c70e0e68b77e2a689daf3efe8721df158a136ade73530acca4f483a797abc0ab182b324fb61d108a94bb2c8e3fbb96adab760d7f4681d4f42a3de394df4ae56ede76372bb190b07a7c8ee0a6d709e02fce1cdf7e2ecc03404cd28342f619172fe9ce98583ff8e4f1232eef28183c3fe3b1b4c6fad733bb5fcbc2ec22005c58ef1837d1683b2c6f34a26c1b2effa886b423861285c97ffffffffffffffff");
            var x = H("d23f0824128b2f330c5c7fd0a6a3a4506513270e269e0d37f2a74de452e6b438");
            var y = H("36f675cc81e74ef5e8e25d940ed904759531985d5d9dc9f81818e811892f902b");
            var client = KeyAgreement.CreateClientAgreement();
            client.SetModulus(p);
            client.SetGenerator(new byte[] { 2 });
            client.ComputeLocalPublic(new BigNumber(1, x));
            var server = KeyAgreement.CreateServerAgreement();
            server.SetModulus(p);
            server.SetGenerator(new byte[] { 2 });
            server.ComputeLocalPublic(new BigNumber(1, y));
            client.SetRemotePublicBytes(server.GetLocalPublic());
            server.SetRemotePublicBytes(client.GetLocalPublic());

            BigInteger Number(byte[] bytes) => new BigInteger(bytes.Reverse().Concat(new byte[] { 0 }).ToArray());
            var expected = BigInteger.ModPow(2, Number(x) * Number(y), Number(p));
            Assert.Equal(expected, Number(client.GetPaddedSharedSecret()));
            Assert.Equal(expected, Number(server.GetPaddedSharedSecret()));
            Assert.Equal(BigInteger.ModPow(2, Number(x), Number(p)), Number(client.GetPaddedLocalPublic()));
        }
    }
}
