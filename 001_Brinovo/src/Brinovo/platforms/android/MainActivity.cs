/*
 * Starts the MAUI app on Android and wires platform services in order when the activity is
 * created. The fingerprint plugin is given this activity, the notification channel is set up from
 * the launch intent, and push handling is then prepared with App's token and message callbacks.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;

using Common;

using Plugin.Fingerprint;

namespace Brinovo;

/// <summary>
/// The listed configuration changes are handled by the running activity rather than by recreating
/// it.
/// </summary>
[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true
    , ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
    protected override void OnCreate(Bundle savedIn)
    {
        base.OnCreate(savedIn);

        CrossFingerprint.SetCurrentActivityResolver(() => this);

        NotificationManager notificationManager = (NotificationManager)GetSystemService(Android.Content.Context.NotificationService); 
        FBase.PushInitChanel(this, Intent, notificationManager);

        FBase.PushPrepare(App.OnPushReady, App.OnPush);
        
    }
}
