// Stand-in for the native HTTP handler's redirection event data (ModernHttpClient): the host asked
// for and the host that finally answered.
using System;

namespace ModernHttpClient
{
    public class RedirectionArgs : EventArgs
    {
        internal RedirectionArgs(string requestedHost, string redirectedHost)
        {
            RequestedHost = requestedHost;
            RedirectedHost = redirectedHost;
        }

        public string RequestedHost { get; }

        public string RedirectedHost { get; }
    }
}
