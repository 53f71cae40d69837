/*
 * Encrypts a string with AES under a key derived from a password, packing a fresh random salt, the
 * IV and the cipher text into one Base64 string. Encrypt and Decrypt both build their Aes through
 * CreateAes, so the same password and salt always give the same 32-byte key. Decrypt reads the
 * salt back from the first 16 bytes and the IV from the block-sized bytes after it.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VallaVik
{
    /// <summary>
    /// AES encryption with a key derived from a password. The result is Base64 text of salt, IV
    /// and cipher text, so it fits a string setting. Null or empty text is given back unchanged.
    /// </summary>
    public static class Encryptor
    {
        /// <summary>
        /// Salt length in bytes; Decrypt depends on it to find where the IV begins.
        /// </summary>
        private const int SaltSize = 16;

        public static string Encrypt(string text, string password)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var salt = new byte[SaltSize];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }
            using (var aes = CreateAes(password, salt))
            using (var encryptor = aes.CreateEncryptor())
            {
                var data = Encoding.UTF8.GetBytes(text);
                var cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                // The layout is salt (16 bytes), IV (16, one AES block) and cipher text padded to
                // whole blocks. The 13-byte "refresh-token" gives 16 + 16 + 16 = 48 bytes, which
                // is 64 Base64 characters.
                return Convert.ToBase64String(salt.Concat(aes.IV).Concat(cipher).ToArray());
            }
        }

        public static string Decrypt(string text, string password)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Text that is not valid Base64 throws FormatException here.
            var data = Convert.FromBase64String(text);
            using (var aes = CreateAes(password, data.Take(SaltSize).ToArray()))
            {
                // BlockSize is in bits, so 128 / 8 = 16 IV bytes follow the salt. The IV has to be
                // set before CreateDecryptor, which uses the current Key and IV.
                aes.IV = data.Skip(SaltSize).Take(aes.BlockSize / 8).ToArray();
                var start = SaltSize + aes.IV.Length;
                using (var decryptor = aes.CreateDecryptor())
                {
                    // A wrong password gives a wrong key. That usually fails the padding check
                    // with CryptographicException, and otherwise returns unrelated text.
                    var plain = decryptor.TransformFinalBlock(data, start, data.Length - start);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static Aes CreateAes(string password, byte[] salt)
        {
            var aes = Aes.Create();
            // PBKDF2 with 10000 iterations is deterministic for a given password and salt, which
            // is what lets Decrypt rebuild the key. 32 bytes selects AES-256.
            using (var keyBytes = new Rfc2898DeriveBytes(password, salt, 10000))
            {
                aes.Key = keyBytes.GetBytes(32);
            }
            return aes;
        }
    }
}
