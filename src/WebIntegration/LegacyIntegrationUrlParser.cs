using System;

namespace Mobile4.WebIntegration
{
    /// <summary>
    /// A legacy link is an integration link without the "/Integration" part of its path: it keeps
    /// the server address, the path and the same query. This puts that part back, so the link can
    /// be parsed as an integration link.
    /// </summary>
    internal static class LegacyIntegrationUrlParser
    {
        public static string IntegrationUrlForLegacyUrl(string url)
        {
            var uri = new Uri(url);
            return uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath.TrimEnd('/') + "/Integration" + uri.Query;
        }
    }
}
