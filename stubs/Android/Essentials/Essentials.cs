// Stand-in for the Android members of Xamarin.Essentials: Platform.Init(Activity, Bundle) and Platform.CurrentActivity
// (the activity last resumed, tracked through the stand-in's activity manager), and the Permissions class.
using System.Threading.Tasks;
using Android.App;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        private static bool tracking;
        private static Activity current;

        public static void Init(Activity activity, Bundle bundle)
        {
            Init(activity.Application);
            current = activity;
        }

        public static void Init(Application application)
        {
            if (!tracking)
            {
                tracking = true;
                ActivityManagerStandIn.ActivityResumed += a => current = a;
            }
        }

        /// <summary>The activity last resumed (null once it is destroyed).</summary>
        public static Activity CurrentActivity => current != null && !current.IsDestroyed ? current : null;

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }
    }

    public enum PermissionStatus
    {
        Unknown = 0,
        Denied = 1,
        Disabled = 2,
        Granted = 3,
        Restricted = 4,
    }

    /// <summary>Every permission is granted on the stand-in device.</summary>
    public static class Permissions
    {
        public abstract class BasePermission
        {
            public virtual Task<PermissionStatus> CheckStatusAsync() => Task.FromResult(PermissionStatus.Granted);

            public virtual Task<PermissionStatus> RequestAsync() => Task.FromResult(PermissionStatus.Granted);
        }

        public class Camera : BasePermission
        {
        }

        public class StorageRead : BasePermission
        {
        }

        public class StorageWrite : BasePermission
        {
        }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() => new TPermission().CheckStatusAsync();

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() => new TPermission().RequestAsync();
    }
}
