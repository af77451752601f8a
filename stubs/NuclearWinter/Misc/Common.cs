// Replacement of NuclearWinter: NuclearWinter.i18n.Common, the library's own UI strings (English).
using System.Globalization;

namespace NuclearWinter.i18n
{
    public static class Common
    {
        public static CultureInfo Culture { get; set; }

        public static string Cancel { get { return "Cancel"; } }
    }
}
