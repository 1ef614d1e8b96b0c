/*
 * Checks an Ed25519 signature with BouncyCastle's RFC 8032 code, returning false instead of
 * calling it when any argument is null, the key is not 32 bytes or the signature not 64.
 */
namespace ObveMex
{
    /// <summary>
    /// Проверка подписи Ed25519 (RFC 8032) средствами BouncyCastle.
    /// </summary>
    public static class Ed25519
    {
        public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
        {
            if (publicKey == null || publicKey.Length != 32 || signature == null || signature.Length != 64 || message == null)
            {
                return false;
            }
            return Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
        }
    }
}
