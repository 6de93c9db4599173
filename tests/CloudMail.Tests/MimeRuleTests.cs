using System;
using System.Linq;
using System.Text;
using Asn1Codec;
using Xunit;

namespace CloudMail.Tests
{
    /// <summary>Rules of the engine's MIME code that the Gmail component's messages rest on.</summary>
    public class MimeRuleTests
    {
        [Fact]
        public void EncodedWordsKeepLinesWithinTheLimitAndDecodeBack()
        {
            const string subject = "Sehr geehrte Damen und Herren, anbei die Übersicht über alle Änderungen für das nächste Quartal in Köln";
            string header = MimeUtil.e("Subject: ", subject, 76);

            var lines = header.Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.True(lines.Length > 1);
            Assert.All(lines, line => Assert.InRange(line.Length, 1, 76));
            Assert.All(lines.Skip(1), line => Assert.Matches(@"^ =\?[\w-]+\?B\?[A-Za-z0-9+/=]+\?=$", line));
            Assert.All(header, c => Assert.InRange(c, (char)1, (char)126));
            Assert.Equal(subject, MailCharsetCodec.DecodeEncodedWords(HeaderCodec.UnfoldLines(header).Substring("Subject: ".Length)));
        }

        [Theory]
        [InlineData("=?UTF-8?B?R3LDvMOfZQ==?= =?UTF-8?B?IGF1cyBLw7Zsbg==?=", "Grüße aus Köln")]
        [InlineData("=?ISO-8859-1?Q?J=F6rg_M=FCller?= <joerg@example.de>", "Jörg Müller <joerg@example.de>")]
        [InlineData("Re: =?UTF-8?Q?Gr=C3=BC=C3=9Fe?= und =?UTF-8?Q?K=C3=B6ln?=", "Re: Grüße und Köln")]
        public void DecodingDropsOnlyTheSpaceBetweenAdjacentEncodedWords(string value, string text)
        {
            Assert.Equal(text, MailCharsetCodec.DecodeEncodedWords(value));
        }

        [Fact]
        public void MultipartBodyIsDelimitedByTheBoundaryOfItsHeader()
        {
            var text = new string('x', 90) + " Grüße \r\nsecond line\r\n";
            var binary = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
            var builder = new MimeBuilder(null, new object());
            builder.Z().Add(new MimeEntity());
            builder.Z().Add(new MimeEntity());
            builder.s(0, "text/plain");
            builder.U(0, "charset=\"utf-8\"");
            builder.F(0, MimeEntity.EncodingQuotedPrintable);
            builder.l(0, Encoding.UTF8.GetBytes(text));
            builder.s(1, "application/octet-stream");
            builder.l(1, binary);
            builder.q();

            var boundary = builder.F().Split(new[] { "boundary=\"" }, StringSplitOptions.None)[1].TrimEnd('"');
            var body = Encoding.ASCII.GetString(builder.I());
            Assert.StartsWith("--" + boundary + "\r\n", body);
            Assert.EndsWith("\r\n--" + boundary + "--\r\n", body);
            var parts = body.Substring(0, body.Length - boundary.Length - 6).Split(new[] { "--" + boundary + "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, parts.Length);

            var quoted = parts[0].Substring(parts[0].IndexOf("\r\n\r\n") + 4);
            var encoded = parts[1].Substring(parts[1].IndexOf("\r\n\r\n") + 4);
            Assert.All(quoted.Split(new[] { "\r\n" }, StringSplitOptions.None).Concat(encoded.Split(new[] { "\r\n" }, StringSplitOptions.None)), line => Assert.InRange(line.Length, 0, 76));
            Assert.Contains("Gr=C3=BC=C3=9Fe=20\r\n", quoted);
            Assert.Equal(text, Encoding.UTF8.GetString(Decode(2, quoted.Substring(0, quoted.Length - 2))));
            Assert.Equal(binary, Convert.FromBase64String(encoded));
        }

        [Fact]
        public void Base64UrlUsesTheUrlAlphabetAndDecodesWithOrWithoutPadding()
        {
            var data = Enumerable.Range(0, 256).Select(i => (byte)(255 - i)).ToArray();
            string encoded = TextUtil.N(data);
            Assert.DoesNotContain('+', encoded);
            Assert.DoesNotContain('/', encoded);
            Assert.DoesNotContain('=', encoded);
            Assert.Contains('-', encoded);
            Assert.Contains('_', encoded);

            var gmail = new GmailClient(null, new object());
            Assert.Equal(data, gmail.EncodePayload(encoded));
            Assert.Equal(data, gmail.EncodePayload(encoded + "=="));
        }

        [Fact]
        public void ANewMessageKeepsNoOldBodyAndItsPartsKeepSpacesAndTheSenderDomain()
        {
            var smtp = new SmtpClient(null, new object());
            smtp.SetBodyText("old body");
            Assert.Equal(Encoding.ASCII.GetBytes("old body"), smtp.GetBodyBytes());
            smtp.ClearFields();
            Assert.Empty(smtp.GetBodyBytes());

            Assert.Equal("id@example.com", AddressHelper2.NormalizeAddress("id", "<ann@example.com>"));

            var composer = new MhtmlComposer(null, new object());
            composer.AddPath("a\u0004b");
            Assert.Equal("a&nbsp;b", composer.GetHtmlBody());
        }

        static byte[] Decode(int mode, string text)
        {
            var codec = new MultiFormatCodec(null, new object());
            codec.SetMode(mode);
            codec.SetOutput(Encoding.ASCII.GetBytes(text));
            codec.Run(1);
            return codec.UpdateLastTick();
        }
    }
}
