using System;
using Microsoft.Win32;
using Xunit;

namespace AlveZa.Core.Tests
{
    // The licence check may only be shown refusing: no licence that passes is made here.
    public class LicenseTests
    {
        private const string Content = "<content><id>1</id><number>L-1</number><licensee>Test</licensee><version>1</version>"
            + "<validFrom>2020-01-01</validFrom><validTo>2021-01-01</validTo>"
            + "<owner><name/><address1/><address2/><zip/><city/><state/><country/></owner>"
            + "<product><id/><name/><minVersion/><maxVersion/><edition/><navLicenseFilter>NAV</navLicenseFilter><objectIdFilter/><users>0</users><classicConversion>1</classicConversion></product>"
            + "<origin><issuer/><created>2020-01-01</created><codeBase/><licenseGeneration>1</licenseGeneration></origin></content>";

        private static string Message(byte[] signature) => "<message>" + Content + "<signature>" + Convert.ToBase64String(signature) + "</signature></message>";

        [Fact]
        public void RefusesWithoutAndWithBadLicences()
        {
            using (var software = Registry.LocalMachine.CreateSubKey("SOFTWARE"))
            {
                software.DeleteSubKeyTree("navsik", false);
                Assert.Null(License.FindValidLicense("NAV", "50000", 1, false, DateTime.Now, "", out var log));
                Assert.Contains("empty", log);

                using (var key = software.CreateSubKey("navsik"))
                    key.SetValue("expired", Message(new byte[21]));
                try
                {
                    Assert.Null(License.FindValidLicense("NAV", "50000", 1, false, DateTime.Now, "", out log));
                    Assert.Contains("License expired not validated", log);
                }
                finally
                {
                    software.DeleteSubKeyTree("navsik", false);
                }
            }
        }

        [Fact]
        public void BadHashIsNotValidAndExpiryIsRead()
        {
            var xml = Message(new byte[21]);
            Assert.False(License.IsValid(xml));
            Assert.Equal(new DateTime(2021, 1, 1), new License(xml).ValidTo);
        }

        [Fact]
        public void ObjectFilterFollowsNavSyntax()
        {
            Assert.True("50000..50099|60000".InRange("50050"));
            Assert.True("50000..50099|60000".InRange("60000"));
            Assert.False("50000..50099|60000".InRange("50100"));
            Assert.True("..100".InRange("7"));
        }
    }
}
