using System;
using System.IO;
using Android.App;
using Android.StandIn;
using DocuWare.Services.Http.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mobile4.Tests
{
    /// <summary>
    /// Starts the app on the Android stand-in as the host does (a new device folder, the server replacement's
    /// starting data) and drives it with the host's commands.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        public string Device { get; }

        public Phone(string device = null)
        {
            Device = device ?? Path.Combine(Path.GetTempPath(), "mobile4-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Device);
            ServerReplacement.Reset();
            HostConsole.Start(typeof(Mobile4.Droid.Resource).Assembly, Device);
        }

        /// <summary>Runs host commands, one a line, and returns the screen after the last.</summary>
        public string Do(params string[] commands)
        {
            foreach (var command in commands)
            {
                var output = new StringWriter();
                HostConsole.Execute(command, output);
            }
            return Screen;
        }

        public string Screen => HostConsole.Screen();

        public void Dispose()
        {
            ActivityManagerStandIn.Shutdown();
        }
    }
}
