using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Velderix.Common.Utils
{
    public static class StringExtensions
    {
        /// <summary>
        /// UTF-8, then Base64 with "-" and "_" for "+" and "/", without the "=" padding.
        /// </summary>
        public static string ToBase64UrlString(this string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static string FromBase64UrlString(this string text)
        {
            var base64 = text.Replace('-', '+').Replace('_', '/');
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')));
        }

        /// <summary>
        /// The query's name and value pairs, unescaped, in their order.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> ParseQueryString(this Uri uri)
        {
            return uri.Query.TrimStart('?')
                .Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .Select(pair => new KeyValuePair<string, string>(Uri.UnescapeDataString(pair[0]), pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : string.Empty))
                .ToList();
        }

        /// <summary>
        /// Whether the address is absolute and has the source's scheme, host and port.
        /// </summary>
        public static bool IsSameOrigin(this string uri, Uri source)
        {
            return source != null && Uri.TryCreate(uri, UriKind.Absolute, out var target)
                && Uri.Compare(target, source, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }
    }
}
