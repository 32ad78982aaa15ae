/*
 * Parses URL strings into Uri objects, unwraps link-shim URLs, follows HTTP redirects, splits
 * query or fragment text into name/value dictionaries, and escapes long strings in chunks. Parse
 * failures mostly surface as null rather than as exceptions; FollowRedirectLink instead falls back
 * to the URL it was given.
 */
namespace AlveVik
{
    using System;
    using System.Linq;
    using System.Net;
    using System.IO;
    using System.Text;
    using System.Collections.Generic;

    public class UriHelper
    {
        /// <summary>
        /// Matched as prefixes of the absolute path, so /l.php and /l.php/extra both count as
        /// shims.
        /// </summary>
        private readonly static string[] LinkShimPrefixes = new[] { "/l.php" };

        /// <summary>
        /// Relative strings are accepted, so null comes back only when Uri.TryCreate rejects the
        /// text outright.
        /// </summary>
        public static Uri GetUriFromString(string url)
        {
            Uri outUri;
            if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out outUri))
            {
                return outUri;
            }
            return null;
        }

        /// <summary>
        /// Returns a new Uri for the u target of a shim, otherwise the input; the Uri constructor
        /// throws if u is not an absolute URI.
        /// </summary>
        public static Uri GetRedirectForShimUri(Uri uri)
        {
            if (IsLinkShim(uri))
            {
                string shimmedUrl;
                if (UriHelper.GetUrlParamsFromQuery(uri.ToString()).TryGetValue("u", out shimmedUrl))
                {
                    uri = new Uri(shimmedUrl);
                }
            }
            return uri;
        }

        /// <summary>
        /// Performs a real request with redirects followed and returns the final response URI; any
        /// failure, such as a network error, an error status or a non-HTTP scheme failing the cast,
        /// returns the input unchanged.
        /// </summary>
        public static string FollowRedirectLink(Uri uri)
        {
            var urlString = uri.ToString();
            try
            {
                var req = (HttpWebRequest)System.Net.WebRequest.Create(uri);
                req.AllowAutoRedirect = true;
                using (var response = (HttpWebResponse)req.GetResponse())
                {
                    urlString = response.ResponseUri.ToString();
                }
            }
            catch
            {
            }

            return urlString;
        }

        public static bool IsLinkShim(Uri uri)
        {
            return LinkShimPrefixes.Any(linkShim => uri.AbsolutePath.StartsWith(linkShim));
        }

        public static Dictionary<string, string> GetUrlParamsFromQuery(string url)
        {
            var uri = GetUriFromString(url);
            if (uri != null)
            {
                var query = uri.Query.TrimStart('?');
                return GetUrlParams(query);
            }
            return null;
        }

        public static Dictionary<string, string> GetUrlParamsFromFragment(string url)
        {
            var uri = GetUriFromString(url);
            if (uri != null)
            {
                var fragment = uri.Fragment.TrimStart('#');
                return GetUrlParams(fragment);
            }
            return null;
        }

        public static bool IsPath(string url, string path)
        {
            var uri = GetUriFromString(url);
            return uri != null && uri.LocalPath == path;
        }

        /// <summary>
        /// Splits on both &amp; and ; and then at the first = only: "a=1&amp;b=x%3Dy;c" yields a as
        /// 1 and b as x=y, and drops c. A repeated name keeps its last value, and names are not
        /// unescaped.
        /// </summary>
        private static Dictionary<string, string> GetUrlParams(string urlPiece)
        {
            var nameValuePairs = urlPiece.Split('&', ';');
            var parsedParams = new Dictionary<string, string>();
            // Makes sure param is name value pair
            var kvs = nameValuePairs.Select(pair => pair.Split(new[] { '=' }, 2)).Where(kv => kv.Length == 2);
            foreach (var kv in kvs)
            {
                parsedParams[kv[0]] = Uri.UnescapeDataString(kv[1]);
            }
            return parsedParams;
        }

        public static string EscapeDataString(string s)
        {
            return SafeEscapeString(s, Uri.EscapeDataString);
        }

        public static string EscapeUriString(string s)
        {
            return SafeEscapeString(s, Uri.EscapeUriString);
        }

        public static string UnescapeDataString(string s)
        {
            // Unescaped whole: a chunk boundary could split an escape sequence.
            return s == null ? null : Uri.UnescapeDataString(s);
        }

        /// <summary>
        /// Runs function on 10000-character slices: a 25000-character string gives iterations 2, so
        /// slices of 10000, 10000 and 5000 are escaped and joined. When the length is an exact
        /// multiple of 10000, the final pass escapes an empty slice.
        /// </summary>
        public static string SafeEscapeString(string s, Func<string, string> function)
        {
            if (s == null)
            {
                return null;
            }

            var iterations = s.Length / 10000;
            var newString = new StringBuilder();
            var iteration = 0;
            var start = 0;
            while (iteration <= iterations)
            {
                var sub = s.Substring(start, Math.Min(10000, s.Length - start));
                newString.Append(function.Invoke(sub));
                ++iteration;
                start += 10000;
            }

            return newString.ToString();
        }
    }
}
