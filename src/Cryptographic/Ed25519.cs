namespace Cryptographic
{
    /// <summary>Ed25519 signature check (RFC 8032) for the licence server's replies.</summary>
    public static class Ed25519
    {
        /// <summary>True when signature is a valid signature of message under publicKey.</summary>
        public static bool CheckValid(byte[] signature, byte[] message, byte[] publicKey)
        {
            if (signature == null || signature.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SignatureSize
                || publicKey == null || publicKey.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.PublicKeySize)
            {
                return false;
            }
            return Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
        }
    }
}
