/*
 * Turns a password into text that only the same Windows user can turn back, and back again.
 * SiteConfig.Password stores through it.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DriveSwitcher
{
    /// <summary>Windows passwords encrypted for the current user (DPAPI), stored as base64 text.</summary>
    internal static class Secret
    {
        public static string Encrypt(string plain)
        {
            // Null or empty input gives an empty string, so no password is stored as empty text.
            if (string.IsNullOrEmpty(plain)) return "";
            byte[] data = Encoding.UTF8.GetBytes(plain);
            byte[] cipher = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(cipher);
        }

        public static string Decrypt(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted)) return "";
            try
            {
                byte[] cipher = Convert.FromBase64String(encrypted);
                byte[] data = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch
            {
                // Any failure, such as text that is not base64 or data protected for another user,
                // yields an empty password instead of an exception.
                return "";
            }
        }
    }
}
