/*
 * Hashes one password, then checks the hash's prefix and that verification accepts only that exact
 * password.
 */
using Xunit;

namespace Shared.Tests
{
    public class SecurePasswordHasherTests
    {
        [Fact]
        public void HashedPasswordVerifiesOnlyTheSamePassword()
        {
            var hash = SecurePasswordHasher.Hash("s3cret", 1000);

            Assert.StartsWith("$SecurePasswordHasher$V1000$", hash);
            Assert.True(SecurePasswordHasher.Verify("s3cret", hash));
            // Only the first letter's case differs, so this passes only if verification is
            // case-sensitive.
            Assert.False(SecurePasswordHasher.Verify("S3cret", hash));
        }
    }
}
