/*
 * Drives the app through its drawer to the document trays and the My tasks workflows, and checks
 * the screens that Phone.Run returns. Screens are indexed from the end, so the login steps never
 * need counting. task-done commands change tasks on the server between steps, and home, alarm and
 * restart commands exercise the background work. The last test works on an Intent directly and
 * checks that reading a task with GetAndRemoveFrom consumes it.
 */
using System;
using System.Linq;
using Android.Content;
using Mobile4.Droid.Localization;
using Mobile4.Droid.MyTasks;
using Xunit;

namespace Mobile4.Tests
{
    public class TrayAndTaskTests
    {
        private const string Drawer = "menu home";

        /// <summary>
        /// Swaps the user name and the password in the shared login commands. If LogInCommands
        /// lacked the exact text username_editor anna, the user would silently stay unchanged. The
        /// appended back and wait end on the dashboard.
        /// </summary>
        private static string LogIn(string user, string password) =>
            Phone.LogInCommands.Replace("username_editor anna", "username_editor " + user).Replace("Anna#2024", password) + "|back|wait";

        [Fact]
        public void DocumentTraysListTheTraysAndOpenTheirDocumentsButNotForTheSelfRegisteredLicence()
        {
            var screens = Phone.Run(Phone.NewDevice(), LogIn("anna", "Anna#2024"),
                Drawer, "tap recycler_view 2|wait", "tap DocumentTraysFragment_Recycler 1|wait", "back|wait", "tap DocumentTraysFragment_Recycler 2|wait");

            // After login come nine steps: menu, tap, wait, tap, wait, back, wait, tap, wait.
            // Counting back, ^7 is the wait after opening Document trays and ^5 the wait after
            // opening its second row.
            string trays = screens[^7];
            Assert.StartsWith("== DashboardActivity: Document trays", trays);
            Assert.True(trays.IndexOf("\"Inbox\"") < trays.IndexOf("\"Scans\"") && trays.IndexOf("\"Scans\"") < trays.IndexOf("\"Unsorted\""));
            Assert.StartsWith("== ResultListActivity: Scans", screens[^5]);
            Assert.Contains("Document_Name TextView \"letter_0815\"", screens[^5]);
            Assert.StartsWith("== ResultListActivity: Unsorted", screens[^1]);
            // The empty-tray toast shows on the tap screen, yet the list still opens after the
            // wait.
            Assert.Contains("toast: " + StringResources.document_tray_empty, screens[^2]);

            var tom = Phone.Run(Phone.NewDevice(), LogIn("tom", "Tom#2024"), Drawer);
            Assert.Contains("\"Searches\"", tom[^1]);
            Assert.DoesNotContain("\"Document trays\"", tom[^1]);
        }

        [Fact]
        public void MyTasksListsTheWorkflowsOpensTheirTasksInTheViewerAndClosesAWorkflowWhoseTasksAreGone()
        {
            var screens = Phone.Run(Phone.NewDevice(), LogIn("anna", "Anna#2024"),
                Drawer, "tap recycler_view 0|wait", "tap recyclerView_my_tasks 2|wait", "tap rvResultList 0|wait", "back|wait",
                "task-done a1000000-0000-4000-8000-000000000001", "tap rvResultList 2|wait|wait", "button Close|wait",
                "task-done a2000000-0000-4000-8000-000000000001", "task-done a2000000-0000-4000-8000-000000000002",
                "tap recyclerView_my_tasks 1|wait", "swipe refresher 0|wait");

            // The 21 steps after login put the drawer at ^21, the workflows list at ^19 and the
            // Invoice approval list at ^17.
            Assert.Contains("\"My tasks\"", screens[^21]);
            string workflows = screens[^19];
            Assert.StartsWith("== DashboardActivity: My tasks", workflows);
            Assert.True(workflows.IndexOf("\"Received requests\"") < workflows.IndexOf("\"Contract review\"")
                && workflows.IndexOf("\"Contract review\"") < workflows.IndexOf("\"Invoice approval\""));
            Assert.StartsWith("== ResultListActivity: Invoice approval", screens[^17]);
            // Splitting on Card_Layout yields one piece more than there are cards.
            Assert.Equal(3, screens[^17].Split("Card_Layout").Length - 1);
            Assert.StartsWith("== ViewerActivity: Contract Peters Engineering 2024", screens[^15]);
            Assert.Contains("Image PageView bitmap", screens[^15]);
            // The task of Invoice 2024-117, completed elsewhere, then opened: after the error the app removes it and
            // closes the viewer and the list.
            Assert.Contains("-- dialog: Error", screens[^9]);
            Assert.StartsWith("== DashboardActivity: My tasks", screens[^7]);
            // Both tasks of "Contract review" are gone on the server: its list closes silently; refreshed, My Tasks no longer lists it.
            Assert.StartsWith("== DashboardActivity: My tasks", screens[^3]);
            Assert.DoesNotContain("-- dialog", screens[^3]);
            Assert.DoesNotContain("\"Contract review\"", screens[^1]);
            Assert.Contains("\"Invoice approval\"", screens[^1]);
        }

        [Fact]
        public void PollingUpdatesTheTaskCountAndBadgeAndTheBackgroundAlarmIsSetRunsItsReceiverAndIsCancelled()
        {
            // The variable is set for the whole process, and finally clears it so later tests
            // start without it.
            Environment.SetEnvironmentVariable("ANDROID_MANUFACTURER", "samsung");
            try
            {
                // The app polls every 10 s of real time; eleven waits (each at least a second) span a poll.
                var screens = Phone.Run(Phone.NewDevice(), LogIn("anna", "Anna#2024"),
                    "task-done a1000000-0000-4000-8000-000000000001", string.Join("|", Enumerable.Repeat("wait", 11)), Drawer,
                    "home", "task-done a1000000-0000-4000-8000-000000000002", "alarm", "restart");

                // ^18 is the last login screen, before any task is completed. The 17 steps after
                // it are task-done, eleven waits, menu, home, task-done, alarm and restart.
                Assert.Contains("badge: 7", screens[^18]);
                Assert.Contains("counterText TextView \"6\"", screens[^5]);
                Assert.Contains("badge: 6", screens[^5]);
                // Sending the app home (^4) sets a repeating wake-up alarm every 3600000 ms, one
                // hour, aimed at WorkflowReceiver.
                Assert.Contains("alarm: ElapsedRealtimeWakeup", screens[^4]);
                Assert.Contains("every 3600000 -> PendingIntent{Broadcast: Intent { cmp=mobile4.droid/Mobile4.Droid.MyTasks.WorkflowReceiver }}", screens[^4]);
                // In the background the app leaves the badge; the alarm's receiver runs in a process of its own (":remote")
                // and its badge shows here.
                Assert.Contains("badge: 6", screens[^3]);
                Assert.Contains("badge: 5", screens[^2]);
                // After the restart the alarm is no longer listed, because it has been cancelled.
                Assert.DoesNotContain("alarm:", screens[^1]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ANDROID_MANUFACTURER", null);
            }
        }

        [Fact]
        public void ATaskReadFromAnIntentIsRemovedFromTheIntent()
        {
            var intent = new Intent();
            new WorkflowTaskParameters("workflow", "instance", "task").SaveTo(intent);

            // GetAndRemoveFrom returns the saved parameters and strips them from the Intent, so a
            // second read with GetFrom finds nothing.
            Assert.Equal("task", WorkflowTaskParameters.GetAndRemoveFrom(intent).workflowTaskId);
            Assert.Null(WorkflowTaskParameters.GetFrom(intent));
        }
    }
}
