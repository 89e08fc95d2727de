using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Simple.FileFunctions
{
    /// <summary>
    /// AES over text: the stored form is Base64 of a fresh IV followed by the cipher text, so
    /// the same value never looks the same twice. The key comes from a fixed pass phrase, which
    /// is what lets a stored value move to another machine.
    /// </summary>
    internal sealed class SymmetricText
    {
        private readonly byte[] _key;

        public SymmetricText(string passPhrase, string salt)
        {
            using (var derive = new Rfc2898DeriveBytes(passPhrase, Encoding.UTF8.GetBytes(salt), 1000))
                _key = derive.GetBytes(32);
        }

        public string Encrypt(string plainText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = _key;
                aes.GenerateIV();
                using (var buffer = new MemoryStream())
                {
                    buffer.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(buffer, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] plain = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
                        crypto.Write(plain, 0, plain.Length);
                    }
                    return Convert.ToBase64String(buffer.ToArray());
                }
            }
        }

        /// <summary>Throws <see cref="FormatException"/> or <see cref="CryptographicException"/> for text it did not make.</summary>
        public string Decrypt(string cipherText)
        {
            byte[] stored = Convert.FromBase64String(cipherText ?? string.Empty);
            using (Aes aes = Aes.Create())
            {
                if (stored.Length <= aes.BlockSize / 8) throw new CryptographicException("The value is too short to be encrypted text.");
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(stored, iv, iv.Length);
                aes.Key = _key;
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(stored, iv.Length, stored.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }

    /// <summary>Encrypts passwords and connection strings kept in job files.</summary>
    public static class EncryptionUtility
    {
        private static readonly SymmetricText Cipher = new SymmetricText("Simple Software job file values", "JalnoNix.Workflow");

        /// <summary>Encrypts <paramref name="text"/> in place and returns the stored form.</summary>
        public static string EncryptString(ref string text)
        {
            text = Cipher.Encrypt(text);
            return text;
        }

        /// <summary>Decrypts a stored form made by <see cref="EncryptString"/> in place and returns the plain text.</summary>
        public static string DecryptString(ref string text)
        {
            text = Cipher.Decrypt(text);
            return text;
        }
    }

    /// <summary>Protects API secrets and tokens kept in settings files.</summary>
    public static class ApiSecretProtection
    {
        private static readonly SymmetricText Cipher = new SymmetricText("Simple Software API secrets", "JalnoNix.Api");

        /// <summary>The stored form of a secret; empty stays empty.</summary>
        public static string Protect(string secret) => string.IsNullOrEmpty(secret) ? string.Empty : Cipher.Encrypt(secret);

        /// <summary>The secret from its stored form; throws for a form this did not make.</summary>
        public static string Unprotect(string stored) => string.IsNullOrEmpty(stored) ? string.Empty : Cipher.Decrypt(stored);
    }
}
