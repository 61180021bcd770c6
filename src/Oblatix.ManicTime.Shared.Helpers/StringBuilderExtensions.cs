/*
 * Appends formatted text plus a newline. A call with only a string binds to the built-in
 * AppendLine instead.
 */
using System.Text;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class StringBuilderExtensions
    {
        public static StringBuilder AppendLine(this StringBuilder builder, string format, params object[] args)
        {
            return builder.AppendFormat(format, args).AppendLine();
        }
    }
}
