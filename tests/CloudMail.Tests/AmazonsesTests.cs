using System;
using Asn1Codec;
using nsoftware.CloudMail;
using Xunit;

namespace CloudMail.Tests
{
    public class AmazonsesTests
    {
        private const string AccessKey = "AKIDEXAMPLE";
        private const string SecretKey = "wJalrXUtnFEMI/K7MDENG+bPxRfiCYEXAMPLEKEY";

        private static Amazonses Client(StandIn server, string secretKey)
        {
            var ses = new Amazonses { AccessKey = AccessKey, SecretKey = secretKey };
            ses.Config("URL=" + server.Url("/"));
            ses.SSLServerAuthentication += (sender, e) => e.Accept = true;
            return ses;
        }

        [Fact]
        public void SendsSignedRequestsAndReadsTheResponses()
        {
            using (var server = new StandIn("aws_server.py", $"--access {AccessKey}:{SecretKey}"))
            using (var ses = Client(server, SecretKey))
            {
                ses.SendCustomRequest("SendEmail", "Source=sender@example.com", "Destination.ToAddresses.member.1=rcpt@example.com",
                    "Message.Subject.Data=Hello {~} & welcome", "Message.Body.Text.Data=Hi there");
                Assert.Matches("^[0-9a-f]{16}-", ses.GetResponseValue("/SendEmailResponse/SendEmailResult/MessageId"));

                ses.SendCustomRequest("GetSendQuota");
                Assert.Equal("1.0", ses.GetResponseValue("/GetSendQuotaResponse/GetSendQuotaResult/SentLast24Hours"));
            }
        }

        [Fact]
        public void SignsWithVersion2AfterVersion4()
        {
            using (var server = new StandIn("aws_server.py", $"--access {AccessKey}:{SecretKey}"))
            using (var ses = Client(server, SecretKey))
            {
                ses.SendCustomRequest("GetSendQuota");
                ses.Config("SignatureVersion=2");
                ses.SendCustomRequest("GetSendQuota");
                Assert.Equal("200.0", ses.GetResponseValue("/GetSendQuotaResponse/GetSendQuotaResult/Max24HourSend"));
            }
        }

        [Fact]
        public void WrongSecretKeyRaisesTheAwsErrorCode()
        {
            using (var server = new StandIn("aws_server.py", $"--access {AccessKey}:{SecretKey}"))
            using (var ses = Client(server, "not-the-secret"))
            {
                var error = Assert.Throws<CloudMailException>(() => ses.SendCustomRequest("GetSendQuota"));
                Assert.StartsWith("SignatureDoesNotMatch:", error.Message);
            }
        }

        [Fact]
        public void RequestWithBodySignsItsOwnQueryOnly()
        {
            using (var server = new StandIn("aws_server.py", $"--access {AccessKey}:{SecretKey}"))
            {
                var signer = new AwsRequestSigner(new AcceptingSink(), new object());
                signer.SetServiceNameRaw("email");
                signer.SetRegion("us-east-1");
                signer.ApplyConfigString("URL=" + server.Url("/"));
                signer.ApplyConfigString("SignatureVersion=4");
                signer.AppendAccessKeyId(AccessKey);
                signer.AppendSecretKey(SecretKey);

                signer.Send(server.Url("/?Action=GetSendQuota&Version=2010-12-01"), null, null);
                var answer = signer.Send(server.Url("/?Version=2010-12-01"), "Action=GetSendQuota", "Content-Type: application/x-www-form-urlencoded");
                Assert.Contains("<Max24HourSend>200.0</Max24HourSend>", answer);
            }
        }

