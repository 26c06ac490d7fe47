/*
 * Supplies the Android pieces that the shared connector asks for through IConnectorExtension. The
 * HTTP message handler is one static NativeMessageHandler with a native cookie handler, created on
 * first use and then shared by every instance. The language is the name of the string resources'
 * culture, the device id comes from default shared preferences and stays null until something
 * stores it, and the user agent version is the Android release string.
 */
using System.Net.Http;
using System.Text;
using Android.App;
using Android.Content;
using Android.Preferences;
using Android.OS;
using Java.Security.Cert;
using ModernHttpClient;

namespace Mobile4.Droid.Connect
{
    public class NativeConnector : Mobile4.Connect.IConnectorExtension
    {
        static HttpMessageHandler _httpMessageHandler;

        public HttpMessageHandler MessageHandler
        {
            get
            {
                if (_httpMessageHandler == null)
                {
                    _httpMessageHandler = new NativeMessageHandler(false, new NativeCookieHandler());
                }
                return _httpMessageHandler;
            }
        }

        public string SystemLanguage
        {
            get
            {
                return Localization.StringResources.Culture.Name;
            }
        }

        public string DeviceID
        {
            get
            {
                var preferences = PreferenceManager.GetDefaultSharedPreferences(Application.Context);
                return preferences.GetString("Device_ÚUID", null);
            }
        }

        public string UserAgentVersion
        {
            get
            {
                return Build.VERSION.Release;
            }
        }
    }
}
