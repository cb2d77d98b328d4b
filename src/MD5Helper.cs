/*
 * Computes an MD5 hex digest of a string; a null input is hashed as the empty string.
 */
using System.Security.Cryptography;
using System.Text;

public static class MD5Helper
{
    public static class MD5
    {
        /// <summary>
        /// 32-character lower-case hex MD5 of the UTF-8 bytes.
        /// </summary>
        public static string GetMd5String(string input)
        {
            byte[] hash = System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(input ?? string.Empty));
            StringBuilder sb = new StringBuilder(32);
            foreach (byte b in hash)
            {
                // "x2" pads each byte to two digits, so byte 10 becomes "0a" and the 16 hash bytes
                // always give 32 characters.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
