using System.Security.Cryptography;
using System.Text;

namespace AlveVik
{
    public static class HashHelper
    {
        /// <summary>
        /// Lowercase hex MD5 of the UTF-8 text; null is hashed as the empty string.
        /// </summary>
        public static string ComputeStringMD5(string text)
        {
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                var builder = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    builder.Append(b.ToString("x2"));
                }
                return builder.ToString();
            }
        }
    }
}
