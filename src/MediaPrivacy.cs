/*
 * Rewrites every http or https URL in a string for display: credentials, query and fragment are
 * dropped, loopback URLs become a fixed label, and unparseable matches become "[URL]"; null or
 * empty input gives "".
 */
using System;
using System.Text.RegularExpressions;

namespace ZenneLia
{
    public static class MediaPrivacy
    {
        public static string SafeSource(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            // A match ends at whitespace, angle brackets or quotes.
            return Regex.Replace(value, @"https?://[^\s<>""']+", match =>
            {
                Uri uri;
                if (!Uri.TryCreate(match.Value, UriKind.Absolute, out uri))
                {
                    return "[URL]";
                }
                if (uri.IsLoopback)
                {
                    return "[ローカルHLS接続]";
                }

                var builder = new UriBuilder(uri)
                {
                    UserName = "",
                    Password = "",
                    Query = "",
                    Fragment = ""
                };
                return builder.Uri.GetLeftPart(UriPartial.Path);
            }, RegexOptions.IgnoreCase);
        }
    }
}
