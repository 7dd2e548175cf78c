/*
 * Hosts the Xamarin.Forms app on Android. OnCreate writes progress markers to a log file,
 * initializes the platform plugins, sets up Firebase push with two action categories and then
 * loads App. Push messages that carry a "body" key are reshaped into a dictionary and handed to
 * App.OnPush on the main thread, and refreshed tokens go to App.OnPushReady. Permission results
 * with request code 99 become name/result pairs for App.OnRequestPermission, while other codes go
 * to the plugin handlers. Activity results with code 998 go to App.OnPayActivityResult, and the
 * back button does nothing while the current page is Pass.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Plugin.CurrentActivity;
using Xamarin.Forms.GoogleMaps.Android;
using Plugin.FirebasePushNotification;
using Plugin.Permissions.Abstractions;
using Plugin.Fingerprint;
using Java.IO;
using System;
using System.Collections.Generic;
using ZXing.Net.Mobile.Android;
using Plugin.Permissions;
using Plugin.Media;

namespace Brinovo.Droid
{
	[Activity(Label = "Brinovo", Icon = "@drawable/icon", Theme = "@style/MyTheme.Splash", MainLauncher = true, ConfigurationChanges = global::Android.Content.PM.ConfigChanges.ScreenSize | global::Android.Content.PM.ConfigChanges.Orientation, ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait, WindowSoftInputMode = global::Android.Views.SoftInput.AdjustResize)]
	public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
	{

		/// <summary>
		/// Writes st to BrinovoLog.txt at the external storage root, but only when
		/// Common.Tools.AndroidLog is set. When rewr is true the file is replaced, otherwise st is
		/// appended. Any I/O error is swallowed, so logging never interrupts startup.
		/// </summary>
		void AndroidLogString(string st, bool rewr)
		{
			if (!Common.Tools.AndroidLog) return;
			try
			{
				string pN = global::Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
				string fN = System.IO.Path.Combine(pN, "BrinovoLog.txt");
				if (rewr)
				{
					System.IO.File.WriteAllText(fN, st);
				}
				else
				{
					System.IO.File.AppendAllText(fN, st);
				}
			}
			catch { }
		}

		protected override void OnCreate(Bundle bundle)
		{
			// This first marker truncates the log, so each launch starts a fresh file and the
			// later markers append to it. The last marker written shows how far startup got.
			AndroidLogString("Android Create<br>", true);
			base.OnCreate(bundle);
			// Both references are stored before CrossCurrentActivity.Current.Init runs below.
			App.AndroidMainActivity = this;
			App.AndroidCrossActivity = CrossCurrentActivity.Current.Activity;
			Common.Tools.AndroidSdk = (int)Android.OS.Build.VERSION.SdkInt;
			AndroidLogString("Android 2<br>", false);
			try
			{
				CrossCurrentActivity.Current.Init(this, bundle);
				AndroidLogString("Android 2a<br>", false);
				// The fingerprint plugin gets its activity through the current-activity plugin
				// each time it needs one.
				CrossFingerprint.SetCurrentActivityResolver(() => CrossCurrentActivity.Current.Activity);
			}
			catch (Exception ex)
			{
				AndroidLogString("Android Exception: " + ex.Message, false);
			};
			AndroidLogString("Android 3<br>", false);
			// Each group of init calls has its own try, so a failure in one group is logged and
			// the next group still runs.
			try
			{
				global::Xamarin.Forms.Forms.Init(this, bundle);
				AndroidLogString("Android 3a<br>", false);
				global::ZXing.Net.Mobile.Forms.Android.Platform.Init();
				AndroidLogString("Android 3b<br>", false);
				global::Xamarin.FormsGoogleMaps.Init(this, bundle);
			}
			catch (Exception ex)
			{
				AndroidLogString("Android Exception3: " + ex.Message, false);
			};
			AndroidLogString("Android 4", false);
			try
			{
				Xamarin.Essentials.Platform.Init(this, bundle);
			}
			catch (Exception ex)
			{
				AndroidLogString("Android Exception4: " + ex.Message, false);
			};
			AndroidLogString("Android 5", false);
			// The channel id and name are set only on API 26 and above, and they are set before
			// Initialize is called.
			if ((int)Android.OS.Build.VERSION.SdkInt >= 26)
			{
				FirebasePushNotificationManager.DefaultNotificationChannelId = "DefaultChannel";
				FirebasePushNotificationManager.DefaultNotificationChannelName = "General";
			};

			// Registers a "message" category with Reply and Forward, and a "request" category with
			// Accept and Reject, which use the "check" and "cancel" icons.
			FirebasePushNotificationManager.Initialize(this, new NotificationUserCategory[]{
				new NotificationUserCategory("message",new List<NotificationUserAction>{
					new NotificationUserAction("Reply", "Reply"),
					new NotificationUserAction("Forward", "Forward")
				}),
				new NotificationUserCategory("request", new List<NotificationUserAction>{
					new NotificationUserAction("Accept", "Accept",Plugin.FirebasePushNotification.NotificationActionType.Default,"check"),
					new NotificationUserAction("Reject", "Reject",Plugin.FirebasePushNotification.NotificationActionType.Default,"cancel")
				})
			}, false,true, true);
			CrossFirebasePushNotification.Current.Subscribe("general");
			CrossFirebasePushNotification.Current.OnTokenRefresh += (s, p) =>
			{
				App.OnPushReady(p.Token);
			};
			CrossFirebasePushNotification.Current.OnNotificationReceived += (s, message) =>
			{
				try
				{
					// Messages without a "body" key are ignored.
					if (message.Data.ContainsKey("body"))
					{
						Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
						{
							Common.Tools.ToLogString("Push: " + Common.Utils.JsonFromObject(message.Data, false), false);
							// Later keys overwrite earlier ones. "u" replaces "url", and "a" is
							// parsed as a dictionary string whose "u" and "t" replace both url and
							// type. For example, data with url=x and u=y ends with url=y.
							Dictionary<string, object> dp = new Dictionary<string, object>();
							dp["message"] = message.Data["body"];
							if (message.Data != null && message.Data.ContainsKey("url")) dp["url"] = message.Data["url"];
							if (message.Data != null && message.Data.ContainsKey("t")) dp["type"] = message.Data["t"];
							if (message.Data != null && message.Data.ContainsKey("u")) dp["url"] = message.Data["u"];
							if (message.Data != null && message.Data.ContainsKey("a"))
							{
								Dictionary<string, object> dp2 = Common.Utils.DictFromString(message.Data["a"].ToString(), "", "");
								dp["url"] = Common.Tools.DicValueString(dp2, "u");
								dp["type"] = Common.Tools.DicValueString(dp2, "t");
							};
							App.OnPush(dp);
						});
					};
				}
				catch (Exception ex)
				{
					// Only exceptions raised before the hand-off to the main thread reach this
					// handler, and they are reported as an event of type "Exception".
					Dictionary<string, object> dp = new Dictionary<string, object>();
					dp.Add("type", "Exception");
					dp.Add("Error", "Firebase OnCreate get token: " + ex.Message);
					Common.Tools.ToEventBrinovo(dp);
				};
			};

			// App is loaded last, after the push handlers are attached.
			LoadApplication(new App());
		}

		public override void OnBackPressed()
		{
			// While the current page is Pass, the back press is swallowed and the activity stays
			// open.
			Xamarin.Forms.Page cp = Common.Tools.CurrentPage();
			if (!(cp is Pass)) base.OnBackPressed();
		}

		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults)
		{
			try
			{
				// Code 99 is kept for the app's own requests. All other codes go to the three
				// plugin handlers, each in its own try so one failing does not skip the rest.
				if (requestCode != 99)
				{
					PermissionsHandler.OnRequestPermissionsResult(requestCode, permissions, grantResults);
				};
			}
			catch { };
			try
			{
				if (requestCode != 99)
				{
					Plugin.Permissions.PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
				};
			}
			catch { };
			try
			{
				if (requestCode != 99)
				{
					Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
				};
			}
			catch { };
			if (requestCode == 99)
			{
				if (App.OnRequestPermission != null)
				{
					List<Dictionary<string, object>> res = new List<Dictionary<string, object>>();
					// The arrays are paired by position. For example, two permissions with Granted
					// and Denied give results true and then false.
					for (int i = 1; i <= permissions.Length; i++)
					{
						res.Add(new Dictionary<string, object> { { "name", permissions[i - 1] }, { "result", grantResults[i - 1] == Android.Content.PM.Permission.Granted } });
					};

					App.OnRequestPermission(res);
				};
			};
			// The base handler runs for every request code, including 99.
			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
		}

		private static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
		{
			Exception ex = new Exception("CurrentDomainOnUnhandledException", unhandledExceptionEventArgs.ExceptionObject as Exception);
		}

		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			// Only request code 998 is handled, and its result code and intent are passed to
			// App.OnPayActivityResult.
			if (requestCode == 998)
			{
				App.OnPayActivityResult(resultCode, data);
			}
		}

	}
}
