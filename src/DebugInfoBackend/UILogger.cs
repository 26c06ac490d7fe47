/*
 * Records UI events of a mobile app as compact "milliseconds|ID" entries in a fixed-size ring
 * buffer and, on request, packs them with an encoded developer message into at most 20 key-value
 * pairs. A single shared instance owns the buffer, the app start time used for timestamps, and a
 * MappingTable chosen by the mobile OS that translates between short hex IDs and event names.
 * LogUIEvent feeds the buffer and, unless DidAppCrash is set, also appends a readable line to a
 * text file in the personal folder. GetEventLogAsDict encodes the developer message, trims the
 * oldest event text so the total fits 4940 characters, and hands the result to StoreInDict.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DebugInfoBackend
{
    public class UILogger
    {
        /// <summary>
        /// These values are compared case-sensitively against _mobileOS in CreateMappingTable; only
        /// IOS and ANDROID select a list of UI events.
        /// </summary>
        public const string IOS = "iOS";
        public const string ANDROID = "Android";
        public const string WINDOWS = "Windows";
        public const string MAC = "Mac";
        /// <summary>
        /// Readable log written by LogUIEvent and deleted by ResetLogFile, both resolved against
        /// the user's personal folder.
        /// </summary>
        public const string LOG_FILENAME = "eventBuffer.txt";
        public const string DEVMESSAGE_FILENAME = "devMessage.txt";
        public const string BINARY_ATTACHEMENT_FILENAME = "EventLog.txt";
        // static variable _instance saves the single instance of the class
        // volatile marks it that assignment to the instance is completed, before accessing it  for reducing bugs from locking mechanism
        // lock ensures thread safety
        private static readonly object _lockObj = new object();
        /// <summary>
        /// The static initializer creates this eagerly, so Instance normally returns this object;
        /// the null check in Instance builds one under _lockObj only if the field is null.
        /// </summary>
        private static volatile UILogger _instance = new UILogger();
        /// <summary>
        /// Holds "milliseconds|ID" strings with the oldest at the tail; once full, new events
        /// overwrite the oldest.
        /// </summary>
        private RingBuffer _eventBuffer;
        /// <summary>
        /// Reference point for every event timestamp, fixed when the instance is constructed.
        /// </summary>
        private readonly DateTime _timeAtAppStart;
        /// <summary>
        /// Built in the constructor and rebuilt by SetMobileOS, so IDs are resolved against the
        /// list for the current platform.
        /// </summary>
        private MappingTable _mappingTable;
        /// <summary>
        /// Selects which list CreateMappingTable builds; assigning this field directly does not
        /// rebuild the table, while SetMobileOS does.
        /// </summary>
        public string _mobileOS;
        /// <summary>
        /// When true, LogUIEvent and ResetLogFile skip all file access; the in-memory buffer keeps
        /// recording.
        /// </summary>
        public bool DidAppCrash;

        /// <summary>
        /// Together these give 247 data characters per pair and 4940 in all, the same limit
        /// StoreInDict hard-codes. MergeDevMessageToEventLog trims to this figure, so changing one
        /// side without the other can make StoreInDict throw.
        /// </summary>
        internal readonly int lengthOfKey = 125;
        internal readonly int lengthOfValue = 125;
        internal readonly int maxNumberOfPairs = 20;
        internal readonly int numberOfCharsPerBlock = 13;

        private UILogger()
        {
            // events are stored as {time}|{ID};
            // 247 is the number of characters available per key-value pair (3 of the 125 key characters hold the pair id)
            // 20 is the max number of pairs that can be stored
            // 13 is the number of characters per block
            _eventBuffer = new RingBuffer();
            // Integer arithmetic: 247 * 20 = 4940, and 4940 / 13 gives exactly 380 slots.
            _eventBuffer.InitBuffer((lengthOfKey - 3 + lengthOfValue) * maxNumberOfPairs / numberOfCharsPerBlock);
            _timeAtAppStart = DateTime.Now;
            // Must be set before CreateMappingTable runs, because that method reads it; Android
            // stays the platform until SetMobileOS is called.
            _mobileOS = ANDROID;
            _mappingTable = CreateMappingTable();
        }

        /// <summary>
        /// Double-checked locking: the outer check avoids the lock on every access, and the inner
        /// one stops two threads that both saw null from each creating an instance.
        /// </summary>
        internal static UILogger Instance
        {
            get
            {
                // if there is no instance, create an instance else return the existing instance
                if (_instance == null)
                {
                    lock (_lockObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new UILogger();
                        }
                    }

                }
                return _instance;
            }
        }
        public MappingTable GetMappingTable()
        {
            // Builds the table on demand if it is null; otherwise returns the one built for the
            // current OS.
            if (_mappingTable == null)
            {
                _mappingTable = CreateMappingTable();
            }
            return _mappingTable;
        }

        public RingBuffer GetEventBuffer()
        {
            // Returns the live buffer rather than a copy, so a caller's pushes and pulls change
            // what the logger reports later.
            return _eventBuffer;
        }

        public Dictionary<string, string> GetEventLogAsDict(Dictionary<string, string> devMessageDict)
        {
            // The merged string is at most 4940 characters, so StoreInDict's own length check
            // passes and at most 20 pairs result; an oversized log surfaces as
            // ArgumentOutOfRangeException from the merge.
            string combinedLog = MergeDevMessageToEventLog(devMessageDict);

            return combinedLog.StoreInDict();

        }

        public void SetMobileOS(string mobileOS)
        {
            // Rebuilding here keeps lookups in step with the new platform; entries already in the
            // buffer keep their IDs and are then read against the new table.
            _mobileOS = mobileOS;
            _mappingTable = CreateMappingTable();
        }

        /// <summary>
        /// Encodes only the keys listed below, always in this fixed order, each as "&lt;reserved
        /// id&gt;|&lt;value&gt;;", and ignores every other key in the dictionary. Example:
        /// {"Message": "boom"} gives "0xF1|boom;*", and an empty dictionary gives just "*".
        /// </summary>
        private string EncodeDeveloperMessage(Dictionary<string, string> devMessageDict)
        {
            string devMessageEncoding = "";

            // The reserved IDs come from the table, and CreateMappingTable adds them for every
            // platform, so they still resolve after SetMobileOS.
            if (devMessageDict.TryGetValue("Exception", out string exceptionValue))
            {
                devMessageEncoding +=
                    _mappingTable.getByUIEvent("Exception") + "|" +
                    exceptionValue + ";";
            }

            if (devMessageDict.TryGetValue("Message", out string messageValue))
            {
                devMessageEncoding +=
                    _mappingTable.getByUIEvent("Message") + "|" +
                    messageValue + ";";
            }

            if (devMessageDict.TryGetValue("Current culture", out string currectCultureValue))
            {
                devMessageEncoding +=
                    _mappingTable.getByUIEvent("Current culture") + "|" +
                    currectCultureValue + ";";
            }

            if (devMessageDict.TryGetValue("Region culture", out string regionCultureValue))
            {
                devMessageEncoding +=
                    _mappingTable.getByUIEvent("Region culture") + "|" +
                    regionCultureValue + ";";
            }

            if (devMessageDict.TryGetValue("Support ID", out string supportIdValue))
            {
                devMessageEncoding +=
                    _mappingTable.getByUIEvent("Support ID") + "|" +
                    supportIdValue + ";";
            }

            if (devMessageDict.TryGetValue("DocuWare version", out string docuwareVersionValue))
            {
                devMessageEncoding +=
                    _mappingTable.getByUIEvent("DocuWare version") + "|" +
                    docuwareVersionValue + ";";
            }
            if (devMessageDict.TryGetValue("Server type", out string serverTypeValue))
            {
                devMessageEncoding +=
                    _mappingTable.getByUIEvent("Server type") + "|" +
                    serverTypeValue + ";";
            }
            if (devMessageDict.TryGetValue("Connection state", out string connectionStateValue))
            {
                devMessageEncoding +=
                    _mappingTable.getByUIEvent("Connection state") + "|" +
                    connectionStateValue + ";";
            }
            if (devMessageDict.TryGetValue("Application state", out string applicationStateValue))
            {
                devMessageEncoding +=
                    _mappingTable.getByUIEvent("Application state") + "|" +
                    applicationStateValue + ";";
            }
            if (devMessageDict.TryGetValue("Error.Uri", out string errorUriValue))
            {
                devMessageEncoding +=
                    _mappingTable.getByUIEvent("Error.Uri") + "|" +
                    errorUriValue + ";";
            }

            if (devMessageDict.TryGetValue("Error.InternalCode", out string errorInternalCode))
            {
                devMessageEncoding +=
                    _mappingTable.getByUIEvent("Error.InternalCode") + "|" +
                    errorInternalCode + ";";
            }

            // ending string
            return devMessageEncoding + "*";
        }

        /// <summary>
        /// Puts the developer message first and the buffer contents (oldest first) after it,
        /// dropping characters from the start of the event log when the total would exceed 4940.
        /// </summary>
        private string MergeDevMessageToEventLog(Dictionary<string, string> devMessageDict)
        {
            string devMessageEncoding = EncodeDeveloperMessage(devMessageDict);
            string eventBufferString = _eventBuffer.ToString();

            // Example: a 40-character message and a 4920-character log total 4960, so the
            // Substring start is 40 - (4940 - 4920) = 20, and the log shrinks to 4900 for a total
            // of exactly 4940.
            if ((devMessageEncoding.Length + eventBufferString.Length) > (lengthOfKey - 3 + lengthOfValue) * maxNumberOfPairs)
            {
                eventBufferString = eventBufferString.Substring((devMessageEncoding.Length) - ((lengthOfKey - 3 + lengthOfValue) * maxNumberOfPairs - (eventBufferString.Length)));
                // The cut can land inside an entry, so the first ';'-terminated piece is checked
                // to see whether it still names a known event.
                string foundString = eventBufferString.Substring(0, eventBufferString.IndexOf(";", StringComparison.InvariantCulture));
                // A piece that does not start with '|' still holds some of its time value, so it
                // is split to check the ID part.
                if (foundString.IndexOf("|", StringComparison.InvariantCulture) != 0)
                {

                    string[] result = foundString.Split('|');
                    // result[1] is the ID part; a piece with no '|' at all yields a single element
                    // and is kept as it is.
                    if (result.Length > 1)
                    {
                        // An ID cut short, as in "5|x1A", is not found in the table, so that piece
                        // is dropped.
                        if (UILogger.Instance.GetMappingTable().getByID(result[1]).Length == 0)
                        {
                            // The Substring starts at the ';' itself, so the remaining log begins
                            // with a ';' separator.
                            eventBufferString = eventBufferString.Substring(eventBufferString.IndexOf(";", StringComparison.CurrentCulture));
                        }
                    }
                }
                else
                {
                    // A piece starting with '|' has lost its whole time value, so it is dropped
                    // the same way.
                    eventBufferString = eventBufferString.Substring(eventBufferString.IndexOf(";", StringComparison.CurrentCulture));
                }
            }

            string combinedLog = devMessageEncoding + eventBufferString;

            // This is the last size check before StoreInDict; the exception message embeds the
            // full combined log.
            if (combinedLog.Length > (lengthOfKey - 3 + lengthOfValue) * maxNumberOfPairs)
            {
                throw new ArgumentOutOfRangeException("string: " + combinedLog + "exceeds 4940 characters");
            }

            return combinedLog;
        }

        public void LogUIEvent(DateTime dateOfOccurance, string eventID)
        {

            // The timestamp is whole milliseconds since the instance was created, truncated by
            // integer division: a call 1.5 seconds after start with "0x01" stores "1500|0x01".
            TimeSpan timeDiff = dateOfOccurance - _timeAtAppStart;
            // for event with unknown identifier
            if (eventID.Equals(""))
            {
                // "0xFF" maps to "Unknown EventID" in every table, so the readable log still gets
                // a name.
                eventID = "0xFF";
            }
            string eventAsString = (timeDiff.Ticks / TimeSpan.TicksPerMillisecond) + "|" + eventID;
            // Overwrite mode means logging does not fail on a full buffer; the oldest of the 380
            // entries is discarded instead.
            _eventBuffer.PushDataOverwrite(eventAsString);

            if (!DidAppCrash)
            {
                // for troubleshooting purposes a txt log is stored on disk writable for user analysis human readable
                string toTxt = timeDiff.ToString(@"hh\:mm\:ss\.fff") + ": " + GetMappingTable().getByID(eventID);
                // The readable line uses the elapsed time as hh:mm:ss.fff, where hh is the hours
                // component so whole days are not shown, followed by the event name looked up by
                // ID; an ID not in the table gives an empty name.
                string ps = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string filePath = Path.Combine(ps, LOG_FILENAME);
                // Each call opens, appends to and closes the file, creating it if it does not
                // exist.
                File.AppendAllText(filePath, toTxt + ";\n");
            }
        }
        public void ResetLogFile()
        {
            // Only the readable text file is deleted; the in-memory buffer is untouched.
            if (!DidAppCrash)
            {
                string ps = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string filePath = Path.Combine(ps, LOG_FILENAME);
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
        }

        public string ReadUIEvent()
        {
            // Removes and returns the oldest entry; throws InvalidOperationException when the
            // buffer is empty.
            string eventValue = _eventBuffer.PullData();
            return eventValue;
        }

        public string PeekLastUIEvent()
        {
            // Returns the entry at the tail, which is the oldest one stored, without removing it;
            // throws when the buffer is empty.
            string eventValue = _eventBuffer.FetchData();
            return eventValue;
        }

        /// <summary>
        /// Creates a mapping table which uses "ID" as the key and the actual event as the value
        /// </summary>
        /// <returns>An implementation of <see cref="MappingTable"/>.</returns>
        private MappingTable CreateMappingTable()
        {
            // put throws ArgumentException on a repeated ID or event name, so every entry below,
            // reserved ones included, must be unique within a platform's list.
            MappingTable table = new MappingTable();
            // Equals here is ordinal and case-sensitive; a value matching neither IOS nor ANDROID
            // skips both lists and leaves only the reserved entries added after them.
            if (_mobileOS.Equals(IOS))
            {
                table.put("0x00", "AppDelegate.FinishedLaunching");
                table.put("0x01", "DashboardViewController.ViewDidAppear");
                table.put("0x02", "DashboardViewController.LoginPressed");
                table.put("0x03", "DashboardViewController.ViewDidDisappear");
                table.put("0x04", "DashboardViewController.RowSelected");
                table.put("0x06", "AppDelegate.PerformFetchSuccessful");
                table.put("0x07", "AccountsViewController.ViewDidAppear");
                table.put("0x08", "AccountsViewController.ViewDidDisappear");
                table.put("0x09", "ConnectorHelper.Reconnecting");
                table.put("0x0A", "AccountsViewController.UndoPressed");
                table.put("0x0B", "AccountsViewController.ClosePressed");
                table.put("0x0C", "AccountsViewController.RowSelected");
                table.put("0x0D", "AccountTableViewCell.CollapseExpandPressed");
                table.put("0x0E", "DialogInfoTableViewCell.ShowHideButtonPressed");
                table.put("0x0F", "TrayTableViewCell.ShowHideButtonPressed");
                table.put("0x10", "ResultListItemCell.ExpandCollapsePressed");
                table.put("0x11", "SortOrderMenuTableViewController.RowSelected");
                table.put("0x12", "SortOrderMenuTableViewController.ViewWillAppear");
                table.put("0x13", "SortOrderMenuTableViewController.ViewDidDisappear");
                table.put("0x14", "SortOrderMenuTableViewController.UpdateConnected");
                table.put("0x15", "SortOrderMenuTableViewController.CancelPressed");
                table.put("0x16", "AllResultListItemsViewController.ViewDidAppear");
                table.put("0x17", "AllResultListItemsViewController.ViewDidDisappear");
                table.put("0x18", "AllResultListItemsViewController.UpdateConnected");
                table.put("0x19", "AllResultListItemsViewController.TogglePresentationPressed");
                table.put("0x1A", "AllResultListItemsViewController.ItemSelected");
                table.put("0x1B", "ConnectorHelper.Connecting");
                table.put("0x1C", "ConnectorHelper.Disconnecting");
                table.put("0x1D", "KeyWordsFieldDataSource.HandleDeleteButtonPressedEvent");
                table.put("0x1E", "KeyWordsFieldsCell.DeleteButtonPressed");
                table.put("0x1F", "DialogViewController.ViewDidAppear");
                table.put("0x20", "DialogViewController.ViewWillDisappear");
                table.put("0x21", "DialogViewController.TestDialogIsValid");
                table.put("0x22", "DialogViewController.SavePressed");
                table.put("0x23", "DialogViewController.ContinuePressed");
                table.put("0x24", "DialogViewController.CancelPressed");
                table.put("0x25", "DialogViewController.ClearPressed");
                table.put("0x26", "DialogViewController.NextPressed");
                table.put("0x27", "DialogViewController.PrevPressed");
                table.put("0x28", "DialogViewController.ChangeSignPressed");
                table.put("0x29", "DialogViewController.LoginPressed");
                table.put("0x2A", "DialogViewController.RowSelected");
                table.put("0x2B", "SelectListViewController.ViewDidAppear");
                table.put("0x2C", "SelectListViewController.ViewWillDisappear");
                table.put("0x2D", "SelectListViewController.DonePressed");
                table.put("0x2E", "SelectListViewController.RowSelected");
                table.put("0x2F", "SelectListViewController.SearchButtonClicked");
                table.put("0x30", "SelectListViewController.CancelButtonClicked");
                table.put("0x31", "LoginInstructionViewController.ViewDidLoad");
                table.put("0x32", "LoginViewController.ViewDidAppear");
                table.put("0x33", "LoginViewController.ViewDidDisappear");
                table.put("0x35", "LoginViewController.loginPressed");
                table.put("0x36", "ScanQRCodeViewController.ViewDidAppear");
                table.put("0x37", "ScanQRCodeViewController.ViewDidDisappear");
                table.put("0x38", "ScanQRCodeViewController.connectManuallyPressed");
                table.put("0x39", "SelectStoreDialogViewController.ViewWillAppear");
                table.put("0x3A", "SelectStoreDialogViewController.ViewDidDisappear");
                table.put("0x3B", "SelectStoreDialogViewController.RowSelected");
                table.put("0x3C", "DecisionsViewController.ViewWillAppear");
                table.put("0x3D", "DecisionsViewController.ViewDidDisappear");
                table.put("0x3E", "DecisionsViewController.RowSelected");
                table.put("0x3F", "MenuTableViewController.ViewWillAppear");
                table.put("0x40", "MenuTableViewController.ViewDidDisappear");
                table.put("0x41", "MenuTableViewController.CancelPressed");
                table.put("0x42", "MenuTableViewController.RowSelected");
                table.put("0x43", "MenuViewController.ViewDidLoad");
                table.put("0x44", "MenuViewController.ViewTapped");
                table.put("0x45", "MenuViewController.DidShowViewController");
                table.put("0x46", "StampsViewController.ViewWillAppear");
                table.put("0x47", "StampsViewController.ViewDidDisappear");
                table.put("0x48", "StampsViewController.RowSelected");
                table.put("0x49", "ViewerViewController.ViewDidAppear");
                table.put("0x4A", "ViewerViewController.ViewDidDisappear");
                table.put("0x4B", "ViewerViewController.SwitchStampMode");
                table.put("0x4C", "ViewerViewController.PlaceStamp");
                table.put("0x4D", "ViewerViewController.ApplyDecision");
                table.put("0x4E", "ViewerViewController.PrevDocPressed");
                table.put("0x4F", "ViewerViewController.NextDocPressed");
                table.put("0x50", "ViewerViewController.GoPrevSection");
                table.put("0x51", "ViewerViewController.GoNextSection");
                table.put("0x52", "ViewerViewController.PrevFilePressed");
                table.put("0x53", "ViewerViewController.NextFilePressed");
                table.put("0x54", "AccountsUpgrader.UpgradeAccountsAsync");
                table.put("0x55", "AccountsUpgrader.CancelAction");
                table.put("0x56", "AccountsUpgrader.SkipAction");
                table.put("0x57", "AppDelegate.DidEnterBackground");
                table.put("0x58", "AppDelegate.WillEnterForeground");
                table.put("0x59", "AppDelegate.OnActivated");
                table.put("0x5A", "AppDelegate.StartupAsync");
                table.put("0x5B", "ConnectorHelper.Disconnected");
                table.put("0x5C", "ConnectorHelper.Reconnected");
                table.put("0x5D", "ConnectorHelper.Connected");
                table.put("0x5E", "ConnectorHelper.CancelConnection");
                table.put("0x5F", "AccountsUpgrader.FinishedAlert");
                table.put("0x60", "AccountsUpgrader.KeepAccount");
                table.put("0x61", "AccountsUpgrader.RemoveAccount");
                table.put("0x62", "AccountsUpgrader.ImportSavedStoreDialogFailed");
                table.put("0x63", "ViewerViewController.DownloadAndShare");
                table.put("0x64", "ViewerViewController.DownloadAndShareCancelled");
                table.put("0x65", "DocuWareURLViewController.ViewDidAppear");
                table.put("0x66", "DocuWareURLViewController.ViewDidDisappear");
                table.put("0x67", "DocuWareURLViewController.ContinuePressed");
                table.put("0x68", "DocuWareURLViewController.CheckingConfigCancelPressed");
                table.put("0x69", "IdSLoginViewController.ViewDidAppear");
                table.put("0x6A", "IdSLoginViewController.ViewDidDisappear");
            }
            else if (_mobileOS.Equals(ANDROID))
            {
                table.put("0x00", "BaseActivity.OnResume");
                table.put("0x01", "DashboardActivity.OnResume");
                table.put("0x02", "DashboardActivity.OnStop");
                table.put("0x03", "DashboardActivity.OnOptionsItemSelected");
                table.put("0x04", "DashboardActivity.OnDrawerItemClick");
                table.put("0x05", "DashboardActivity.OnDrawerItemClick.ManageAccounts");
                table.put("0x06", "DashboardActivity.SelectArea");
                table.put("0x07", "DashboardActivity.OnBackPressed");
                table.put("0x08", "AccountsActivity.OnResume");
                table.put("0x09", "AccountsActivity.OnStop");
                table.put("0x0A", "AccountsActivity.OnOptionsItemSelected");
                table.put("0x0B", "AccountsActivity.OnBackPressed");
                table.put("0x0C", "AccountsActivity.OnEditAccountClick");
                table.put("0x0D", "AccountsActivity.OnSavedDialogClick");
                table.put("0x0E", "AccountsActivity.OnIsVisibleClick");
                table.put("0x0F", "AccountsActivity.OnAddClick");
                table.put("0x10", "AccountsActivity.OnListItemSwipe");
                table.put("0x11", "AccountsActivity.OnDismissConfirmed");
                table.put("0x12", "AccountsActivity.OnUndoClick");
                table.put("0x13", "WorkflowReceiver.UpdateWorkflowsAsync");
                table.put("0x14", "ConnectActivity.OnCreate");
                table.put("0x15", "ConnectActivity.OnOptionsItemSelected");
                table.put("0x16", "ConnectActivity.LoginWithActionBarButton");
                table.put("0x17", "ConnectActivity.LoginWithKeyboardEnterButton");
                table.put("0x18", "DialogFieldsActivity.OnResume");
                table.put("0x19", "DialogFieldsActivity.OnStop");
                table.put("0x1A", "DialogFieldsActivity.OnOptionsItemSelected");
                table.put("0x1B", "DialogFieldsActivity.OnSelectListClick");
                table.put("0x1C", "DialogFieldsActivity.OnItemTouched.AbsFieldView");
                table.put("0x1D", "DialogFieldsActivity.OnMenuItemActionClick.Save");
                table.put("0x1E", "DialogFieldsActivity.OnBackPressed");
                table.put("0x1F", "ViewerActivity.applyStampPressed");
                table.put("0x20", "ViewerActivity.stampsActionPressed");
                table.put("0x21", "ViewerActivity.HomeButtonPressed");
                table.put("0x22", "AccountsActivity.HomeButtonPressed");
                table.put("0x23", "ConnectActivity.HomeButtonPressed");
                table.put("0x24", "DashboardActivity.HomeButtonPressed");
                table.put("0x25", "DialogFieldsActivity.HomeButtonPressed");
                table.put("0x26", "LicensesActivity.HomeButtonPressed");
                table.put("0x27", "ResultListActivity.HomeButtonPressed");
                table.put("0x28", "QRScanActivity.HomeButtonPressed");
                table.put("0x29", "StoreDialogsActivity.HomeButtonPressed");
                table.put("0x2B", "LicensesActivity.OnCreate");
                table.put("0x2C", "LicensesActivity.OnOptionsItemSelected");
                table.put("0x2D", "ListsFragment.OnResume");
                table.put("0x2E", "ListsFragment.OnItemClick");
                table.put("0x2F", "MyTasksFragment.OnResume");
                table.put("0x30", "MyTasksFragment.Adapter_ItemClick");
                table.put("0x31", "ResultListActivity.OnResume");
                table.put("0x32", "ResultListActivity.OnOptionsItemSelected");
                table.put("0x33", "ResultListActivity.OnSortListClick");
                table.put("0x34", "ResultListActivity.OnResultItemClick");
                table.put("0x35", "ResultListActivity.OnStop");
                table.put("0x36", "QRScanActivity.OnCreate");
                table.put("0x37", "QRScanActivity.QrCodeScanned");
                table.put("0x38", "QRScanActivity.OnOptionsItemSelected");
                table.put("0x39", "SearchesFragment.OnResume");
                table.put("0x3A", "SearchesFragment.EmptySearchText_Click");
                table.put("0x3B", "SearchesFragment.Adapter_ItemClick");
                table.put("0x3C", "StoreDialogsActivity.OnResume");
                table.put("0x3D", "StoreDialogsActivity.OnOptionsItemSelected");
                table.put("0x3E", "StoreDialogsActivity.Adapter_ItemClick");
                table.put("0x3F", "ViewerActivity.OnResume");
                table.put("0x40", "ViewerActivity.OnPageSelected");
                table.put("0x41", "ViewerActivity.OnOptionsItemSelected");
                table.put("0x42", "ViewerActivity.OnPrevDocumentClick");
                table.put("0x43", "ViewerActivity.OnNextDocumentClick");
                table.put("0x44", "ViewerActivity.OnPrevSectionClick");
                table.put("0x45", "ViewerActivity.OnNextSectionClick");
                table.put("0x46", "ViewerActivity.OnStampItemClick");
                table.put("0x47", "ViewerActivity.OnChangeIndexDataClick");
                table.put("0x48", "ViewerActivity.OnStop");
                table.put("0x49", "ViewerActivity.OnBackPressed");
                table.put("0x50", "MigrationHandler.OnSkipClicked");
                table.put("0x51", "MigrationHandler.OnCancelClicked");
                table.put("0x52", "MigrationHandler.Start");
                table.put("0x53", "MigrationHandler.Finish");
                table.put("0x54", "BaseActivity.OnStop");
                table.put("0x55", "ConnectorHelper.Reconnected");
                table.put("0x56", "ConnectorHelper.Connected");
                table.put("0x57", "ConnectorHelper.Disconnected");
                table.put("0x58", "ConnectorHelper.CancelledConnection");
                table.put("0x59", "DashboardActivity.SelectArea.Licenses");
                table.put("0x5A", "DashboardActivity.SelectArea.MyTasks");
                table.put("0x5B", "DashboardActivity.SelectArea.Lists");
                table.put("0x5C", "DashboardActivity.SelectArea.Searches");
                table.put("0x5D", "DashboardActivity.SelectArea.ManageAccounts");
                table.put("0x5E", "BaseActivity.HomeButtonPressed");
                table.put("0x5F", "ShareActivity.OnCreate");
                table.put("0x60", "QrCodeGuideDisplay.OnCreate");
                table.put("0x61", "QrCodeGuideDisplay.OnOptionsItemSelected");
                table.put("0x62", "QrCodeGuideDisplay.HomeButtonPressed");
                table.put("0x63", "QrCodeGuideDisplay.ContinuePressed");
                table.put("0x64", "QRScanActivity.ManualConnectionRequested");
                table.put("0x65", "ServerWebAddressEditActivity.OnCreate");
                table.put("0x66", "ServerWebAddressEditActivity.OnOptionsItemSelected");
                table.put("0x67", "ServerWebAddressEditActivity.HomeButtonPressed");
                table.put("0x68", "ServerWebAddressEditActivity.ContinueWithActionBarButton");
                table.put("0x69", "ServerWebAddressEditActivity.ContinueWithKeyboardEnterButton");
                table.put("0x6A", "ServerWebAddressEditActivity.ServerConnectionAttemptCancelled");
                table.put("0x6C", "BaseActivity.ActionBarSingleTextButtonPressed");
            }

            // UI event ids from 0xF0 on are reserved for encoding the developer message written when the app crashes
            table.put("0xF0", "Exception");
            table.put("0xF1", "Message");
            table.put("0xF2", "Current culture");
            table.put("0xF3", "Region culture");
            table.put("0xF4", "Support ID");
            table.put("0xF5", "DocuWare version");
            table.put("0xF6", "Server type");
            table.put("0xF7", "Connection state");
            table.put("0xF8", "Application state");
            table.put("0xF9", "Error.Uri");
            table.put("0xFA", "Error.InternalCode");
            // This is the target of the empty-ID substitution in LogUIEvent.
            table.put("0xFF", "Unknown EventID");
            return table;
        }
    }
}
