using System.Collections.Generic;
using Microsoft.AppCenter.Analytics;

namespace Mobile4
{
  /// <summary>
  /// Wrapper class for AppCenter Analytics functionality.<br/>
  /// The sole purpose of this class is to allow to exclude events of beta versions.
  /// </summary>
  public static class AppCenterAnalytics
  {
    /// <summary>
    /// Track app events only if current version is a release one.
    /// </summary>
    /// <param name="name">Event name.</param>
    /// <param name="properties">Event properties.</param>
    public static void TrackEventReleaseOnly(string name, Dictionary<string, string> properties = null)
    {
      if (!IsBetaVersion)
        Microsoft.AppCenter.Analytics.Analytics.TrackEvent(name, properties);
    }

    /// <summary>
    /// Whether the current version is a beta one.
    /// </summary>
    public static bool IsBetaVersion { get; set; } = false;

  }
}
