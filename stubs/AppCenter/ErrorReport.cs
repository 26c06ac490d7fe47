// Stand-in for the crash reporting service's crash report (Microsoft.AppCenter.Crashes): only passed
// to the attachments callback, which does not read it.
namespace Microsoft.AppCenter.Crashes
{
    public class ErrorReport
    {
    }
}
