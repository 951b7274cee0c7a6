/*
 * Checks that the WS-Security password digest computed from a fixed nonce, creation time and
 * password equals a known result, so any change to how the digest is formed fails here.
 */
using System;
using Camera.OnvifProtocol.Communication;
using Xunit;

namespace Camera.OnvifProtocol.Tests
{
    public class WsSecurityDigestTests
    {
        [Fact]
        public void PasswordDigestIsBase64OfSha1OverNonceCreatedAndPassword()
        {
            // The UsernameToken example of the ONVIF Application Programmer's Guide.
            var nonce = Convert.FromBase64String("LKqI6G/AikKCQrN0zqZFlg==");

            var digest = SecurityHeader.ComputePasswordDigest("userpassword", nonce, "2010-09-16T07:50:45Z");

            Assert.Equal("tuOSpGlFlIXsozq4HFNeeGeFLEI=", digest);
        }
    }
}
