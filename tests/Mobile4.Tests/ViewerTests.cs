/*
 * End-to-end tests of the viewer that start the host program through Phone.Run and assert on the
 * text of the screens it prints, on files it leaves in the device folder, and on the shared PDF's
 * text. Every test starts from a copy of one device on which the login has already run, so a
 * test's changes to preferences, database or files never reach another test. Run reduces the
 * printed screens to the first screen plus the final screen of each command string, so a test can
 * index results with ^n from the end. RunWithServerData changes the server replacement's data
 * through an environment variable that the started process inherits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using DocuWare.Services.Http.Client;
using Mobile4.Droid.Localization;
using Xunit;

namespace Mobile4.Tests
{
    /// <summary>
    /// The viewer, stamps, decisions, index data, storing a tray document, sharing. Contracts search
    /// results (newest first): 0 Customer record Nordwind (data record), 1 Order 88, 2 Invoice 2024-130, 3 Delivery note
    /// 5532 (two sections), 4 Invoice 2024-117, 5 Contract Peters Engineering 2024.
    /// </summary>
    public class ViewerTests
    {
        /// <summary>
        /// Taps the first saved search on the dashboard, runs it and waits, which gives the
        /// Contracts results in the order listed in the class summary.
        /// </summary>
        private const string ContractsSearch = "tap search_recycler_view 0|wait|menu menu_action|wait";
        /// <summary>
        /// Types the pattern into the first search field before running, which gives more results
        /// than one chunk holds: the viewer test counts 55 and crosses from document 50 to 51.
        /// </summary>
        private const string ArchiveSearch = "tap search_recycler_view 3|wait|type field#0 Letter*|menu menu_action|wait";
        /// <summary>
        /// Confirms a placed stamp or a chosen decision through the viewer's apply action.
        /// </summary>
        private const string Done = "menu apply_stamp_decision_action|wait";

        /// <summary>
        /// Folder of the template device, set on the first call and then reused by all later tests
        /// in this process; tests run one at a time because parallelization is disabled for the
        /// assembly.
        /// </summary>
        private static string loggedIn;

        /// <summary>
        /// Every screen of the latest Run, joined, for assertions on lines such as the share
        /// chooser's that need not appear on the final screen of a command string.
        /// </summary>
        private static string lastOutput;

        /// <summary>A new device on which anna has logged in and sees the dashboard (one login, copied).</summary>
        private static string LoggedInDevice()
        {
            // The template is logged in only once; "back" then "wait" leave it on the dashboard,
            // and its returned screens are not needed.
            if (loggedIn == null)
            {
                loggedIn = Phone.NewDevice();
                Phone.Run(loggedIn, Phone.LogInCommands, "back", "wait");
            }
            // Each caller gets a fresh, empty folder, so File.Copy never meets an existing target.
            string device = Phone.NewDevice();
            foreach (string file in Directory.GetFiles(loggedIn, "*", SearchOption.AllDirectories))
            {
                // Keeps the relative layout, such as data/files, so the copied device looks the
                // same to the program.
                string target = Path.Combine(device, Path.GetRelativePath(loggedIn, file));
                // Nested folders do not exist yet in the new device and must be made before
                // copying into them.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return device;
        }

        /// <summary>Phone.Run, keeping the first screen and the last screen of each command string.</summary>
        private static List<string> Run(string device, params string[] commands)
        {
            // Holds the first screen plus one screen per '|'-separated part, across all command
            // strings.
            var screens = Phone.Run(device, commands);
            lastOutput = string.Join("", screens);
            var ends = new List<string> { screens[0] };
            // Counts parts consumed so far; each string's final screen sits at the running total.
            int at = 0;
            foreach (string command in commands)
            {
                // Example: ContractsSearch has 4 parts and "tap rvResultList 3|wait" has 2, so the
                // indexes taken are 4 and 6 of 7 screens, giving [screens[0], screens[4],
                // screens[6]].
                at += command.Split('|').Length;
                ends.Add(screens[at]);
            }
            return ends;
        }

        /// <summary>The bottom sheet of the viewer, then one of its rows (layout_stamps, layout_share...).</summary>
        private static string Sheet(string row) => "menu stamps_action|wait|tap " + row + "|wait";

        /// <summary>
        /// Takes the one file in the Share folder (Single throws on none or several) and keeps only
        /// the lines that hold the PDF text operator Tj, joined by spaces, so asserts can look for
        /// text shown on the page.
        /// </summary>
        private static string SharedPdfText(string device) =>
            string.Join(" ", File.ReadAllLines(Directory.GetFiles(Path.Combine(device, "data", "files", "Share")).Single()).Where(l => l.Contains(" Tj ")));

        [Fact]
        public void ViewerShowsPagesMovesBetweenSectionsDocumentsAndChunksButNotWithoutTheDisplayRight()
        {
            // Result 3 has two sections; ^3 is the viewer opening it, ^2 after the next section,
            // ^1 after moving to the previous document, which is result 2.
            var screens = Run(LoggedInDevice(), ContractsSearch, "tap rvResultList 3|wait", "tap next_section_button|wait", "tap prev_document_button|wait");
            Assert.StartsWith("== ViewerActivity: Delivery note 5532", screens[^3]);
            Assert.Contains("Image PageView bitmap 120x170", screens[^3]);
            Assert.Contains("sections_counter TextView \"1/2\"", screens[^3]);
            Assert.Contains("sections_counter TextView \"2/2\"", screens[^2]);
            // Counting parts of a split minus one counts occurrences: the second section shows
            // three page images.
            Assert.Equal(3, screens[^2].Split("Image PageView bitmap").Length - 1);
            Assert.StartsWith("== ViewerActivity: Invoice 2024-130", screens[^1]);
            Assert.Contains("documents_counter TextView \"3/6\"", screens[^1]);

            // Document 50 is the last of the first chunk; the next one comes from the second.
            screens = Run(LoggedInDevice(), ArchiveSearch, "tap rvResultList 49|wait", "tap next_document_button|wait");
            // Index 49 is zero-based, so it opens letter 050, the last document of the first
            // chunk.
            Assert.StartsWith("== ViewerActivity: Archive letter 050", screens[^2]);
            Assert.StartsWith("== ViewerActivity: Archive letter 051", screens[^1]);
            Assert.Contains("documents_counter TextView \"51/55\"", screens[^1]);
            Assert.Contains("Image PageView bitmap", screens[^1]);

            // Without the display right the list shows no page images and a tap does not open the viewer (the viewer's own
            // view_right_missing check is not reached from a list: the list checks the same cached right first).
            screens = RunWithServerData(LoggedInDevice(), data => Cabinet(data, "Contracts")["Rights"] = new JsonArray(8, 12, 21),
                ContractsSearch, "tap rvResultList 5|wait");
            // Cabinet Rights is replaced by the three values 8, 12 and 21; after the tap the
            // screen is still the result list.
            Assert.StartsWith("== ResultListActivity: Contracts search", screens[^1]);
            Assert.DoesNotContain("Document_Image ThumbnailView bitmap", screens[^1]);
        }

        /// <summary>
        /// The first run produces eleven screens: ^8 is the stamp sheet, ^7 after picking a stamp,
        /// ^6 after Done, ^5 after the wrong password, ^4 after Close, ^3 after the right password.
        /// </summary>
        [Fact]
        public void StampsArePlacedWithTheirFormAndPasswordAndTheServerDocumentHoldsThem()
        {
            string device = LoggedInDevice();
            var screens = Run(device, ContractsSearch, "tap rvResultList 4|wait", Sheet("layout_stamps"),
                "tap recyclerView 1|wait", Done, "type edit 9999|button OK|wait", "button Close|wait", "type edit 4321|button OK|wait",
                Sheet("layout_share"), "tap recyclerView 1|wait");
            Assert.Contains("result_label TextView \"Confidential\"", screens[^8]);
            Assert.Contains("menu: apply_stamp_decision_action \"Done\"", screens[^7]);
            Assert.Contains("Stamp StampView bitmap", screens[^7]);
            Assert.Contains("android:Message TextView \"" + StringResources.password_stamp_dialog_text + "\"", screens[^6]);
            // A wrong password: the server's 401, then the password is asked for again.
            Assert.Contains("-- dialog: Error", screens[^5]);
            Assert.Contains("android:Message TextView \"" + StringResources.password_stamp_dialog_text + "\"", screens[^4]);
            Assert.Contains("menu: stamps_action", screens[^3]);
            // The stamp's text shows up in the PDF that the share row writes.
            Assert.Contains("Invoice 2024-117 Invoice transport Confidential", SharedPdfText(device));

            // A stamp with a form: its required note left empty keeps the form open; a tap on the second page moves the stamp
            // there; the stamp then closes the viewer.
            device = LoggedInDevice();
            // Twelve screens: ^8 is the stamp's form, ^7 after saving it empty, ^6 after saving
            // the note, ^5 after tapping the second page, ^4 after Done.
            screens = Run(device, ContractsSearch, "tap rvResultList 5|wait", Sheet("layout_stamps"), "tap recyclerView 2|wait",
                "menu menu_action|wait", "type field#0 checked|menu menu_action|wait", "tap Image#1|wait", Done,
                "tap rvResultList 5|wait", Sheet("layout_share"), "tap recyclerView 1|wait");
            Assert.StartsWith("== DialogFieldsActivity: Received", screens[^8]);
            Assert.Contains("error \"" + StringResources.field_empty_error + "\"", screens[^7]);
            // The search is limited to the text after the second page's frame; IndexOf returning
            // -1 would make Substring throw.
            Assert.DoesNotContain("Stamp StampView", screens[^6].Substring(screens[^6].IndexOf("#1 FrameLayout")));
            Assert.Contains("Stamp StampView", screens[^5].Substring(screens[^5].IndexOf("#1 FrameLayout")));
            Assert.StartsWith("== ResultListActivity: Contracts search", screens[^4]);
            Assert.Contains("Contract Peters Engineering 2024 Maintenance contract press line Received with note: checked", SharedPdfText(device));
        }

        [Fact]
        public void ADecisionWithAFormCompletesTheTaskOnTheServerAndRemovesItLocally()
        {
            string device = LoggedInDevice();
            // The first command string opens the home menu, the first dashboard entry and the
            // third task list.
            var screens = Run(device, "menu home|tap recycler_view 0|wait|tap recyclerView_my_tasks 2|wait",
                "tap rvResultList 2|wait", Sheet("layout_decisions"), "tap recyclerView 1|wait",
                "type field#1 12.345|menu menu_action|wait", "type field#1 12.34|menu menu_action|wait", Done,
                "button Close|wait|" + Sheet("layout_decisions") + "|tap recyclerView 1|wait", "type field#0 Duplicate|menu menu_action|wait", Done);
            Assert.StartsWith("== ViewerActivity: Invoice 2024-117", screens[^9]);
            Assert.Contains("result_label TextView \"Reject\"", screens[^8]);
            Assert.StartsWith("== DialogFieldsActivity: Reject", screens[^7]);
            // Three digits after the separator are refused locally before anything is sent; 12.34
            // is then accepted.
            Assert.Contains("error \"Only 2 digits after the decimal separator are allowed.\"", screens[^6]);
            Assert.Contains("menu: apply_stamp_decision_action \"" + StringResources.confirm_button + "\"", screens[^5]);
            // The mandatory reason left empty: the server's message, then the decision can be taken again.
            Assert.Contains("android:Message TextView \"The field Reason must be filled in.\"", screens[^4]);
            Assert.StartsWith("== DialogFieldsActivity: Reject", screens[^3]);
            Assert.StartsWith("== ResultListActivity: Invoice approval", screens[^1]);
            Assert.DoesNotContain("\"Invoice 2024-117\"", screens[^1]);
            // A new start of the program asks the server again: the task is gone there too.
            screens = Run(device, "menu home|tap recycler_view 0|wait|tap recyclerView_my_tasks 2|wait");
            Assert.StartsWith("== ResultListActivity: Invoice approval", screens[^1]);
            // Two cards are left in the task list.
            Assert.Equal(2, screens[^1].Split("Card_Layout").Length - 1);
            Assert.DoesNotContain("\"Invoice 2024-117\"", screens[^1]);
        }

        [Fact]
        public void AUserFieldListsTheUsersOfItsGroupAndThePickedOneIsConfirmed()
        {
            // The first command string ends in the Forward form, so screens[1] is that form, [2]
            // the picker list, [3] the form after a pick.
            var screens = Run(LoggedInDevice(), "menu home|tap recycler_view 0|wait|tap recyclerView_my_tasks 2|wait|tap rvResultList 2|wait|" +
                Sheet("layout_decisions") + "|tap recyclerView 2|wait", "tap selectListButton|wait", "tap SelectListPopupViewRecycler 1|wait",
                "menu menu_action|wait", Done);
            Assert.StartsWith("== DialogFieldsActivity: Forward", screens[1]);
            // Two entries in rows #0 and #1; the tap on row 1 puts the second name into the field.
            Assert.Contains("SelectListItemViewEntry TextView \"anna\"\n    #1 LinearLayout\n      SelectListItemViewEntry TextView \"tom\"", screens[2]);
            Assert.Contains("field TextInputEditText \"tom\"", screens[3]);
            Assert.StartsWith("== ResultListActivity: Invoice approval", screens[^1]);
            Assert.DoesNotContain("\"Invoice 2024-117\"", screens[^1]);
        }

        [Fact]
        public void IndexDataShowsTheValuesSavesThemRenamesTheDocumentAndStaysReadOnlyWithoutTheRight()
        {
            // Saved untouched, then found again: the keywords "maintenance, annual" stay two.
            var screens = Run(LoggedInDevice(), ContractsSearch, "tap rvResultList 5|wait", Sheet("layout_index_data"),
                "menu menu_action|wait|back|wait|back|wait|menu menu_action|wait|tap rvResultList 5|wait|" + Sheet("layout_index_data"),
                "type field#0 |menu menu_action|wait");
            Assert.Contains("field TextInputEditText \"Anna Berger\"", screens[^2]);
            Assert.Contains("chip_date RelativeLayout (disabled)", screens[^2]);
            // Two deleteChip entries mean the saved keywords are still two chips and were not
            // joined into one.
            Assert.Equal(2, screens[^2].Split("deleteChip").Length - 1);
            Assert.Contains("error \"" + StringResources.field_empty_error + "\"", screens[^1]);

            // Renaming through the first field changes the viewer title and, after back, the entry
            // in the result list.
            screens = Run(LoggedInDevice(), ArchiveSearch, "tap rvResultList 0|wait",
                Sheet("layout_index_data"), "type field#0 Letter one|menu menu_action|wait", "back|wait");
            Assert.Contains("field TextInputEditText \"Letter 001\"", screens[^3]);
            Assert.StartsWith("== ViewerActivity: Letter one", screens[^2]);
            Assert.Contains("Document_Field_1 TextView \"Letter one\"", screens[^1]);

            // Personnel grants no index right: the values show, Save stays off.
            screens = Run(LoggedInDevice(), "tap search_recycler_view 2|wait|menu menu_action|wait", "tap rvResultList 0|wait",
                Sheet("layout_index_data"));
            Assert.StartsWith("== DialogFieldsActivity", screens[^1]);
            Assert.Contains("menu: menu_action \"Save\" (disabled)", screens[^1]);

            // Offline, a task document's index data opens from the cache with Save off.
            string device = LoggedInDevice();
            // Opened once online so its index data is cached, then the last command switches the
            // program offline for the next run.
            const string TaskDocument = "menu home|tap recycler_view 0|wait|tap recyclerView_my_tasks 2|wait|tap rvResultList 0|wait";
            Run(device, TaskDocument, Sheet("layout_index_data"), "back|wait|back|wait|back|wait|back|wait|offline");
            // The second run first closes a dialog with Close, then walks the same path offline.
            screens = Run(device, "button Close|" + TaskDocument, Sheet("layout_index_data"));
            Assert.StartsWith("== DialogFieldsActivity", screens[^1]);
            Assert.Contains("snackbar_text TextView \"Offline\"", screens[^1]);
            Assert.Contains("menu: menu_action \"Save\" (disabled)", screens[^1]);
        }

        [Fact]
        public void ATrayDocumentIsStoredWithTheEnteredValuesIntoTheCabinet()
        {
            // Six screens from the end: ^6 is the store sheet, ^5 the store form, ^4 after saving
            // with the first field empty, ^3 the tray list after storing, ^1 the Contracts search
            // for the entered company.
            var screens = Run(LoggedInDevice(), "menu home|tap recycler_view 2|wait|tap DocumentTraysFragment_Recycler 0|wait",
                "tap rvResultList 0|wait", Sheet("layout_store"), "tap recyclerView 0|wait", "type field#0 |menu menu_action|wait",
                "type field#0 Nordwind Trading|type field#1 Eva Klein|menu menu_action|wait",
                "menu home|wait|menu home|tap recycler_view 3|wait", "tap search_recycler_view 0|wait|type field#1 Nordwind Trading|menu menu_action|wait");
            Assert.StartsWith("== ViewerActivity: photo_receipt", screens[^6]);
            Assert.Contains("dialogTv TextView \"Store archive record\"", screens[^6]);
            Assert.StartsWith("== DialogFieldsActivity: Store contract", screens[^5]);
            Assert.Contains("error \"" + StringResources.field_empty_error + "\"", screens[^4]);
            Assert.StartsWith("== ResultListActivity: Inbox", screens[^3]);
            Assert.DoesNotContain("\"photo_receipt\"", screens[^3]);
            // Found under the title that the store dialog's name field (Company) gives it.
            Assert.Contains("Document_Name TextView \"Nordwind Trading\"", screens[^1]);

            // The tray's suggestions fill the store dialog, typed by the fields of the cabinet it stores into.
            screens = Run(LoggedInDevice(), "menu home|tap recycler_view 2|wait|tap DocumentTraysFragment_Recycler 0|wait",
                "tap rvResultList 1|wait", Sheet("layout_store") + "|tap recyclerView 0|wait");
            // The second tray document's suggestion fills the amount field as 99.90.
            Assert.StartsWith("== DialogFieldsActivity: Store contract", screens[^1]);
            Assert.Contains("field TextInputEditText \"99.90\"", screens[^1]);
        }

        [Fact]
        public void DownloadAndShareWriteTheFileAndHandItToTheChooserButNotForADataRecord()
        {
            string device = LoggedInDevice();
            // The first document is a data record; the third has two sections and is shared as a
            // zip, the fourth as a PDF.
            var screens = Run(device, ContractsSearch, "tap rvResultList 0|wait", Sheet("layout_share"), "back|wait|back|wait",
                "tap rvResultList 3|wait", Sheet("layout_share"), "tap recyclerView 0|wait",
                "tap next_document_button|wait", Sheet("layout_share"), "tap recyclerView 2|wait");
            // A data record has no file: Share stays on the first page of the sheet.
            Assert.StartsWith("== ViewerActivity: Customer record Nordwind", screens[^8]);
            Assert.DoesNotContain("text_back TextView \"Share\"", screens[^8]);
            // The chooser lines are printed mid-run, so they are looked up in lastOutput rather
            // than in the returned screens.
            Assert.Contains("share chooser: android.intent.action.SEND application/zip content://mobile4.droid.FileProvider/files/Delivery%20note%205532.zip -> ", lastOutput);
            Assert.Contains("share chooser: android.intent.action.SEND application/pdf content://mobile4.droid.FileProvider/files/Invoice%202024-117.pdf -> ", lastOutput);
            // Only the last shared file is kept.
            Assert.Equal(new[] { "Invoice 2024-117.pdf" }, Directory.GetFiles(Path.Combine(device, "data", "files", "Share")).Select(Path.GetFileName));
        }

        /// <summary>
        /// First organization only; First throws if no cabinet has the name.
        /// </summary>
        private static JsonNode Cabinet(JsonNode data, string name) =>
            data["Organizations"][0]["FileCabinets"].AsArray().First(c => (string)c["Name"] == name);

        /// <summary>
        /// Changes a fresh copy of the server data and starts the program on it; the variable is
        /// read by the started process, which inherits the test process's environment.
        /// </summary>
        private static List<string> RunWithServerData(string device, Action<JsonNode> change, params string[] commands)
        {
            // Read anew each call, so changes from one test never build on another's.
            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "server-data.json")));
            change(data);
            string file = Path.Combine(device, "server-data-changed.json");
            // Written into the device folder, which the test owns.
            File.WriteAllText(file, data.ToJsonString());
            Environment.SetEnvironmentVariable(ServerReplacement.DataFileVariable, file);
            try
            {
                return Run(device, commands);
            }
            finally
            {
                // Cleared even if Run throws, so later tests use the default server data.
                Environment.SetEnvironmentVariable(ServerReplacement.DataFileVariable, null);
            }
        }
    }
}
