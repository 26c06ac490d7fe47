// Stand-in for the crash reporting service's report attachment (Microsoft.AppCenter.Crashes):
// a named piece of data that goes with a crash report.
using System.Text;

namespace Microsoft.AppCenter.Crashes
{
    public class ErrorAttachmentLog
    {
        internal byte[] Data { get; private set; }
        internal string FileName { get; private set; }
        internal string ContentType { get; private set; }

        public static ErrorAttachmentLog AttachmentWithBinary(byte[] data, string fileName, string contentType)
        {
            return new ErrorAttachmentLog { Data = data ?? new byte[0], FileName = fileName, ContentType = contentType };
        }

        public static ErrorAttachmentLog AttachmentWithText(string text, string fileName)
        {
            return new ErrorAttachmentLog { Data = Encoding.UTF8.GetBytes(text ?? ""), FileName = fileName, ContentType = "text/plain" };
        }
    }
}
