// Stand-in of Mono.Android's Android.Content, Android.Content.PM, Android.Content.Res, Android.OS, Android.Net,
// Android.Provider, Android.Runtime, Android.Manifest and AndroidX.Core: the members the Android head calls.
// The package name, version and permissions come from the head's AndroidManifest.xml (copied beside the program).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content.PM;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Camera = "android.permission.CAMERA";
            public const string CaptureVideoOutput = "android.permission.CAPTURE_VIDEO_OUTPUT";
            public const string Flashlight = "android.permission.FLASHLIGHT";
            public const string Internet = "android.permission.INTERNET";
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string ActivityService = "activity";
        public const string ClipboardService = "clipboard";
        public const string ConnectivityService = "connectivity";
        public const string InputMethodService = "input_method";
        public const string LocationService = "location";
        public const string PrintService = "print";

        static readonly Dictionary<string, object> services = new Dictionary<string, object>();

        public object GetSystemService(string name)
        {
            lock (services)
            {
                if (!services.TryGetValue(name, out object service))
                {
                    service = name switch
                    {
                        ActivityService => new Android.App.ActivityManager(),
                        ClipboardService => new ClipboardManager(),
                        ConnectivityService => new Android.Net.ConnectivityManager(),
                        InputMethodService => new Android.Views.InputMethods.InputMethodManager(),
                        LocationService => new Android.Locations.LocationManager(),
                        PrintService => new Android.Print.PrintManager(),
                        _ => null
                    };
                    services[name] = service;
                }
                return service;
            }
        }

        public PackageManager PackageManager => PackageManager.Instance;
        public string PackageName => PackageManager.Instance.Package;
        public Android.Content.Res.Resources Resources => Android.Content.Res.Resources.Instance;
        public Android.Content.Res.AssetManager Assets { get; } = new Android.Content.Res.AssetManager();
        public ContentResolver ContentResolver { get; } = new ContentResolver();
    }

    public class ContentResolver : Java.Lang.Object
    {
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraCc = "android.intent.extra.CC";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraHtmlText = "android.intent.extra.HTML_TEXT";

        public Intent(string action, Android.Net.Uri uri = null)
        {
            Action = action;
            Data = uri;
        }

        public string Action { get; }
        public Android.Net.Uri Data { get; }

        /// <summary>
        /// Extras are dropped in this stub; on Android an Intent keeps them for whatever handles
        /// it.
        /// </summary>
        public Intent PutExtra(string name, string value) { return this; }
        public Intent PutExtra(string name, string[] value) { return this; }
        public Intent PutExtra(string name, int value) { return this; }
        public Intent PutExtra(string name, bool value) { return this; }

        /// <summary>
        /// The MIME type is ignored here, while Android stores it on the Intent.
        /// </summary>
        public Intent SetType(string type)
        {
            return this;
        }
    }

    // The clipboard: kept in memory for the program's life.
    public class ClipboardManager : Java.Lang.Object
    {
        public ClipData PrimaryClip { get; set; }
    }

    public class ClipData : Java.Lang.Object
    {
        readonly List<Item> items = new List<Item>();

        public static ClipData NewPlainText(string label, string text)
        {
            ClipData clip = new ClipData();
            clip.items.Add(new Item(text));
            return clip;
        }

        public int ItemCount => items.Count;

        public Item GetItemAt(int index)
        {
            return items[index];
        }

        public class Item : Java.Lang.Object
        {
            public Item(string text)
            {
                Text = text;
            }

            public string Text { get; }
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public enum ScreenOrientation
    {
        Portrait = 1
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }
        public string VersionName { get; internal set; }
    }

    public class ResolveInfo : Java.Lang.Object
    {
    }

    // Reads the package, its version and its permissions from AndroidManifest.xml. A permission that the manifest
    // declares is granted (as if the user allowed every prompt); any other is denied, as Android does.
    public class PackageManager : Java.Lang.Object
    {
        public const string FeatureMicrophone = "android.hardware.microphone";

        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";
        internal static readonly PackageManager Instance = new PackageManager();

        readonly XElement manifest;

        PackageManager()
        {
            string file = System.IO.Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
            manifest = System.IO.File.Exists(file) ? XDocument.Load(file).Root : new XElement("manifest");
        }

        internal string Package => (string)manifest.Attribute("package") ?? "";

        /// <summary>
        /// Any package name gets the manifest's version here; on Android an unknown package throws
        /// PackageManager.NameNotFoundException.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            return new PackageInfo { PackageName = packageName, VersionName = (string)manifest.Attribute(android + "versionName") };
        }

        public Permission CheckPermission(string permName, string packageName)
        {
            bool declared = manifest.Elements("uses-permission").Any(p => (string)p.Attribute(android + "name") == permName);
            return declared ? Permission.Granted : Permission.Denied;
        }

        /// <summary>
        /// Always empty in this stub, as if nothing could handle the intent; Android returns the
        /// components whose filters match it.
        /// </summary>
        public IList<ResolveInfo> QueryIntentServices(Intent intent, int flags)
        {
            return new List<ResolveInfo>();
        }

        public IList<ResolveInfo> QueryIntentActivities(Intent intent, int flags)
        {
            return new List<ResolveInfo>();
        }
    }
}

