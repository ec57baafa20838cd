/*
 * Checks both cookie strings for one password and time: each is a type prefix, the time, a colon,
 * then the SHA-1 hex of the text zero-padded to 24 characters.
 */
using Xunit;

namespace FirmwareUpdaterTcp.Tests
{
    public class SecurityHandlerTests
    {
        // printf %s 1700000000secret00000000 | sha1sum
        private const string Hash = "48a0e69f5ff6ec2cc32d3a4ce9aa489edf1902b0";

        [Fact]
        public void CookieStringsCarryTheTimeAndTheHashOfTheZeroPaddedText()
        {
            Assert.Equal("emupw=11700000000:" + Hash, SecurityHandler.GenerateCookiePasswordString("secret", "1700000000"));
            Assert.Equal("itrpw=05admin1700000000:" + Hash, SecurityHandler.GenerateMBusCookiePasswordString("secret", "1700000000"));
        }
    }
}
