using System.Text;

namespace Lanvato.Core.Utils
{
    public class StringHelper
    {
        /// <summary>
        /// String to a char buffer for native calls that take a char*.
        /// </summary>
        public static StringBuilder StoCA(string text)
        {
            return new StringBuilder(text ?? string.Empty);
        }
    }
}
