using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using nsoftware.CloudMail;
using Xunit;

namespace CloudMail.Tests
{
    public class CertificateTests
    {
        private static string Hex(byte[] data, string algorithm) => string.Concat(HashAlgorithm.Create(algorithm).ComputeHash(data).Select(b => b.ToString("x2")));

        private static string Date(string openssl)
        {
            var text = openssl.Trim().Split('=')[1].Replace("  ", " ");
            var utc = DateTime.ParseExact(text, "MMM d HH:mm:ss yyyy 'GMT'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            return utc.ToLocalTime().ToString("dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }

        [Fact]
        public void LoadsPemDerAndPfxAndDescribesThemAsOpensslDoes()
        {
            using (var ssl = new Openssl())
            {
                ssl.SelfSigned("rsa", "/C=US/O=Test Org, Inc./CN=rsa.example.com", extensions: "-addext subjectAltName=DNS:rsa.example.com,DNS:www.example.com");
                ssl.Run("x509 -in rsa.pem -outform DER -out rsa.der");
                ssl.Run("pkcs12 -export -in rsa.pem -inkey rsa.key -passout pass:secret -out rsa.pfx");
                var der = File.ReadAllBytes(ssl["rsa.der"]);
                var serial = ssl.Run("x509 -in rsa.pem -noout -serial").Trim().Split('=')[1];

                var certificates = new CertificateList(new System.Collections.ArrayList(), false)
                {
                    new Certificate(ssl["rsa.pem"]),
                    new Certificate(der),
                    new Certificate(CertStoreTypes.cstPFXFile, ssl["rsa.pfx"], "secret", "*")
                };
                foreach (var certificate in certificates)
                {
                    Assert.Equal("C=US, O=\"Test Org, Inc.\", CN=rsa.example.com", certificate.Subject);
                    Assert.Equal(certificate.Subject, certificate.Issuer);
                    Assert.Equal(serial.TrimStart('0'), certificate.SerialNumber.TrimStart('0'));
                    Assert.Equal(Date(ssl.Run("x509 -in rsa.pem -noout -startdate")), certificate.EffectiveDate);
                    Assert.Equal(Date(ssl.Run("x509 -in rsa.pem -noout -enddate")), certificate.ExpirationDate);
                    Assert.Equal(Hex(der, "SHA1"), certificate.ThumbprintSHA1);
                    Assert.Equal(Hex(der, "SHA256"), certificate.ThumbprintSHA256);
                    Assert.Equal(Hex(der, "MD5"), certificate.ThumbprintMD5);
                    Assert.Equal(ssl.Run("x509 -in rsa.pem -noout -pubkey").Replace("\n", ""), certificate.PublicKey.Replace("\r\n", ""));
                    Assert.Equal("RSA_RSA", certificate.PublicKeyAlgorithm);
                    Assert.Equal(2048, certificate.PublicKeyLength);
                    Assert.Equal("rsa.example.com, www.example.com", certificate.SubjectAltNames);
                }
                var chosen = new Certificate { StoreType = CertStoreTypes.cstPublicKeyFile, Store = ssl["rsa.pem"], EncodedB = der };
                Assert.Equal(certificates[0].Subject, chosen.Subject);
                chosen = new Certificate { StoreType = CertStoreTypes.cstPublicKeyFile, Store = ssl["rsa.pem"] };
                chosen.SetEncoded(der, 0, der.Length);
                Assert.Equal(certificates[0].Subject, chosen.Subject);
                Assert.True(certificates[2].PrivateKeyAvailable);
                Assert.False(certificates[0].PrivateKeyAvailable);

                Assert.Throws<CloudMailException>(() => new Certificate(CertStoreTypes.cstPFXFile, ssl["rsa.pfx"], "wrong", "*").Subject);
                Assert.Throws<CloudMailException>(() => new Certificate(ssl["missing.pem"]).Subject);
            }
        }
    }
}
