// Stands in for the identity (sign-in) service that single sign-on uses: a small OpenID Connect provider on
// this machine, at the address the document server replacement's data file names (IdentityServiceUrl, e.g.
// http://127.0.0.1:5556/identity), for the users of that data file. It serves, under that address or under
// that address followed by an organization id (the form a QR code's ORGID gives):
//   .well-known/openid-configuration       discovery (issuer = the address asked for)
//   .well-known/openid-configuration/jwks  the RSA key that signs its id_tokens
//   connect/authorize                      GET: a sign-in page (user name, password); POST: checks them with the
//                                          server replacement and redirects to redirect_uri with code, id_token
//                                          and state in the fragment (hybrid flow, "code id_token")
//   connect/token                          the code (and its PKCE verifier) for an id_token and an access token
//                                          that the server replacement accepts (ServerReplacement.IssueToken)
//   connect/userinfo                       the signed-in user's claims for that access token
// Service.StartWhenFirstCalled() starts it when this process first sends a request to its address (so only an
// app that signs in holds the port); Service.Start() starts it at once.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using DocuWare.Services.Http.Client;

namespace IdentityService
{
    /// <summary>
    /// A background thread accepts each request and passes it to the thread pool. There Answer
    /// splits the path into an optional organization and one of five endpoints, and builds the
    /// issuer from the two. Authorize keeps a Grant under a fresh code, and Token takes that code
    /// out once, checks the redirect URI and any PKCE verifier, then files the grant under the
    /// access token the server replacement issues. UserInfo later looks the grant up by that token.
    /// All of this state lives in memory for the life of the process, and the signing key is
    /// created once per process, so id_tokens signed before a restart no longer match the published
    /// key.
    /// </summary>
    public static class Service
    {
        private const int AccessTokenLifetimeSeconds = 3600;

        private static readonly object startLock = new object();
        private static readonly RSA key = RSA.Create(2048);
        private static readonly string keyId = Guid.NewGuid().ToString("N");
        private static readonly Dictionary<string, Grant> codes = new Dictionary<string, Grant>();
        private static readonly Dictionary<string, Grant> accessTokens = new Dictionary<string, Grant>();
        private static HttpListener listener;
        private static Uri baseUri;

        private class Grant
        {
            public string Issuer;
            public string ClientId;
            public string User;
            public string Organization;
            public string Nonce;
            public string CodeChallenge;
            public string RedirectUri;
            public long IssuedAt;
        }

        /// <summary>Starts the service the first time a request of this process goes to its address.</summary>
        public static void StartWhenFirstCalled()
        {
            DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(source =>
            {
                if (source.Name == "HttpHandlerDiagnosticListener")
                {
                    source.Subscribe(new Observer<KeyValuePair<string, object>>(e =>
                    {
                        var request = e.Value?.GetType().GetProperty("Request")?.GetValue(e.Value) as HttpRequestMessage;
                        if (listener == null && request?.RequestUri != null && Addresses(request.RequestUri))
                        {
                            Start();
                        }
                    }));
                }
            }));
        }

        private static bool Addresses(Uri uri)
        {
            string url = ServerReplacement.IdentityServiceUrl;
            if (url == null)
            {
                return false;
            }
            var own = new Uri(url);
            return uri.Port == own.Port && string.Equals(uri.Host, own.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Listens at the data file's IdentityServiceUrl (nothing when it names none).</summary>
        public static void Start()
        {
            lock (startLock)
            {
                string url = ServerReplacement.IdentityServiceUrl;
                if (listener != null || url == null)
                {
                    return;
                }
                baseUri = new Uri(url.TrimEnd('/') + "/");
                var started = new HttpListener();
                started.Prefixes.Add(baseUri.GetLeftPart(UriPartial.Authority) + baseUri.AbsolutePath);
                started.Start();
                listener = started;
                new Thread(Listen) { IsBackground = true, Name = "identity service" }.Start();
            }
        }

        private static void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var request = context.Request;
                // The path below the base address: [organization id/]endpoint.
                string path = request.Url.AbsolutePath.Substring(baseUri.AbsolutePath.Length).Trim('/');
                string organization = null;
                string[] endpoints = { ".well-known/openid-configuration/jwks", ".well-known/openid-configuration", "connect/authorize", "connect/token", "connect/userinfo" };
                string endpoint = endpoints.FirstOrDefault(p => path == p || path.EndsWith("/" + p, StringComparison.Ordinal));
                if (endpoint == null)
                {
                    Send(response, 404, "text/plain", "not found");
                    return;
                }
                if (path.Length > endpoint.Length)
                {
                    organization = path.Substring(0, path.Length - endpoint.Length - 1);
                }
                string issuer = baseUri.GetLeftPart(UriPartial.Authority) + baseUri.AbsolutePath + (organization == null ? "" : organization);
                issuer = issuer.TrimEnd('/');
                var form = request.HttpMethod == "POST" ? ReadForm(request) : System.Web.HttpUtility.ParseQueryString(request.Url.Query);
                switch (endpoint)
                {
                    case ".well-known/openid-configuration":
                        SendJson(response, 200, Discovery(issuer));
                        break;
                    case ".well-known/openid-configuration/jwks":
                        SendJson(response, 200, Keys());
                        break;
                    case "connect/authorize":
                        Authorize(response, request.HttpMethod == "POST", form, issuer, organization);
                        break;
                    case "connect/token":
                        Token(response, form);
                        break;
                    case "connect/userinfo":
                        UserInfo(request, response);
                        break;
                }
            }
            catch (Exception e)
            {
                try
                {
                    Send(response, 500, "text/plain", e.Message);
                }
                catch (Exception)
                {
                }
            }
        }

