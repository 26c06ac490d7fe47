/*
 * Runs searches end to end on copies of one logged-in device and reads document names out of the
 * screen dumps. LoggedInDevice logs in once, keeps that folder in a static field and gives each
 * test its own fresh copy, so tests never share app state. Documents returns the names in screen
 * order, so tests can compare exact lists and first entries. The tests cover search conditions,
 * empty results, task lists, paging, sorting, refresh, view switch, offline use and field
 * validation. The last test calls the fields screen's result handler directly through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Android.App;
using Mobile4.Droid.DialogFields;
using Xunit;

namespace Mobile4.Tests
{
    /// <summary>
    /// Search with a search dialog, Lists, the result list and the offline cache, then the field checks a search
    /// rests on. Searches on the dashboard: 0 Contracts search, 1 Quick search, 2 Personnel
    /// search, 3 Archive search (55 documents; Subject required, Reference masked A-0000).
    /// </summary>
    public class SearchTests
    {
        private const string OpenContractsSearch = "tap search_recycler_view 0|wait";
        private const string OpenArchiveSearch = "tap search_recycler_view 3|wait";
        private const string Search = "menu menu_action|wait";
        /// <summary>
        /// How a screen dump shows the search action while it is disabled; tests assert it to show
        /// that no search can start.
        /// </summary>
        private const string SearchOff = "menu: menu_action \"\" (disabled)";

        /// <summary>
        /// Folder of the first logged-in device; it is never handed out itself, only copied, so
        /// every copy starts from the same state.
        /// </summary>
        private static string loggedInDevice;

        /// <summary>A new device on which anna has logged in and sees the dashboard (one login, copied).</summary>
        private static string LoggedInDevice()
        {
            // Only the first call pays for the login; later calls just copy.
            if (loggedInDevice == null)
            {
                string device = Phone.NewDevice();
                Phone.Run(device, Phone.LogInCommands, "back", "wait");
                loggedInDevice = device;
            }
            string copy = Phone.NewDevice();
            // Copies every file, keeping relative paths. CreateDirectory makes the nested folders
            // first, because File.Copy does not create them.
            foreach (string file in Directory.GetFiles(loggedInDevice, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(copy, Path.GetRelativePath(loggedInDevice, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return copy;
        }

        private static List<string> Documents(string screen)
        {
            var names = new List<string>();
            // Captures the quoted text after each Document_Name TextView, in screen order; the
            // capture ends at the first quote.
            foreach (Match m in Regex.Matches(screen, "Document_Name TextView \"([^\"]*)\""))
            {
                names.Add(m.Groups[1].Value);
            }
            return names;
        }

        [Fact]
        public void SearchListsExactlyTheDocumentsMatchingTheEnteredConditions()
        {
            // Two fields are filled by index; only one document matches both conditions.
            var screens = Phone.Run(LoggedInDevice(), OpenContractsSearch, "type field#1 Peters Engineering|type field#3 100", Search);

            Assert.StartsWith("== ResultListActivity: Contracts search", screens[^1]);
            Assert.Equal(new[] { "Contract Peters Engineering 2024" }, Documents(screens[^1]));

            // A part joined by OR may itself join terms by AND.
            screens = Phone.Run(LoggedInDevice(), OpenContractsSearch, "type field#1 Nordwind* OR Schmidt* AND *Partner", Search);
            Assert.Equal(new[] { "Customer record Nordwind", "Invoice 2024-130" }, Documents(screens[^1]));
        }

        [Fact]
        public void SearchWithoutHitsSaysSoAndStaysOnTheForm()
        {
            var screens = Phone.Run(LoggedInDevice(), OpenContractsSearch, "type field#1 Nobody", Search);

            // The toast shows on a screen between steps, so all screens are joined before looking
            // for it.
            Assert.Contains("toast: No documents were found.", string.Join("", screens));
            Assert.StartsWith("== DialogFieldsActivity: Contracts search", screens[^1]);
        }

        [Fact]
        public void ListsOpensTheDocumentsOfATaskList()
        {
            // Home, then row 1 of the dashboard list, opens the Lists screen; its row 0 is the
            // task list checked below.
            var screens = Phone.Run(LoggedInDevice(), "menu home|tap recycler_view 1|wait", "tap recyclerView_lists 0|wait");

            Assert.Contains("textview_title TextView \"Open invoices\"", screens[3]);
            Assert.StartsWith("== ResultListActivity: Open invoices", screens[^1]);
            Assert.Equal(new[] { "Invoice 2024-117", "Invoice 2024-130" }, Documents(screens[^1]));
        }

        [Fact]
        public void ResultListLoadsMoreSortsBothWaysResetsExpandsRefreshesAndSwitchesView()
        {
            // Sort row 2 is tapped three times to flip the order, row 6 restores the dialog's
            // order, Arrow#0 expands the first item, the swipe refreshes and menuitemView switches
            // the layout.
            var screens = Phone.Run(LoggedInDevice(), OpenArchiveSearch, "type field#0 Letter*", Search,
                "menu menuitemSort|tap rvSortList 2|wait", "menu menuitemSort|tap rvSortList 2|wait", "menu menuitemSort|tap rvSortList 2|wait",
                "menu menuitemSort|tap rvSortList 6|wait", "tap Arrow#0|wait", "swipe swipe_refresh_layout 0|wait", "menu menuitemView|wait");

            // 55 hits: the first chunk of 50 and the next one.
            var loaded = Documents(screens[5]);
            // 55 shows that the second chunk was loaded after the first 50.
            Assert.Equal(55, loaded.Count);
            Assert.Equal("Archive letter 001", loaded[0]);
            Assert.Equal("Archive letter 055", loaded[54]);
            // Reference: descending, ascending, descending, then the dialog's own order again.
            Assert.Equal("Archive letter 055", Documents(screens[8])[0]);
            Assert.Equal("Archive letter 001", Documents(screens[11])[0]);
            Assert.Equal("Archive letter 055", Documents(screens[14])[0]);
            Assert.Equal("Archive letter 001", Documents(screens[17])[0]);
            Assert.Contains("All_Fields", screens[19]);
            // After the pull-to-refresh the list still holds all 55 documents.
            Assert.Equal(55, Documents(screens[21]).Count);
            Assert.Contains("Document_Layout_1x3_1", screens[^1]);
        }

        [Fact]
        public void OfflineOpensCachedDialogsAndListsAndDisablesTheRest()
        {
            string device = LoggedInDevice();
            // Setup run: it opens the contracts search and the task list, then opens the list's
            // first document so that its pages are cached. Finally it goes offline, so the next
            // run works only from cached data.
            Phone.Run(device, OpenContractsSearch, Search, "back|back|menu home|tap recycler_view 1|wait", "tap recyclerView_lists 0|wait|tap rvResultList 0|wait|back|wait", "back|wait|offline");

            // Invoice 2024-130 has no cached pages: nothing opens, and the cached Invoice 2024-117 still does.
            var screens = Phone.Run(device, "button Close", "tap recyclerView_lists 0|wait", "tap rvResultList 1|wait|tap rvResultList 0|wait",
                "back|back|menu home|tap recycler_view 3|wait",
                "tap search_recycler_view 1", "tap search_recycler_view 0|wait");

            Assert.Contains("connection_status_text TextView \"Offline\"", screens[0]);
            Assert.Equal(new[] { "Invoice 2024-117", "Invoice 2024-130" }, Documents(screens[3]));
            // Offline, sorting is still shown but disabled.
            Assert.Contains("menuitemSort \"Sort\" (disabled)", screens[3]);
            Assert.StartsWith("== ResultListActivity", screens[5]);
            Assert.StartsWith("== ViewerActivity: Invoice 2024-117", screens[7]);
            Assert.Contains("Image PageView bitmap", screens[7]);
            // Quick search was never opened: no cached fields, its row is disabled.
            Assert.Matches("#1 layout LinearLayout\\s+icon ImageView image empty_dialog", screens[12]);
            Assert.StartsWith("== DashboardActivity", screens[13]);
            Assert.StartsWith("== DialogFieldsActivity: Contracts search", screens[^1]);
            Assert.Contains("snackbar_text TextView \"Offline\"", screens[^1]);
            Assert.Contains("label TextView \"Company\"", screens[^1]);
            // Cached fields still show, but the search action stays off while offline.
            Assert.Contains(SearchOff, screens[^1]);
        }

        [Fact]
        public void AFailedPullToRefreshLeavesSearchesAndListsOpenToTaps()
        {
            // Appended to a refresh done offline: it closes the error dialog, goes back online and
            // taps the connection status button, so the next steps run online.
            const string failedRefresh = "|wait|button Close|online|tap connection_status_button|wait";
            // A refresh fails offline once on the dashboard and once on the Lists screen. The
            // later steps check that a search and a list still open on tap.
            var screens = Phone.Run(LoggedInDevice(), "wait|offline|swipe searchSwipeRefreshLayout" + failedRefresh, OpenContractsSearch,
                "back|wait|menu home|tap recycler_view 1|wait|offline|swipe refresher" + failedRefresh, "tap recyclerView_lists 0|wait");

            Assert.Contains("-- dialog: Error", screens[4]);
            Assert.StartsWith("== DialogFieldsActivity: Contracts search", screens[10]);
            Assert.StartsWith("== ResultListActivity: Open invoices", screens[^1]);
        }

        [Fact]
        public void RequiredAndMaskedTextFieldsShowTheirErrorsAndKeepSearchOff()
        {
            // The first search runs with nothing typed, which raises the required-field error.
            // B-12 breaks the reference mask, while A-1003 fits it.
            var screens = Phone.Run(LoggedInDevice(), OpenArchiveSearch, Search, "type field#0 Letter*|type field#1 B-12", Search,
                "type field#1 A-1003", Search);

            Assert.Contains("error \"This field must not be empty.\"", screens[3]);
            Assert.Contains(SearchOff, screens[3]);
            Assert.Contains("error \"A reference is A- and four digits.\"", screens[7]);
            Assert.Contains(SearchOff, screens[7]);
            Assert.Equal(new[] { "Archive letter 003" }, Documents(screens[^1]));
        }

        [Fact]
        public void NumberWithTooManyDigitsAndDateTimeMissingAPartShowTheirErrorsAndKeepSearchOff()
        {
            // 12.345 has three decimals, and the empty type clears the field. A time without a
            // date, then a date whose time was removed, each keep the search off.
            var screens = Phone.Run(LoggedInDevice(), OpenContractsSearch, "type field#3 12.345", Search, "type field#3 ",
                "tap chip_time#0|type android:Custom 10:30|button OK", Search,
                "tap chip_date#0|type android:Custom 2024-04-16|button OK|tap button_remove_time#0", Search);

            Assert.Contains("error \"Only 2 digits after the decimal separator are allowed.\"", screens[4]);
            Assert.Contains(SearchOff, screens[4]);
            Assert.Contains("error \"Please pick a date.\"", screens[10]);
            Assert.Contains(SearchOff, screens[10]);
            Assert.Contains("error \"Please pick a time.\"", screens[^1]);
            Assert.Contains(SearchOff, screens[^1]);
        }

        [Fact]
        public void FieldsScreenTakesAnOkResultWithoutData()
        {
            var activity = new DialogFieldsActivity();
            // OnActivityResult is not public, so it is reached through reflection with non-public
            // instance flags.
            var onActivityResult = typeof(DialogFieldsActivity).GetMethod("OnActivityResult", BindingFlags.NonPublic | BindingFlags.Instance);

            // Request code 0, Ok and no data. Invoke wraps anything the method throws in a
            // TargetInvocationException, and Record.Exception returns null when nothing is thrown.
            var exception = Record.Exception(() => onActivityResult.Invoke(activity, new object[] { 0, Result.Ok, null }));

            Assert.Null(exception);
            // Such a result must leave the screen open rather than finishing it.
            Assert.False(activity.IsFinishing);
        }
    }
}
