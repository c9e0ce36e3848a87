/*
 * Runs LicenseServerUrlValidationRule.Validate under the invariant culture and compares validity
 * and error text as one tuple, so a case fails if either differs. The cases cover one accepted
 * HTTP URL and three rejections: an unparsable string, an FTP scheme and a query string.
 */
using System.Globalization;
using Xunit;

namespace PostSharp.UI.Tests
{
    public class LicenseServerUrlValidationRuleTests
    {
        [Theory]
        [InlineData( "http://127.0.0.1:9/ls", true, null )]
        [InlineData( "ABCDEF", false, "Invalid URL." )]
        [InlineData( "ftp://127.0.0.1/ls", false, "Only HTTP and HTTPS are acceptable protocols." )]
        [InlineData( "http://127.0.0.1/ls?x=1", false, "The URL cannot contain a query string." )]
        public void LicenseServerAddressIsChecked( string address, bool valid, string error )
        {
            var result = new LicenseServerUrlValidationRule().Validate( address, CultureInfo.InvariantCulture );
            Assert.Equal( (valid, error), (result.IsValid, (string) result.ErrorContent) );
        }
    }
}