        [Theory]
        [InlineData("GET", "", "",
            "GET\n/\n\nhost:example.amazonaws.com\nx-amz-date:20150830T123600Z\n\nhost;x-amz-date\ne3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855",
            "bb579772317eb040ac9ed261061d46c1f17a8133879d6129b6e1c25292927e63",
            "5fa00fa31553b73ebf1942676e86291e8372ff2a2260956d9b8aae1d763fbf31")]
        [InlineData("POST", "application/x-www-form-urlencoded", "Param1=value1",
            "POST\n/\n\ncontent-type:application/x-www-form-urlencoded\nhost:example.amazonaws.com\nx-amz-date:20150830T123600Z\n\ncontent-type;host;x-amz-date\n9095672bbd1f56dfc5b65f3e153adc8731a4a654192329106275f4c7b24d0b6e",
            "42a5e5bb34198acb3e84da4f085bb7927f2bc277ca766e6d19c73c2154021281",
            "ff11897932ad3f4e8b18135d722051e5ac45fc38421b1da7b9d196a0fe09473a")]
        public void SignsTheAwsTestSuiteRequests(string method, string contentType, string body, string canonicalRequest, string requestHash, string signature)
        {
            // aws-sig-v4-test-suite: get-vanilla and post-x-www-form-urlencoded
            var signer = new AwsRequestSigner(null, new object());
            signer.SetServiceNameRaw("service");
            signer.SetRegionRaw("us-east-1");
            signer.IndexOfUrl("https://example.amazonaws.com/");
            signer.AppendSecretKey(SecretKey);
            signer.SetRequestMethod(method);
            signer.SetResourcePath("/");
            if (contentType.Length > 0) signer.AddHeader("Content-Type", contentType);
            signer.AddHeader("X-Amz-Date", "20150830T123600Z");

            var payload = new DistinguishedNameReader();
            var payloadHash = new DistinguishedNameReader();
            payload.W(body);
            signer.ComputeSha256(payload, payloadHash);
            var signedHeaders = new DistinguishedNameReader();
            var request = new DistinguishedNameReader();
            signer.BuildCanonicalRequest(payloadHash.G(), true, signedHeaders, request);
            Assert.Equal(canonicalRequest, request.G());

            var scope = new DistinguishedNameReader();
            var stringToSign = new DistinguishedNameReader();
            signer.BuildStringToSign("20150830T123600Z", request, scope, stringToSign);
            Assert.Equal("AWS4-HMAC-SHA256\n20150830T123600Z\n20150830/us-east-1/service/aws4_request\n" + requestHash, stringToSign.G());

            var key = new DistinguishedNameReader();
            var mac = new DistinguishedNameReader();
            var hex = new DistinguishedNameReader();
            signer.DeriveSigningKey("20150830", key);
            signer.ComputeHmacStep(key, stringToSign.G(), mac);
            signer.Base64Encode(mac, hex);
            Assert.Equal(signature, hex.G());
        }

        [Fact]
        public void DerivesTheSigningKeyOfTheAwsExample()
        {
            var signer = new AwsRequestSigner(null, new object());
            signer.SetServiceNameRaw("iam");
            signer.SetRegionRaw("us-east-1");
            signer.AppendSecretKey(SecretKey);
            var key = new DistinguishedNameReader();
            var hex = new DistinguishedNameReader();
            signer.DeriveSigningKey("20120215", key);
            signer.Base64Encode(key, hex);
            Assert.Equal("f4780e2d9f65fa895f9c67b32ce1baf0b0d8a43505a000a1a9e090d414db404d", hex.G());
        }

        /// <summary>Accepts the stand-in's test certificate for a signer used without the component.</summary>
        private sealed class AcceptingSink : IEventSink
        {
            public void FireSSLServerAuthentication(byte[] certificate, string subject, string issuer, string status, bool[] accept) { accept[0] = true; }
            public void FireSSLStatus(string message) { }
            public void ReportError(int code, string description) { }
            public void ReportItem(string connectionEvent, int statusCode, string description) { }
            public void ReportNotice(int code, string description) { }
            public void ReportCount(int direction) { }
            public void ReportDetail(int code, string description) { }
            public void ReportName(string field, string value) { }
            public void ReportResult(int logLevel, string message, string logType) { }
            public void ReportFlags(string location, bool[] accept) { }
            public void ReportHeaders(string name, string value, string expires, string domain, string path, bool secure) { }
            public void ReportSize(string httpVersion, int statusCode, string description) { }
            public void ReportState(int direction) { }
            public void ReportChunk(int direction, long bytesTransferred, int percentDone, byte[] text) { }
        }
    }
}
