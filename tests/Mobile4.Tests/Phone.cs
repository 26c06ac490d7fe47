using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mobile4.Tests
{
    /// <summary>
    /// Runs the program as README's start command does, in a process of its own (a phone's app process: its
    /// singletons and its server replacement start afresh), on a device folder that keeps preferences, accounts,
    /// the database and files from one run to the next, and drives it with the host's commands.
    /// </summary>
    public static class Phone
    {
        public const string LogInCommands =
            "tap addButton|menu action_single_text|tap manualConnectionTrigger|type error_text_view localhost:5555|" +
            "menu action_single_text|wait|type organization_editor Peters Engineering|type username_editor anna|" +
            "type password_editor Anna#2024|menu action_single_text|wait";

        public static string NewDevice()
        {
            string device = Path.Combine(Path.GetTempPath(), "mobile4-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(device);
            return device;
        }

        /// <summary>
        /// Starts the program on the device folder, feeds it the commands (a command may hold several, split by
        /// '|') and quits; returns the screens it printed: the first screen, then one per command.
        /// </summary>
        public static List<string> Run(string device, params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "host.dll"));
            start.ArgumentList.Add("--device");
            start.ArgumentList.Add(device);
            using var process = Process.Start(start);
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            foreach (var command in commands.SelectMany(c => c.Split('|')))
            {
                process.StandardInput.WriteLine(command);
            }
            process.StandardInput.WriteLine("quit");
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(120000), "the program did not end");
            File.WriteAllText(Path.Combine(device, "last-run.txt"), output.Result + errors.Result);
            return output.Result.Split("\n== ").Select((s, i) => i == 0 ? s : "== " + s).ToList();
        }
    }
}
