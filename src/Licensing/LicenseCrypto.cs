/*
 * Protects and restores text with Windows DPAPI in the current user's scope, using the secret as
 * additional entropy and Base64 as the string form. Decrypt works only for the same Windows user
 * and the same secret that Encrypt used.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Licensing
{
    public static class LicenseCrypto
    {
        // Protege os dados para o usuário Windows atual.
        public static string Encrypt(string plainText, string secret)
        {
            // A null secret falls back to one fixed entropy string. Decrypt applies the same
            // fallback, so both calls must pass the same secret, or both pass null.
            byte[] entropy = Encoding.UTF8.GetBytes(secret ?? "DefaultSecret");
            byte[] protectedData = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(plainText), entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedData);
        }

        public static string Decrypt(string cipherText, string secret)
        {
            byte[] entropy = Encoding.UTF8.GetBytes(secret ?? "DefaultSecret");
            byte[] plainData = ProtectedData.Unprotect(
                Convert.FromBase64String(cipherText), entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainData);
        }
    }
}
