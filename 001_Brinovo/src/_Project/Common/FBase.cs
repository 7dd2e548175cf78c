/*
 * Wires Firebase into a .NET MAUI Android app and routes diagnostics to it. Register hooks the
 * Android OnCreate lifecycle so that the tail of the local log reaches Crashlytics before Firebase
 * is initialized, and it registers the auth service. AddEvent and AddException forward analytics
 * events and caught exceptions. PushInitChanel requests the notification permission and creates
 * the channel that the messaging plugin posts to. PushPrepare fetches the push token and
 * subscribes handlers that reduce incoming notifications to a small dictionary for the caller.
 * CrashSave writes crash.txt, and LogSend posts either that file or dump.txt as JSON to a URL.
 */
using Firebase.Crashlytics;
using Firebase.Analytics;
using Exception = System.Exception;
using Plugin.Firebase.CloudMessaging;
using Plugin.Firebase.Auth;
using Android.Content;
using System.IO;
using Firebase.Messaging;
using AndroidX.AppCompat.App;
using Android.App;
using Android.Widget;
using AndroidX.Core.App;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Extensions.DependencyInjection;
using Android.OS;
using Firebase;
using Plugin.Firebase.Core.Platforms.Android;
using System;
using System.Collections.Generic;
using AndroidX.Core.Content;

namespace Common
{
    /// <summary>
    /// Static helpers only, with no instance state. Shared state lives in the Firebase singletons
    /// and in the files of the Document folder.
    /// </summary>
    internal class FBase
    {
        /// <summary>
        /// Returns the last 20000 characters of log.txt with the full version appended after a
        /// &lt;br&gt;. When the file load gives null it returns an empty string, and Register
        /// relies on that empty string to skip the Crashlytics call.
        /// </summary>
        static string getLog()
        {
            string slog = PlatformApp.FileLoad("Document", "log.txt");
            if (slog != null)
            {
                // так как общий лог может быть длинным - берем последние 20000 и , возможно, останется обрезанная первая строка - не критично,
                if (slog.Length > 20000)
                {
                    // For a 25000-character log, Substring(5000) keeps the final 20000 characters.
                    slog = slog.Substring(slog.Length - 20000);
                }
                slog = slog + "<br>Version: " + PlatformApp.GetVersionFull();
            }
            else
            {
                slog = "";
            }
            return slog;
        }

        /// <summary>
        /// Called on the builder during startup. The lifecycle callback registered here runs later,
        /// on each Android activity OnCreate.
        /// </summary>
        public static void Register(ref Microsoft.Maui.Hosting.MauiAppBuilder builder)
        {
            builder.ConfigureLifecycleEvents(events => {
                events.AddAndroid(android => {
                    android.OnCreate((activity, bundle) => {
                        var crashlytics = FirebaseCrashlytics.Instance;
                        var slog = getLog();
                        if (slog != "")
                        {
                            // Attaches the previous local log to Crashlytics, so it goes out with
                            // the reports Crashlytics sends afterwards.
                            crashlytics.Log(slog);
                        }
                        // Both initializations take the activity as the Android context: first the
                        // native FirebaseApp, then the plugin layer.
                        FirebaseApp.InitializeApp(activity);
                        CrossFirebase.Initialize(activity);
                    });
                });
            });
                // Resolves IFirebaseAuth to the plugin's current instance, shared as a singleton
                // for the app's lifetime.
                builder.Services.AddSingleton<IFirebaseAuth>((_) => CrossFirebaseAuth.Current);
        }

        /// <summary>
        /// Logs an analytics event named key, and each dictionary entry becomes a string parameter
        /// in the bundle. A null dictionary logs the event with no parameters. The analytics
        /// instance is taken from the current activity, so a current activity must exist when this
        /// is called.
        /// </summary>
        public static void AddEvent(string key, Dictionary<string, string> dic)
        {
            if (dic == null)
            {
                dic = new Dictionary<string, string>();
            }
            FirebaseAnalytics analytics = FirebaseAnalytics.GetInstance(Microsoft.Maui.ApplicationModel.Platform.CurrentActivity);
            Bundle bundle = new Bundle();
            foreach (KeyValuePair<string, string> d in dic)
            {
                bundle.PutString(d.Key, d.Value);
            }
            analytics.LogEvent(key, bundle);
        }

        /// <summary>
        /// Wraps the .NET exception as a Java Throwable so Crashlytics records it as a non-fatal
        /// report while the app keeps running.
        /// </summary>
        public static void AddException(Exception ex)
        {
            var crashlytics = FirebaseCrashlytics.Instance;
            crashlytics.RecordException(Java.Lang.Throwable.FromException(ex));
        }

