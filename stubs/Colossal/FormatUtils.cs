// Stand-in for the maker's core library (Colossal.FormatUtils): human-readable sizes.
using System.Globalization;

namespace Colossal
{
    public static class FormatUtils
    {
        private static readonly string[] kUnits = { "B", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>1536 gives "1.5 KB"; sizes under 1024 (and negative ones) are written in bytes.</summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes < 1024)
            {
                return bytes.ToString(CultureInfo.InvariantCulture) + " B";
            }
            double value = bytes;
            int unit = 0;
            while (value >= 1024 && unit < kUnits.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString("0.##", CultureInfo.InvariantCulture) + " " + kUnits[unit];
        }
    }
}
