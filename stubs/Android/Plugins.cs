// Stand-ins of the Android-only plugins and platform initialisers the Android head calls: Plugin.CurrentActivity,
// Plugin.Permissions, Plugin.FirebasePushNotification, ZXing.Net.Mobile (Android and Forms.Android), Xamarin.Forms.GoogleMaps
// (Android) and Xamarin.Essentials' Android Platform. There is no Firebase here: no push token and no message comes.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Java.Interop
{
    public interface IJavaPeerable : IDisposable
    {
    }
}

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Activity Activity { get; }
        Context AppContext { get; }
        void Init(Activity activity, Bundle bundle);
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivityImplementation();

        class CurrentActivityImplementation : ICurrentActivity
        {
            public Activity Activity { get; private set; }
            public Context AppContext => Application.Context;

            /// <summary>
            /// Only the activity passed in is kept in this stub, unlike the plugin, which also
            /// registers lifecycle callbacks so that Activity follows the activity currently shown.
            /// </summary>
            public void Init(Activity activity, Bundle bundle)
            {
                Activity = activity;
            }
        }
    }
}

namespace Plugin.Permissions.Abstractions
{
    public interface IPermissions
    {
        void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults);
    }
}

namespace Plugin.Permissions
{
    // Nothing asks through this plugin, so no request waits for an answer.
    public class PermissionsImplementation : Plugin.Permissions.Abstractions.IPermissions
    {
        public static Plugin.Permissions.Abstractions.IPermissions Current { get; } = new PermissionsImplementation();

        public void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }
}

namespace Plugin.FirebasePushNotification
{
    public enum NotificationActionType
    {
        Default
    }

    public class NotificationUserAction
    {
        public NotificationUserAction(string id, string title, NotificationActionType type = NotificationActionType.Default, string icon = "")
        {
        }
    }

    public class NotificationUserCategory
    {
        public NotificationUserCategory(string category, List<NotificationUserAction> actions)
        {
        }
    }

    public class FirebasePushNotificationTokenEventArgs : EventArgs
    {
        public string Token { get; set; }
    }

    public class FirebasePushNotificationDataEventArgs : EventArgs
    {
        public IDictionary<string, object> Data { get; set; }
    }

    public interface IFirebasePushNotification
    {
        event EventHandler<FirebasePushNotificationTokenEventArgs> OnTokenRefresh;
        event EventHandler<FirebasePushNotificationDataEventArgs> OnNotificationReceived;
        void Subscribe(string topic);
    }

    public static class FirebasePushNotificationManager
    {
        public static string DefaultNotificationChannelId { get; set; }
        public static string DefaultNotificationChannelName { get; set; }

        public static void Initialize(Context context, NotificationUserCategory[] notificationCategories, bool resetToken, bool createDefaultNotificationChannel = true, bool autoRegistration = true)
        {
        }
    }

    public static class CrossFirebasePushNotification
    {
        public static IFirebasePushNotification Current { get; } = new PushNotification();

        class PushNotification : IFirebasePushNotification
        {
            public event EventHandler<FirebasePushNotificationTokenEventArgs> OnTokenRefresh;
            public event EventHandler<FirebasePushNotificationDataEventArgs> OnNotificationReceived;

            public void Subscribe(string topic)
            {
            }
        }
    }
}

namespace ZXing.Net.Mobile.Android
{
    // The scanner's camera permission requests: none is pending here.
    public static class PermissionsHandler
    {
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }
}

namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        public static void Init()
        {
        }
    }
}

namespace Xamarin.Forms.GoogleMaps.Android
{
    public class PlatformConfig
    {
    }
}

namespace Xamarin
{
    public static class FormsGoogleMaps
    {
        /// <summary>
        /// An empty body in this stub: nothing is set up for maps, unlike the library, which
        /// initialises the map services for the activity.
        /// </summary>
        public static void Init(Activity activity, Bundle bundle, Xamarin.Forms.GoogleMaps.Android.PlatformConfig config = null)
        {
        }
    }
}

namespace Xamarin.Essentials
{
    // Only the Android head sees this class (the shared code's Common.Platform would clash with it).
    public static class Platform
    {
        /// <summary>
        /// An empty body in this stub, unlike Xamarin.Essentials, which registers activity
        /// lifecycle callbacks to track the current activity.
        /// </summary>
        public static void Init(Activity activity, Bundle bundle)
        {
        }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }
}
