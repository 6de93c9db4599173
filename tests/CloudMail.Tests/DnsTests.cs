using System;
using nsoftware.Sys.Internal.Public;
using Xunit;

namespace CloudMail.Tests
{
    public class DnsTests
    {
        [Fact]
        public void DnsQueryIsRefusedOutsideWindows()
        {
            // the query goes through Windows' dnsapi.dll: elsewhere the class refuses it before any call
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) return;
            Assert.Throws<NotSupportedException>(() => CDNSAPIDLL.GetDNSRecords("example.com", 1, null));
        }
    }
}
