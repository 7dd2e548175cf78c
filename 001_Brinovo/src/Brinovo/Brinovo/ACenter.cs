/*
 * Wraps App Center analytics and crash reporting behind static calls. Init stores the log tag and
 * the application, installs the crash callbacks, starts the Analytics and Crashes services, and
 * logs the install id and the last session's crash state once those tasks finish. Prepare attaches
 * the three send-event handlers, which only write log lines. When a crash report is pending, the
 * confirmation callback shows an action sheet on the main page and later passes the user's choice
 * back to Crashes, and any log.html in the Document folder rides along as an attachment.
 * Exceptions thrown in the bodies of AddEvent, Prepare and Init are caught and dropped.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;

namespace Brinovo
{
    class ACenter
    {
        /// <summary>
        /// Tag used by every AppCenterLog call in this class; it is assigned by Init.
        /// </summary>
        private static string LogTag;
        /// <summary>
        /// Application whose MainPage hosts the confirmation action sheet; it is assigned by Init.
        /// </summary>
        private static Application gcurrent;
        /// <summary>
        /// Sends a named analytics event with optional string properties. A null dictionary sends
        /// the event without properties, and any failure is swallowed.
        /// </summary>
        public static void AddEvent(string st,Dictionary<string,string> dic)
        {
            try
            {
                if (dic!=null)
                {
                    Analytics.TrackEvent(st, dic);
                } else
                {
                    Analytics.TrackEvent(st, null);
                }
            } catch
            {

            }
        }
        /// <summary>
        /// Each call adds another subscription to the three events, so calling it twice makes every
        /// handler log twice.
        /// </summary>
        public static void Prepare()
        {
            try
            {
                Crashes.SendingErrorReport += AppCenterSendingErrorReportHandler;
                Crashes.SentErrorReport += AppCenterSentErrorReportHandler;
                Crashes.FailedToSendErrorReport += AppCenterFailedToSendErrorReportHandler;
            } catch
            {

            }
        }


        /// <summary>
        /// The three Crashes callbacks are assigned before AppCenter.Start, so they are already in
        /// place when the services begin.
        /// </summary>
        public static void Init(Application cur, string keys, string logtag)
        {
            try
            {
                LogTag = logtag;
                gcurrent = cur;
                // Verbose level lets the Info and Debug messages below reach the log.
                AppCenter.LogLevel = LogLevel.Verbose;
                Crashes.ShouldProcessErrorReport = AppCenterShouldProcess;
                Crashes.ShouldAwaitUserConfirmation = AppCenterConfirmationHandler;
                Crashes.GetErrorAttachments = AppCenterGetErrorAttachments;
                AppCenter.Start(keys, typeof(Analytics), typeof(Crashes));
                // Init does not wait for these tasks. Result is read inside each continuation, so
                // a faulted task throws there, outside this try block.
                AppCenter.GetInstallIdAsync().ContinueWith(installId => AppCenterLog.Info(LogTag, "AppCenter.InstallId=" + installId.Result.ToString()));


                Crashes.HasCrashedInLastSessionAsync().ContinueWith(hasCrashed =>
                  AppCenterLog.Info(LogTag, "Crashes.HasCrashedInLastSession=" + hasCrashed.Result.ToString())
                );

                // With no crash report, Result is null and the ?. chain yields null, which
                // concatenates as an empty string after "=".
                Crashes.GetLastSessionCrashReportAsync().ContinueWith(report =>
                    AppCenterLog.Info(LogTag, "Crashes.LastSessionCrashReport.Exception=" + report.Result?.Exception?.ToString())
                );
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true for every report, so all pending reports go on to the user confirmation
        /// step.
        /// </summary>
        private static bool AppCenterShouldProcess(ErrorReport report)
        {
            AppCenterLog.Info(LogTag, "Determining whether to process error report");
            return true;
        }

        /// <summary>
        /// Returns true at once so Crashes holds the report until NotifyUserConfirmation is called.
        /// The sheet runs on the main thread, and its continuation makes that call once the user
        /// picks a button.
        /// </summary>
        private static bool AppCenterConfirmationHandler()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                gcurrent.MainPage.DisplayActionSheet("Сообщить разработчикам об ошибке?", null, null, "Да", "Да всегда", "Нет")
                    .ContinueWith(arg =>
                    {
                        var option = arg.Result;
                        // "Да" maps to Send and "Да всегда" to AlwaysSend. Every other result,
                        // including "Нет", maps to DontSend.
                        var userConfirmation = option == "Да"
                            ? UserConfirmation.Send
                            : option == "Да всегда"
                                ? UserConfirmation.AlwaysSend
                                : UserConfirmation.DontSend;
                        AppCenterLog.Debug(LogTag, $"User selected confirmation option: \"{option}\"");
                        Crashes.NotifyUserConfirmation(userConfirmation);
                    });
            });
            return true;
        }

        /// <summary>
        /// When log.html exists in the Document folder, its bytes are attached as text/html.
        /// Otherwise an empty array is returned and the report is sent without attachments.
        /// </summary>
        private static IEnumerable<ErrorAttachmentLog> AppCenterGetErrorAttachments(ErrorReport report)
        {
            if (PlatformApp.FileExists("Document", "log.html"))
            {
                var bytes = PlatformApp.FileLoadByte("Document", "log.html");
                var attach = ErrorAttachmentLog.AttachmentWithBinary(bytes, "log.html", "text/html");
                return new[] { attach };
            }
            return new ErrorAttachmentLog[0];
        }

        /// <summary>
        /// Logs the managed exception text when there is one. Otherwise it logs the Android thread
        /// name, if Android details exist.
        /// </summary>
        private static void AppCenterSendingErrorReportHandler(object sender, SendingErrorReportEventArgs e)
        {
            AppCenterLog.Info(LogTag, "Sending error report");
            var report = e.Report;
            if (report.Exception != null)
            {
                AppCenterLog.Info(LogTag, report.Exception.ToString());
            }
            else if (report.AndroidDetails != null)
            {
                AppCenterLog.Info(LogTag, report.AndroidDetails.ThreadName);
            }
        }

        private static void AppCenterSentErrorReportHandler(object sender, SentErrorReportEventArgs e)
        {
            AppCenterLog.Info(LogTag, "Sent error report");
            var report = e.Report;

            if (report.Exception != null)
            {
                AppCenterLog.Info(LogTag, report.Exception.ToString());
            }
            else
            {
                AppCenterLog.Info(LogTag, "No system exception was found");
            }
            // Unlike the sending handler, the thread name is logged whether or not an exception
            // was present.
            if (report.AndroidDetails != null)
            {
                AppCenterLog.Info(LogTag, report.AndroidDetails.ThreadName);
            }
        }

        private static void AppCenterFailedToSendErrorReportHandler(object sender, FailedToSendErrorReportEventArgs e)
        {
            AppCenterLog.Info(LogTag, "Failed to send error report");
            var report = e.Report;

            if (report.Exception != null)
            {
                AppCenterLog.Info(LogTag, report.Exception.ToString());
            }
            else if (report.AndroidDetails != null)
            {
                AppCenterLog.Info(LogTag, report.AndroidDetails.ThreadName);
            }
            // e.Exception belongs to the failed send, not to the crash itself. Only its presence
            // is logged.
            if (e.Exception != null)
            {
                AppCenterLog.Info(LogTag, "There is an exception associated with the failure");
            }
        }
    }
}
