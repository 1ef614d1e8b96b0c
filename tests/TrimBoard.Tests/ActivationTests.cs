/*
 * Checks that Activation.Verify returns the payload only for an untouched token and its matching
 * public key, and null otherwise, and that Ed25519.Verify refuses keys and signatures of the wrong
 * length.
 */
using ObveMex;
using Xunit;

namespace TrimBoard.Tests
{
    public class ActivationTests
    {
        [Fact]
        public void TokenVerifiesOnlyWithItsKeyAndPayload()
        {
            string pub = Kit.PublicB64(Kit.TestSeed);
            string token = Kit.Sign(Kit.TestSeed, Kit.Obj("product", "TrimBoard", "n", 3L));
            var payload = Activation.Verify(token, pub);
            Assert.Equal("TrimBoard", Json.GetString(payload, "product"));
            Assert.Equal(3L, payload["n"]);

            // Built-in key (null) and another key do not accept it.
            Assert.Null(Activation.Verify(token, null));
            // Flipping one bit of the seed gives a different key pair.
            byte[] other = (byte[])Kit.TestSeed.Clone(); other[0] ^= 1;
            Assert.Null(Activation.Verify(token, Kit.PublicB64(other)));

            // A changed payload keeps the old signature and fails.
            string changed = Util.B64Url(System.Text.Encoding.UTF8.GetBytes("{\"product\":\"TrimBoard\",\"n\":4}")) + token.Substring(token.IndexOf('.'));
            Assert.Null(Activation.Verify(changed, pub));
            // An extra segment and an empty token are both refused.
            Assert.Null(Activation.Verify(token + ".x", pub));
            Assert.Null(Activation.Verify("", pub));
        }

        [Fact]
        public void WrongLengthKeyOrSignatureIsFalse()
        {
            // Only the lengths differ from what Verify needs: a 31-byte key here, a 63-byte
            // signature next.
            Assert.False(Ed25519.Verify(new byte[31], new byte[1], new byte[64]));
            Assert.False(Ed25519.Verify(new byte[32], new byte[1], new byte[63]));
        }
    }
}
