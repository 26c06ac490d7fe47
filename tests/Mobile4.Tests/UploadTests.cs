/*
 * Shares files into the app as another app would, picks a tray for them, and checks the upload
 * dialog, the uploads list and the documents the tray then lists. SharedFile builds each input on
 * disk. Every test logs in first through the fixed LogIn command string and reads its results from
 * the end of the returned screens.
 */
using System;
using System.IO;
using Mobile4.Droid.Localization;
using Xunit;

namespace Mobile4.Tests
{
    public class UploadTests
    {
        private const string LogIn = Phone.LogInCommands + "|back|wait";

        /// <summary>A file of the given size in a folder of its own, as another app shares it.</summary>
        private static string SharedFile(string name, int size)
        {
            // Each file gets a folder named by a fresh GUID, so two tests can share files of the
            // same name without clashing while the file name stays as given.
            string folder = Path.Combine(Path.GetTempPath(), "mobile4-share-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            var bytes = new byte[size];
            // Seeding Random with the size fixes the content for each size, so equal sizes give
            // equal bytes on every run.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void SharedFilesAreUploadedToTheChosenTray()
        {
            string memo = SharedFile("memo.pdf", 3000), scan = SharedFile("site-scan.pdf", 9000), note = SharedFile("note.pdf", 100);
            var screens = Phone.Run(Phone.NewDevice(), LogIn,
                "share " + memo + " " + scan, "tap DocumentTraysFragment_Recycler 0|wait",
                "tap dont_show_again_checkbox|button " + StringResources.stay_button + "|wait",
                "share " + note + "|tap DocumentTraysFragment_Recycler 0|wait");

            // After login come nine steps: share, tap, wait, tap, button, wait, share, tap, wait.
            // ^9 is the tray picker, ^7 the Inbox with the upload dialog, and ^4 the list once
            // Stay is pressed.
            Assert.StartsWith("== DashboardActivity: " + StringResources.upload_to_docuware, screens[^9]);
            Assert.Contains("\"Inbox\"", screens[^9]);
            Assert.StartsWith("== ResultListActivity: Inbox", screens[^7]);
            Assert.Contains("-- dialog: " + StringResources.upload_dialog_title, screens[^7]);
            string done = screens[^4];
            // Uploaded files are listed by name without their .pdf extension.
            Assert.Contains("Document_Name TextView \"memo\"", done);
            Assert.Contains("Document_Name TextView \"site-scan\"", done);
            Assert.DoesNotContain("UploadProgressBar", done);
            Assert.DoesNotContain("notification #", done);
            // The next share goes without the dialog; the tray, queried again, holds the earlier files too.
            string again = screens[^1];
            Assert.DoesNotContain("-- dialog", again);
            Assert.Contains("Document_Name TextView \"note\"", again);
            Assert.Contains("Document_Name TextView \"site-scan\"", again);
        }

        [Fact]
        public void TheUploadsListKeepsARunningUploadWhenASecondShareIsClosedAndDropsItWhenItEnds()
        {
            string report = SharedFile("report.pdf", 40000), memo = SharedFile("memo.pdf", 3000);
            var screens = Phone.Run(Phone.NewDevice(), LogIn, "share " + report + "|tap DocumentTraysFragment_Recycler 0",
                "button " + StringResources.go_back_button + "|share " + memo + "|menu home|launch|menu home|tap recycler_view 4", "wait",
                "menu home|tap recycler_view 2|wait|tap DocumentTraysFragment_Recycler 0|wait");

            // ^7 is the uploads screen, opened while the report still uploads; one wait later (^6)
            // the upload has ended and dropped out of the list.
            Assert.StartsWith("== DashboardActivity: " + StringResources.uploads, screens[^7]);
            Assert.Contains("report.pdf  ", screens[^7]);
            Assert.DoesNotContain("report.pdf  ", screens[^6]);
            Assert.Contains("Document_Name TextView \"report\"", screens[^1]);
            // The memo share was left by going home without choosing a tray, so nothing of it
            // reached the Inbox.
            Assert.DoesNotContain("\"memo\"", screens[^1]);
        }

        [Fact]
        public void AFileCancelledFromItsProgressRowIsNotStoredWhileTheOtherIs()
        {
            // 1 % of the big file takes several blocks of the link: the host's wait ends while it is sent.
            string memo = SharedFile("memo.pdf", 3000), big = SharedFile("big-scan.pdf", 2400000);
            var screens = Phone.Run(Phone.NewDevice(), LogIn,
                "share " + memo + " " + big, "tap DocumentTraysFragment_Recycler 0|wait", "button " + StringResources.stay_button,
                "tap UploadCancelButton|wait");

            // Counting back over share, tap, wait, button, tap and wait, ^3 is the screen right
            // after Stay, while the big file is still being sent.
            string uploading = screens[^3];
            Assert.Contains("UploadProgressBar ProgressBar", uploading);
            Assert.Contains("UploadCancelButton TextView \"" + StringResources.cancel_button + "\"", uploading);
            Assert.Contains("big-scan.pdf | (", uploading);
            string after = screens[^1];
            Assert.StartsWith("== ResultListActivity: Inbox", after);
            Assert.Contains("Document_Name TextView \"memo\"", after);
            Assert.DoesNotContain("big-scan", after);
            Assert.DoesNotContain("-- dialog", after);
        }
    }
}
