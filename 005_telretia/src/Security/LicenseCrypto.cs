/*
 * Turns strings into SHA-256 digests and HMAC-SHA-256 signatures, written as lowercase hex or
 * Base64. Each method encodes text as UTF-8 and treats a null value or secret as an empty string,
 * so no call throws on null input.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace telretia.Security
{
    internal static class LicenseCrypto
    {
        /// <summary>
        /// Returns 64 lowercase hex characters, two for each byte of the 32-byte digest; for
        /// example, a byte of 10 becomes "0a" through the "x2" format.
        /// </summary>
        internal static string ComputeSha256Hex(string value)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
                byte[] hash = sha256.ComputeHash(bytes);
                StringBuilder builder = new StringBuilder(hash.Length * 2);

                for (int index = 0; index < hash.Length; index++)
                {
                    builder.Append(hash[index].ToString("x2"));
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Keys the MAC with the UTF-8 bytes of the secret; the 32-byte result becomes a
        /// 44-character Base64 string ending in one "=".
        /// </summary>
        internal static string ComputeHmacSha256Base64(string value, string secret)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty)))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
                byte[] hash = hmac.ComputeHash(bytes);
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Computes the same MAC as the Base64 variant for a given value and secret, written
        /// instead as 64 lowercase hex characters.
        /// </summary>
        internal static string ComputeHmacSha256Hex(string value, string secret)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty)))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
                byte[] hash = hmac.ComputeHash(bytes);
                StringBuilder builder = new StringBuilder(hash.Length * 2);

                for (int index = 0; index < hash.Length; index++)
                {
                    builder.Append(hash[index].ToString("x2"));
                }

                return builder.ToString();
            }
        }
    }
}
