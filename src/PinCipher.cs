/*
 * PinCipher checks the app PIN format, compares byte strings in constant time and encrypts the
 * device's pairing secret under the app PIN.
 */
using System;
using System.Security.Cryptography;

namespace DorroLix
{
    static class PinCipher
    {
        const int SaltSize = 16, Iterations = 200000;

        /// <summary>
        /// Six to twelve ASCII digits.
        /// </summary>
        public static bool ValidPin(string pin)
        {
            if (pin == null || pin.Length < 6 || pin.Length > 12) return false;
            foreach (char c in pin) if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>
        /// Null and empty both mean "no value" and are equal. Arrays of equal length are compared
        /// in constant time.
        /// </summary>
        public static bool Equal(byte[] a, byte[] b)
        {
            int length = a == null ? 0 : a.Length;
            if (length != (b == null ? 0 : b.Length)) return false;
            int difference = 0;
            for (int i = 0; i < length; i++) difference |= a[i] ^ b[i];
            return difference == 0;
        }

        /// <summary>
        /// Format: 16-byte random salt, 16-byte IV, then AES-256-CBC with PKCS#7 padding of the
        /// plaintext. The key is PBKDF2-HMAC-SHA256 of the UTF-8 PIN with the salt and 200000
        /// iterations.
        /// </summary>
        public static byte[] Protect(byte[] plain, string pin)
        {
            byte[] salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            using (Aes aes = Cipher(pin, salt))
            {
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] body = encryptor.TransformFinalBlock(plain, 0, plain.Length), result = new byte[2 * SaltSize + body.Length];
                    Buffer.BlockCopy(salt, 0, result, 0, SaltSize); Buffer.BlockCopy(aes.IV, 0, result, SaltSize, SaltSize); Buffer.BlockCopy(body, 0, result, 2 * SaltSize, body.Length);
                    return result;
                }
            }
        }

        /// <summary>
        /// A wrong PIN or damaged data does not throw: it gives an empty array when the padding is
        /// wrong, or, rarely, random bytes. Neither starts with the PairingSecret prefix, so
        /// PairingSecret.Decode returns null for them.
        /// </summary>
        public static byte[] Unprotect(byte[] data, string pin)
        {
            if (data.Length < 3 * SaltSize || data.Length % SaltSize != 0) return new byte[0];
            byte[] salt = new byte[SaltSize], iv = new byte[SaltSize];
            Buffer.BlockCopy(data, 0, salt, 0, SaltSize); Buffer.BlockCopy(data, SaltSize, iv, 0, SaltSize);
            using (Aes aes = Cipher(pin, salt))
            {
                aes.IV = iv;
                try { using (ICryptoTransform decryptor = aes.CreateDecryptor()) return decryptor.TransformFinalBlock(data, 2 * SaltSize, data.Length - 2 * SaltSize); }
                catch (CryptographicException) { return new byte[0]; }
            }
        }

        /// <summary>
        /// AES-256-CBC keyed from the PIN; the derived key is cleared once the cipher holds it.
        /// </summary>
        static Aes Cipher(string pin, byte[] salt)
        {
            Aes aes = Aes.Create(); aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
            using (var derive = new Rfc2898DeriveBytes(pin, salt, Iterations, HashAlgorithmName.SHA256))
            {
                byte[] key = derive.GetBytes(32); aes.Key = key; Array.Clear(key, 0, key.Length);
            }
            return aes;
        }
    }
}
