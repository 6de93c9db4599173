using System;
using System.Globalization;
using Asn1Codec;
using Xunit;

namespace CloudMail.Tests
{
    public class EngineRuleTests
    {
        [Fact]
        public void JsonIsParsedIntoPathsAndWrittenBack()
        {
            var parser = new JsonStreamParser(null, new object());
            parser.SetBuildDom(true);
            parser.SetBothFlags(true);
            parser.FeedText("{\"a\": {\"b\": [1, \"two\", {\"c\": true}]}, \"s\": \"x\\\"y\\u00e9\"}");
            Assert.True(parser.TrySelectPath("/json/a/b/[2]"));
            Assert.Equal("two", parser.GetCurrentValue());
            Assert.True(parser.TrySelectPath("/json/a/b/[3]/c"));
            Assert.Equal("true", parser.GetCurrentValue());
            Assert.True(parser.TrySelectPath("/json/s"));
            Assert.Equal("x\"y\u00e9", parser.GetCurrentValue());
            Assert.False(parser.TrySelectPath("/json/missing"));

            var writer = new JsonWriter(null, new object());
            writer.UpdateLastTick();
            writer.WriteProperty("s", "x\"y", 2);
            writer.WritePropertyName("n");
            writer.GetStateCode();
            writer.WriteValue("1", 3);
            writer.WriteValue("True", 4);
            writer.WriteEndArray();
            writer.IsPollingEnabled();
            Assert.Equal("{\"s\":\"x\\\"y\",\"n\":[1,true]}", writer.GetLastError());
        }

        [Fact]
        public void XmlIsTokenizedIntoATreeWithEntitiesAndNamespaces()
        {
            var tokenizer = new XmlTokenizer(null, new object());
            tokenizer.SetBuildDom(true);
            tokenizer.ApplyConfigString("<?xml version=\"1.0\"?><r xmlns:p=\"urn:p\"><p:item id=\"1\">a &amp; b</p:item><item id=\"2\"/></r>");
            Assert.True(tokenizer.ContainsPath("/r/p:item"));
            tokenizer.ValidateXPath("/r/p:item");
            Assert.Equal("a & b", tokenizer.GetCurrentNodeContent());
            Assert.True(tokenizer.ContainsPath("/r/item"));
            Assert.True(tokenizer.ContainsPath("/r/item[@id]"));
            Assert.False(tokenizer.ContainsPath("/r/other"));

            var broken = new XmlTokenizer(null, new object());
            broken.SetBuildDom(true);
            Assert.ThrowsAny<Exception>(() => broken.ApplyConfigString("<r><a></r>"));
        }

        [Theory]
        [InlineData("Tue, 10 Dec 2024 17:44:26 +0000", "2024-12-10T17:44:26Z")]
        [InlineData("Tue, 10 Dec 2024 12:44:26 EST", "2024-12-10T17:44:26Z")]
        [InlineData("Tue, 10 Dec 2024 12:44:26 CAST", "2024-12-10T03:14:26Z")]
        [InlineData("20241210174426Z", "2024-12-10T17:44:26Z")]
        public void DatesAreParsedWithTheirZones(string text, string utc)
        {
            Assert.Equal(DateTime.Parse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal), DateValue.ParseDate(text).ToUniversalTime());
        }

        [Fact]
        public void SettingsAreWrittenAndReadThroughConfigReader()
        {
            var writer = new JsonWriter(null, new object());
            Assert.Equal("False", writer.ApplyConfigString("PrettyPrint"));
            writer.ApplyConfigString("PrettyPrint=true");
            Assert.Equal("True", writer.ApplyConfigString("prettyprint"));
            var setting = new ConfigReader("Item[3]=a=b");
            Assert.True(setting.Y("item"));
            Assert.Equal(3, setting.F());
            Assert.Equal("a=b", setting.G());
            Assert.False(setting.a());
            Assert.True(new ConfigReader("Item").a());
        }
    }
}
