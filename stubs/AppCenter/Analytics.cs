// Stand-in for the analytics service (Microsoft.AppCenter.Analytics): each event is appended to the
// log file of the start-up class instead of being sent.
using System.Collections.Generic;

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            AppCenter.Log("TrackEvent", name, AppCenter.Describe(properties));
        }
    }
}
