/*
 * Reconciles the accounts list with the accounts stored in Realm. Realm entries with no matching
 * account are deleted, and each account missing from Realm is connected and saved again while a
 * progress dialog shows which account is being handled. The constructor builds the import and
 * remove lists and encrypts passwords. Start runs MigrateAsync, then shows any failure dialogs and
 * calls Finish, which hands the finish listener a flag telling whether old-server accounts were
 * skipped. The shared pauseMigration flag ties the migration to its dialogs: each Show...Dialog
 * method returns a task that polls until a button handler clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Webkit;
using Android.Widget;
using DebugInfoBackend;
using Java.Security.Cert;
using Mobile4.AccountsList;
using Mobile4.Connect;
using Mobile4.Droid.Connect;
using Mobile4.Droid.Localization;
using Mobile4.ErrorHandling;
using Mobile4.PlatformWrappers;
using Realms;

namespace Mobile4.Droid.Accounts
{
    public class MigrationHandler
    {
        /// <summary>
        /// Set once in the constructor; true only when nothing needs importing and no Realm entry
        /// needs removing.
        /// </summary>
        readonly bool isConsistent;

        /// <summary>
        /// Built lazily by the first ShowHideLoadingDialog call and reused for every later account;
        /// while it is null, hide requests return early.
        /// </summary>
        AlertDialog loadingDialog;

        /// <summary>
        /// Kept in a field so the trust button handler can dismiss this dialog before it shows
        /// progress again and reconnects.
        /// </summary>
        AlertDialog certificateDialog;

        /// <summary>
        /// Found in the progress layout when the loading dialog is built, then rewritten for each
        /// account shown.
        /// </summary>
        TextView accountText;
        TextView organizationText;

        /// <summary>
        /// Accounts with no Realm entry that IsEqualToAccount matches; MigrateAsync walks them in
        /// order, and OnConnectionError relies on their positions.
        /// </summary>
        List<Account> accountsToImport;
        /// <summary>
        /// Realm entries that match no account; MigrateAsync recomputes this list inside its write
        /// callback.
        /// </summary>
        List<RealmAccount> accountsToRemove;
        /// <summary>
        /// Stays null until MigrateAsync has accounts to import. Collects accounts that failed to
        /// connect or save, accounts whose certificate dialog was cancelled, and accounts whose
        /// certificate could not be saved.
        /// </summary>
        List<Account> accountsNotImported;

        /// <summary>
        /// Called by Finish with oldAccountsSkipped, and only when a current activity exists that
        /// is not finishing.
        /// </summary>
        readonly Action<bool> finishListener;

        /// <summary>
        /// Set to true before a dialog is shown and cleared by that dialog's buttons; the tasks
        /// returned by the Show...Dialog methods keep polling while it is true.
        /// </summary>
        bool pauseMigration;
        /// <summary>
        /// Set by the progress dialog's cancel button. The import loop then stops before the next
        /// account, and OnConnectionError marks the remaining accounts as not imported.
        /// </summary>
        bool cancelClicked;
        bool savedStoreDialogNotImported;
        /// <summary>
        /// Set when connecting throws OldDocuWareException; the account is left out of
        /// accountsNotImported and is only reported through finishListener.
        /// </summary>
        bool oldAccountsSkipped;

        /// <summary>
        /// Matching works in both directions with IsEqualToAccount. For example, accounts A and B
        /// against Realm entries B and C give accountsToImport [A] and accountsToRemove [C], so
        /// isConsistent is false. Passwords are encrypted only after both lists are built.
        /// </summary>
        internal MigrationHandler(Action<bool> finishListener) {
            // Fetch the accounts to import from the Realm-Database and from the accounts.json
            this.finishListener = finishListener;
            var accounts = AccountsManager.Instance.Accounts;
            var realmAccounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList();

            accountsToImport = accounts
                .Where(a => !realmAccounts.Any(r => r.IsEqualToAccount(a)))
                .ToList();

            // Fetch the accounts to remove from the Realm-Database (the ones that are not in the accounts.json)
            accountsToRemove = realmAccounts
                .Where(r => !accounts.Any(r.IsEqualToAccount))
                .ToList();

            // Consistent state (no account changes) has been reached if both lists are empty
            isConsistent = !accountsToImport.Any() && !accountsToRemove.Any();

            // Encrypt the passwords of all account in Realm and the accounts.json
            // Already encrypted passwords will remain unchanged
            (AccountsManager.Instance.AccountsList as AccountListImpl).EncryptAccounts();
        }

        /// <summary>
        /// After MigrateAsync has run, this list holds the recomputed set of entries that were
        /// actually deleted.
        /// </summary>
        internal bool AccountsWereRemoved => accountsToRemove != null && accountsToRemove.Count > 0;

        internal bool IsConsistent => isConsistent;

        /// <summary>
        /// MigrateAsync is not awaited here. Its completion is handled by the OnCompleted
        /// continuation, so Start returns at once.
        /// </summary>
        internal void Start() {
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("MigrationHandler.Start"));
            var task = MigrateAsync();
            // The async lambda awaits each failure dialog in turn, so the finally block, and with
            // it Finish, runs only after both dialogs have been answered.
            task.GetAwaiter().OnCompleted(async () => {
                try {
                    // This method can only throw an exception when we call the ConnectAsync method
                    task.GetAwaiter().GetResult();

                    // GetResult rethrows whatever MigrateAsync threw; on that path the catch only
                    // hides the progress dialog, skips the failure dialogs and still reaches
                    // Finish.
                    ShowHideLoadingDialog(show: false);

                    // pauseMigration must be true before each dialog task starts, or its polling
                    // loop would end at once.
                    if (accountsNotImported != null && accountsNotImported.Count > 0) {
                        pauseMigration = true;
                        await ShowFailedUpgradeDialog();
                    }

                    if (savedStoreDialogNotImported) {
                        pauseMigration = true;
                        await ShowFailedStoreDialogsImportDialog();
                    }
                }
                catch (Exception) {
                    ShowHideLoadingDialog(show: false);
                }
                finally {
                    Finish();
                }
            });
        }

        void Finish() {
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("MigrationHandler.Finish"));
            // Only lead to Network Select activity if migration finished successfully 
            // (BaseActivity.CurrentActivity==null if app is in background)
            if (BaseActivity.CurrentActivity != null && !BaseActivity.CurrentActivity.IsFinishing) {
                finishListener(oldAccountsSkipped);
            }
        }

        /// <summary>
        /// Steps run in a fixed order: delete stale Realm entries, import accounts one at a time,
        /// delete Realm entries left behind by failed imports, and reconnect with no account if
        /// Realm ended empty.
        /// </summary>
        async Task MigrateAsync() {
            // Remove the accounts from Realm-Database that have been removed from the accounts.json
            if (accountsToRemove != null && accountsToRemove.Count > 0) {
                await DB.Instance.PerformAsync(realm => {
                    // Check for accounts that are existing in Realm an dnot in the accounts.json
                    var realmAccounts = realm.All<RealmAccount>().ToList();
                    // The list is recomputed with objects from the realm handed to the callback,
                    // so the removal works on that instance's objects rather than on those read in
                    // the constructor.
                    accountsToRemove = realmAccounts
                        .Where(r => !AccountsManager.Instance.Accounts.Any(r.IsEqualToAccount))
                        .ToList();

                    // Remove accounts
                    using var transaction = realm.BeginWrite();
                    foreach (var account in accountsToRemove)
                        account.Remove();
                    transaction.Commit();
                });
            }

            // Cleared before importing so that the polling loop of a later dialog waits only on
            // that dialog's own buttons.
            pauseMigration = false;
            // Sequentially import the accounts from the accounts.json that are not existing in Realm
            if (accountsToImport != null && accountsToImport.Count > 0) {
                accountsNotImported = new List<Account>();

                // For each account the progress dialog shows its name, the loop waits 500 ms, then
                // connects and saves. Each exception type is recorded differently, and the next
                // account follows either way.
                foreach (Account account in accountsToImport) {
                    if (cancelClicked) {
                        // Skip migration
                        break;
                    }

                    ShowHideLoadingDialog(show: true, account: account);

                    // Don't migrate too fast (better UX-flow)
                    await Task.Delay(500); // Half a second delay

                    // Try creating, connecting and saving an Account until a certificate issue is thrown
                    // If a certificate issue was thrown, the certificate dialog should be shown and  another attempt is done
                    try {
                        // SaveAccount receives null with isMigrating set, so it saves whatever
                        // ConnectAsync just connected.
                        await ConnectorHelper.ConnectAsync(account, BaseActivity.CurrentActivity);
                        await ConnectorHelper.SaveAccount(null, isMigrating: true);
                    }
                    catch (SavedStoreDialogsImportException) {
                        savedStoreDialogNotImported = true;
                    }
                    catch (ModernHttpClient.CertificateAuthorityException ce) {
                        // Progress is hidden while the certificate dialog is open. The awaited
                        // task finishes only after the trust or cancel path clears pauseMigration,
                        // and on the trust path that happens after the retry has connected and
                        // saved or failed.
                        ShowHideLoadingDialog(show: false);
                        pauseMigration = true;
                        await ShowCertificateDialog(account, ce.Certificate);
                    }
                    catch (OldDocuWareException) {
                        oldAccountsSkipped = true;
                    }
                    catch (Exception) {
                        // Every other failure, including one caused by cancelling the connection,
                        // goes through OnConnectionError.
                        OnConnectionError(account);
                    }
                }

                // Accounts not imported must be checked if they were saved in Realm before connecting (C.f. AccountListImpl.SaveAccount(account))
                if (accountsNotImported != null && accountsNotImported.Count > 0) {
                    // A failed account's Realm entry is deleted if IsEqualToAccount matches it.
                    // Because && binds tighter than ||, an entry also matches when its trimmed
                    // host equals the account URL without scheme, its trimmed username matches
                    // case-insensitively, and its organization is null.
                    foreach (Account account in accountsNotImported) {
                        // Delete these accounts from Realm
                        await DB.Instance.PerformAsync(realm => {
                            var foundAccount = realm.All<RealmAccount>().ToList()
                                .FirstOrDefault(
                                r => r.IsEqualToAccount(account)
                                || 
                                r.Host.Trim().Equals(URLTools.UrlWithoutScheme(account.URL), StringComparison.OrdinalIgnoreCase) 
                                && r.Username.Trim().Equals(account.Username.Trim(), StringComparison.OrdinalIgnoreCase)
                                && r.Organization == null
                                );
                            if (foundAccount != null) {
                                using var transaction = realm.BeginWrite();
                                foundAccount.Remove();
                                transaction.Commit();
                            }    
                        });
                    }
                }

                // When no Realm account is left but Connector still reports a login, ConnectAsync
                // runs with no account. An exception thrown here reaches Start's catch.
                var accounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList();
                if (accounts.Count == 0 && Connector.Instance.IsLoggedIn) {
                    await ConnectorHelper.ConnectAsync(null, BaseActivity.CurrentActivity);
                }
            }
        }

        /// <summary>
        /// After cancel, the failing account and every account after it are recorded. For example,
        /// with accountsToImport [A, B, C, D] and cancel pressed while C connects, C and D are
        /// added, and the loop breaks before D.
        /// </summary>
        void OnConnectionError(Account account) {
            if (cancelClicked) {
                var index = accountsToImport.IndexOf(account);
                accountsNotImported.AddRange(accountsToImport.Skip(index));
            }
            else {
                accountsNotImported.Add(account);
            }
        }

        /// <summary>
        /// The flag is set before the connection is cancelled, so when the in-flight connection
        /// throws, OnConnectionError already sees cancelClicked.
        /// </summary>
        void OnCancelClicked() {
            cancelClicked = true;
            UILogger.Instance.LogUIEvent(DateTime.Now,
                UILogger.Instance.GetMappingTable().getByUIEvent("MigrationHandler.OnCancelClicked"));
            ConnectorHelper.CancelConnection();
        }

        /// <summary>
        /// Only the current connection is cancelled. Because cancelClicked stays false, that
        /// account alone is recorded as not imported and the loop moves on.
        /// </summary>
        void OnSkipClicked() {
            UILogger.Instance.LogUIEvent(DateTime.Now,
                UILogger.Instance.GetMappingTable().getByUIEvent("MigrationHandler.OnSkipClicked"));
            ConnectorHelper.CancelConnection();
        }

        /// <summary>
        /// All dialog work runs on the UI thread. An account is required when show is true, because
        /// its username and URL fill the text views.
        /// </summary>
        void ShowHideLoadingDialog(bool show, Account account = null) {
            // Avoid hiding non existing dialog
            if (!show && loadingDialog == null) {
                return;
            }

            BaseActivity.CurrentActivity.RunOnUiThread(() => {
                if (loadingDialog == null) {
                    var inflater = BaseActivity.CurrentActivity.LayoutInflater;
                    var view = inflater.Inflate(Resource.Layout.migration_progress_popup, null);
                
                    var builder = new AlertDialog.Builder(BaseActivity.CurrentActivity, Resource.Style.CustomAlertDialogStyle);
                    builder.SetTitle(StringResources.upgrading_accounts);
                    builder.SetNegativeButton(StringResources.cancel_button, (a, b) => OnCancelClicked());
                    builder.SetPositiveButton(StringResources.skip_button, (a, b) => OnSkipClicked());
                    builder.SetView(view);

                    accountText = view.FindViewById<TextView>(Resource.Id.AccountText);
                    organizationText = view.FindViewById<TextView>(Resource.Id.OrganizationText);
                    var progressBar = view.FindViewById<ProgressBar>(Resource.Id.ProgressBar);
                    Color colorFilter = new Color(AndroidX.Core.Content.ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.colorAccent));
                    progressBar.IndeterminateDrawable.SetColorFilter(colorFilter, PorterDuff.Mode.Multiply);

                    builder.SetView(view);
                    loadingDialog = builder.Create();
                    loadingDialog.ShowEvent += (sender, e) => {
                        var positiveBtn = loadingDialog.GetButton((int)DialogButtonType.Positive);
                        positiveBtn.SetTextColor(new Color( AndroidX.Core.Content.ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.colorAccent)));
                        var negativeBtn = loadingDialog.GetButton((int)DialogButtonType.Negative);
                        negativeBtn.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.colorAccent)));
                    };
                    loadingDialog.SetCancelable(false);
                }

                // Set dialog attributes
                if (show) {
                    accountText.Text = account.Username;
                    // Cloud and InHouse servers show only the organization. Other servers append
                    // the host, so organization Org on host srv1 reads "Org (srv1)".
                    if(URLTools.DocuWareServerType(URLTools.Host(account.URL)) == DocuWareServerTypeEnum.Cloud ||
                        URLTools.DocuWareServerType(URLTools.Host(account.URL)) == DocuWareServerTypeEnum.InHouse) {
                        organizationText.Text = account.Organization;
                    } else {
                        organizationText.Text = account.Organization + " (" + URLTools.Host(account.URL) + ")";
                    }
                    
                    if (!loadingDialog.IsShowing) {
                        loadingDialog.Show();
                    }
                }
                else if (!show) {
                    if (loadingDialog.IsShowing) {
                        loadingDialog.Dismiss();
                    }
                }
            });
        }

#pragma warning disable CS1998// This async method lacks 'await' operators and will run synchronously
        /// <summary>
        /// Cancel records the account as not imported. Trust saves the certificate for the
        /// account's host, then retries connect and save through awaiter callbacks. On every path
        /// pauseMigration ends up false, which ends the returned polling task.
        /// </summary>
        Task ShowCertificateDialog(Account account, Java.Security.Cert.Certificate certificate) {
            BaseActivity.CurrentActivity.RunOnUiThread(() => {
                var builder = new AlertDialog.Builder(BaseActivity.CurrentActivity, Resource.Style.CustomAlertDialogStyle);
                builder.SetTitle(StringResources.server_certificate_not_trusted);
                builder.SetMessage(StringResources.server_certificate_question);
                builder.SetNegativeButton(StringResources.cancel_button, (a, b) => {
                    accountsNotImported.Add(account);
                    pauseMigration = false;
                });
                builder.SetPositiveButton(StringResources.trust_button, (a, b) => {
                    string host = URLTools.Host(account.URL);
                    Exception thrownException = null;
                    try {
                        // If the certificate cannot be saved, the connection is not retried and
                        // the account is recorded as not imported.
                        FileStorageHelper.SaveCertificate(certificate, host);
                    }
                    catch (Exception e) {
                        thrownException = e;
                    }

                    if (thrownException == null) {
                        certificateDialog.Dismiss();
                        ShowHideLoadingDialog(show: true, account: account);
                        var task = ConnectorHelper.ConnectAsync(account, BaseActivity.CurrentActivity);
                        var connectionAwaiter = task.GetAwaiter();
                        connectionAwaiter.OnCompleted(() => {
                            try {
                                // This method can only throw an exception when we call the ConnectAsync method
                                connectionAwaiter.GetResult();
                                // The save starts only after the retried connection succeeds; a
                                // failure at either step goes to OnConnectionError before the flag
                                // is cleared.
                                var saveTask = ConnectorHelper.SaveAccount(null, isMigrating: true);
                                var saveAwaiter = saveTask.GetAwaiter();
                                saveAwaiter.OnCompleted(() => {
                                    try {
                                        saveAwaiter.GetResult();
                                    }
                                    catch (Exception) {
                                        OnConnectionError(account);
                                    }
                                    finally {
                                        pauseMigration = false;
                                    }
                                });
                            }
                            catch (Exception) {
                                OnConnectionError(account);
                                pauseMigration = false;
                            }
                        });

                    }
                    else {
                        accountsNotImported.Add(account);
                        pauseMigration = false;
                    }
                });

                certificateDialog = builder.Create();
                certificateDialog.ShowEvent += (sender, e) => {
                    var positiveBtn = certificateDialog.GetButton((int)DialogButtonType.Positive);
                    positiveBtn.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.colorAccent)));
                    var negativeBtn = certificateDialog.GetButton((int)DialogButtonType.Negative);
                    negativeBtn.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.colorAccent)));
                };
                certificateDialog.SetCancelable(false);
                certificateDialog.Show();
            });

            // We need to block until the dialog process has been finished
            return Task.Run(() => {
                // This runs on a thread-pool thread and checks every 25 ms, so the awaiting
                // migration resumes shortly after a button clears the flag.
                while (pauseMigration) {
                    Task.Delay(25).Wait();
                }
            });
        }

        /// <summary>
        /// Yes keeps the failed accounts in the accounts list. No removes each of them from the
        /// list. Either button clears pauseMigration, and only the No button is tinted with the
        /// accent color.
        /// </summary>
        Task ShowFailedUpgradeDialog() {
            BaseActivity.CurrentActivity.RunOnUiThread(() => {
                var builder = new AlertDialog.Builder(BaseActivity.CurrentActivity, Resource.Style.CustomAlertDialogStyle);
                builder.SetTitle(StringResources.accounts_upgrade_failed_title);
                builder.SetMessage(StringResources.accounts_upgrade_failed_text);

                // -1 accounts have to be upgraded
                // -2 do not upgrade accounts
                builder.SetNegativeButton(StringResources.no_button, (a, b) => {
                    foreach (Account account in accountsNotImported) {
                        AccountsManager.Instance.AccountsList.RemoveAccount(account);
                    }

                    pauseMigration = false;
                });
                builder.SetPositiveButton(StringResources.yes_button, (a, b) => {
                    pauseMigration = false;
                });

                var failedUpgradeDialog = builder.Create();
                failedUpgradeDialog.ShowEvent += (sender, e) => {
                    var negativeBtn = failedUpgradeDialog.GetButton((int)DialogButtonType.Negative);
                    negativeBtn.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.colorAccent)));
                };
                failedUpgradeDialog.SetCancelable(false);
                failedUpgradeDialog.Show();
            });

            // We need to block until the dialog process has been finished
            return Task.Run(() => {
                while (pauseMigration) {
                    Task.Delay(25).Wait();
                }
            });
        }

        /// <summary>
        /// The dialog has a single OK button, which only clears pauseMigration so that Start's
        /// continuation can go on to Finish.
        /// </summary>
        Task ShowFailedStoreDialogsImportDialog() {
            BaseActivity.CurrentActivity.RunOnUiThread(() => {
                var builder = new AlertDialog.Builder(BaseActivity.CurrentActivity, Resource.Style.CustomAlertDialogStyle);
                builder.SetTitle(StringResources.ssd_import_failed_title);
                builder.SetMessage(StringResources.ssd_import_failed_text);

                builder.SetNeutralButton(StringResources.ok_button, (a, b) => {
                    pauseMigration = false;
                });

                var dialog = builder.Create();
                dialog.SetCancelable(false);
                dialog.Show();
            });

            // We need to block until the dialog process has been finished
            return Task.Run(() => {
                while (pauseMigration) {
                    Task.Delay(25).Wait();
                }
            });
        }
#pragma warning restore CS1998
    }
}
