/*
 * Stores a short device and connection summary in devMessage.txt and later packs it, together with
 * the event buffer file, into AppCenter crash report attachments. LogDevMessageLight writes the
 * summary, and CreateErrorAttachements reads both files from the same Personal folder, resets
 * UILogger's crash flag and deletes only the event buffer, so the summary remains for later
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Text;
using DebugInfoBackend;
using Microsoft.AppCenter.Crashes;
using Mobile4.AccountsList;
using Mobile4.Connect;
using Mobile4.Droid;
using static System.Environment;

namespace Mobile4
{
  public static class DevMessageLogger
  {
    public static void LogDevMessageLight(Dictionary<string, string> analyticsData)
    {
      var dictionary = new Dictionary<string, string>();
      // ExceptionHandler fills the dictionary with OS-specific entries taken from a fresh
      // Exception before the connection details are added.
      ExceptionHandler.SetOsSpecificState(new Exception(), dictionary);
      var connector = Connector.Instance;

      var version = connector.ServiceConnection?.ServiceDescription?.Version;
      if (!string.IsNullOrEmpty(version))
        dictionary["DocuWare version"] = version;

      var serverType = connector.CurrentAccount?.URL is string url ? URLTools.DocuWareServerType(url).ToString() : null;
      if (!string.IsNullOrEmpty(serverType))
        dictionary["Server type"] = serverType;

      dictionary["Current culture"] = CultureInfo.CurrentCulture.Name;

      // Missing analytics flags are recorded as empty strings, so both keys always appear in the
      // file.
      dictionary["Https used"] = analyticsData.ContainsKey("Https used") ? analyticsData["Https used"] : "";

      dictionary["QR code used"] = analyticsData.ContainsKey("QR code used") ? analyticsData["QR code used"] : "";

      string docsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
      string path = Path.Combine(docsPath, "devMessage.txt");

      var devMessageBuffer = new StringBuilder();

      foreach (var key in dictionary.Keys)
      {
        devMessageBuffer.Append(key + ": " + dictionary[key] + "\n");
      }

      // Each entry becomes one "key: value" line, and the file is overwritten on each call.
      File.WriteAllText(path, devMessageBuffer.ToString());
    }

    public static IEnumerable<ErrorAttachmentLog> CreateErrorAttachements(string deviceId)
    {
      //EventLog
      string docsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
      string eventBuffer = Path.Combine(docsPath, "eventBuffer.txt");
      string devMessage = Path.Combine(docsPath, "devMessage.txt");

      string bufferText;
      if (File.Exists(eventBuffer))
      {
        bufferText = File.ReadAllText(eventBuffer);
      }
      else
      {
        bufferText = "File with EventBuffer was not found!";
      }

      // ASCII encoding turns any non-ASCII character of the buffer into '?'.
      byte[] file = Encoding.ASCII.GetBytes(bufferText);

      string devMessageText;
      if (File.Exists(devMessage))
      {
        devMessageText = File.ReadAllText(devMessage);
      }
      else
      {
        // Without a stored summary, the device id is sent as the text of the second attachment.
        devMessageText = deviceId;
      }

      UILogger.Instance.DidAppCrash = false;

      if (File.Exists(eventBuffer))
      {
        File.Delete(eventBuffer);
      }

      return new [] {
        ErrorAttachmentLog.AttachmentWithBinary(file, "EventLog.txt", "Text/txt"),
        ErrorAttachmentLog.AttachmentWithText(devMessageText, "devMessage.txt")
      };
    }
  }
}
