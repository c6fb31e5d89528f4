/*
 * Triple DES in ECB mode, keyed with the MD5 hash of the key bytes. The string overloads encode
 * text and keys with Encoding.Default and carry the ciphertext as Base64. The overloads without a
 * key use a built-in key string. A Deblur call matches an Enblur call only when both use the same
 * key.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace CLoader
{
    public class StringBlur
    {
        public static string Enblur(string original)
        {
            return Enblur(original, "<STRING_BLUR_KEY>");
        }

        public static string Deblur(string original)
        {
            return Deblur(original, "<STRING_BLUR_KEY>", Encoding.Default);
        }

        public static string Deblur(string original, string key)
        {
            return Deblur(original, key, Encoding.Default);
        }

        public static string Deblur(string original, Encoding encoding)
        {
            return Deblur(original, "<STRING_BLUR_KEY>", encoding);
        }

        public static string Enblur(string original, string key)
        {
            Byte[] originalBytes = Encoding.Default.GetBytes(original);
            Byte[] keyBytes = Encoding.Default.GetBytes(key);

            return Convert.ToBase64String(Enblur(originalBytes, keyBytes));
        }

        public static string Deblur(string encrypted, string key, Encoding encoding)
        {
            Byte[] encryptedBytes = Convert.FromBase64String(encrypted);
            Byte[] keyBytes = Encoding.Default.GetBytes(key);

            // Decoding uses the caller's encoding, while Enblur always encoded with
            // Encoding.Default, so a different encoding here can turn the same bytes into
            // different text.
            return encoding.GetString(Deblur(encryptedBytes, keyBytes));
        }

        public static Byte[] MakeMD5(Byte[] original)
        {
            MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
            return hashmd5.ComputeHash(original);
        }

        public static Byte[] Enblur(Byte[] original, Byte[] key)
        {
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            // MD5 yields 16 bytes, which TripleDES takes as a two-part key. The transform's
            // default padding lets input of any length, including empty input, be encrypted.
            des.Key = MakeMD5(key);
            des.Mode = CipherMode.ECB;

            return des.CreateEncryptor().TransformFinalBlock(original, 0, original.Length);
        }

        public static Byte[] Deblur(Byte[] encrypted, Byte[] key)
        {
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            des.Key = MakeMD5(key);

            des.Mode = CipherMode.ECB;

            // A wrong key usually surfaces here as a CryptographicException about bad padding
            // rather than as wrong output.
            return des.CreateDecryptor().TransformFinalBlock(encrypted, 0, encrypted.Length);
        }

        public static Byte[] Enblur(Byte[] original)
        {
            Byte[] keyBytes = Encoding.Default.GetBytes("<STRING_BLUR_KEY>");

            return Enblur(original, keyBytes);
        }

        public static Byte[] Deblur(Byte[] encrypted)
        {
            Byte[] keyBytes = Encoding.Default.GetBytes("<STRING_BLUR_KEY>");

            return Deblur(encrypted, keyBytes);
        }
    }
}