namespace Android.Content.Res
{
    [Flags]
    public enum UiMode
    {
        NightNo = 0x10,
        NightYes = 0x20,
        NightMask = 0x30
    }

    public class Configuration : Java.Lang.Object
    {
        public UiMode UiMode { get; set; } = UiMode.NightNo;
    }

    public class Resources : Java.Lang.Object
    {
        internal static readonly Resources Instance = new Resources();

        // The system's dimensions, in dp (the display's density is 1).
        static readonly string[] dimens = { "status_bar_height" };
        static readonly int[] dimenValues = { 24 };

        public Configuration Configuration { get; } = new Configuration();
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();

        public int GetIdentifier(string name, string defType, string defPackage)
        {
            return defType == "dimen" && defPackage == "android" ? Array.IndexOf(dimens, name) + 1 : 0;
        }

        public int GetDimensionPixelSize(int id)
        {
            return (int)(dimenValues[id - 1] * DisplayMetrics.Density);
        }
    }

    public class AssetFileDescriptor : Java.Lang.Object
    {
        public object FileDescriptor { get; }
        public long StartOffset { get; }
        public long Length { get; }
    }

    // The head ships no assets: opening one fails as on a device.
    public class AssetManager : Java.Lang.Object
    {
        public AssetFileDescriptor OpenFd(string fileName)
        {
            throw new Java.IO.FileNotFoundException(fileName);
        }
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        Kitkat = 19,
        Q = 29
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at Q here; on a device it is the API level of the running Android.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Q;
        }
    }

    public class Bundle : Java.Lang.Object
    {
        /// <summary>
        /// Always null in this stub, even for a key that Android would return a list for.
        /// </summary>
        public IList<string> GetStringArrayList(string key)
        {
            return null;
        }
    }

    public interface IBinder
    {
    }

    public static class Environment
    {
        // The shared storage of the device: the user's home folder here.
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal));
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public override string ToString()
        {
            return text;
        }
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected => System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        /// <summary>
        /// Never null here; Android gives null when no network is active, and IsConnected then
        /// reads the host's network state.
        /// </summary>
        public NetworkInfo ActiveNetworkInfo => new NetworkInfo();
    }
}

namespace Android.Provider
{
    // The system settings: animations at their normal speed.
    public static class Settings
    {
        public static class Global
        {
            public const string AnimatorDurationScale = "animator_duration_scale";
            public const string TransitionAnimationScale = "transition_animation_scale";

            public static float GetFloat(Android.Content.ContentResolver resolver, string name)
            {
                return 1f;
            }
        }

        public static class System
        {
            public static float GetFloat(Android.Content.ContentResolver resolver, string name)
            {
                return 1f;
            }
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        // The ids in the head's Resource class are its own constants: nothing to update.
        public static void UpdateIdValues()
        {
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Android.Content.Context context, string permission)
        {
            return context.PackageManager.CheckPermission(permission, context.PackageName);
        }
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        // The prompt is answered at once, on the UI thread, as CheckSelfPermission would answer.
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode)
        {
            Permission[] results = permissions.Select(p => AndroidX.Core.Content.ContextCompat.CheckSelfPermission(activity, p)).ToArray();
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => activity.OnRequestPermissionsResult(requestCode, permissions, results));
        }
    }
}