        private static Dictionary<string, object> Discovery(string issuer)
        {
            return new Dictionary<string, object>
            {
                ["issuer"] = issuer,
                ["jwks_uri"] = issuer + "/.well-known/openid-configuration/jwks",
                ["authorization_endpoint"] = issuer + "/connect/authorize",
                ["token_endpoint"] = issuer + "/connect/token",
                ["userinfo_endpoint"] = issuer + "/connect/userinfo",
                ["scopes_supported"] = new[] { "openid", "dwprofile", "docuware.platform" },
                ["response_types_supported"] = new[] { "code", "code id_token" },
                ["response_modes_supported"] = new[] { "fragment", "query" },
                ["grant_types_supported"] = new[] { "authorization_code" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                ["code_challenge_methods_supported"] = new[] { "S256" },
                ["token_endpoint_auth_methods_supported"] = new[] { "client_secret_post", "none" },
            };
        }

        private static Dictionary<string, object> Keys()
        {
            var parameters = key.ExportParameters(false);
            return new Dictionary<string, object>
            {
                ["keys"] = new[]
                {
                    new Dictionary<string, object>
                    {
                        ["kty"] = "RSA",
                        ["use"] = "sig",
                        ["alg"] = "RS256",
                        ["kid"] = keyId,
                        ["n"] = Base64Url(parameters.Modulus),
                        ["e"] = Base64Url(parameters.Exponent),
                    }
                }
            };
        }

        /// <summary>The sign-in page (GET), or the check of its form (POST): a redirect with the code and id_token.</summary>
        private static void Authorize(HttpListenerResponse response, bool submitted, NameValueCollection form, string issuer, string organization)
        {
            string redirectUri = form["redirect_uri"];
            if (string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(redirectUri) || form["response_type"] != "code id_token")
            {
                Send(response, 400, "text/plain", "invalid_request");
                return;
            }
            string message = null;
            if (submitted)
            {
                string user = form["username"];
                if (ServerReplacement.CheckPassword(user, form["password"], organization))
                {
                    var grant = new Grant
                    {
                        Issuer = issuer,
                        ClientId = form["client_id"],
                        User = user.ToLowerInvariant(),
                        Organization = organization,
                        Nonce = form["nonce"],
                        CodeChallenge = form["code_challenge"],
                        RedirectUri = redirectUri,
                        IssuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    };
                    string code = Guid.NewGuid().ToString("N");
                    lock (codes)
                    {
                        codes[code] = grant;
                    }
                    var claims = Claims(grant);
                    claims["c_hash"] = HalfHash(code);
                    string fragment = "code=" + Uri.EscapeDataString(code) + "&id_token=" + Uri.EscapeDataString(Sign(claims))
                        + "&scope=" + Uri.EscapeDataString(form["scope"] ?? "") + "&state=" + Uri.EscapeDataString(form["state"] ?? "");
                    response.Redirect(redirectUri + "#" + fragment);
                    response.StatusCode = 302;
                    response.Close();
                    return;
                }
                message = "The user name or the password is not correct.";
            }
            var page = new StringBuilder();
            page.Append("<html><head><title>Sign in</title></head><body>\n");
            page.Append("<form method=\"post\">\n");
            if (message != null)
            {
                page.Append("<p>").Append(WebUtility.HtmlEncode(message)).Append("</p>\n");
            }
            foreach (string name in form.AllKeys.Where(k => k != null && k != "username" && k != "password"))
            {
                page.Append("<input type=\"hidden\" name=\"").Append(WebUtility.HtmlEncode(name)).Append("\" value=\"").Append(WebUtility.HtmlEncode(form[name])).Append("\">\n");
            }
            page.Append("<input type=\"text\" name=\"username\" placeholder=\"User name\" value=\"").Append(WebUtility.HtmlEncode(form["username"] ?? "")).Append("\">\n");
            page.Append("<input type=\"password\" name=\"password\" placeholder=\"Password\" value=\"\">\n");
            page.Append("<button type=\"submit\">Sign in</button>\n");
            page.Append("</form></body></html>\n");
            Send(response, 200, "text/html; charset=utf-8", page.ToString());
        }

        private static void Token(HttpListenerResponse response, NameValueCollection form)
        {
            Grant grant;
            lock (codes)
            {
                string code = form["code"] ?? "";
                if (codes.TryGetValue(code, out grant))
                {
                    codes.Remove(code);
                }
            }
            string verifier = form["code_verifier"];
            if (form["grant_type"] != "authorization_code" || grant == null || form["redirect_uri"] != grant.RedirectUri
                || (grant.CodeChallenge != null && (verifier == null || Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != grant.CodeChallenge)))
            {
                SendJson(response, 400, new Dictionary<string, object> { ["error"] = "invalid_grant" });
                return;
            }
            string accessToken = ServerReplacement.IssueToken(grant.User, grant.Organization);
            lock (accessTokens)
            {
                accessTokens[accessToken] = grant;
            }
            var claims = Claims(grant);
            claims["at_hash"] = HalfHash(accessToken);
            SendJson(response, 200, new Dictionary<string, object>
            {
                ["id_token"] = Sign(claims),
                ["access_token"] = accessToken,
                ["token_type"] = "Bearer",
                ["expires_in"] = AccessTokenLifetimeSeconds,
                ["scope"] = "openid dwprofile docuware.platform",
            });
        }

        private static void UserInfo(HttpListenerRequest request, HttpListenerResponse response)
        {
            string authorization = request.Headers["Authorization"] ?? "";
            Grant grant = null;
            if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                lock (accessTokens)
                {
                    // An access token found here stays usable for the life of the process,
                    // whatever expires_in said, whereas a real provider refuses it once it has
                    // expired.
                    accessTokens.TryGetValue(authorization.Substring("Bearer ".Length).Trim(), out grant);
                }
            }
            if (grant == null)
            {
                Send(response, 401, "text/plain", "invalid_token");
                return;
            }
            SendJson(response, 200, new Dictionary<string, object> { ["sub"] = grant.User, ["preferred_username"] = grant.User, ["name"] = grant.User });
        }

