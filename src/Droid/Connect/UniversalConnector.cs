/*
 * Signs an account in from an Android activity. LogIn first decides whether an edited account can
 * be reused as is or must be reconciled with the account manager's list, then Connect starts the
 * asynchronous connection and, once it succeeds, an asynchronous save that finishes the activity
 * with a result. Failures are not thrown to the caller but passed to the optional incident
 * callback, with a Reason naming the stage that failed. The static BaseActivity.isConnecting flag
 * is set before each attempt and cleared when the attempt succeeds or reports an incident. An
 * untrusted certificate opens a dialog that can store the certificate for the host and retry, and
 * single sign-on is handed off to a separate activity.
 */
using Android.App;
using Android.Content;
using Java.Security.Cert;
using Mobile4.AccountsList;
using Mobile4.Connect;
using Mobile4.Droid.Accounts;
using Mobile4.Droid.Localization;
using Mobile4.Droid.Util;
using ModernHttpClient;
using Mobile4.ErrorHandling;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mobile4.Droid.Connect
{
    public static class UniversalConnector
    {
        #region constants and fields

        /// <summary>
        /// Tells the incident callback which stage failed: the NewAccountPreparation values come
        /// from LogIn's synchronous part, the Connection values from the connection task, and
        /// AccountSavingGeneralError from the save task.
        /// </summary>
        public enum Reason
        {
            NewAccountPreparationArgumentError,
            NewAccountPreparationCredentialsStorageError,
            NewAccountPreparationGeneralError,
            ConnectionOldDocuWareVersionErrorBeforeDialog,
            ConnectionOldDocuWareVersionErrorAfterDialog,
            ConnectionGeneralError,
            AccountSavingGeneralError
        }

        #endregion

        #region public methods

        /// <summary>
        /// Only the synchronous work is caught here: preparation, plus starting the connection task
        /// inside Connect. Failures that happen later arrive in Connect's completion callbacks.
        /// </summary>
        public static void LogIn(this BaseActivity activity,
            Account newAccount,
            bool isQrCodeUsed,
            bool isSelfSignedCertificateUsed = false,
            Account existingAccount = null,
            Action<UniversalConnector.Reason, Exception> incidentProcessor = null)
        {
            activity.IsIndicatingProgress = true;

            try
            {
                // Reuse needs an existing account whose URL, organization, user and password all
                // match. For example, an edit that keeps those four values connects with the
                // existing object and skips PrepareNewAccount.
                bool accountReusable = existingAccount != null && AccountExtras.UrlOrgUserPassEqualTo(existingAccount, newAccount);
                if (!accountReusable)
                    PrepareNewAccount(ref newAccount, existingAccount);

                Account connectAccount = accountReusable ? existingAccount : newAccount;
                Connect(activity, connectAccount, isQrCodeUsed, isSelfSignedCertificateUsed, existingAccount, incidentProcessor);
            }
            catch (ArgumentException e)
            {
                incidentProcessor?.Invoke(Reason.NewAccountPreparationArgumentError, e);
            }
            catch (Exception e) when (e is CredentialsStorageException || e is DuplicateAccountException)
            {
                incidentProcessor?.Invoke(Reason.NewAccountPreparationCredentialsStorageError, e);
            }
            catch (Exception e)
            {
                incidentProcessor?.Invoke(Reason.NewAccountPreparationGeneralError, e);
            }
        }

        /// <summary>
        /// Looks up the manager's entry that matches the existing account when editing, or the new
        /// account when adding. If no entry matches, nothing changes. The ref parameter lets the
        /// editing branch swap the caller's account for the manager's own instance.
        /// </summary>
        private static void PrepareNewAccount(ref Account newAccount, Account existingAccount = null)
        {
            Account referenceAccount = existingAccount ?? newAccount;
            var accountsManagerAccount = AccountsManager.Instance.Accounts.FirstOrDefault(accountIter => referenceAccount.IsEqual(accountIter));
            if (accountsManagerAccount == null)
                return;

            if (existingAccount == null)
            {
                List<PlatformWrappers.RealmAccount> realmAccounts = PlatformWrappers.RealmHelper.Instance.Realm.All<PlatformWrappers.RealmAccount>().ToList();
                // When adding, a matching manager entry that is also stored in the Realm database
                // is a real duplicate and throws. A match that is not stored is removed, so the
                // new account can take its place.
                if (!realmAccounts.Any(realmAccount => realmAccount.IsEqualToAccount(accountsManagerAccount)))
                    AccountsManager.Instance.RemoveAccount(accountsManagerAccount);
                else
                    throw new DuplicateAccountException();
            }
            else
            {
                // When editing, the manager's entry is updated in place and becomes the account to
                // connect. Connect's failure paths copy existingAccount's data back onto it to
                // undo this.
                accountsManagerAccount.Update(newAccount.AccountData);
                newAccount = accountsManagerAccount;

                // Saved dialog state is dropped when the edit changes what IsEqual compares or
                // changes the password. An edit that keeps both keeps the saved state.
                if (!existingAccount.IsEqual(newAccount) || existingAccount.Password != newAccount.Password)
                    newAccount.SavedStoreDialogsString = null;
            }
        }

        /// <summary>
        /// Chains two awaiters through OnCompleted callbacks instead of using await. Each GetResult
        /// rethrows the task's failure, so the failure lands in the matching catch block below.
        /// </summary>
        private static void Connect(this BaseActivity activity, Account newAccount, bool isQrCodeUsed,
            bool isSelfSignedCertificateUsed = false, Account existingAccount = null,
            Action<UniversalConnector.Reason, Exception> incidentProcessor = null)
        {
            BaseActivity.isConnecting = true;
            var connectionAwaiter = ConnectorHelper.ConnectAsync(newAccount, activity).GetAwaiter();
            connectionAwaiter.OnCompleted(() =>
            {
                try
                {
                    // The catch order matters: the old-version and certificate exceptions must be
                    // matched before the general handler.
                    connectionAwaiter.GetResult();

                    var saveAwaiter = ConnectorHelper.SaveAccount(existingAccount, false).GetAwaiter();
                    saveAwaiter.OnCompleted(() =>
                    {
                        try
                        {
                            saveAwaiter.GetResult();

                            // The ConnectSuccess action is attached only when adding an account.
                            // After an edit the activity finishes with Ok and a null intent.
                            Intent intent = null;
                            if (existingAccount == null)
                            {
                                intent = new Intent();
                                intent.PutExtra("action", Resource.Id.ConnectSuccess);
                            }

                            // These values are read from the connector's current account after the
                            // connection has succeeded.
                            var analyticsParams = new Dictionary<string, string>
                            {
                                { "DW version", Connector.Instance.DocuWareVersion.ToString() },
                                { "Https used", Connector.Instance.CurrentAccount.URL.IsSecure().ToString() },
                                { "QR code used", isQrCodeUsed.ToString() },
                                { "Organization provided", (!string.IsNullOrEmpty(Connector.Instance.CurrentAccount.Organization)).ToString() },
                                { "Used self-signed certificate", isSelfSignedCertificateUsed.ToString() },
                                { "Used Identity Service", newAccount.IsIdSAccount.ToString() }
                            };

                            AppCenterAnalytics.TrackEventReleaseOnly("Connection created", analyticsParams);

                            BaseActivity.isConnecting = false;
                            activity.IsIndicatingProgress = false;
                            activity.SetResult(Result.Ok, intent);
                            activity.Finish();
                        }
                        catch (Exception e)
                        {
                            BaseActivity.isConnecting = false;
                            // A duplicate found while saving an edit restores the manager's entry
                            // from existingAccount. When LogIn reused the account, newAccount is
                            // existingAccount itself, so the copy changes nothing.
                            if (e is DuplicateAccountException && existingAccount != null)
                            {
                                newAccount.SavedStoreDialogsString = existingAccount.SavedStoreDialogsString;
                                newAccount.Update(existingAccount.AccountData);
                            }

                            incidentProcessor?.Invoke(Reason.AccountSavingGeneralError, e);
                        }
                    });
                }
                catch (OldDocuWareException e)
                {
                    incidentProcessor?.Invoke(Reason.ConnectionOldDocuWareVersionErrorBeforeDialog, e);
                    BaseActivity.isConnecting = false;

                    // The progress indicator stays on until the dialog's callback runs, and that
                    // callback also reports the after-dialog reason.
                    activity.ShowDownloadClassicDialog(() =>
                    {
                        incidentProcessor?.Invoke(Reason.ConnectionOldDocuWareVersionErrorAfterDialog, e);
                        activity.IsIndicatingProgress = false;
                    });
                }
                catch (CertificateAuthorityException e)
                {
                    // The host is computed only when the user trusts the certificate. Trusting
                    // reruns Connect with the same arguments, which sets isConnecting again.
                    // Cancelling does nothing further here.
                    TryTrustSelfSignedCertificate(activity, e, () => AccountsList.URLTools.Host(newAccount.URL), (isCertificateTrustedHandler) =>
                    {
                        if (isCertificateTrustedHandler)
                            Connect(activity, newAccount, isQrCodeUsed, isSelfSignedCertificateUsed, existingAccount, incidentProcessor);
                    });
                }
                catch (Exception e)
                {
                    BaseActivity.isConnecting = false;
                    // A failed connection, too, rolls the merged manager entry back.
                    if (existingAccount != null)
                    {
                        newAccount.SavedStoreDialogsString = existingAccount.SavedStoreDialogsString;
                        newAccount.Update(existingAccount.AccountData);
                    }

                    incidentProcessor?.Invoke(Reason.ConnectionGeneralError, e);
                }
            });
        }

        /// <summary>
        /// Does not connect by itself. It passes the two URLs, the QR flag and, if given, the
        /// serialized existing account to the identity-service activity, whose result is forwarded.
        /// </summary>
        public static void LogInUsingSso(this BaseActivity activity, string serverWebAdress, string identityServerWebAddress,
            Account existingAccount = null, bool isQrCodeUsed = false)
        {
            var intent = new Intent(activity, typeof(IdsConnectActivity));
            intent.PutExtra("Server_Url", serverWebAdress);
            intent.PutExtra("Identity_Server_Url", identityServerWebAddress);
            intent.PutExtra("Is_Qr_Code_Used", isQrCodeUsed);
            if (existingAccount != null)
                AccountSerializer.Serialize(existingAccount, intent, true);

            activity.StartActivityForwardResult(intent);
        }

        /// <summary>
        /// Takes the server certificate carried by the exception and hands it to the overload
        /// below.
        /// </summary>
        public static void TryTrustSelfSignedCertificate(this BaseActivity activity, CertificateAuthorityException certificateAuthorityException, Func<string> hostProvider, Action<bool> isCertificateTrustedHandler)
        {
            TryTrustSelfSignedCertificate(activity, certificateAuthorityException.Certificate, hostProvider, isCertificateTrustedHandler);
        }

        /// <summary>
        /// Progress is turned off while the question is shown and back on after Trust. Each button
        /// press calls the handler once: false on Cancel or a failed save, and true after the
        /// certificate is saved under the host.
        /// </summary>
        public static void TryTrustSelfSignedCertificate(this BaseActivity activity, Certificate certificate, Func<string> hostProvider, Action<bool> isCertificateTrustedHandler)
        {
            activity.IsIndicatingProgress = false;

            AlertDialog.Builder dialogBuilder = new AlertDialog.Builder(activity, Resource.Style.AlertDialogTheme);
            dialogBuilder.SetTitle(StringResources.server_certificate_not_trusted);
            dialogBuilder.SetMessage(StringResources.server_certificate_question);
            dialogBuilder.SetNegativeButton(StringResources.cancel_button, (sender, args) => isCertificateTrustedHandler(false));
            dialogBuilder.SetPositiveButton(StringResources.trust_button, (sender, args) =>
            {
                activity.IsIndicatingProgress = true;

                try
                {
                    FileStorageHelper.SaveCertificate(certificate, hostProvider());
                }
                catch (Exception e)
                {
                    // A failed save is handled here and reported as not trusted, so the caller
                    // does not retry the connection.
                    ExceptionHandler.Handle(e);
                    isCertificateTrustedHandler(false);
                    return;
                }

                isCertificateTrustedHandler(true);
            });

            AlertDialog dialog = dialogBuilder.Create();
            // The colors are set in ShowEvent because AlertDialog.GetButton returns the buttons
            // only once the dialog has been shown.
            dialog.ShowEvent += (sender, e) =>
            {
                var color = new Android.Graphics.Color(AndroidX.Core.Content.ContextCompat.GetColor(activity, Resource.Color.colorAccent)); // we have to write it this way, so the button color is set properly
                var buttons = new[] { DialogButtonType.Negative, DialogButtonType.Positive };
                foreach (var button in buttons)
                    dialog.GetButton((int)button).SetTextColor(color);
            };
            dialog.Show();
        }

        #endregion
    }
}
