/*
 * String helpers for XML-safe text, upper-casing a first letter, and membership tests.
 */
using System.Linq;
using System.Xml;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class StringExtensions
    {
        public static string RemoveInvalidXmlCharsAndNormalizeEndOfLines(this string value)
        {
            // A character survives only if it is a valid XML character or half of a correctly
            // ordered surrogate pair, so lone surrogates are dropped. CRLF is replaced before lone
            // CR, so "\r\n" becomes one "\n", not two.
            return value == null
                ? null
                : new string(value.Where((c, i) => XmlConvert.IsXmlChar(c)
                    || i + 1 < value.Length && XmlConvert.IsXmlSurrogatePair(value[i + 1], c)
                    || i > 0 && XmlConvert.IsXmlSurrogatePair(c, value[i - 1])).ToArray()).Replace("\r\n", "\n").Replace('\r', '\n');
        }

        public static string ToPascalCase(this string value)
        {
            // Only the first character changes: "fooBar" becomes "FooBar".
            return string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);
        }

        public static bool IsAnyOf(this string value, params string[] values)
        {
            return values.Contains(value);
        }
    }
}
