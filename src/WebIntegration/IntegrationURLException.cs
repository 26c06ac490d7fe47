using System;
using Mobile4.Droid.Localization;

namespace Mobile4.WebIntegration
{
    /// <summary>
    /// An integration link that cannot be opened; its Message is shown to the user as it is.
    /// A wrapped failure reads as a parse error.
    /// </summary>
    public class IntegrationURLException : Exception
    {
        public IntegrationURLException(string message) : base(message)
        {
        }

        public IntegrationURLException(Exception innerException)
            : base(StringResources.integration_url_parse_error, innerException)
        {
        }
    }
}
