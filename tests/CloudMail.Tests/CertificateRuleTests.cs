using System;
using System.IO;
using System.Linq;
using System.Text;
using Asn1Codec;
using nsoftware.CloudMail;
using Xunit;

namespace CloudMail.Tests
{
    public class CertificateRuleTests
    {
        private static byte[] Bytes(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();

        [Theory]
        [InlineData(5, "0405")]
        [InlineData(200, "0481C8")]
        [InlineData(70000, "0483011170")]
        public void EncodesAndDecodesDerLengthsAndTags(int length, string header)
        {
            var content = Enumerable.Range(0, length).Select(i => (byte)i).ToArray();
            var stream = new BerStream();
            stream.WriteBytesWithTag(content, 4);
            var encoded = stream.GetEncoded();
            Assert.Equal(header, BitConverter.ToString(encoded, 0, header.Length / 2).Replace("-", ""));

            var decoded = new Asn1Object { Tag = 4 };
            decoded.DecodeFully(encoded);
            Assert.Equal(content, decoded.Contents);

            var wrongTag = new Asn1Object { Tag = 2 };
            Assert.ThrowsAny<Exception>(() => wrongTag.DecodeFully(encoded));
            var truncated = new Asn1Object { Tag = 4 };
            Assert.ThrowsAny<Exception>(() => truncated.DecodeFully(encoded.Take(encoded.Length - 1).ToArray()));
        }

        [Fact]
        public void ContentOfAnUnknownTypeIsRefused()
        {
            var unknown = Bytes("300B06022A03A0050403010203");
            Assert.ThrowsAny<Exception>(() => new EncryptedContentInfo().DecodeFully(unknown));
            Assert.ThrowsAny<Exception>(() => new EnvelopedDataInfo().DecodeFully(unknown));
        }

        [Fact]
        public void DistinguishedNamesKeepOrderQuotingAndAttributeNames()
        {
            const string name = "C=US, S=North Carolina, O=\"Test Org, Inc.\", CN=host.example.com, E=admin@example.com";
            var sequence = AsnKeyEncoder.ParseDistinguishedName(name);
            Assert.Equal(name, AsnKeyEncoder.FormatDistinguishedName(sequence));

            var encoded = new BerStream();
            sequence.Encode(encoded);
            // C is the first RDN: SET { SEQUENCE { OID 2.5.4.6, PrintableString "US" } }
            Assert.Contains("0603550406", BitConverter.ToString(encoded.GetEncoded()).Replace("-", ""));
        }

        [Fact]
        public void PemArmourRoundTripsAndChecksItsLabel()
        {
            var der = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            var pem = Encoding.ASCII.GetString(TextUtil.ToPem(der, "CERTIFICATE"));
            Assert.StartsWith("-----BEGIN CERTIFICATE-----", pem);
            Assert.True(pem.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).All(line => line.Length <= 64));
            Assert.Equal(der, TextUtil.FromPem(Encoding.ASCII.GetBytes(pem), "CERTIFICATE"));
            Assert.ThrowsAny<Exception>(() => TextUtil.FromPem(Encoding.ASCII.GetBytes(pem), "PRIVATE KEY"));
        }

        [Theory]
        [InlineData("digitalSignature", "Digital Signatures", 128)]
        [InlineData("keyAgreement,decipherOnly", "Key Agreement", 8)]
        public void KeyUsageReadsTheFirstByteOfNamedBits(string usage, string text, int flags)
        {
            using (var ssl = new Openssl())
            {
                ssl.SelfSigned("usage", "/CN=usage.example.com", extensions: "-addext keyUsage=" + usage);
                var certificate = new Certificate(ssl["usage.pem"]);
                Assert.Equal(text, certificate.Usage);
                Assert.Equal(flags, certificate.UsageFlags);
            }
        }

