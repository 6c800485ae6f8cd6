// Stand-in for the Windows Runtime's Windows.Globalization.Language, used off Windows: a tag is a
// .NET culture name, and a tag that names no culture throws.
using System.Globalization;

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag)
        {
            Culture = CultureInfo.GetCultureInfo(languageTag, predefinedOnly: true);
        }

        internal CultureInfo Culture { get; }
    }
}