        /// <summary>
        /// Runs two independent steps, each in its own try, so a failed permission request still
        /// lets the channel be created. Errors from either step only go to the console.
        /// </summary>
        public static void PushInitChanel(MauiAppCompatActivity act, Intent intent, NotificationManager notificationManager)
        {
            System.Console.WriteLine($"Android Sdk ={Build.VERSION.SdkInt}");
            try
            {
                // POST_NOTIFICATIONS is a runtime permission only from API level 33. Below that
                // level no request is made.
                if ((int)Android.OS.Build.VERSION.SdkInt >= 33)
                {
                    System.Console.WriteLine("Check Permission android.permission.POST_NOTIFICATIONS");
                    if (ContextCompat.CheckSelfPermission(act, "android.permission.POST_NOTIFICATIONS") != Android.Content.PM.Permission.Granted)
                    {

                        System.Console.WriteLine("Request Permission android.permission.POST_NOTIFICATIONS");
                        // The request is asynchronous and its result returns to the activity under
                        // request code 0. This method does not wait for it.
                        ActivityCompat.RequestPermissions(act, new string[] { "android.permission.POST_NOTIFICATIONS" }, 0);
                    }
                }
            }
            catch(Exception ex)
            {
                System.Console.WriteLine($"Error trying to get Notification permission\n{ex}");
            }
            try
            {

                System.Console.WriteLine($"Init FCM Channel");

                var id = "ru.brinovo.mobile.general";
                var channelName = "General";

                // Creating a channel whose id already exists does not duplicate it, so this can
                // run on every start.
                NotificationChannel notificationChannel = new NotificationChannel(id, channelName, NotificationImportance.Default);
                notificationManager.CreateNotificationChannel(notificationChannel);

                // The messaging plugin shows its notifications on this channel id, so it must
                // match the channel created above.
                FirebaseCloudMessagingImplementation.ChannelId = id;


            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error trying to create notification channel\n{ex}");
            }
        }

        /// <summary>
        /// Works in two stages: it first fetches the current token and passes it to OnToken, then
        /// it subscribes event handlers. A failure in the first stage is reported to Crashlytics
        /// and does not stop the second. As an async void method it cannot be awaited by callers.
        /// OnToken may be called again later from TokenChanged.
        /// </summary>
        public async static void PushPrepare(Action<string> OnToken, Action<Dictionary<string, object>> OnMessage)
        {
            try
            {
                // The token is requested only after the validity check finishes. An exception from
                // either call lands in the catch below.
                await CrossFirebaseCloudMessaging.Current.CheckIfValidAsync();
                var tok = await CrossFirebaseCloudMessaging.Current.GetTokenAsync();
                OnToken(tok);

            }
            catch (Exception ex)            
            {
                FBase.AddException(ex);
                System.Console.WriteLine($"Error getting FCM token\n{ex}");
            }



            try
            {


                CrossFirebaseCloudMessaging.Current.CheckIfValidAsync().Wait();



                // Handlers are attached with +=, so every call of PushPrepare adds one more set of
                // them.
                CrossFirebaseCloudMessaging.Current.Error += (s, p) =>
                {
                    if (p == null)
                        return;
                    System.Console.WriteLine("PushNotification.Error, Message = " + p.Message);
                };

                CrossFirebaseCloudMessaging.Current.TokenChanged += (s, p) =>
                {
                    // Only non-blank tokens are forwarded, so OnToken never receives an empty
                    // refresh value.
                    if (p == null || string.IsNullOrWhiteSpace(p.Token))
                        return;

                    OnToken(p.Token);
                };

                // App in foreground
                CrossFirebaseCloudMessaging.Current.NotificationReceived += (s, p) =>
                {
                    if (p == null || p.Notification == null)
                        return;

                    // Builds the dictionary for OnMessage. message always comes from the body,
                    // while url and type are filled from data keys in a fixed order, and later
                    // keys win. Example: data holding both url and u ends with the u value. If a
                    // is also present, url and type are replaced with the u and t parsed out of a.
                    var dic = new Dictionary<string, object>();
                    dic["message"] = p.Notification.Body;
                    if (p.Notification.Data != null && p.Notification.Data.ContainsKey("url"))
                    {
                        dic["url"] = p.Notification.Data["url"];
                    }
                    if (p.Notification.Data != null && p.Notification.Data.ContainsKey("t"))
                    {
                        dic["type"] = p.Notification.Data["t"];  //// 0-авторизация входа (+sms,timecode), 1-message about(report text),2-url,3-message(text),4-notification,5-Подтверждение встречи..
                    }
                    if (p.Notification.Data != null && p.Notification.Data.ContainsKey("u"))
                    {
                        dic["url"] = p.Notification.Data["u"];
                    }

                    if (p.Notification.Data != null && p.Notification.Data.ContainsKey("a"))
                    {
                        // Whenever a is present, both url and type are overwritten, even if its
                        // parsed dictionary lacks u or t. The missing key then gets whatever
                        // DicValueString returns for it.
                        var dicatt = Utils.DictFromString(p.Notification.Data["a"].ToString());
                        
                        dic["url"] = Utils.DicValueString(dicatt, "u");
                        dic["type"] = Utils.DicValueString(dicatt, "t");
                    }
                    OnMessage(dic);
                };

                // Notification Tapped
                CrossFirebaseCloudMessaging.Current.NotificationTapped += (s, p) =>
                {
                    if (p == null || p.Notification == null)
                        return;
                    // обработка в App.cs
                    System.Console.WriteLine("PushNotification.NotificationTapped");
                };
            }
            catch (Exception exc)
            {
                System.Console.WriteLine($"App.OnStart() crashed\n{exc}");
            }

        }