        [Fact]
        public void Pkcs12KeyDerivationAndLegacyStoresFollowRfc7292()
        {
            // RFC 7292 appendix B test vectors as published with the algorithm ("smeg", SHA-1, one iteration)
            var deriver = new PbkdfDeriver();
            deriver.SetSalt(Bytes("0A58CF64530D823F"));
            deriver.SetHashAlgorithm("SHA1");
            deriver.SetPassword("smeg");
            Assert.Equal("8AAAE6297B6CB04642AB5B077851284EB7128F1A2A7FBCA3", BitConverter.ToString(deriver.DeriveKey(1, 24)).Replace("-", ""));
            Assert.Equal("79993DFE048D3B76", BitConverter.ToString(deriver.DeriveIV(1, 8)).Replace("-", ""));

            using (var ssl = new Openssl())
            {
                ssl.SelfSigned("ec", "/CN=ec.example.com", ec: true);
                ssl.Run("pkcs12 -export -in ec.pem -inkey ec.key -passout pass:secret -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -out legacy.pfx");
                var certificate = new Certificate(CertStoreTypes.cstPFXFile, ssl["legacy.pfx"], "secret", "*");
                Assert.Equal("CN=ec.example.com", certificate.Subject);
                Assert.True(certificate.PrivateKeyAvailable);
                Assert.Equal(256, certificate.PublicKeyLength);
                Assert.Throws<CloudMailException>(() => new Certificate(CertStoreTypes.cstPFXFile, ssl["legacy.pfx"], "Secret", "*").Subject);
            }
        }

        [Fact]
        public void StoresWithPlainKeyBagsEmptyPasswordsLooseBundlesAndOpenSshAes128KeysAreRead()
        {
            using (var ssl = new Openssl())
            {
                ssl.SelfSigned("first", "/CN=first.example.com").SelfSigned("second", "/CN=second.example.com", extensions: "-addext subjectAltName=DNS:second.example.com,RID:1.2.3.4");
                ssl.Run("crl2pkcs7 -nocrl -certfile first.pem -certfile second.pem -out bundle.p7b");
                Assert.Equal("CN=second.example.com", new Certificate(CertStoreTypes.cstP7BFile, ssl["bundle.p7b"], "", "CN=second.example.com").Subject);
                Assert.StartsWith("second.example.com", new Certificate(ssl["second.pem"]).SubjectAltNames);

                ssl.Run("pkcs12 -export -in second.pem -inkey second.key -keypbe NONE -certpbe NONE -passout pass:secret -out plain.pfx");
                Assert.StartsWith("-----BEGIN PRIVATE KEY-----", new Certificate(CertStoreTypes.cstPFXFile, ssl["plain.pfx"], "secret", "*").PrivateKey);
                ssl.Run("pkcs12 -export -in first.pem -inkey first.key -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -out empty.pfx");
                Assert.True(new Certificate(CertStoreTypes.cstPFXFile, ssl["empty.pfx"], "", "*").PrivateKeyAvailable);

                // ssh-keygen -t ed25519 -N secret -Z aes128-ctr
                File.WriteAllText(ssl["aes128.key"], "-----BEGIN OPENSSH PRIVATE KEY-----\n" +
                    "b3BlbnNzaC1rZXktdjEAAAAACmFlczEyOC1jdHIAAAAGYmNyeXB0AAAAGAAAABAoOcQJNi\n" +
                    "dgz6RONbEyEto5AAAAEAAAAAEAAAAzAAAAC3NzaC1lZDI1NTE5AAAAICJZzyfz97JPpRf1\n" +
                    "9FAwEPVTrve6IY5FnE63U63e36/cAAAAkNHMoZV4E8toO69FIfpZxAZKCKjzkP75NVRRs4\n" +
                    "TocO80MbeJ5nGCdNnfhM7f14RedvRNkHIHDFqpF3xBS6C8xW1FfmPPQF+jWwEMM+m2l2lC\n" +
                    "SWNCke0fQOFSswTqqiRhGDSLEXtIDiOu6B0FWf0E1lbDBPKtZuEvweZpNKYHGnVmaRqcxx\n" +
                    "O58bXoBzTpBSgsLQ==\n-----END OPENSSH PRIVATE KEY-----\n");
                var sshKey = new Certificate(CertStoreTypes.cstPEMKeyFile, ssl["aes128.key"], "secret", "*");
                Assert.True(sshKey.PrivateKeyAvailable);
                Assert.Equal("EdDSA", sshKey.PublicKeyAlgorithm);
            }
        }
    }
}
