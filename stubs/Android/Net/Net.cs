// Stands in for Android.Net: Uri (an immutable URI reference, parcelable so it travels in intents) and
// NetworkState, the stand-in device's network switch.
//
// NetworkState.Online: the host's `offline` / `online` commands set it; the document server
// replacement reads it and stops answering while it is false (as with no network). Changed is raised
// after each change.
using System;
using Android.OS;

namespace Android.Net
{
    public static class NetworkState
    {
        private static volatile bool online = true;

        /// <summary>True while the device has a network (default); false for airplane mode.</summary>
        public static bool Online
        {
            get => online;
            set
            {
                if (online != value)
                {
                    online = value;
                    Changed?.Invoke(null, EventArgs.Empty);
                }
            }
        }

        public static event EventHandler Changed;
    }

    public class Uri : Java.Lang.Object, IParcelable
    {
        private readonly string text;

        private Uri(string text)
        {
            this.text = text;
            int colon = text.IndexOf(':');
            int firstSpecial = text.IndexOfAny(new[] { '/', '?', '#' });
            if (colon > 0 && (firstSpecial < 0 || colon < firstSpecial))
            {
                Scheme = text.Substring(0, colon);
            }
            string rest = Scheme == null ? text : text.Substring(colon + 1);
            int hash = rest.IndexOf('#');
            if (hash >= 0)
            {
                Fragment = System.Uri.UnescapeDataString(rest.Substring(hash + 1));
                rest = rest.Substring(0, hash);
            }
            int query = rest.IndexOf('?');
            if (query >= 0)
            {
                Query = System.Uri.UnescapeDataString(rest.Substring(query + 1));
                rest = rest.Substring(0, query);
            }
            if (rest.StartsWith("//"))
            {
                int slash = rest.IndexOf('/', 2);
                string authority = slash < 0 ? rest.Substring(2) : rest.Substring(2, slash - 2);
                Authority = authority;
                string hostPort = authority.Substring(authority.IndexOf('@') + 1);
                int portColon = hostPort.LastIndexOf(':');
                if (portColon >= 0 && !hostPort.EndsWith("]") && int.TryParse(hostPort.Substring(portColon + 1), out int port))
                {
                    Port = port;
                    hostPort = hostPort.Substring(0, portColon);
                }
                Host = hostPort.ToLowerInvariant();
                rest = slash < 0 ? "" : rest.Substring(slash);
            }
            Path = Scheme != null && Authority == null && !rest.StartsWith("/") ? null : System.Uri.UnescapeDataString(rest);
        }

        public string Scheme { get; }

        public string Authority { get; }

        public string Host { get; }

        public int Port { get; } = -1;

        public string Path { get; }

        public string Query { get; }

        public string Fragment { get; }

        public static Uri Parse(string uriString)
        {
            if (uriString == null)
            {
                throw new Java.Lang.NullPointerException("uriString");
            }
            return new Uri(uriString);
        }

        public static Uri FromFile(Java.IO.File file)
        {
            // The path goes in unencoded, so ToString shows a space as it stands, whereas
            // Android's fromFile percent-encodes the path. A null file gives .NET's
            // NullReferenceException here instead of Android's NullPointerException.
            return new Uri("file://" + file.AbsolutePath);
        }

        public override string ToString() => text;

        public override bool Equals(object obj) => obj is Uri other && other.text == text;

        public override int GetHashCode() => text.GetHashCode();
    }
}
