/*
 * Appends an escaped name=value pair to a UriBuilder's query and returns the same builder for
 * chaining.
 */
using System;

namespace Oblatix.ManicTime.Common
{
    public static class UriBuilderExtensions
    {
        public static UriBuilder WithQueryParameter(this UriBuilder builder, string name, string value)
        {
            // A null value leaves the query untouched, while an empty string still adds "name=".
            if (value != null)
            {
                var parameter = Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value);
                // The getter's leading '?' is trimmed before joining. Query "?a=1" plus ("b", "x
                // y") becomes "a=1&b=x%20y".
                builder.Query = string.IsNullOrEmpty(builder.Query) ? parameter : builder.Query.TrimStart('?') + "&" + parameter;
            }
            return builder;
        }
    }
}
