// Stands in for the ShortcutBadger library: the launcher icon's badge count, recorded for the host.
using Android.Content;

namespace ME.Leolin.Shortcutbadger
{
    public static class ShortcutBadger
    {
        /// <summary>The count last put on the launcher icon (0 = no badge).</summary>
        public static int BadgeCount { get; private set; }

        public static bool ApplyCount(Context context, int badgeCount)
        {
            BadgeCount = badgeCount;
            return true;
        }
    }
}
