// Stand-in for Android.Content.PM of the Android platform (Mono.Android): PackageManager answering from the app's
// embedded Properties/AndroidManifest.xml (package name, versionName, versionCode, label), and the PM enums.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Android.App;
using Android.Content.Res;
using Android.Runtime;

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    [Flags]
    public enum PackageInfoFlags
    {
        Activities = 1,
        Receivers = 2,
        Services = 4,
        Providers = 8,
        Instrumentation = 16,
        Permissions = 4096,
        MetaData = 128,
        Signatures = 64,
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3,
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
        User = 2,
        Behind = 3,
        Sensor = 4,
        Nosensor = 5,
        SensorLandscape = 6,
        SensorPortrait = 7,
        ReverseLandscape = 8,
        ReversePortrait = 9,
        FullSensor = 10,
        UserLandscape = 11,
        UserPortrait = 12,
        FullUser = 13,
        Locked = 14,
    }

    [Flags]
    public enum ConfigChanges
    {
        Mcc = 1,
        Mnc = 2,
        Locale = 4,
        Touchscreen = 8,
        Keyboard = 16,
        KeyboardHidden = 32,
        Navigation = 64,
        Orientation = 128,
        ScreenLayout = 256,
        UiMode = 512,
        ScreenSize = 1024,
        SmallestScreenSize = 2048,
        Density = 4096,
        LayoutDirection = 8192,
        FontScale = 1073741824,
    }

    public class PackageItemInfo : Java.Lang.Object
    {
        public string Name;
        public string PackageName;
    }

    public class ApplicationInfo : PackageItemInfo
    {
        public string DataDir;
        public int Flags;
        public string SourceDir;
    }

    public class ActivityInfo : PackageItemInfo
    {
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName;
        public string VersionName;
        public int VersionCode;
        public long LongVersionCode;
        public long FirstInstallTime;
        public long LastUpdateTime;
        public ApplicationInfo ApplicationInfo;
        public ActivityInfo[] Activities;
    }

    public class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new PackageManager();

        /// <summary>Package names the stand-in device has installed besides the app (host may add).</summary>
        public static readonly HashSet<string> OtherInstalledPackages = new HashSet<string>();

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // The flags are ignored here: the result always carries empty Activities, zero install
            // times and no signatures, whatever was requested.
            var m = Manifest;
            if (packageName == m.PackageName)
            {
                return new PackageInfo
                {
                    PackageName = m.PackageName,
                    VersionName = m.VersionName,
                    VersionCode = m.VersionCode,
                    LongVersionCode = m.VersionCode,
                    ApplicationInfo = GetApplicationInfo(packageName, 0),
                    Activities = new ActivityInfo[0],
                };
            }
            if (packageName != null && OtherInstalledPackages.Contains(packageName))
            {
                // Every host-listed package reports the fixed version "1.0" with version code 1,
                // and it has no ApplicationInfo.
                return new PackageInfo { PackageName = packageName, VersionName = "1.0", VersionCode = 1 };
            }
            throw new NameNotFoundException(packageName);
        }

        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            return GetPackageInfo(packageName, (PackageInfoFlags)flags);
        }

        public ApplicationInfo GetApplicationInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != Manifest.PackageName && !OtherInstalledPackages.Contains(packageName ?? ""))
            {
                throw new NameNotFoundException(packageName);
            }
            // Flags and SourceDir are never filled in by this stub, so they stay at 0 and null.
            return new ApplicationInfo { PackageName = packageName, Name = packageName, DataDir = ActivityManagerStandIn.AppDataFolder };
        }

        public string GetInstallerPackageName(string packageName)
        {
            // A fixed installer name for the app itself and null for every other package.
            return packageName == Manifest.PackageName ? "com.android.vending" : null;
        }

        /// <summary>The launcher intent of the app (its MainLauncher activity), or of another installed package
        /// (an intent with only the package set), or null.</summary>
        public Intent GetLaunchIntentForPackage(string packageName)
        {
            if (packageName == Manifest.PackageName)
            {
                var launcher = ActivityManagerStandIn.FindMainLauncher();
                var intent = launcher != null ? new Intent(ActivityManagerStandIn.ApplicationContext, launcher) : new Intent();
                // Android's getLaunchIntentForPackage also adds the NewTask flag, which this stub
                // does not set. For other packages, this stub's intent also names no component.
                intent.SetAction(Intent.ActionMain).AddCategory(Intent.CategoryLauncher).SetPackage(packageName);
                return intent;
            }
            if (packageName != null && OtherInstalledPackages.Contains(packageName))
            {
                return new Intent(Intent.ActionMain).AddCategory(Intent.CategoryLauncher).SetPackage(packageName);
            }
            return null;
        }

        /// <summary>
        /// Always true in this stub, unlike Android, which answers according to the features the
        /// device actually has.
        /// </summary>
        public bool HasSystemFeature(string name) => true;

        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException()
            {
            }

            public NameNotFoundException(string name) : base(name)
            {
            }
        }

        /// <summary>The app's manifest values read from its embedded Properties/AndroidManifest.xml.</summary>
        internal static AppManifest Manifest
        {
            get
            {
                if (manifest != null)
                {
                    return manifest;
                }
                var m = AppManifest.Load();
                if (m.Found)
                {
                    manifest = m;
                }
                return m;
            }
        }

        private static AppManifest manifest;
    }

    internal sealed class AppManifest
    {
        private static readonly XNamespace A = "http://schemas.android.com/apk/res/android";

        public string PackageName = "app.standin";
        public string VersionName = "1.0";
        public int VersionCode = 1;
        public string Label;
        public bool Found;

        public static AppManifest Load()
        {
            var m = new AppManifest();
            using (var stream = AppResources.OpenAsset("Properties/AndroidManifest.xml"))
            {
                if (stream == null)
                {
                    return m;
                }
                m.Found = true;
                var doc = XDocument.Load(stream);
                var root = doc.Root;
                m.PackageName = (string)root.Attribute("package") ?? m.PackageName;
                m.VersionName = (string)root.Attribute(A + "versionName") ?? m.VersionName;
                if (int.TryParse((string)root.Attribute(A + "versionCode"), out int code))
                {
                    m.VersionCode = code;
                }
                m.Label = (string)root.Element("application")?.Attribute(A + "label");
            }
            return m;
        }
    }
}
