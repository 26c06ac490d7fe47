// Stands in for AndroidX.Browser.CustomTabs: a Custom Tab opens the URL in the device's browser. The
// stand-in starts an ACTION_VIEW intent for the URL addressed to the browser package, so the activity
// manager records it as an external intent (ActivityManagerStandIn.ExternalIntents), where the host
// prints it and its browser stand-in may follow it.
using Android.Content;
using Android.OS;

namespace AndroidX.Browser.CustomTabs
{
    public class CustomTabsSession : Java.Lang.Object
    {
    }

    /// <summary>Binds the activity to the browser's Custom Tabs service and holds the session.</summary>
    public class CustomTabsActivityManager : Java.Lang.Object
    {
        public CustomTabsActivityManager(Android.App.Activity parentActivity)
        {
            ParentActivity = parentActivity;
        }

        public Android.App.Activity ParentActivity { get; }

        public CustomTabsSession Session { get; } = new CustomTabsSession();
    }

    public class CustomTabsIntent : Java.Lang.Object
    {
        /// <summary>The package of the stand-in device's browser (installed on the device).</summary>
        public const string BrowserPackage = "com.android.chrome";

        static CustomTabsIntent()
        {
            Android.Content.PM.PackageManager.OtherInstalledPackages.Add(BrowserPackage);
        }

        private CustomTabsIntent(Intent intent)
        {
            Intent = intent;
        }

        public Intent Intent { get; }

        public void LaunchUrl(Context context, Android.Net.Uri url)
        {
            Intent.SetData(url);
            context.StartActivity(Intent);
        }

        public class Builder : Java.Lang.Object
        {
            private readonly Intent intent = new Intent(Intent.ActionView);

            public Builder(CustomTabsSession session)
            {
                intent.SetPackage(BrowserPackage);
                intent.PutExtra("android.support.customtabs.extra.SESSION", (Bundle)null);
            }

            public Builder SetShowTitle(bool showTitle)
            {
                intent.PutExtra("android.support.customtabs.extra.TITLE_VISIBILITY", showTitle ? 1 : 0);
                return this;
            }

            public Builder SetToolbarColor(int color)
            {
                intent.PutExtra("android.support.customtabs.extra.TOOLBAR_COLOR", color);
                return this;
            }

            public CustomTabsIntent Build()
            {
                return new CustomTabsIntent(intent);
            }
        }
    }
}
