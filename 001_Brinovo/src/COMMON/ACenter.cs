/*
 * Wraps the App Center SDK for analytics and crash reporting, all through static members. Init
 * stores the application and log tag, installs the crash callbacks and starts the SDK with
 * Analytics and Crashes. It then logs the install id and last-session crash state asynchronously.
 * Prepare separately subscribes to the report-sending events, and AddEvent records analytics
 * events. The callbacks share gcurrent and LogTag, so Init must run before a report needs
 * confirmation, because the confirmation dialog is shown on gcurrent.MainPage. Every public method
 * catches and ignores any exception.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Common;
using Xamarin.Forms;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace Common
{
    class ACenter
    {
        /// <summary>
        /// Tag passed to every AppCenterLog call; it is null until Init sets it.
        /// </summary>
        static string LogTag;
        /// <summary>
        /// Application whose MainPage hosts the crash-report confirmation dialog; only Init sets
        /// it.
        /// </summary>
        static Application gcurrent;

        // Add event
        public static void AddEvent(string st, Dictionary<string, string> dic)
        {
            // A null dictionary sends the event name alone. Any exception from the SDK is caught
            // and ignored, so analytics never interrupts the caller.
            try
            {
                if (dic != null) { Analytics.TrackEvent(st, dic); } else { Analytics.TrackEvent(st); };

            }
            catch { };
        }
        // Add event
        
        public static void Prepare()
        {
            try
            {
                // Each call adds another subscription, so calling Prepare twice makes every
                // handler log twice.
                Microsoft.AppCenter.Crashes.Crashes.SendingErrorReport +=AppCenterSendingErrorReportHandler;
                Microsoft.AppCenter.Crashes.Crashes.SentErrorReport += AppCenterSentErrorReportHandler;
                Microsoft.AppCenter.Crashes.Crashes.FailedToSendErrorReport += AppCenterFailedToSendErrorReportHandler;
       
            }
            catch { };

        }

        // Init
        public static void Init(Application cur, string keys, string logtag)
        {
            try
            {
                // Stored before the callbacks are assigned because AppCenterConfirmationHandler
                // and the logging handlers read these fields.
                gcurrent = cur;
                LogTag = logtag;
            

                // https://docs.microsoft.com/ru-ru/mobile-center/sdk/crashes

                AppCenter.LogLevel = LogLevel.Verbose;

          
             

                // Configure the crash callbacks
                // Set may process
                Microsoft.AppCenter.Crashes.Crashes.ShouldProcessErrorReport = AppCenterShouldProcess;

                // Set may hande
                Microsoft.AppCenter.Crashes.Crashes.ShouldAwaitUserConfirmation = AppCenterConfirmationHandler;

                // Set attach file
                Microsoft.AppCenter.Crashes.Crashes.GetErrorAttachments = AppCenterGetErrorAttachments;

                // start
                AppCenter.Start(keys, typeof(Analytics), typeof(Crashes));


                // Each continuation runs once its task finishes, so these three log lines may
                // appear after Init returns and in any order.
                AppCenter.GetInstallIdAsync().ContinueWith(installId =>  AppCenterLog.Info(LogTag, "AppCenter.InstallId=" + installId.Result.ToString()));



                // check
                Microsoft.AppCenter.Crashes.Crashes.HasCrashedInLastSessionAsync().ContinueWith(hasCrashed => AppCenterLog.Info(LogTag, "Crashes.HasCrashedInLastSession=" + hasCrashed.Result.ToString()));

                // The report is null when the last session did not crash; the ?. then yields null,
                // which concatenates as empty text.
                Microsoft.AppCenter.Crashes.Crashes.GetLastSessionCrashReportAsync().ContinueWith(
                    report => AppCenterLog.Info(LogTag, "Crashes.LastSessionCrashReport.Exception=" + report.Result?.Exception));

            }
            catch { };
        }





        // should process
        static bool AppCenterShouldProcess(ErrorReport report)
        {
            // Returns true for every report, so no crash report is filtered out before
            // confirmation.
            AppCenterLog.Info(LogTag, "Determining whether to process error report");
            return true;
        }


        // Set Confirm 
        static bool AppCenterConfirmationHandler()
        {
            // The dialog is posted to the UI thread and the method returns true without waiting.
            // The user's choice reaches the SDK later through NotifyUserConfirmation.
            Device.BeginInvokeOnMainThread(() =>
            {


                // The action sheet has no cancel or destruction button, only three choices; the
                // continuation receives the text of the tapped one.
                gcurrent.MainPage.DisplayActionSheet("Сообщить разработчикам об ошибке?", null, null, "Да", "Да всегда", "Нет").ContinueWith(arg =>
                {

                    UserConfirmation userConfirmation;
                    // The first button maps to Send and the second to AlwaysSend. The third, or
                    // any other result including null, maps to DontSend, so a report is sent only
                    // after an explicit yes.
                    switch (arg.Result)
                    {
                        case "Да":
                            userConfirmation = UserConfirmation.Send;
                            break;
                        case "Да всегда":
                            userConfirmation = UserConfirmation.AlwaysSend;
                            break;
                        default:
                            userConfirmation = UserConfirmation.DontSend;
                            break;
                    }

                    AppCenterLog.Debug(LogTag, "User selected confirmation option: \"" + arg.Result + "\"");
                    Microsoft.AppCenter.Crashes.Crashes.NotifyUserConfirmation(userConfirmation);
                });

            });
            // Return true if the SDK should await user confirmation, otherwise return false.
            return true;
        }

        // Get AttachementFile
        // The directory Document is also exists in Crashes.GetUnprocessedErrorReport callback and Crashes.GetErrorAttachments callback
        static IEnumerable<ErrorAttachmentLog> AppCenterGetErrorAttachments(ErrorReport report)
        {


            // Reads log.html from the platform's Document folder through PlatformApp and attaches
            // it whole as text/html. With no file, the empty sequence means no attachment.
            if (PlatformApp.FileExists("Document", "log.html"))
            {
                byte[] bytesFile = PlatformApp.FileLoadByte("Document", "log.html");
                return new ErrorAttachmentLog[] { ErrorAttachmentLog.AttachmentWithBinary(bytesFile, "log.html", "text/html") };

            }
            else
            {
                return new ErrorAttachmentLog[] { };
            }

        }



        // Sending Error
        // App is about to send an error report
        static void AppCenterSendingErrorReportHandler(object sender, SendingErrorReportEventArgs e)
        {
            AppCenterLog.Info(LogTag, "Sending error report");
            ErrorReport report = e.Report;
            // Logs the managed exception when present, otherwise the Android thread name; a report
            // with neither gets only the first log line.
            if (report.Exception != null)
            {
                AppCenterLog.Info(LogTag, report.Exception.ToString());
            }
            else if (report.AndroidDetails != null)
            {
                AppCenterLog.Info(LogTag, report.AndroidDetails.ThreadName);
            }

            

        }

        // Sended Error
        // App has successfully sent an error report
        static void AppCenterSentErrorReportHandler(object sender, SentErrorReportEventArgs e)
        {
            AppCenterLog.Info(LogTag, "Sent error report");

            ErrorReport report = e.Report;
            if (report.Exception != null)
            {
                AppCenterLog.Info(LogTag, report.Exception.ToString());
            }
            else
            {
                AppCenterLog.Info(LogTag, "No system exception was found");
            }

            // Unlike the sending and failure handlers, this one logs the Android thread name even
            // when an exception was already logged.
            if (report.AndroidDetails != null)
            {
                AppCenterLog.Info(LogTag, report.AndroidDetails.ThreadName);
            }

            
        }

        // Sended Error Failed
        // App has failed to send an error report
        static void AppCenterFailedToSendErrorReportHandler(object sender, FailedToSendErrorReportEventArgs e)
        {
            AppCenterLog.Info(LogTag, "Failed to send error report");

            ErrorReport report = e.Report;
            if (report.Exception != null)
            {
                AppCenterLog.Info(LogTag, report.Exception.ToString());
            }
            else if (report.AndroidDetails != null)
            {
                AppCenterLog.Info(LogTag, report.AndroidDetails.ThreadName);
            }

            // e.Exception describes why sending failed, which is separate from the crash in
            // e.Report; only its presence is logged, not its text.
            if (e.Exception != null)
            {
                AppCenterLog.Info(LogTag, "There is an exception associated with the failure");
                // Exception may have occurred while sending the error report. Be sure to handle this exception in your App.
            }

          
        }

    }
}
