/*
 * Drives sign-in, sign-out, reconnection and account saving on Android around the shared Connector
 * singleton, and reports each change of connection state through the ConnectedChanged event. One
 * static CancellationTokenSource marks the operation in progress. Each entry point installs its
 * own source and clears the field in its finally block only if the field still holds that source,
 * so a newer operation started meanwhile is left alone. ConnectAsync and ReconnectAsync cancel any
 * running operation and log out before connecting; a 410 answer naming a different server URL
 * makes them try that URL and restore the old one if that fails. After sign-in the account is
 * remembered in default shared preferences, SaveAccount mirrors it into the Realm store, and
 * ImportSavedStoreDialogs fills saved store dialogs from a JSON string during migration.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Android.Content;
using Android.Preferences;
using Java.Security;
using Java.Security.Cert;
using ModernHttpClient;
using NodaTime;
using Realms;
using DocuWare.Services.Http.Client;
using Mobile4.AccountsList;
using Mobile4.Connect;
using Mobile4.ErrorHandling;
using Mobile4.PlatformWrappers;
using DebugInfoBackend;
using Android.Content.PM;
using Android.App;
using System.Globalization;
using Android.OS;

namespace Mobile4.Droid.Connect
{
    public static class ConnectorHelper
    {
        /// <summary>
        /// Compared against DialogWrapper.Type to pick the dialogs that saved values are imported
        /// into.
        /// </summary>
        const int StoreDialogType = 2;

        /// <summary>
        /// Non-null while an operation started here runs. Each operation compares its own source
        /// with this field to learn whether CancelConnection or a newer call has replaced or
        /// cleared it.
        /// </summary>
        static CancellationTokenSource tokenSource;

        public static event ConnectedChangedHandler ConnectedChanged;

        /// <summary>
        /// Connected only when logged in and no operation holds tokenSource, so a logged-in session
        /// that is being replaced reads as connecting.
        /// </summary>
        public static bool IsConnected
        {
            get
            {
                return (Mobile4.Connect.Connector.Instance.IsLoggedIn && tokenSource == null);
            }
        }

        /// <summary>
        /// True from the moment an operation here installs its token source until that operation or
        /// CancelConnection clears it.
        /// </summary>
        public static bool IsConnecting
        {
            get
            {
                return (tokenSource != null);
            }
        }

        /// <summary>
        /// IsConnected needs tokenSource to be null and IsConnecting needs it set, so the two never
        /// hold together; everything else, including logged out with nothing running, is Offline.
        /// </summary>
        public static ConnectionState ConnectionState
        {
            get
            {
                if (IsConnected)
                    return ConnectionState.Connected;
                else if (IsConnecting)
                    return ConnectionState.Connecting;
                return ConnectionState.Offline;
            }
        }

        /// <summary>
        /// For https URLs only, a certificate file stored under the URL's host name is handed to
        /// the native handler to trust, so a self-signed server accepted earlier can be reached
        /// again; with no readable file LoadCertificate returns null and nothing happens.
        /// </summary>
        static void TrustSelfSignedCertificateIfNeeded(string url)
        {
            if (URLTools.IsSecure(url))
            {
                string host = URLTools.Host(url);
                var preExistingCertificate = host.LoadCertificate();
                if (preExistingCertificate != null)
                {
                    var handler = (NativeMessageHandler)Connector.Instance.MessageHandler;
                    handler.TrustCertificate(preExistingCertificate);
                }
            }
        }

        /// <summary>
        /// Ends any running operation and any live session, then signs in to the given account;
        /// with a null account it only logs out. Errors from logout or sign-in reach the caller
        /// after the token source and state event have been settled.
        /// </summary>
        public static async Task ConnectAsync(Account account, Context context)
        {
            // Cancelling first means the older operation finds its source replaced and will not
            // clear the field set next.
            CancelConnection();

            var source = new CancellationTokenSource();
            tokenSource = source;

            // Only a live session is logged out; with nobody logged in the method goes straight to
            // the sign-in.
            if (Connector.Instance.IsLoggedIn)
            {
                // The timer is stopped before logout; SaveAccount starts it again for the new
                // organization when a workflow license is installed.
                TimerTask.Instance.Stop();

                try
                {
                    await Connector.Instance.DisconnectAsync(source.Token);
                }
                catch
                {
                    // A failed logout ends this operation, so its token source is cleared before
                    // the error is passed on.
                    if (source == tokenSource)
                        tokenSource = null;
                    throw;
                }
                finally
                {
                    // These run whether logout succeeded or not, so listeners hear about the state
                    // change even on failure.
                    AppCenterAnalytics.TrackEventReleaseOnly("Logout");
                    UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ConnectorHelper.Disconnected"));
                    ConnectedChanged?.Invoke(ConnectionState);
                }
            }

            if (account != null)
            {
                // Cookies are reset and the time zone cookie added before the first request to the
                // server.
                var handler = (NativeMessageHandler)Connector.Instance.MessageHandler;
                handler.ClearCookies();
                // The device's IANA time zone id from the NodaTime TZDB provider, such as
                // Europe/Berlin, is sent as a cookie for the server host without its port.
                handler.AddCookie("clienttimezone", DateTimeZoneProviders.Tzdb.GetSystemDefault().Id, URLTools.HostWithoutPort(account.URL));
                TrustSelfSignedCertificateIfNeeded(account.URL);

                // Fired while tokenSource is set, so listeners see Connecting.
                ConnectedChanged?.Invoke(ConnectionState);

                // The redirection handler removes itself after the first redirect it reports, so
                // it is added again for each sign-in.
                if (Connector.Instance.MessageHandler is NativeMessageHandler redirectionHandler)
                    redirectionHandler.OnRedirection += NativeMessageHandler_OnRedirection;

                try
                {
                    await Connector.Instance.ConnectAsync(account, source.Token);

                    // The value is discarded; the property is read so that anything it throws is
                    // handled by the catch below as a failed sign-in.
                    var _ = Connector.Instance.ServiceConnection.Organizations;

                    // A server reporting a version below 610 is refused even though sign-in
                    // succeeded; the exception goes through the same catch and finally as any
                    // other failure.
                    if (Connector.Instance.DocuWareVersion < 610)
                    {
                        throw new OldDocuWareException();
                    }

                    // Only a fully accepted sign-in is remembered, using the account the connector
                    // ended up with rather than the argument.
                    StoreCurrentAccount(Connector.Instance.CurrentAccount, context);

                    UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ConnectorHelper.Connected"));
                }
                catch (Exception e)
                {
                    if (e is HttpClientRequestException hcre)
                    {
                        // A 410 response whose HtmlError carries a URL is rebuilt into a server
                        // URL from that host and its http or https scheme; if it differs from the
                        // account's URL ignoring case, the account is switched to it and sign-in
                        // is tried again.
                        if (hcre.StatusCode == System.Net.HttpStatusCode.Gone && hcre.HtmlError != null) //Https DocuWare Server's Url is changed                             
                        {
                            var url = URLTools.ParseUrl(URLTools.Host(hcre.HtmlError), URLTools.IsSecure(hcre.HtmlError));
                            if (!account.URL.Equals(url, StringComparison.InvariantCultureIgnoreCase))
                            {
                                string preservedURL = account.URL;//preserve current url for account in case signing on with "url" fails
                                var acInfo = account.AccountData;
                                acInfo.URL = url;
                                account.Update(acInfo);//redirect with new url
                                try
                                {
                                    // The nested call cancels this call's token source through
                                    // CancelConnection and installs its own, so this call's
                                    // finally finds the field changed and leaves it alone.
                                    await ConnectAsync(account, context);
                                }
                                catch (Exception exc)
                                {
                                    // When the retry fails, the account gets its earlier URL back
                                    // before the retry's error is passed on.
                                    acInfo.URL = preservedURL;
                                    account.Update(acInfo);
                                    throw exc;
                                }
                            }
                            else //an error with the same url
                                throw e;
                        }
                        else
                            throw e;
                    }
                    else
                       throw e;
                }
                finally
                {
                    // Cleared only when no newer operation has replaced this one; the event fires
                    // either way so listeners see the final state.
                    if (source == tokenSource)
                        tokenSource = null;

                    ConnectedChanged?.Invoke(ConnectionState);
                }
            }
            else if (source == tokenSource)
            {
                // Without an account nothing connects, so the operation ends here.
                tokenSource = null;
                ConnectedChanged?.Invoke(ConnectionState);
            }
        }

        /// <summary>
        /// Trusts a stored certificate for the host before asking the connector for the identity
        /// service URL, so the request can reach a self-signed server; the connector's string is
        /// returned unchanged.
        /// </summary>
        public static async Task<string> GetIdentityServiceUrlAsync(Uri host, CancellationToken token)
        {
            TrustSelfSignedCertificateIfNeeded(host.AbsoluteUri);

            string jsonResult = await Connector.Instance.GetIdentityServiceUrlAsync(host, token);
            return jsonResult;
        }

        /// <summary>
        /// Unsubscribes itself first, so each subscription shows at most one toast, then tells the
        /// user on the current activity which host the request went to instead.
        /// </summary>
        static void NativeMessageHandler_OnRedirection(object sender, RedirectionArgs args)
        {
            if (Connector.Instance.MessageHandler is NativeMessageHandler handler)
                handler.OnRedirection -= NativeMessageHandler_OnRedirection;
            (BaseActivity.CurrentActivity as BaseActivity).ShowToastMessage(args.RequestedHost + " was redirected to " + args.RedirectedHost);
        }

        /// <summary>
        /// Writes the signed-in connector account into the Realm store, creating or updating the
        /// record that matches accountToUpdate, refreshes its platform data and remembers it. A
        /// null accountToUpdate means a new account, which is registered with AccountsManager at
        /// the end. On failure the Realm changes are undone where possible before rethrowing.
        /// </summary>
        public static async Task SaveAccount(Account accountToUpdate, bool isMigrating = false)
        {
            // The values saved come from the connector's current account, so a session must exist.
            if (!Mobile4.Connect.Connector.Instance.IsLoggedIn) throw new DisconnectedException("Called ConnectorHelper.SaveAccount while disconnected.");

            RealmAccount editedAccount = null;

            // Unlike ConnectAsync this does not cancel a running operation first; it takes over
            // tokenSource, and a later cancel or connect is noticed through the checks after each
            // await.
            var source = new CancellationTokenSource();
            tokenSource = source;

            List<DialogWrapper> savedStoreDialogs = null;
            OrganizationWrapper previousOrganization = null;
            // accountToUpdate only selects which stored record is meant; the values written come
            // from this connector account.
            Account account = Connector.Instance.CurrentAccount;
            ThreadSafeReference.Object<RealmAccount> realmAccountReference = null;

            // True when an existing account is passed whose data equals the connector's current
            // data by ==; then the Realm record is only looked up, not written.
            bool isReconnectionOrSwitch = accountToUpdate != null && account.AccountData == accountToUpdate.AccountData;
            try
            {
                // Realm objects belong to the thread of their Realm, so the record found or
                // written here is handed out through a ThreadSafeReference and resolved again on
                // the main Realm below.
                await DB.Instance.PerformAsync(_realm =>
                {
                    // Matching runs in memory with IsEqualToAccount over all stored accounts; no
                    // match leaves realmAccount null.
                    RealmAccount realmAccount = _realm.All<RealmAccount>().ToList().FirstOrDefault((RealmAccount acc) => acc.IsEqualToAccount(accountToUpdate));
                    if (!isReconnectionOrSwitch)
                    {
                        // A write is needed when no record exists yet or when the current account
                        // no longer equals accountToUpdate, meaning its details were edited.
                        if (realmAccount == null || (realmAccount != null && !account.IsEqual(accountToUpdate)))
                        {
                            using (var transaction = _realm.BeginWrite())
                            {
                                if (realmAccount != null)
                                {
                                    if (account.IsEqual(accountToUpdate))//just edit dialogstore dialogs
                                    {
                                        savedStoreDialogs = realmAccount.Organization.SavedStoreDialogs.ToList();
                                    }
                                    else
                                    {
                                        // The old organization is detached here and deleted in the
                                        // finally block, unless a duplicate-account failure puts
                                        // it back first.
                                        previousOrganization = realmAccount.Organization;
                                        realmAccount.Organization = null;
                                    }
                                    // The record takes the current connector account's values.
                                    realmAccount.Update(account);
                                }
                                else
                                {
                                    realmAccount = RealmAccount.Create(_realm, account);
                                }

                                transaction.Commit();
                            }
                        }
                    }
                    realmAccountReference = ThreadSafeReference.Create(realmAccount);
                });

                // If another operation cancelled this one or took over tokenSource during the
                // Realm work, the save stops and goes through the revert path in the catch.
                if (source != tokenSource)
                    throw new OperationCanceledException();

                // Resolving on the main Realm gives the object the rest of the method works with
                // on the calling thread.
                editedAccount = RealmHelper.Instance.Realm.ResolveReference(realmAccountReference);
                if (editedAccount != null)
                {
                    // Runs with this operation's token, so CancelConnection can abort it.
                    await editedAccount.UpdatePlatformPropertiesAsync(source.Token);
                    // The remembered account takes the organization name the server filled in.
                    StoreCurrentAccount(account, Application.Context);

                    // During migration the saved store dialogs are imported from the account's
                    // JSON string; otherwise the workflow timer restarts for the stored
                    // organization when the license allows.
                    if (isMigrating)
                        await ConnectorHelper.ImportSavedStoreDialogs(account, editedAccount);
                    else if (TimerTask.Instance.IsWorkflowLicenseInstalled)
                        TimerTask.Instance.Start(editedAccount.Organization);

                    // Checked again after the network and import steps, so a save cancelled
                    // meanwhile is reverted instead of registered.
                    if (source != tokenSource)
                        throw new OperationCanceledException();

                    // Only a new account saved outside migration is registered;
                    // isReconnectionOrSwitch is false whenever accountToUpdate is null, so the
                    // last condition decides.
                    if (!isReconnectionOrSwitch && !isMigrating && accountToUpdate == null)
                        AccountsManager.Instance.AddAccount(account);
                }
            }
            catch (SavedStoreDialogsImportException e)
            {
                // An import failure is passed on as is, without the record being removed or
                // reverted.
                throw e;
            }
            catch (Exception e)
            {
                if (accountToUpdate == null) //revert changes
                {
                    if (editedAccount != null) //insertion or updating failed - remove inserted account or revert it to previous state
                    {
                        // The record is handed to the Realm worker by reference again before it is
                        // deleted there.
                        var deletedAccountReference = ThreadSafeReference.Create(editedAccount);
                        await DB.Instance.PerformAsync(delegate (Realm _realm)
                        {
                            RealmAccount realmAccount = _realm.ResolveReference(deletedAccountReference);
                            using (var transaction = _realm.BeginWrite())
                            {
                                realmAccount.Remove();
                                transaction.Commit();
                            }
                        });
                    }
                }
                else if (e is DuplicateAccountException && editedAccount != null)
                {
                    //update failed because account already exists - revert account to its pre-updated state
                    var deletedAccountReference = ThreadSafeReference.Create(editedAccount);
                    await DB.Instance.PerformAsync(delegate (Realm _realm)
                    {
                        RealmAccount realmAccount = _realm.ResolveReference(deletedAccountReference);

                        using (var transaction = _realm.BeginWrite())
                        {
                            // Putting the old organization back and nulling previousOrganization
                            // keeps the finally block from deleting it; the record's other fields
                            // come back from accountToUpdate.
                            realmAccount.Organization = previousOrganization;
                            previousOrganization = null;

                            realmAccount.Update(accountToUpdate);
                            transaction.Commit();
                        }
                    });
                }
                throw e;
            }
            finally
            {
                // Runs after success too: an organization detached during an edit is deleted once
                // the save is over.
                if (previousOrganization != null)//removing old organization
                    await DB.Instance.PerformAsync(_realm =>
                    {
                        using(var transaction = _realm.BeginWrite())
                        {
                            previousOrganization.Remove();
                            transaction.Commit();
                        }
                    });
                
                if (source == tokenSource)
                    tokenSource = null;
            }
        }

        /// <summary>
        /// Cancels the running operation's token and clears the field at once, so IsConnecting
        /// turns false before the cancelled operation has unwound; listeners are told and the
        /// cancel is logged. With nothing running it does nothing.
        /// </summary>
        public static void CancelConnection()
        {
            if (tokenSource != null)
            {
                tokenSource.Cancel();
                tokenSource = null;
                ConnectedChanged?.Invoke(ConnectionState);
                UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ConnectorHelper.CancelledConnection"));
            }
        }

        /// <summary>
        /// Looks up the account remembered by StoreCurrentAccount: the stored URL, organization and
        /// user name go into a pattern account, and the first known account that IsEqual to it is
        /// returned. Returns null when no URL is stored or nothing matches.
        /// </summary>
        public static Account LoadCurrentAccount(Context context)
        {
            var preferences = PreferenceManager.GetDefaultSharedPreferences(context);
            string url = preferences.GetString("Server_Url", null);
            string organization = preferences.GetString("Organization_Name", null);
            string username = preferences.GetString("Username", null);

            if (!string.IsNullOrEmpty(url))
            {
                Account pattern = AccountsManager.Instance.CreateAccount(url, organization, username, "password", "AccessToken", DateTime.MaxValue);
                return AccountsManager.Instance.Accounts.FirstOrDefault((Account account) => account.IsEqual(pattern));
            }
            else
                return null;
        }

        /// <summary>
        /// Uses the keys LoadCurrentAccount reads. A null account removes all three; a null user
        /// name or organization removes just that key, so no value from an earlier account stays
        /// behind.
        /// </summary>
        static void StoreCurrentAccount(Account account, Context context)
        {
            var preferences = PreferenceManager.GetDefaultSharedPreferences(context);

            var editor = preferences.Edit();
            if (account == null)
            {
                editor.Remove("Username");
                editor.Remove("Organization_Name");
                editor.Remove("Server_Url");
            }
            else
            {
                editor.PutString("Server_Url", account.URL);
                if (account.Username != null)
                    editor.PutString("Username", account.Username);
                else
                    editor.Remove("Username");

                if (account.Organization != null)
                    editor.PutString("Organization_Name", account.Organization);
                else
                    editor.Remove("Organization_Name");
            }
            // Apply updates the in-memory preferences at once and writes to disk in the
            // background.
            editor.Apply();
        }

        /// <summary>
        /// Restores a session: logs out if needed, then reconnects the connector's current account,
        /// or signs in to the remembered account when the connector has none. With no accounts in
        /// the Realm store the remembered account is forgotten instead.
        /// </summary>
        public static async Task ReconnectAsync(Context context)
        {
            CancelConnection();

            var source = new CancellationTokenSource();
            tokenSource = source;

            // As in ConnectAsync, a failed logout clears this call's token source and the error is
            // passed on.
            if (Connector.Instance.IsLoggedIn)
            {
                try
                {
                     await Connector.Instance.DisconnectAsync(source.Token);
                }
                catch
                {
                    if (source == tokenSource)
                        tokenSource = null;
                    throw;
                }
                finally
                {
                     ConnectedChanged?.Invoke(ConnectionState);
                }
            }

            // Fired even when no logout happened, so listeners see Connecting while the reconnect
            // runs.
            ConnectedChanged?.Invoke(ConnectionState);

            // Subscribed on every reconnect because the handler removes itself after one redirect.
            if (Connector.Instance.MessageHandler is NativeMessageHandler redirectionHandler)
                redirectionHandler.OnRedirection += NativeMessageHandler_OnRedirection;

            try
            {
                // The main Realm is read on the calling thread just to see whether any account is
                // stored.
                List<RealmAccount> accounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList();
                if (accounts.Count > 0)
                {
                    if (Connector.Instance.CurrentAccount != null)
                    {
                        await Mobile4.Connect.Connector.Instance.ReconnectAsync(source.Token);
                    }
                    else
                    {
                        // ConnectAsync cancels this call's token source and uses its own; a null
                        // result from LoadCurrentAccount makes it end without signing in.
                        Account account = ConnectorHelper.LoadCurrentAccount(context);
                        await ConnectAsync(account, context);
                    }
                }
                else
                {
                    // No stored accounts means nothing to reconnect, so the remembered account is
                    // cleared.
                    ConnectorHelper.StoreCurrentAccount(null, context);
                }

                UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ConnectorHelper.Reconnected"));
                
            }
            catch (Exception e)
            {
                if (e is HttpClientRequestException cre)
                {
                    // The same moved-server handling as in ConnectAsync, applied to the
                    // connector's current account.
                    if (cre.StatusCode == System.Net.HttpStatusCode.Gone && ((HttpClientRequestException)e).HtmlError != null) //Https DocuWare Server's Url is changed
                    {
                        Account account = Connector.Instance.CurrentAccount;
                        var url = URLTools.ParseUrl(URLTools.Host(cre.HtmlError), URLTools.IsSecure(cre.HtmlError));
                        if (!account.URL.Equals(url, StringComparison.InvariantCultureIgnoreCase))
                        {
                            string preservedURL = account.URL; //preserve current url for account in case signing on with "url" fails
                            var accountInfo = account.AccountData;
                            accountInfo.URL = url;
                            account.Update(accountInfo); //redirect with new url
                            try
                            {
                                await ConnectAsync(account, context);
                            }
                            catch (Exception ex)
                            {
                                accountInfo.URL = preservedURL;
                                account.Update(accountInfo);
                                throw ex;
                            }
                        }
                        else//an error with the same url
                            throw e;
                    }
                    else
                        throw e;
                }
                else
                    throw e;
            }
            finally
            {
                // As in ConnectAsync, only this call's own source is cleared, and listeners always
                // get the final state.
                if (source == tokenSource)
                    tokenSource = null;

                ConnectedChanged?.Invoke(ConnectionState);
            }
        }

        /// <summary>
        /// Fills the organization's saved store dialogs from the account's JSON string: each saved
        /// value set becomes a clone of the matching store dialog with its fields set from the
        /// parsed values. Does nothing if the account, its string or the record is null; any
        /// failure becomes SavedStoreDialogsImportException.
        /// </summary>
        static async Task ImportSavedStoreDialogs(Account account, RealmAccount realmAccount)
        {
            if (account == null || account.SavedStoreDialogsString == null || realmAccount == null) return;

            Dictionary<string, List<Dictionary<string, List<string>>>> savedStoreDialogs;

            try
            {
                savedStoreDialogs = SavedStoreDialogParser.ParseSavedStoreDialogsJSON(account.SavedStoreDialogsString);
                // A string that parses to an empty collection changes nothing.
                if (savedStoreDialogs != null && savedStoreDialogs.Count > 0)
                {
                    // A dialog's fields are loaded only when its form is opened, so the saved
                    // values would find none; they are loaded here the same way.
                    foreach (string dialogUUID in savedStoreDialogs.Keys)
                    {
                        // Only store-type dialogs with the saved UUID are loaded; a UUID without
                        // such a dialog is skipped here and in the write below.
                        DialogWrapper storeDialog = realmAccount.Organization.Dialogs.FirstOrDefault((DialogWrapper d) => d.Id == dialogUUID && d.Type == StoreDialogType);
                        if (storeDialog != null)
                            await storeDialog.UpdatePlatformPropertiesAsync(CancellationToken.None);
                    }

                    var realmAccountReference = ThreadSafeReference.Create(realmAccount);
                    await DB.Instance.PerformAsync(delegate (Realm realm)
                    {
                        // The record is resolved again on the worker's Realm, and the whole import
                        // is one transaction.
                        realmAccount = realm.ResolveReference(realmAccountReference);
                        using (var transaction = realm.BeginWrite())
                        {
                            foreach (string dialogUUID in savedStoreDialogs.Keys)
                            {
                                DialogWrapper searchDialog = realmAccount.Organization.Dialogs.FirstOrDefault((DialogWrapper d) => d.Id == dialogUUID && d.Type == StoreDialogType);
                                if (searchDialog != null)
                                {
                                    // A UUID with several saved sets yields one clone per set,
                                    // each added to the organization's saved list.
                                    var dialogSet = savedStoreDialogs[dialogUUID];
                                    foreach (var dialogStore in dialogSet)
                                    {
                                        // Cloning leaves the organization's dialog untouched;
                                        // saved values go only into the copies.
                                        DialogWrapper wrapper = DialogWrapper.Clone(searchDialog);
                                        realmAccount.Organization.SavedStoreDialogs.Add(wrapper);
                                        foreach (var databaseColumn in dialogStore)
                                        {
                                            // Columns with no field of that name in the clone, or
                                            // with an empty value list, are skipped.
                                            IDialogField field = wrapper.Fields.FirstOrDefault((IDialogField f) => f.Name == databaseColumn.Key);
                                            List<string> values = dialogStore[databaseColumn.Key];
                                            if (field != null && values.Count > 0)
                                            {
                                                // Each field kind takes only the first value, except
                                                // keyword fields, which take every value.
                                                if (field.TextField != null)
                                                    field.TextField.Text = values[0];
                                                else if (field.NumericField != null)
                                                {
                                                    var parsedNumeric = Convert.ToDouble(values[0], new CultureInfo("en-US"));
                                                    var documentNumeric = parsedNumeric.ToString(CultureInfo.CurrentCulture);
                                                    field.NumericField.Value = Convert.ToDouble(documentNumeric);
                                                }
                                                else if (field.MemoField != null)
                                                    field.MemoField.Memo = values[0];
                                                else if (field.DateField != null)
                                                {
                                                    // Date and date-time values are parsed with the
                                                    // current culture; a value that does not parse
                                                    // leaves the field unchanged.
                                                    if (DateTimeOffset.TryParse(values[0], CultureInfo.CurrentCulture, DateTimeStyles.None, out var fieldDate))
                                                        field.DateField.Date = fieldDate;
                                                }
                                                else if (field.DateTimeField != null)
                                                {
                                                    if (DateTimeOffset.TryParse(values[0], CultureInfo.CurrentCulture, DateTimeStyles.None, out var fieldDateTime))
                                                        field.DateTimeField.DateTime = fieldDateTime;
                                                }
                                                else if (field.KeywordField != null)
                                                {
                                                    foreach (var keywordValue in values)
                                                    {
                                                        var keyword = new KeywordWrapper()
                                                        {
                                                            Keyword = keywordValue
                                                        };

                                                        // Each keyword is added to the Realm before it is
                                                        // linked into the field's list.
                                                        realm.Add(keyword);
                                                        field.KeywordField.Keywords.Add(keyword);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            transaction.Commit();
                        }
                    });
                }
            }
            catch
            {
                // Any error, from parsing or from Realm, becomes this one exception, which
                // SaveAccount passes on without reverting the save.
                throw new SavedStoreDialogsImportException();
            }
        }
    }
}
