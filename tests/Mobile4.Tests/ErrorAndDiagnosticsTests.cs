/*
 * Tests error handling in two parts: runs of the app against server data changed per test,
 * checking dialogs, offline state, the event and developer files and the analytics log; and direct
 * calls that classify exceptions as ignorable, connection, server, presentable or unexpected and
 * pick the message shown. RunWithServerData writes a changed copy of the server data into the
 * device folder and names it in an environment variable for one run. The classification methods
 * take a callback consulted for some cases; Never answers false so only the built-in rules decide,
 * while e => true shows where the callback can change a result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using DocuWare.Services.Http.Client;
using Mobile4.AccountsList;
using Mobile4.Droid;
using Mobile4.Droid.Localization;
using Mobile4.ErrorHandling;
using Xunit;

namespace Mobile4.Tests
{
    public class ErrorAndDiagnosticsTests
    {
        /// <summary>
        /// Id put in place of the task list's cabinet; the expected error message quotes it.
        /// </summary>
        const string ListCabinetGone = "f1c00000-0000-4000-8000-000000000099";
        /// <summary>
        /// Id of the search dialog whose fields are removed.
        /// </summary>
        const string PersonnelSearch = "d1a00000-0000-4000-8000-000000000011";

        #region jobs through the screens

        [Fact]
        public void LicensesFromTheDrawerShowTheTextsWithTheirCopyrightsAndHomeGoesBack()
        {
            // Drawer item 4 opens the licenses; counting from the end, [^2] is that page and [^1]
            // the screen after home.
            var screens = Phone.Run(Phone.NewDevice(), Phone.LogInCommands, "back", "wait", "menu home", "tap recycler_view 4", "menu home");

            string licenses = screens[^2];
            Assert.StartsWith("== LicensesActivity", licenses);
            Assert.Contains("textview_opensource_license_1 TextView \"Copyright (c) 2007 Morgan Sample-Doe\\n\\nPermission is hereby granted", licenses);
            Assert.Contains("license8 TextView \"Copyright 2017-2018 Taylor Sample & Jordan Example\\n\\nLicensed under the Apache License", licenses);
            Assert.DoesNotContain("[COPYRIGHT]", licenses);
            Assert.StartsWith("== DashboardActivity", screens[^1]);
        }

        [Fact]
        public void AnErrorShowsTheMessageOfItsClassAndCloseDoesWhatFollows()
        {
            // One device folder carries through all four runs, so each later run starts with the
            // account stored by the first.
            string device = Phone.NewDevice();
            // The same account once more: presentable, Close leaves the login screen as it is.
            var screens = Phone.Run(device, Phone.LogInCommands, "back", "wait", "menu home", "tap show_accounts_button", "tap recycler_view 0", "wait",
                Phone.LogInCommands, "button Close");
            // [^2] is the screen with the error dialog, [^1] the one after Close, which leaves the
            // login screen open with no dialog.
            Assert.Contains("android:Message TextView \"" + StringResources.account_already_exists + "\"", screens[^2]);
            Assert.StartsWith("== ConnectActivity", screens[^1]);
            Assert.DoesNotContain("-- dialog", screens[^1]);

            // The password was changed on the server: the 401 is a connection error, the app goes offline.
            screens = RunWithServerData(device, data => data["Organizations"][0]["Users"].AsArray().First(u => (string)u["Name"] == "anna")["Password"] = "Changed#2025",
                "button Close");
            // The server's new password makes this run's reconnect fail with the password message;
            // after Close the app stays offline.
            Assert.Contains("android:Message TextView \"The user name or the password is not correct.\"", screens[0]);
            Assert.Contains("connection_status_text TextView \"Offline\"", screens[^1]);
            Assert.DoesNotContain("-- dialog", screens[^1]);

            // The task list's file cabinet is gone: the 404 with its internal code closes the list.
            screens = RunWithServerData(device, data => TaskList(data)["FileCabinetId"] = ListCabinetGone,
                "menu home", "tap recycler_view 1", "wait", "tap recyclerView_lists 0", "wait", "button Close");
            // Opening the first list fails with the 404 naming the cabinet id, and Close returns
            // to the dashboard.
            Assert.StartsWith("== ResultListActivity: Open invoices", screens[^2]);
            Assert.Contains("android:Message TextView \"The file cabinet " + ListCabinetGone + " is not available.\"", screens[^2]);
            Assert.StartsWith("== DashboardActivity", screens[^1]);

            // A search dialog the server cannot build: its fault (500) is shown under the prefix, Close keeps the screen.
            screens = RunWithServerData(device, data => data["Organizations"][0]["Dialogs"].AsArray().First(d => (string)d["Id"] == PersonnelSearch)["Fields"] = null,
                "menu home", "tap recycler_view 3", "tap search_recycler_view 2", "wait", "button Close");
            // A 500 is shown as the localized prefix followed by the server's message on a new
            // line; Close keeps the dialog screen and nothing crashes.
            Assert.Contains("android:Message TextView \"" + StringResources.server_error_prefix + "\\nObject reference not set", screens[^2]);
            Assert.StartsWith("== DialogFieldsActivity: Personnel search", screens[^1]);
            Assert.DoesNotContain("-- dialog", screens[^1]);
            Assert.DoesNotContain("crash:", screens[^1]);
        }

        [Fact]
        public void EventsAndTheDeveloperMessageAreKeptInTheFilesFolderAndAReportedCrashCarriesThem()
        {
            string device = Phone.NewDevice();
            string files = Path.Combine(device, "data", "files");
            // The analytics log sits at the top of the device folder, the event buffer and
            // developer message under data/files.
            string analytics = Path.Combine(device, "appcenter.log");

            Phone.Run(device, Phone.LogInCommands, "back", "wait");
            // The event buffer holds entries for the actions taken during the login.
            string trail = File.ReadAllText(Path.Combine(files, "eventBuffer.txt"));
            Assert.Contains(": ServerWebAddressEditActivity.ContinueWithActionBarButton;", trail);
            Assert.Contains(": ConnectActivity.LoginWithActionBarButton;", trail);
            // Analytics lines are tab-separated: after a leading field come the kind, the name,
            // then the properties as JSON.
            Assert.Contains("\tTrackEvent\tConnection created\t{\"DW version\":\"704\"", File.ReadAllText(analytics));

            // The next start connects to the account: the login is tracked and the developer message written.
            Phone.Run(device, "wait");
            Assert.Contains("\tTrackEvent\tLogin\t", File.ReadAllText(analytics));
            // The developer message records this run's connection state.
            Assert.Contains("Connection state: Connected\n", File.ReadAllText(Path.Combine(files, "devMessage.txt")));

            // A stamp field of the cabinet is a memo field, a type the app builds no stamp field for: loading the
            // stamps with the result list makes an unexpected error: tracked with the event log, shown, and after
            // Close rethrown: the app crashes.
            var screens = RunWithServerData(device,
                data => data["Organizations"][0]["FileCabinets"][0]["Stamps"].AsArray().First(s => (string)s["Name"] == "Received")["FormFields"][0]["Type"] = "Memo",
                "tap search_recycler_view 0|wait|menu menu_action|wait", "button Close");
            // [^1], after Close, still shows the list, the error dialog and the crash line the
            // output ends with.
            Assert.StartsWith("== ResultListActivity: Contracts search", screens[^1]);
            Assert.Contains("-- dialog: " + StringResources.error, screens[^1]);
            Assert.EndsWith("crash: System.ArgumentException: Called StampFormFieldWrapper.CreateTypedField with StampFormField.DWFieldType that is neither Date, DateTime, Numeric, Decimal, Text nor Keyword.\n", screens[^1]);
            // The last two analytics lines are the tracked error, which carries an event entry for
            // the exception, and then the crash.
            var log = File.ReadAllLines(analytics);
            Assert.Contains("\tTrackError\tSystem.ArgumentException", log[^2]);
            Assert.Contains("0xF0|System.ArgumentException;", log[^2]);
            Assert.Contains("\tCrash\tSystem.ArgumentException", log[^1]);

            // The next start reports the crash with the event buffer and the developer message of the crashed run.
            Phone.Run(device, "wait");
            log = File.ReadAllLines(analytics);
            // The crash report carries both files as attachments, and the event log names the
            // screen where it happened.
            Assert.Contains(log, l => l.Contains("\tErrorAttachment\tEventLog.txt\tText/txt\t") && l.Contains(": ResultListActivity.OnResume;"));
            Assert.Contains(log, l => l.Contains("\tErrorAttachment\tdevMessage.txt\ttext/plain\t") && l.Contains("Support ID: "));
        }

        [Fact]
        public void AnalyticsEventsAreSentOnlyForAReleaseInstall()
        {
            string folder = Phone.NewDevice();
            // The log file name is joined to the new folder; the previous LogFolder is restored in
            // finally so later tests log where they did before.
            string log = Path.Combine(folder, Microsoft.AppCenter.AppCenter.LogFileName);
            string before = Microsoft.AppCenter.AppCenter.LogFolder;
            Microsoft.AppCenter.AppCenter.LogFolder = folder;
            try
            {
                AppCenterAnalytics.IsBetaVersion = true;
                AppCenterAnalytics.TrackEventReleaseOnly("Search");
                // With the beta flag set, nothing is written, not even the file.
                Assert.False(File.Exists(log));

                AppCenterAnalytics.IsBetaVersion = false;
                AppCenterAnalytics.TrackEventReleaseOnly("Search", new Dictionary<string, string> { { "Fields", "2" } });
                // Without it the event is logged with its properties as JSON.
                Assert.EndsWith("\tTrackEvent\tSearch\t{\"Fields\":\"2\"}", File.ReadAllText(log).TrimEnd());
            }
            finally
            {
                Microsoft.AppCenter.AppCenter.LogFolder = before;
            }
        }

        /// <summary>Runs the program on a copy of the server's data changed as given.</summary>
        static List<string> RunWithServerData(string device, Action<JsonNode> change, params string[] commands)
        {
            // Each call starts from server-data.json in the test's base directory, so changes from
            // an earlier call never carry over.
            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "server-data.json")));
            change(data);
            string file = Path.Combine(device, "server-data-changed.json");
            // The changed copy is kept in the device folder, one per device.
            File.WriteAllText(file, data.ToJsonString());
            // Set only around this run and cleared in finally, so later runs use the unchanged
            // data even after a failure.
            Environment.SetEnvironmentVariable(ServerReplacement.DataFileVariable, file);
            try
            {
                return Phone.Run(device, commands);
            }
            finally
            {
                Environment.SetEnvironmentVariable(ServerReplacement.DataFileVariable, null);
            }
        }

        static JsonNode TaskList(JsonNode data)
        {
            // First dialog of the first organization whose Type is 6; First throws if there is
            // none.
            return data["Organizations"][0]["Dialogs"].AsArray().First(d => (int)d["Type"] == 6);
        }

        #endregion

        #region error classification

        /// <summary>
        /// Answers false for every exception, so a true result can come only from the built-in
        /// rules.
        /// </summary>
        static readonly Func<Exception, bool> Never = e => false;

        /// <summary>
        /// Builds an HTTP request error; a negative internal code, the default, gives no server
        /// error body, so Http(404) and Http(404, 0) differ.
        /// </summary>
        static HttpClientRequestException Http(int status, int internalCode = -1, string message = null)
        {
            var error = internalCode < 0 ? null : new Error { StatusCode = status, InternalCode = internalCode, Message = message };
            return new HttpClientRequestException((HttpStatusCode)status, error);
        }

        [Fact]
        public void CancellationsAndDisconnectsAreIgnoredOtherErrorsOnlyIfThePlatformSaysSo()
        {
            Assert.True(new TaskCanceledException().IsIgnorableError(Never));
            Assert.True(new OperationCanceledException().IsIgnorableError(Never));
            Assert.True(new WebException("", WebExceptionStatus.RequestCanceled).IsIgnorableError(Never));
            Assert.True(new DisconnectedException("").IsIgnorableError(Never));
            // An aggregate counts as ignorable here although only one of its two inner exceptions
            // is a cancellation.
            Assert.True(new AggregateException(new OperationCanceledException(), new InvalidOperationException()).IsIgnorableError(Never));

            // A failed connection is not ignorable even when the callback agrees; a 401 is
            // ignorable only when it does.
            Assert.False(new WebException("", WebExceptionStatus.ConnectFailure).IsIgnorableError(e => true));
            Assert.False(Http(401).IsIgnorableError(Never));
            Assert.True(Http(401).IsIgnorableError(e => true));
            // ExceptionHandler.IsIgnorableError given as the callback still rejects a plain
            // InvalidOperationException.
            Assert.False(new InvalidOperationException().IsIgnorableError(ExceptionHandler.IsIgnorableError));
        }

        [Fact]
        public void UnreachableServersUnauthorizedAndEndpointLevel404AreConnectionErrors()
        {
            // Each must be a connection error by the built-in rules alone; Http(404) without a
            // body and Http(404, 0) with internal code zero both count as endpoint-level.
            foreach (var e in new Exception[] { Http(401), Http(404), Http(404, 0), Http(503), Http(504), Http(407), Http(409), Http(429),
                new WebException("", WebExceptionStatus.ConnectFailure), new WebException("", WebExceptionStatus.NameResolutionFailure),
                new WebException("", WebExceptionStatus.Timeout), new ModernHttpClient.CertificateAuthorityException(null) })
            {
                Assert.True(e.IsConnectionError(Never), e.Message);
            }
            // A 404 about a particular object (internal code) is not.
            foreach (var e in new Exception[] { Http(404, 1005), Http(500), Http(400), Http(403), new WebException("", WebExceptionStatus.RequestCanceled) })
            {
                // The callback answers true here, so a false result shows the built-in rules
                // settle these; Http(404, 1005) carries a nonzero internal code.
                Assert.False(e.IsConnectionError(e2 => true), e.Message);
            }
            // For an exception no rule covers, the callback decides.
            Assert.True(new InvalidOperationException().IsConnectionError(e => true));
        }

        [Fact]
        public void FaultsOfTheServerAreServerErrorsAndNotReportedAsCrashes()
        {
            // Each status is a server error by the built-in rules and never presentable, even when
            // the callback would allow it.
            foreach (int status in new[] { 405, 408, 410, 412, 414, 415, 416, 417, 426, 500, 501, 502, 505, 506 })
            {
                Assert.True(Http(status).IsServerError(Never), status.ToString());
                Assert.False(Http(status).IsUserPresentableError(e => true), status.ToString());
            }
            Assert.True(new WebException("", WebExceptionStatus.ServerProtocolViolation).IsServerError(Never));
            foreach (int status in new[] { 400, 401, 404, 503 })
            {
                // These statuses are not server errors even when the callback says yes.
                Assert.False(Http(status).IsServerError(e => true), status.ToString());
            }
            // A wrapped server error is not unwrapped: the platform decides.
            Assert.False(new AggregateException(Http(500)).IsServerError(Never));
        }

        [Fact]
        public void ErrorsTheUserCanActOnArePresentableTheRestAreUnexpected()
        {
            // Statuses, network failures and app exceptions the user is shown directly; Http(200)
            // is included as well.
            foreach (var e in new Exception[] { Http(200), Http(401), Http(402), Http(403), Http(404), Http(406), Http(409), Http(413), Http(422),
                Http(429), Http(503), Http(504), Http(507), new WebException("", WebExceptionStatus.NameResolutionFailure),
                new WebException("", WebExceptionStatus.TrustFailure), new ModernHttpClient.CertificateAuthorityException(null),
                new ObjectGoneException(ObjectGoneExceptionCode.Missing_Document, ""), new UriFormatException(), new InvalidServerNumberFormatException(),
                new NoRightToDisplayException(), new IdSException(""), new DuplicateAccountException(), new Mobile4.WebIntegration.IntegrationURLException("") })
            {
                // The type name is added to the failure message because several entries share an
                // empty message.
                Assert.True(e.IsUserPresentableError(Never), e.GetType().Name + " " + e.Message);
            }
            foreach (var e in new Exception[] { Http(400), Http(411), Http(431), new WebException("", WebExceptionStatus.Pending),
                new WebException("", WebExceptionStatus.MessageLengthLimitExceeded) })
            {
                // These are never presentable, even with a callback that allows everything.
                Assert.False(e.IsUserPresentableError(e2 => true), e.Message);
            }
            Assert.False(new NullReferenceException().IsUserPresentableError(Never));
            // For an exception no rule covers, the callback alone decides.
            Assert.True(new NullReferenceException().IsUserPresentableError(e => true));
        }

        [Fact]
        public void TheServersOwnMessageComesFirstThenTheTextOfTheStatus()
        {
            // With an internal code, the server's own message is used as it is.
            Assert.Equal("The dialog is not available.", ExceptionHelper.GetUserMessage(Http(404, 1005, "The dialog is not available."), true, null));
            // An empty server message falls back to the status text.
            Assert.Equal(StringResources.Http401, ExceptionHelper.GetUserMessage(Http(401, 0, ""), true, null));
            Assert.Equal(StringResources.Http404, ExceptionHelper.GetUserMessage(Http(404), true, null));
            // Even with false, statuses the user can act on get the localized text.
            Assert.Equal(StringResources.Http409, ExceptionHelper.GetUserMessage(Http(409), false, null));
            Assert.Equal(StringResources.Http503, ExceptionHelper.GetUserMessage(Http(503), false, null));
            // Faults only a developer can act on: a general text for the user, the specific one for the report.
            Assert.Equal(StringResources.ServerError, ExceptionHelper.GetUserMessage(Http(500), true, null));
            // false gives the non-localized text meant for reports; true gives the general
            // localized one.
            Assert.Equal(NonLocalizableStrings.Http500, ExceptionHelper.GetUserMessage(Http(500), false, null));
            Assert.Equal(StringResources.CriticalError, ExceptionHelper.GetUserMessage(Http(400), true, null));
            Assert.Equal(NonLocalizableStrings.Http400, ExceptionHelper.GetUserMessage(Http(400), false, null));
            // A status without a text of its own.
            Assert.Equal(StringResources.CriticalError, ExceptionHelper.GetUserMessage(Http(418), true, null));
            // A status without its own text: CriticalError when localized, UnknownError otherwise.
            Assert.Equal(NonLocalizableStrings.UnknownError, ExceptionHelper.GetUserMessage(Http(418), false, null));
        }

        [Fact]
        public void NetworkAndAppErrorsMapToTheirTexts()
        {
            Assert.Equal(StringResources.ConnectFailure, ExceptionHelper.GetUserMessage(new WebException("", WebExceptionStatus.ConnectFailure), true, null));
            Assert.Equal(StringResources.NameResolutionFailure, ExceptionHelper.GetUserMessage(new WebException("", WebExceptionStatus.NameResolutionFailure), true, null));
            Assert.Equal(StringResources.TrustFailure, ExceptionHelper.GetUserMessage(new WebException("", WebExceptionStatus.TrustFailure), true, null));
            // A canceled request maps to a non-localized text even when a localized one is asked
            // for.
            Assert.Equal(NonLocalizableStrings.RequestCanceled, ExceptionHelper.GetUserMessage(new WebException("", WebExceptionStatus.RequestCanceled), true, null));
            Assert.Equal(StringResources.ServerError, ExceptionHelper.GetUserMessage(new WebException("", WebExceptionStatus.ServerProtocolViolation), true, null));
            Assert.Equal(StringResources.InvalidCertificateError, ExceptionHelper.GetUserMessage(new ModernHttpClient.CertificateAuthorityException(null), true, null));
            Assert.Equal(StringResources.object_gone_error, ExceptionHelper.GetUserMessage(new ObjectGoneException(ObjectGoneExceptionCode.Missing_Stamp, "gone"), true, null));
            // A malformed URI gets the same text as a 404.
            Assert.Equal(StringResources.Http404, ExceptionHelper.GetUserMessage(new UriFormatException(), true, null));
            Assert.Equal(StringResources.view_right_missing, ExceptionHelper.GetUserMessage(new NoRightToDisplayException(), true, null));
            Assert.Equal(StringResources.account_already_exists, ExceptionHelper.GetUserMessage(new DuplicateAccountException(), true, null));
            // IdSException passes its own message through.
            Assert.Equal("no such account", ExceptionHelper.GetUserMessage(new IdSException("no such account"), true, null));

            var number = new InvalidServerNumberFormatException { FieldName = "AMOUNT", ServerValue = "12,5x", Precision = 2 };
            // With a precision the message names the field, the precision and the server value in
            // that order; without one a format without the precision is used.
            Assert.Equal(string.Format(StringResources.invalid_number_format_separator, "AMOUNT", 2, "12,5x"), ExceptionHelper.GetUserMessage(number, true, null));
            number.Precision = null;
            Assert.Equal(string.Format(StringResources.invalid_number_format, "AMOUNT", "12,5x"), ExceptionHelper.GetUserMessage(number, true, null));
        }

        [Fact]
        public void OtherErrorsGetThePlatformsTextElseTheirOwnMessageOrTheGeneralOne()
        {
            // Exceptions the helper has no text for go to the callback, here
            // ExceptionHandler.GetUserMessage.
            Assert.Equal(StringResources.TrustFailure, ExceptionHelper.GetUserMessage(new ModernHttpClient.InvalidCertificateException(), true, ExceptionHandler.GetUserMessage));
            Assert.Equal(StringResources.error_account_changed, ExceptionHelper.GetUserMessage(new AccountDataHasChangedException("changed", ""), true, ExceptionHandler.GetUserMessage));
            // That callback falls back to the exception's own message.
            Assert.Equal("Object reference not set", ExceptionHelper.GetUserMessage(new NullReferenceException("Object reference not set"), true, ExceptionHandler.GetUserMessage));
            // A callback returning null leaves the general text: CriticalError when localized,
            // UnknownError otherwise.
            Assert.Equal(StringResources.CriticalError, ExceptionHelper.GetUserMessage(new NullReferenceException(), true, (e, localized) => null));
            Assert.Equal(NonLocalizableStrings.UnknownError, ExceptionHelper.GetUserMessage(new NullReferenceException(), false, (e, localized) => null));
        }

        #endregion
    }
}
