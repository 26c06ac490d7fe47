// Stand-in for the crash reporting service (Microsoft.AppCenter.Crashes): errors are appended to the
// log file of the start-up class instead of being sent; the last session counts as crashed when the
// log holds an unhandled crash after that session's start.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.AppCenter.Crashes
{
    public delegate IEnumerable<ErrorAttachmentLog> GetErrorAttachmentsCallback(ErrorReport report);

    public static class Crashes
    {
        /// <summary>
        /// Asked for the attachments of the last session's crash report when Start finds one.
        /// </summary>
        public static GetErrorAttachmentsCallback GetErrorAttachments { get; set; }

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            AppCenter.Log("TrackError", AppCenter.Describe(exception), AppCenter.Describe(properties));
        }

        public static Task<bool> HasCrashedInLastSessionAsync()
        {
            return Task.FromResult(AppCenter.CrashedInLastSession);
        }

        /// <summary>
        /// Logs the last session's crash report with the attachments the app gives for it (name, type, length, text).
        /// </summary>
        internal static void ReportLastCrash()
        {
            var attachments = GetErrorAttachments?.Invoke(new ErrorReport());
            if (attachments == null)
                return;
            foreach (var attachment in attachments)
                AppCenter.Log("ErrorAttachment", attachment.FileName, attachment.ContentType, attachment.Data.Length.ToString(), System.Text.Encoding.UTF8.GetString(attachment.Data));
        }
    }
}
