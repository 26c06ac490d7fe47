/*
 * Registers the app's FileProvider under the application id, not exported and granting URI
 * permissions, with its paths taken from provider_paths.
 */
using Android.App;
using Android.Content;

namespace Mobile4.Droid.Test
{
    [ContentProvider(new[] { "${applicationId}.FileProvider" }, Exported = false, GrantUriPermissions = true)]
    [MetaData("android.support.FILE_PROVIDER_PATHS", Resource = "@xml/provider_paths")]
    public class DroidFileProvider : AndroidX.Core.Content.FileProvider
    {
    }
}
