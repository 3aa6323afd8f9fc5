using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Lanvato.Core.Utils
{
    /// <summary>
    /// MD5 as 32 lower-case hex digits.
    /// </summary>
    public class HashHelper
    {
        public static string Compute(string text)
        {
            using (var md5 = MD5.Create())
            {
                // A null text hashes the same as an empty string.
                return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)));
            }
        }

        public static string ComputeFile(string file)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(file))
            {
                return ToHex(md5.ComputeHash(stream));
            }
        }

        private static string ToHex(byte[] hash)
        {
            var builder = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
            {
                // "x2" gives two lower-case hex digits per byte, so the 16-byte MD5 becomes 32
                // characters.
                builder.Append(b.ToString("x2"));
            }
            return builder.ToString();
        }
    }
}
