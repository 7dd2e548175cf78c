// Stand-in of Microsoft.AppCenter, .Analytics and .Crashes (not served here). There is no AppCenter service to
// send to: events and log lines go to the log (System.Diagnostics.Trace), and no crash report is ever pending.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Microsoft.AppCenter
{
    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Warn,
        Error,
        Assert,
        None
    }

    public static class AppCenter
    {
        static readonly Guid installId = Guid.NewGuid();

        public static LogLevel LogLevel { get; set; } = LogLevel.Assert;

        /// <summary>
        /// The app secret is ignored and no service starts; each service's name is only logged,
        /// while AppCenter configures the SDK with the secret and starts the given services.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
            foreach (Type service in services)
                AppCenterLog.Info("AppCenter", "started " + service.Name);
        }

        /// <summary>
        /// The id is new on each run of the process here, while AppCenter keeps one install id for
        /// the installation.
        /// </summary>
        public static Task<Guid?> GetInstallIdAsync() => Task.FromResult<Guid?>(installId);
    }

    public static class AppCenterLog
    {
        public static void Info(string tag, string message) => Write(LogLevel.Info, tag, message);

        public static void Debug(string tag, string message) => Write(LogLevel.Debug, tag, message);

        static void Write(LogLevel level, string tag, string message)
        {
            if (level >= AppCenter.LogLevel)
                Trace.WriteLine(level + " " + tag + ": " + message);
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            string text = name;
            if (properties != null)
                foreach (var p in properties)
                    text += " " + p.Key + "=" + p.Value;
            Trace.WriteLine("Analytics: " + text);
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static event EventHandler<SendingErrorReportEventArgs> SendingErrorReport;
        public static event EventHandler<SentErrorReportEventArgs> SentErrorReport;
        public static event EventHandler<FailedToSendErrorReportEventArgs> FailedToSendErrorReport;

        public static Func<ErrorReport, bool> ShouldProcessErrorReport { get; set; }
        public static Func<bool> ShouldAwaitUserConfirmation { get; set; }
        public static Func<ErrorReport, IEnumerable<ErrorAttachmentLog>> GetErrorAttachments { get; set; }

        /// <summary>
        /// Never a crash here, while AppCenter reports the crash of the previous session when there
        /// was one.
        /// </summary>
        public static Task<bool> HasCrashedInLastSessionAsync() => Task.FromResult(false);

        public static Task<ErrorReport> GetLastSessionCrashReportAsync() => Task.FromResult<ErrorReport>(null);

        public static void NotifyUserConfirmation(UserConfirmation confirmation) =>
            Trace.WriteLine("Crashes: user confirmation " + confirmation);
    }

    public enum UserConfirmation
    {
        DontSend,
        Send,
        AlwaysSend
    }

    public class ErrorReport
    {
        public Exception Exception { get; set; }
        public AndroidErrorDetails AndroidDetails { get; set; }
    }

    public class AndroidErrorDetails
    {
        public string ThreadName { get; set; }
    }

    public class ErrorAttachmentLog
    {
        public static ErrorAttachmentLog AttachmentWithBinary(byte[] data, string fileName, string contentType) =>
            new ErrorAttachmentLog();
    }

    public class SendingErrorReportEventArgs : EventArgs
    {
        public ErrorReport Report { get; set; }
    }

    public class SentErrorReportEventArgs : EventArgs
    {
        public ErrorReport Report { get; set; }
    }

    public class FailedToSendErrorReportEventArgs : EventArgs
    {
        public ErrorReport Report { get; set; }
        public object Exception { get; set; }
    }
}
