// Stand-in for Android.Manifest (permission names) of the Android platform (Mono.Android).
namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Camera = "android.permission.CAMERA";
            public const string Internet = "android.permission.INTERNET";
            public const string AccessNetworkState = "android.permission.ACCESS_NETWORK_STATE";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string ForegroundService = "android.permission.FOREGROUND_SERVICE";
            public const string GetAccounts = "android.permission.GET_ACCOUNTS";
            public const string ReceiveBootCompleted = "android.permission.RECEIVE_BOOT_COMPLETED";
            public const string WakeLock = "android.permission.WAKE_LOCK";
        }
    }
}
