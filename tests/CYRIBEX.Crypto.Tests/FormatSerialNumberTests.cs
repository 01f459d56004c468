/*
 * Checks that FormatSerialNumber drops separators, upper-cases hex digits and joins pairs with
 * colons, so "0A1" becomes "0A:1".
 */
using Xunit;

namespace CYRIBEX.Crypto.Tests
{
    public class FormatSerialNumberTests
    {
        [Theory]
        [InlineData("0A:1B:2C", "0A:1B:2C")]
        [InlineData("0a 1b-2c", "0A:1B:2C")]
        [InlineData("0A1", "0A:1")]
        public void GroupsUpperCaseHexPairsWithColons(string input, string expected)
        {
            Assert.Equal(expected, ElroroCryptoProvider.FormatSerialNumber(input));
        }
    }
}
