/*
 * Checks that Encryptor round-trips text only under the same password, and that null or empty text
 * passes through unchanged. A wrong password may throw CryptographicException or return other
 * text, so the first test accepts either outcome.
 */
using System.Security.Cryptography;
using Xunit;

namespace VallaVik.Tests
{
    public class EncryptorTests
    {
        [Fact]
        public void RoundTripGivesTheTextBackOnlyWithTheSamePassword()
        {
            var encrypted = Encryptor.Encrypt("refresh-token", "password");

            Assert.NotEqual("refresh-token", encrypted);
            Assert.Equal("refresh-token", Encryptor.Decrypt(encrypted, "password"));
            try
            {
                Assert.NotEqual("refresh-token", Encryptor.Decrypt(encrypted, "other password"));
            }
            catch (CryptographicException)
            {
            }
        }

        [Fact]
        public void NullAndEmptyPassThroughSoTheStoredTokenCanBeCleared()
        {
            Assert.Null(Encryptor.Encrypt(null, "password"));
            Assert.Equal("", Encryptor.Encrypt("", "password"));
            // Null must survive Decrypt as well, so a cleared token reads back as null.
            Assert.Null(Encryptor.Decrypt(null, "password"));
        }
    }
}
