/*
 * Supplies the HTTP message handler, system language, device ID and user agent version that an
 * implementer provides.
 */
using System.Net.Http;

namespace Mobile4.Connect
{
    public interface IConnectorExtension
    {
        HttpMessageHandler MessageHandler { get; }
        string SystemLanguage { get; }
        string DeviceID { get; }
        string UserAgentVersion { get; }

    }
}
