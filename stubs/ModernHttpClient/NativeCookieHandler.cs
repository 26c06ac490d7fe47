// Stand-in for the native HTTP handler's cookie store (ModernHttpClient): the cookie container that
// the NativeMessageHandler made with it uses.
using System.Net;

namespace ModernHttpClient
{
    public class NativeCookieHandler
    {
        internal CookieContainer Cookies { get; } = new CookieContainer();
    }
}