        private static Dictionary<string, object> Claims(Grant grant)
        {
            var claims = new Dictionary<string, object>
            {
                ["iss"] = grant.Issuer,
                ["aud"] = grant.ClientId,
                ["sub"] = grant.User,
                ["iat"] = grant.IssuedAt,
                ["nbf"] = grant.IssuedAt,
                ["exp"] = grant.IssuedAt + 300,
                ["auth_time"] = grant.IssuedAt,
                ["idp"] = "local",
                ["amr"] = new[] { "pwd" },
            };
            if (grant.Nonce != null)
            {
                claims["nonce"] = grant.Nonce;
            }
            return claims;
        }

        /// <summary>A JWT signed with the service's key (RS256).</summary>
        private static string Sign(Dictionary<string, object> claims)
        {
            string header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object> { ["alg"] = "RS256", ["kid"] = keyId, ["typ"] = "JWT" }));
            string payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims));
            byte[] signature = key.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return header + "." + payload + "." + Base64Url(signature);
        }

        /// <summary>c_hash / at_hash: the left half of the value's SHA-256.</summary>
        private static string HalfHash(string value)
        {
            byte[] hash = SHA256.HashData(Encoding.ASCII.GetBytes(value));
            return Base64Url(hash.Take(hash.Length / 2).ToArray());
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static NameValueCollection ReadForm(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return System.Web.HttpUtility.ParseQueryString(reader.ReadToEnd());
            }
        }

        private static void SendJson(HttpListenerResponse response, int status, object value)
        {
            Send(response, status, "application/json", JsonSerializer.Serialize(value));
        }

        private static void Send(HttpListenerResponse response, int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private class Observer<T> : IObserver<T>
        {
            private readonly Action<T> next;

            public Observer(Action<T> next)
            {
                this.next = next;
            }

            public void OnNext(T value)
            {
                next(value);
            }

            public void OnError(Exception error)
            {
            }

            public void OnCompleted()
            {
            }
        }
    }
}
