/*
 * String extension helpers for MD5 hex hashing, Base64 encoding and decoding, and byte
 * re-encoding, each returning null or empty input unchanged, plus a method that wraps text in a
 * memory stream.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WelneVia
{
    public static class Extensions
    {
        public static string CreateMD5(this string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            // use input string to calculate MD5 hash
            using (var md5 = MD5.Create())
            {
                var inputBytes = Encoding.UTF8.GetBytes(input);
                var hashBytes = md5.ComputeHash(inputBytes);

                var result = new StringBuilder();

                for (var i = 0; i < hashBytes.Length; i++)
                {
                    // "x2" gives two lowercase hex digits per byte, so the 16-byte MD5 digest
                    // becomes a 32-character string.
                    result.Append(hashBytes[i].ToString("x2", CultureInfo.InvariantCulture));
                }

                return result.ToString();
            }
        }

        public static string CreateBase64(this string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(input));
        }

        public static string DecodeBase64(this string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            // Invalid Base64 makes this throw a FormatException, which is not caught.
            var bytes = Convert.FromBase64String(input);

            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Encodes the text with the given encoding, or Encoding.Default when none is given, then
        /// decodes those bytes as UTF-8. Text outside ASCII can change: under Latin-1, é becomes
        /// the single byte 0xE9, which is not valid UTF-8 and decodes to U+FFFD.
        /// </summary>
        public static string ConvertToUTF8(this string input, Encoding encoding = null)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            if (encoding == null)
            {
                encoding = Encoding.Default;
            }

            var utf8Text = encoding.GetBytes(input);

            return Encoding.UTF8.GetString(utf8Text);
        }

        /// <summary>
        /// A readable stream of the text's UTF-8 bytes, positioned at its start.
        /// </summary>
        public static Stream GenerateStreamFromString(string input)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(input ?? string.Empty));
        }
    }
}
