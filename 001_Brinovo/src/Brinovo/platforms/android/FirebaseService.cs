/*
 * Receives Firebase Cloud Messaging callbacks on Android. Each new registration token is forwarded
 * to App.OnPushReady, the same handler MainActivity passes to FBase.PushPrepare, so App gets the
 * token from either path.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;

using AndroidX.Core.App;

using Firebase.Messaging;

namespace Brinovo.Platforms.Android
{
    /// <summary>
    /// Exported = false means other apps cannot start this service, and the intent filter routes
    /// Firebase messaging events to it.
    /// </summary>
    [Service(Exported = false), IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class FirebaseService : FirebaseMessagingService
    {
        public FirebaseService() : base()
        {
        }

        public override void OnNewToken(string token)
        {
            base.OnNewToken(token);
            App.OnPushReady(token);
        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            base.OnMessageReceived(message);

            var notification = message.GetNotification();
        }


    }
}
