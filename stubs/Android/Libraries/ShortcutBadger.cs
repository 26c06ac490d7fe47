// Stands in for the ShortcutBadger library: the launcher icon's badge count, recorded for the host.
using System.IO;
using Android.Content;

namespace ME.Leolin.Shortcutbadger
{
    public static class ShortcutBadger
    {
        /// <summary>The count last put on the launcher icon (0 = no badge); the launcher keeps it in the device folder,
        /// so it shows whichever of the app's processes set it, and after the process ends.</summary>
        public static int BadgeCount => File.Exists(BadgeFile) ? int.Parse(File.ReadAllText(BadgeFile)) : 0;

        private static string BadgeFile => Path.Combine(Android.App.ActivityManagerStandIn.DeviceFolder, "launcher-badge");

        public static bool ApplyCount(Context context, int badgeCount)
        {
            File.WriteAllText(BadgeFile, badgeCount.ToString());
            return true;
        }
    }
}
