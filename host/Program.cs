// The start: boots the app on the Android stand-in as a phone does, then reads commands from standard input,
// one a line, and prints the screen after each (the stand-in's HostConsole does the work; `help` lists them).
// Usage: dotnet run --project host -- [--device DIR]
using System;
using Android.StandIn;

namespace Mobile4.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string device = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--device" && i + 1 < args.Length)
                {
                    device = args[++i];
                }
                else
                {
                    Console.Error.WriteLine("usage: host [--device DIR]");
                    return 2;
                }
            }
            // The device's network switch (offline/online) reaches the document server replacement.
            Android.Net.NetworkState.Changed += (s, e) => DocuWare.Services.Http.Client.ServerReplacement.Online = Android.Net.NetworkState.Online;
            // The identity service stand-in (single sign-on) listens once the app first calls it.
            IdentityService.Service.StartWhenFirstCalled();
            // The analytics and crash reporting stand-in writes its log into the device folder.
            Microsoft.AppCenter.AppCenter.LogFolder = System.IO.Path.GetFullPath(device ?? Android.App.ActivityManagerStandIn.DeviceFolder);
            // The document server replacement keeps its state in the device folder across starts.
            DocuWare.Services.Http.Client.ServerReplacement.DeviceFolder = Microsoft.AppCenter.AppCenter.LogFolder;
            HostConsole.Start(typeof(Mobile4.Droid.Resource).Assembly, device);
            Console.Write(HostConsole.Screen());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // "task-done ID": another user completes the workflow task ID on the document server replacement.
                if (line.StartsWith("task-done ", StringComparison.Ordinal))
                {
                    DocuWare.Services.Http.Client.ServerReplacement.CompleteTask(line.Substring("task-done ".Length).Trim());
                    line = "screen";
                }
                if (!HostConsole.Execute(line, Console.Out))
                {
                    break;
                }
            }
            // The app's own background threads (the database thread, the task poller) end with its process.
            Environment.Exit(0);
            return 0;
        }
    }
}