        /// <summary>
        /// Writes st to crash.txt in the Document folder and replaces any earlier crash file. When
        /// logfile names an existing file, a header with the full version and OS is added, followed
        /// by the log's last 400000 characters. Example: a 500000-character log contributes only
        /// its final 400000. LogSend later reads this crash.txt when iscrash is true.
        /// </summary>
        public static void CrashSave(string st, string logfile)
        {
            string path = PlatformApp.SystemFolder("Document");
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            // logfile добавляем в конец
            if (logfile != null && logfile != "")
            {
                string p = System.IO.Path.Combine(path, logfile);
                if (File.Exists(p))
                {
                    string s = File.ReadAllText(p);

                    // так как общий лог может быть длинным - берем последние 400000 и , возможно, останется обрезанная первая строка - не критично,
                    if (s.Length > 400000)
                    {
                        s = s.Substring(s.Length - 400000);
                    }
                    // The OS label stays Windows when neither the Android flag nor the iOS flag is
                    // set.
                    string os = "Windows";
                    if (Tools.isAndroid) os = "Android";
                    if (Tools.isIOS) os = "IOS";
                    s = "<br><br>-----------SEND LOG " + Tools.fullversion + " (" + os + ") ---------------<br><br>" + s;
                    st = st + s;
                }
            }

            File.WriteAllText(System.IO.Path.Combine(path, "crash.txt"), st);
        }

        /// <summary>
        /// Posts crash.txt (when iscrash) or dump.txt as JSON with type, login, appver, os and data
        /// fields. fin receives (true, "") on success and (false, error) on a post failure. It
        /// receives (false, "") at once when the file does not exist. Only dump.txt is cut to its
        /// last 400000 characters; crash.txt is sent whole.
        /// </summary>
        public static void LogSend(string url, string user, Action<bool, string> fin, bool iscrash, string token)
        {
            string path = PlatformApp.SystemFolder("Document");
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            string p = System.IO.Path.Combine(path, "dump.txt");
            if (iscrash)
            {
                //crash.txt created  in  CrashSave
                p = System.IO.Path.Combine(path, "crash.txt");
            }
            if (File.Exists(p))
            {
                string s = File.ReadAllText(p);
                // так как общий лог может быть длинным - берем последние 400000 и , возможно, останется обрезанная первая строка - не критично,
                if (!iscrash && s.Length > 400000)
                {
                    s = s.Substring(s.Length - 400000);
                }
                var dic = new Dictionary<string, object>();
                dic["type"] = "LOG";
                if (iscrash)
                {
                    dic["type"] = "CRASH";
                }
                dic["login"] = user;
                dic["appver"] = PlatformApp.GetVersion();
                // Any non-Android platform is labelled IOS here, unlike CrashSave, which also has
                // a Windows label.
                if (Tools.isAndroid)
                {
                    dic["os"] = "Android";
                }
                else
                {
                    dic["os"] = "IOS";
                }
                dic["data"] = s + "<br>User login: " + user;
                // Completion is reported through fin from these callbacks, not through a return
                // value. The return below leaves fin(false, "") for the missing-file case only.
                Utils.PostUrlContent(url,
                    e =>
                    {
                        // учитывая, что мы крит не обрабатываем, а только собираем инфо, то если не отправлено(1),то удалим. обычно ошибок network при этом выводоится много все резано
                        if (iscrash)
                        {
                            // Only the crash file is deleted after a successful post, so the same
                            // crash is not sent twice. dump.txt is kept.
                            File.Delete(p);
                        }
                        fin(true, "");
                    },
                    e =>
                    {
                        // что то страшное - ошибку вывести
                        fin(false, e);
                    },
                    Utils.JsonFromObject(dic), token);
                return;
            }
            fin(false, "");
        }


    }
}
