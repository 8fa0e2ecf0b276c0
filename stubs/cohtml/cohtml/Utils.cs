// Stand-in for Coherent Gameface (cohtml.Utils): string and path helpers.
using System.Text;

namespace cohtml
{
    public static class Utils
    {
        /// <summary>
        /// The UTF-8 bytes of the string, as the library reads text.
        /// </summary>
        public static byte[] EncodeString(string value)
        {
            return Encoding.UTF8.GetBytes(value ?? string.Empty);
        }

        /// <summary>
        /// Joins the parts with '/', dropping empty parts and doubled separators.
        /// </summary>
        public static string CombinePaths(string[] parts)
        {
            var builder = new StringBuilder();
            foreach (var part in parts)
            {
                if (string.IsNullOrEmpty(part))
                    continue;
                if (builder.Length > 0 && builder[builder.Length - 1] != '/')
                    builder.Append('/');
                builder.Append(builder.Length > 0 ? part.TrimStart('/', '\\') : part);
            }
            return builder.ToString();
        }
    }
}
