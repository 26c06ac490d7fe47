using System;
using Mobile4.Droid.Util;

namespace Mobile4.AccountsList
{
    /// <summary>
    /// Server web addresses as the screens handle them: "https://host:port/path", with or without
    /// the scheme. The host is the part up to the first '/', port included.
    /// </summary>
    public static class URLTools
    {
        private const string HttpPrefix = "http://";
        private const string HttpsPrefix = "https://";

        public static bool IsSecure(this string url)
        {
            return url != null && url.Trim().StartsWith(HttpsPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An absolute http or https address with a host.
        /// </summary>
        public static bool IsValidUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
                !string.IsNullOrEmpty(uri.Host);
        }

        /// <summary>
        /// The address without its scheme and without trailing slashes.
        /// </summary>
        public static string UrlWithoutScheme(string url)
        {
            if (url == null)
            {
                return null;
            }

            string result = url.Trim();
            if (result.StartsWith(HttpsPrefix, StringComparison.OrdinalIgnoreCase))
            {
                result = result.Substring(HttpsPrefix.Length);
            }
            else if (result.StartsWith(HttpPrefix, StringComparison.OrdinalIgnoreCase))
            {
                result = result.Substring(HttpPrefix.Length);
            }
            return result.TrimEnd('/');
        }

        /// <summary>
        /// The address, given with or without scheme, with the scheme that isSecure asks for.
        /// </summary>
        public static string ParseUrl(string url, bool isSecure)
        {
            return (isSecure ? HttpsPrefix : HttpPrefix) + UrlWithoutScheme(url);
        }

        /// <summary>
        /// Host and port, without scheme and path.
        /// </summary>
        public static string Host(string url)
        {
            string host = UrlWithoutScheme(url);
            if (host == null)
            {
                return null;
            }

            int end = host.IndexOfAny(new[] { '/', '?', '#' });
            return end < 0 ? host : host.Substring(0, end);
        }

        /// <summary>
        /// The host name alone; null when there is none.
        /// </summary>
        public static string HostWithoutPort(string url)
        {
            string host = Host(url);
            if (string.IsNullOrEmpty(host))
            {
                return null;
            }

            if (host.StartsWith("["))
            {
                int close = host.IndexOf(']');
                return close < 0 ? host : host.Substring(0, close + 1);
            }

            int colon = host.IndexOf(':');
            return colon < 0 ? host : host.Substring(0, colon);
        }

        /// <summary>
        /// True when the address is the server's host alone, with no path to drop.
        /// </summary>
        public static bool IsDefaultURL(string url)
        {
            return string.Equals(UrlWithoutScheme(url), Host(url), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Cloud for hosts under the cloud host (Constants.IntegrationLinkHost), otherwise
        /// OnPremise; the addresses say nothing that would tell an in-house server.
        /// </summary>
        public static DocuWareServerTypeEnum DocuWareServerType(this string url)
        {
            string host = HostWithoutPort(url);
            string cloudDomain = Constants.IntegrationLinkHost.TrimStart('*');
            if (host != null && host.EndsWith(cloudDomain, StringComparison.OrdinalIgnoreCase))
            {
                return DocuWareServerTypeEnum.Cloud;
            }
            return DocuWareServerTypeEnum.OnPremise;
        }
    }
}
