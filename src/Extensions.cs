using System.Globalization;
using System.Linq;

namespace RenvoRio.Web
{
    /// <summary>
    /// Helpers for the ';'-separated lines of the ERP text format.
    /// </summary>
    public static class Extensions
    {
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        public static string ToPtBrString(this decimal value)
        {
            return value.ToString(PtBr);
        }

        /// <summary>
        /// A null value gives an empty string, so an absent value keeps its column.
        /// </summary>
        public static string ToPtBrString(this decimal? value)
        {
            return value?.ToString(PtBr) ?? string.Empty;
        }

        /// <summary>
        /// Pads the line with empty trailing fields until it has n fields; a line that already has
        /// n or more is returned unchanged.
        /// </summary>
        public static string AddEmpty(this string line, int n)
        {
            int fields = line.Count(c => c == ';') + 1;
            return fields >= n ? line : line + new string(';', n - fields);
        }
    }
}
