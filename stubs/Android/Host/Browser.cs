// Part of the Android platform stand-in (not of the platform's API): the device's web browser, as far as a
// sign-in page on this machine needs it. An ACTION_VIEW intent (a Custom Tab, a link) for an http address on
// this machine (127.0.0.1, localhost) opens a BrowserActivity over the app; addresses elsewhere are only
// recorded (ActivityManagerStandIn.ExternalIntents), as before. The browser loads the page, following http
// redirects, and shows its title, its paragraphs, its form's visible fields (the first as android:text1, the
// second as android:text2, ...) and its submit button, which posts the form. A redirect to another scheme (an
// app's callback URI) closes the browser and hands the address to the device as an ACTION_VIEW intent, so the
// app's activity gets it (OnNewIntent) before it resumes. Back closes the browser without a redirect.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;

namespace Android.StandIn
{
    public static class Browser
    {
        private static bool installed;

        /// <summary>Lets the browser open the local http addresses that intents point at.</summary>
        public static void Install()
        {
            if (installed)
            {
                return;
            }
            installed = true;
            ActivityManagerStandIn.ExternalActivityStarted += intent =>
            {
                if (intent.Action == Intent.ActionView && IsLocalHttp(intent.DataString))
                {
                    var open = new Intent(Intent.ActionView, intent.Data);
                    open.SetComponent(new ComponentName(ActivityManagerStandIn.Application, typeof(BrowserActivity)));
                    ActivityManagerStandIn.StartActivity(ActivityManagerStandIn.Application, open, -1, null);
                }
            };
        }

        internal static bool IsLocalHttp(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https")
                && (uri.Host == "127.0.0.1" || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>The browser's window with one page.</summary>
    public class BrowserActivity : Activity
    {
        private static readonly int[] FieldIds = { Android.Resource.Id.Text1, Android.Resource.Id.Text2 };

        private readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() });
        private Uri page;
        private string formAction;
        private readonly List<KeyValuePair<string, string>> hiddenFields = new List<KeyValuePair<string, string>>();
        private readonly List<KeyValuePair<string, EditText>> fields = new List<KeyValuePair<string, EditText>>();

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Load(new HttpRequestMessage(HttpMethod.Get, Intent.DataString));
        }

        /// <summary>Sends the request, follows http redirects, then shows the page or hands the redirect to the device.</summary>
        private void Load(HttpRequestMessage request)
        {
            string html;
            try
            {
                while (true)
                {
                    var response = client.Send(request);
                    var location = response.Headers.Location;
                    if ((int)response.StatusCode / 100 == 3 && location != null)
                    {
                        location = location.IsAbsoluteUri ? location : new Uri(request.RequestUri, location);
                        if (location.Scheme == "http" || location.Scheme == "https")
                        {
                            request = new HttpRequestMessage(HttpMethod.Get, location);
                            continue;
                        }
                        ActivityManagerStandIn.FinishAndDeliver(this, new Intent(Intent.ActionView, Android.Net.Uri.Parse(location.OriginalString)));
                        return;
                    }
                    page = request.RequestUri;
                    html = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    break;
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is System.Threading.Tasks.TaskCanceledException)
            {
                page = request.RequestUri;
                html = "<title>" + WebUtility.HtmlEncode(page.ToString()) + "</title><p>This site can't be reached: " + WebUtility.HtmlEncode(e.Message) + "</p>";
            }
            Show(html);
        }

        private void Show(string html)
        {
            var title = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Title = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : page.ToString();
            var layout = new LinearLayout(this) { Orientation = Orientation.Vertical };
            var address = new TextView(this) { Text = page.GetLeftPart(UriPartial.Path) };
            layout.AddView(address);
            foreach (Match p in Regex.Matches(html, "<p>(.*?)</p>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                layout.AddView(new TextView(this) { Text = WebUtility.HtmlDecode(p.Groups[1].Value.Trim()) });
            }
            hiddenFields.Clear();
            fields.Clear();
            var form = Regex.Match(html, "<form([^>]*)>", RegexOptions.IgnoreCase);
            formAction = form.Success ? Attribute(form.Groups[1].Value, "action") : null;
            foreach (Match input in Regex.Matches(html, "<input([^>]*)>", RegexOptions.IgnoreCase))
            {
                string attributes = input.Groups[1].Value;
                string name = Attribute(attributes, "name");
                string type = Attribute(attributes, "type") ?? "text";
                if (name == null)
                {
                    continue;
                }
                if (type == "hidden")
                {
                    hiddenFields.Add(new KeyValuePair<string, string>(name, Attribute(attributes, "value") ?? ""));
                    continue;
                }
                var edit = new EditText(this)
                {
                    Id = fields.Count < FieldIds.Length ? FieldIds[fields.Count] : View.NoId,
                    Hint = Attribute(attributes, "placeholder") ?? name,
                    Text = Attribute(attributes, "value") ?? "",
                };
                if (type == "password")
                {
                    edit.InputType = InputTypes.ClassText | InputTypes.TextVariationPassword;
                }
                fields.Add(new KeyValuePair<string, EditText>(name, edit));
                layout.AddView(edit);
            }
            var submit = Regex.Match(html, "<button[^>]*>(.*?)</button>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (form.Success && submit.Success)
            {
                var button = new Button(this) { Text = WebUtility.HtmlDecode(submit.Groups[1].Value.Trim()) };
                button.Click += (sender, e) => Submit();
                layout.AddView(button);
            }
            SetContentView(layout);
        }

        private void Submit()
        {
            var values = hiddenFields.Concat(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value.Text ?? ""))).ToList();
            var target = string.IsNullOrEmpty(formAction) ? page : new Uri(page, WebUtility.HtmlDecode(formAction));
            Load(new HttpRequestMessage(HttpMethod.Post, target) { Content = new FormUrlEncodedContent(values) });
        }

        private static string Attribute(string attributes, string name)
        {
            var m = Regex.Match(attributes, "\\b" + name + "=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }
    }
}
