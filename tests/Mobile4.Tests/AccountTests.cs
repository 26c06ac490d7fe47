/*
 * Drives the app through its screens on simulated devices and checks the screens, the stored
 * accounts file and the database file after each step. Two snapshot devices are built once: one
 * where anna has logged in, and one where tom has also been added. Each test then works on its own
 * file copy of a snapshot, so no test changes another's start state. Steps maps a run of
 * '|'-separated commands back to one screen per step, and Header, Accounts and Database pull out
 * the parts the assertions compare.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Android.Content;
using Mobile4.Droid.Accounts;
using Xunit;
using Strings = Mobile4.Droid.Localization.StringResources;

namespace Mobile4.Tests
{
    /// <summary>
    /// Start, accounts and password login, through the screens.
    /// </summary>
    public class AccountTests
    {
        /// <summary>
        /// Opens the add-account flow, switches to manual entry, types the address of the
        /// in-process server and presses Continue; callers append the organization, user and
        /// password commands after the trailing wait.
        /// </summary>
        private const string ToAddress =
            "tap addButton|menu action_single_text|tap manualConnectionTrigger|type error_text_view localhost:5555|" +
            "menu action_single_text|wait";

        /// <summary>
        /// Opens the drawer, then its list of accounts; most tests append a tap on an entry of that
        /// list.
        /// </summary>
        private const string OpenAccounts = "menu home|tap show_accounts_button";

        /// <summary>
        /// Guards the one-time build of the snapshot devices, so tests that ask for them at the
        /// same time build them only once.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Folder of the anna-only snapshot; tests never get this folder itself, only a copy made
        /// by Copy.
        /// </summary>
        private static string oneAccount;
        private static string twoAccounts;

        /// <summary>A copy of a device where anna has logged in and sits on the dashboard.</summary>
        private static string AnnaDevice()
        {
            Build();
            return Copy(oneAccount);
        }

        /// <summary>
        /// A copy of a device with anna and then tom (current, licence type 2; SSL switch on, organization left blank)
        /// logged in.
        /// </summary>
        private static string AnnaAndTomDevice()
        {
            Build();
            return Copy(twoAccounts);
        }

        /// <summary>
        /// Builds both snapshots on one device: the anna state is copied away first, then tom is
        /// added to the same device, which becomes the two-account snapshot.
        /// </summary>
        private static void Build()
        {
            lock (gate)
            {
                // oneAccount is set before twoAccounts, so a non-null twoAccounts means both
                // snapshots are ready.
                if (twoAccounts != null)
                {
                    return;
                }
                string device = Phone.NewDevice();
                Phone.Run(device, Phone.LogInCommands, "back", "wait");
                oneAccount = Copy(device);
                // The Replace slips a tap on the SSL switch in right after the address is typed,
                // before Continue; no organization is typed, so the server picks tom's own
                // organization.
                Phone.Run(device, OpenAccounts + "|tap recycler_view 0", ToAddress.Replace("5555|", "5555|tap connection_security_edit_switch|") +
                    "|type username_editor tom|type password_editor Tom#2024|menu action_single_text|wait", "back|wait");
                twoAccounts = device;
            }
        }

        /// <summary>
        /// Full password login for a new account on the same address as ToAddress, with the
        /// organization typed out.
        /// </summary>
        private static string LogIn(string user, string password) =>
            ToAddress + "|type organization_editor Peters Engineering|type username_editor " + user +
            "|type password_editor " + password + "|menu action_single_text|wait";

        /// <summary>
        /// Copies every file of a device folder into a fresh device, keeping relative paths;
        /// directories holding no files are not recreated, since only files are enumerated.
        /// </summary>
        private static string Copy(string device)
        {
            string copy = Phone.NewDevice();
            foreach (var file in Directory.GetFiles(device, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(copy, Path.GetRelativePath(device, file));
                // Recreates the subfolder of each file first, because File.Copy does not create
                // missing folders.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return copy;
        }

        /// <summary>
        /// Runs the steps (a step may hold several commands split by '|'); returns the first screen, then the
        /// screen after each step.
        /// </summary>
        private static List<string> Steps(string device, params string[] steps)
        {
            // Relies on Phone.Run returning the first screen followed by one screen per single
            // command, counting across all steps.
            var screens = Phone.Run(device, steps);
            var result = new List<string> { screens[0] };
            int index = 0;
            foreach (var step in steps)
            {
                // Jumps to the screen after the last command of this step; for steps "menu home",
                // "tap recycler_view 1|wait" and "home" the kept indexes are 1, 3 and 4.
                index += step.Split('|').Length;
                result.Add(screens[index]);
            }
            return result;
        }

        /// <summary>The drawer header's user name.</summary>
        private static string Header(string screen) =>
            screen.Split('\n').SkipWhile(l => !l.Contains("show_accounts_button")).Skip(1).First().Trim();

        private static string Accounts(string device) => File.ReadAllText(Path.Combine(device, "system", "accounts.json"));

        /// <summary>
        /// The database file is read as text so that tests can look for stored names and values
        /// with Contains.
        /// </summary>
        private static string Database(string device) => File.ReadAllText(Path.Combine(device, "data", "files", "default.realm"));

        /// <summary>
        /// Starts the two-account device: the drawer belongs to tom, the current account, and the
        /// next start opens the section picked before.
        /// </summary>
        [Fact]
        public void StartConnectsAndShowsTheDrawerOfTheCurrentAccountAndItsLastSection()
        {
            string device = AnnaAndTomDevice();
            var screens = Steps(device, "menu home", "tap recycler_view 1|wait", "home");
            Assert.Contains("connection_status_text TextView \"Connected\"", screens[0]);
            Assert.Equal("username TextView \"tom\"", Header(screens[1]));
            // tom's entry uses https because the SSL switch was on, and it holds the organization
            // name although the organization was left blank.
            Assert.Contains("https://localhost:5555|Peters Engineering|tom", Accounts(device));
            foreach (var section in new[] { "My tasks", "Lists", "Searches", "Licenses" })
            {
                Assert.Contains("function TextView \"" + section + "\"", screens[1]);
            }
            Assert.DoesNotContain("Document trays", screens[1]);

            var next = Steps(device, "wait", OpenAccounts);
            // After the earlier tap on the second drawer item and home, the restarted app reopens
            // on the Lists section.
            Assert.StartsWith("== DashboardActivity: Lists", next[1]);
            Assert.Contains("username TextView \"anna\"", next[2]);

            // A fresh device with no account leaves the app entirely on back.
            Assert.StartsWith("== (no activity", Steps(Phone.NewDevice(), "back")[1]);
        }

        /// <summary>
        /// Continue stays disabled for text that is no URL, and a port the server does not listen
        /// on shows the connection error.
        /// </summary>
        [Fact]
        public void ServerAddressNeedsAValidUrlAndShowsAConnectionError()
        {
            var screens = Steps(Phone.NewDevice(),
                "tap addButton|menu action_single_text|tap manualConnectionTrigger|type error_text_view bad url",
                "type error_text_view localhost:5999", "menu action_single_text|wait",
                "button Close|type error_text_view localhost:5555", "menu action_single_text|wait");
            Assert.Contains("\"Continue\" (disabled)", screens[1]);
            Assert.DoesNotContain("(disabled)", screens[2]);
            // Port 5999 is not the server's port, so the connection fails like an unreachable
            // server and the dialog appears.
            Assert.Contains(Strings.cannot_connect_to_the_server, screens[3]);
            Assert.Contains("\"Continue\" (disabled)", screens[3]);
            Assert.StartsWith("== ConnectActivity", screens[5]);
        }

        /// <summary>
        /// Log in stays disabled until a password is typed and again after a failed attempt; a
        /// second login with the same address, organization and user is refused.
        /// </summary>
        [Fact]
        public void PasswordLoginFlagsAWrongPasswordStoresTheAccountAndRefusesItTwice()
        {
            string device = Phone.NewDevice();
            var screens = Steps(device, ToAddress,
                "type organization_editor Peters Engineering|type username_editor anna", "type password_editor wrong",
                "menu action_single_text|wait", "type password_editor Anna#2024", "menu action_single_text|wait",
                LogIn("anna", "Anna#2024"));
            Assert.Contains("\"Log in\" (disabled)", screens[2]);
            Assert.DoesNotContain("(disabled)", screens[3]);
            Assert.Contains(Strings.incorrect_username_password_organization, screens[4]);
            Assert.Contains("\"Log in\" (disabled)", screens[4]);
            Assert.StartsWith("== AccountsActivity", screens[6]);
            Assert.Contains("username TextView \"anna\"", screens[6]);
            Assert.Contains(Strings.account_already_exists, screens[7]);

            // Accounts are stored as scheme, address, organization and user; here the scheme is
            // http because the SSL switch was left off.
            Assert.Contains("http://localhost:5555|Peters Engineering|anna", Accounts(device));
            // The password typed at login must not appear in plain form in the stored accounts.
            Assert.DoesNotContain("Anna#2024", Accounts(device));
            foreach (var item in new[] { "OrganizationWrapper", "\"Contracts\"", "\"Contracts search\"", "WorkflowWrapper" })
            {
                Assert.Contains(item, Database(device));
            }
        }

        /// <summary>
        /// Editing shows the stored address, organization and user prefilled, rejects a wrong
        /// password and reconnects with the right one.
        /// </summary>
        [Fact]
        public void EditingAnAccountGoesThroughPrefilledScreensAndReconnects()
        {
            var screens = Steps(AnnaAndTomDevice(), "wait|" + OpenAccounts + "|tap recycler_view 1",
                "tap background_card#0", "menu action_single_text|wait", "type password_editor wrong",
                "menu action_single_text|wait", "type password_editor Anna#2024|menu action_single_text|wait",
                "back|wait|menu home");
            // Index 2 is the address screen opened from the account card, index 3 the login screen
            // after Continue.
            Assert.Contains("error_text_view TextInputEditText \"localhost:5555\"", screens[2]);
            Assert.Contains("editor_layout TextInputEditText \"Peters Engineering\"", screens[3]);
            Assert.Contains("editor_layout TextInputEditText \"anna\"", screens[3]);
            Assert.Contains(Strings.incorrect_username_password_organization, screens[5]);
            Assert.StartsWith("== AccountsActivity", screens[6]);
            Assert.Equal("username TextView \"anna\"", Header(screens[7]));

            // The user changed to tom, a wrong password, then given up: anna stays stored as she was.
            string device = AnnaDevice();
            Steps(device, "wait|" + OpenAccounts + "|tap recycler_view 0|tap background_card#0|menu action_single_text|wait",
                "type username_editor tom|type password_editor wrong|menu action_single_text|wait|back|back|back|wait");
            // Backing out after the failed login as tom must leave anna's stored entry unchanged.
            Assert.DoesNotContain("|tom", Accounts(device));
            var next = Steps(device, "wait|menu home");
            // The following start must not treat the stored accounts as needing an upgrade.
            Assert.DoesNotContain(Strings.upgrading_accounts, next[0]);
            Assert.Equal("username TextView \"anna\"", Header(next[1]));

            // anna edited into tom, who is stored already: the error, and both stay stored.
            device = AnnaAndTomDevice();
            // The SSL switch is tapped so that the edited address matches tom's https entry; both
            // entries must survive the clash.
            Steps(device, "wait|" + OpenAccounts + "|tap recycler_view 1|tap background_card#0|tap connection_security_edit_switch|" +
                "menu action_single_text|wait|type username_editor tom|type password_editor Tom#2024|menu action_single_text|wait|back|back|back|wait");
            Assert.Contains("|anna", Accounts(device));
            Assert.Contains("|tom", Accounts(device));
        }

        /// <summary>
        /// A swiped account disappears with an undo offer; a second swipe without undo deletes it
        /// from the accounts file and the database.
        /// </summary>
        [Fact]
        public void SwipingAnAccountAwayOffersUndoThenDeletesItAndSwitchesToTheOther()
        {
            string device = AnnaAndTomDevice();
            var screens = Steps(device, "wait|" + OpenAccounts + "|tap recycler_view 1", "swipe accounts_recycler 1",
                "button Undo", "swipe accounts_recycler 1", "back|wait|menu home");
            Assert.Contains(Strings.account_deleted, screens[2]);
            Assert.DoesNotContain("\"tom\"", screens[2]);
            // Undo brings tom back into the list.
            Assert.Contains("username TextView \"tom\"", screens[3]);
            Assert.Equal("username TextView \"anna\"", Header(screens[5]));
            Assert.DoesNotContain("|tom", Accounts(device));
            Assert.DoesNotContain("\"Username\":\"tom\"", Database(device));
        }

        /// <summary>
        /// Unchecking document trays and a dialog hides them from the dashboard; with every tray
        /// hidden, the tray section shows its empty message.
        /// </summary>
        [Fact]
        public void HiddenTraysAndDialogsLeaveTheirSections()
        {
            string device = AnnaDevice();
            var screens = Steps(device, "wait|" + OpenAccounts + "|tap recycler_view 0",
                "tap upload#0|tap upload#1|tap upload#2|tap btn_da_check_upload#2", "back|wait");
            // After the taps, the Inbox tray's checkbox shows as unchecked.
            Assert.Contains("basket TextView \"Inbox\"\n          upload CheckableImageView [ ]", screens[2]);
            Assert.DoesNotContain("\"Contracts search\"", screens[3]);
            Assert.Contains("\"Quick search\"", screens[3]);

            var trays = Steps(device, "wait|menu home|tap recycler_view 2|wait");
            // trays[^1] is the screen after the last step.
            Assert.Contains(Strings.all_hidden_document_trays, trays[^1]);
        }

        /// <summary>
        /// A store dialog preset needs a filled field to be saved, opens with its values, and is
        /// deleted by swipe only after undo is not used and the screen is left.
        /// </summary>
        [Fact]
        public void StoreDialogPresetsAreAddedOpenedAndSwipedAway()
        {
            // add and pick are reused, so a preset can be created inside a single step.
            const string add = "tap fileCabinetDialogLabelMessage#3|wait|wait";
            const string pick = "tap recyclerView 0|wait";
            const string preset = "da_dialog TextView \"Store contract\"";
            string device = AnnaDevice();
            var screens = Steps(device, "wait|" + OpenAccounts + "|tap recycler_view 0", add, pick, "menu menu_action",
                "type field#0 Acme|menu menu_action|wait", add + "|" + pick + "|type field#0 Beta|menu menu_action|wait",
                "tap da_dialog#3|wait|wait", "back", "swipe accounts_recycler 9", "button Undo",
                "swipe accounts_recycler 9", "back|wait");
            Assert.Contains("fileCabinetDialogLabelMessage TextView \"Add\"", screens[1]);
            Assert.Contains("dialogTv TextView \"Store archive record\"", screens[2]);
            Assert.StartsWith("== DialogFieldsActivity: Store contract", screens[3]);
            Assert.Contains(Strings.field_empty_error, screens[4]);
            Assert.Contains("\"Saved store dialogs\"\n      #9 FrameLayout", screens[5]);
            // Split(preset).Length - 1 counts how often the preset text occurs; a text holding it
            // three times splits into four parts.
            Assert.Equal(3, screens[6].Split(preset).Length - 1);
            Assert.Contains("field TextInputEditText \"Beta\"", screens[7]);
            Assert.Contains(Strings.saved_store_dialog_deleted, screens[9]);
            Assert.Equal(3, screens[10].Split(preset).Length - 1);
            Assert.StartsWith("== DashboardActivity", screens[12]);

            var next = Steps(device, "wait|" + OpenAccounts + "|tap recycler_view 0");
            // Reopening shows one preset fewer than before the swipe, so leaving the screen
            // committed the deletion.
            Assert.Equal(2, next[1].Split(preset).Length - 1);

            // A second swipe before the first deletion is committed deletes both.
            Steps(device, "wait|" + OpenAccounts + "|tap recycler_view 0", add + "|" + pick + "|type field#0 Gamma|menu menu_action|wait",
                "swipe accounts_recycler 9|swipe accounts_recycler 9|back|wait");
            // Two swipes in a row, without leaving the screen between them, both take effect:
            // three presets become one.
            Assert.Equal(1, Steps(device, "wait|" + OpenAccounts + "|tap recycler_view 0")[1].Split(preset).Length - 1);
        }

        /// <summary>
        /// Switches accounts from the drawer, then, with the server offline, the status bar stays
        /// on Offline after the server returns until its button reconnects.
        /// </summary>
        [Fact]
        public void SwitchingAccountsFromTheDrawerAndReconnectingFromTheBar()
        {
            var screens = Steps(AnnaAndTomDevice(), "wait|" + OpenAccounts, "tap recycler_view 0|wait|menu home",
                "offline|tap recycler_view 0|wait", "button Close|online", "tap connection_status_button", "wait|menu home",
                "tap recycler_view 0|wait|menu home");
            Assert.Contains("username TextView \"anna\"", screens[1]);
            Assert.Equal("username TextView \"anna\"", Header(screens[2]));
            // The offline command makes every server call fail, so switching to the other account
            // ends with the Log in button.
            Assert.Contains("connection_status_button TextView \"Log in\"", screens[3]);
            // Bringing the server back online does not change the status by itself.
            Assert.Contains("connection_status_text TextView \"Offline\"", screens[4]);
            Assert.Contains("connection_status_text TextView \"Connected\"", screens[5]);
            Assert.Equal("username TextView \"anna\"", Header(screens[6]));
            Assert.Equal("username TextView \"tom\"", Header(screens[7]));
        }

        [Fact]
        public void MigrationBringsTheStoredAccountsIntoTheDatabase()
        {
            // Deleting the database makes the next start move the stored accounts into a new one.
            string device = AnnaAndTomDevice();
            File.Delete(Path.Combine(device, "data", "files", "default.realm"));
            // The start screen already shows the upgrade in progress; with the server offline it
            // ends in the failure dialog, and the accounts file still holds tom.
            var failed = Steps(device, "offline|wait", "button Yes|online");
            Assert.Contains(Strings.upgrading_accounts, failed[0]);
            Assert.Contains(Strings.accounts_upgrade_failed_title, failed[1]);
            Assert.Contains("|tom", Accounts(device));

            // With the server back, the next start runs the upgrade again and fills the database
            // with both users and their data.
            var screens = Steps(device, "wait");
            Assert.Contains(Strings.upgrading_accounts, screens[0]);
            Assert.Contains("\"Contracts search\"", screens[1]);
            Assert.Contains("\"Username\":\"anna\"", Database(device));
            Assert.Contains("\"Username\":\"tom\"", Database(device));
        }

        [Fact]
        public void MigratedPresetsOpenWithTheirSavedValues()
        {
            // Rewrites the first stored account so that it looks like older data: saved presets in
            // targets_v2, a plain password and no encryption flag.
            string device = AnnaDevice();
            File.Delete(Path.Combine(device, "data", "files", "default.realm"));
            string path = Path.Combine(device, "system", "accounts.json");
            JsonNode stored = JsonNode.Parse(File.ReadAllText(path));
            // The third entry shares the second entry's UUID but carries no field values.
            stored[0]["UserData"]["targets_v2"] =
                "[{\"StoreDialog\":{\"UUID\":\"d1a00000-0000-4000-8000-000000000004\",\"Fields\":{\"COMPANY\":{\"FieldValue\":\"Kranz Maschinenbau\"},\"AMOUNT\":{\"FieldValue\":\"880.5\"}}}}," +
                "{\"StoreDialog\":{\"UUID\":\"d1a00000-0000-4000-8000-000000000024\",\"Fields\":{\"SUBJECT\":{\"FieldValue\":\"Audit notes 2024\"}}}}," +
                "{\"StoreDialog\":{\"UUID\":\"d1a00000-0000-4000-8000-000000000024\"}}]";
            // An older version stored the password as typed, without the encryption flag.
            stored[0]["Password"] = "Anna#2024";
            // Without this flag, the stored password is read as plain text.
            stored[0]["UserData"].AsObject().Remove("Encrypt_Update_Key");
            File.WriteAllText(path, stored.ToJsonString());

            // Index 2 is the first preset opened, index 3 the second one after going back.
            var screens = Steps(device, "wait|" + OpenAccounts + "|tap recycler_view 0", "tap da_dialog#2|wait|wait", "back|tap da_dialog#3|wait|wait");
            Assert.StartsWith("== DialogFieldsActivity: Store contract", screens[2]);
            Assert.Contains("field TextInputEditText \"Kranz Maschinenbau\"", screens[2]);
            // The stored "880.5" comes back formatted with two decimals.
            Assert.Contains("field TextInputEditText \"880.50\"", screens[2]);
            Assert.Contains("field TextInputEditText \"Audit notes 2024\"", screens[3]);
            Assert.DoesNotContain("Anna#2024", Accounts(device));
            // After the upgrade, the plain password is gone and the account carries the encryption
            // flag.
            Assert.Contains("\"Encrypt_Update_Key\": \"true\"", Accounts(device));
        }

        /// <summary>
        /// After a restart, both accounts are stored encrypted, and the authenticator service binds
        /// only for the account authenticator action.
        /// </summary>
        [Fact]
        public void AccountsSurviveARestartEncryptedAndTheAuthenticatorAnswersItsAction()
        {
            string device = AnnaAndTomDevice();
            var screens = Steps(device, "restart|wait", OpenAccounts);
            Assert.StartsWith("== DashboardActivity", screens[1]);
            Assert.Contains("username TextView \"anna\"", screens[2]);
            string stored = Accounts(device);
            // The flag count equals the number of accounts, two, so both entries were stored
            // encrypted.
            Assert.Equal(2, stored.Split("\"Encrypt_Update_Key\": \"true\"").Length - 1);
            Assert.DoesNotContain("Tom#2024", stored);

            // Created directly rather than through the app, to check OnBind: an Intent with the
            // authenticator action gets a binder, one with another action gets null.
            var service = new AccountAuthenticatorService();
            Assert.NotNull(service.OnBind(new Intent("android.accounts.AccountAuthenticator")));
            Assert.Null(service.OnBind(new Intent("android.intent.action.VIEW")));
        }
    }
}
