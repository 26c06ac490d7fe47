using System;
using Mobile4.Droid.Localization;

namespace Mobile4.WebIntegration
{
    /// <summary>
    /// An integration link that cannot be opened; its Message is shown to the user as it is.
    /// A wrapped failure keeps the text of a wrapped IntegrationURLException, any other failure
    /// reads as a parse error.
    /// </summary>
    public class IntegrationURLException : Exception
    {
        public IntegrationURLException(string message) : base(message)
        {
        }

        public IntegrationURLException(Exception innerException)
            : base(innerException is IntegrationURLException ? innerException.Message : StringResources.integration_url_parse_error, innerException)
        {
        }
    }
}
