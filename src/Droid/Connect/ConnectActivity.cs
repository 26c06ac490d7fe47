/*
 * Collects a server address, an organization, a user name and a password, and starts a login with
 * them. ApplyIntent reads the starting values from the launching Intent and picks one of three
 * AccountManipulationMode values. The mode decides whether a failed login marks only the password
 * field or all three fields. Each text change clears the error flag and re-evaluates whether the
 * login action is enabled. LogIn builds a fresh Account from the fields and hands it to
 * UniversalConnector.LogIn, whose incident callback sets the error flag, restores the existing
 * account's data, or retries with a host-only address. The error flag, the mode and the cached set
 * of editors to highlight are shared state that UpdateErrorIndication turns into per-editor error
 * display.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using DebugInfoBackend;
using DocuWare.Services.Http.Client;
using Google.Android.Material.TextField;
using Mobile4.AccountsList;
using Mobile4.Droid.Localization;
using Mobile4.Droid.Source.Generic.View;
using Mobile4.Droid.Util;
using Mobile4.ErrorHandling;

namespace Mobile4.Droid.Connect
{
    /// <summary>
    /// Adds no message or data beyond what Exception itself supplies.
    /// </summary>
    public class OldDocuWareException : Exception
    {
        public OldDocuWareException()
        {
        }
    }

    [Activity(Label = "ConnectActivity", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class ConnectActivity : BaseActivity, TextView.IOnEditorActionListener
    {
        /// <summary>
        /// Decides how a failed login is reported. ApplyIntent sets EditExisting when the Intent
        /// carried an account, and UseExistingAbsentPassword when it carried a valid address,
        /// organization and user name but no account. Every other case keeps or returns to
        /// CreateNewBlank.
        /// </summary>
        public enum AccountManipulationMode
        {
            EditExisting,
            UseExistingAbsentPassword,
            CreateNewBlank
        }

        private AccountManipulationMode accountManipulationMode = AccountManipulationMode.CreateNewBlank;

        /// <summary>
        /// The setter ignores an unchanged value. On a real change it recalculates the editors to
        /// highlight, with fully: true, because CanOnlyPasswordBeErroneous depends on the mode.
        /// </summary>
        private AccountManipulationMode AccountManipulationModeTrait
        {
            get
            {
                return accountManipulationMode;
            }
            set
            {
                if (value == accountManipulationMode)
                {
                    return;
                }

                accountManipulationMode = value;
                UpdateErrorIndication(fully: true);
            }
        }

        private ExtendedTextEditor organizationNameEditor;
        private ExtendedTextEditor usernameEditor;
        private ExtendedTextEditor passwordEditor;

        private bool errorOccurred;

        private string docuWareServerWebAddress;
        private string organizationNameInitial;
        private string usernameInitial;
        private Account existingAccount;
        private Account newAccount;

        /// <summary>
        /// Cached result of LoginTraitEditorsThatShouldIndicateErrorCalculated. It is refreshed
        /// only by a full UpdateErrorIndication, so edits to the organization or user name do not
        /// change which fields get highlighted until the next full update.
        /// </summary>
        private HashSet<ExtendedTextEditor> loginTraitEditorsThatShouldIndicateError;

        private void ResetLoginTraitEditorsThatShouldIndicateError()
        {
            loginTraitEditorsThatShouldIndicateError = LoginTraitEditorsThatShouldIndicateErrorCalculated;
        }

        /// <summary>
        /// True only when the form was prefilled with a valid address, organization and user name
        /// and the user has not altered those two fields. In that case a rejected login can only be
        /// blamed on the password.
        /// </summary>
        private bool CanOnlyPasswordBeErroneous => (AccountManipulationModeTrait == AccountManipulationMode.UseExistingAbsentPassword) && AreOrganizationNameAndUsernameUnchanged;

        private bool IsEditingExistingAccount => AccountManipulationModeTrait == AccountManipulationMode.EditExisting;
        
        private string DocuWareServerWebAddress
        {
            get
            {
                // An address set from the Intent, or by the retry in LogIn, wins. Otherwise the
                // existing account's URL is used, and the result is null when neither exists.
                return docuWareServerWebAddress ?? existingAccount?.URL;
            }
            set
            {
                docuWareServerWebAddress = value;
            }
        }

        private string OrganizationName
        {
            get 
            {
                // Blank or whitespace-only input counts as no organization, so comparisons and
                // validity checks see null rather than spaces.
                string text = organizationNameEditor.Text;
                if (string.IsNullOrWhiteSpace(text))
                {
                    return null;
                }
                return organizationNameEditor.Text;                
            }
            set { organizationNameEditor.Text = value; }
        }

        /// <summary>
        /// Chooses the narrower password-only message when CanOnlyPasswordBeErroneous holds, and
        /// otherwise the message that names all three fields.
        /// </summary>
        private string ErrorMessage => CanOnlyPasswordBeErroneous ? StringResources.incorrect_password : StringResources.incorrect_username_password_organization;

        private bool ErrorOccurred
        {
            get
            {
                return errorOccurred;
            }
            set
            {
                // Setting the same value again returns here. The snack message therefore appears
                // once per change from false to true, not on every failure while the flag is
                // already set.
                if (value == errorOccurred)
                {
                    return;
                }

                errorOccurred = value;
                if (value == true)
                {
                    ShowSnackMessage(ErrorMessage, true);
                }
                // Runs on both transitions. True highlights the cached editors and false clears
                // every highlight. It also refreshes the login action's enabled state, which
                // depends on this flag.
                UpdateErrorIndication();
            }
        }

        /// <summary>
        /// Builds a new list on each access, in organization, user name, password order.
        /// </summary>
        private List<ExtendedTextEditor> AllLoginTraitEditors => new List<ExtendedTextEditor>(3) { organizationNameEditor, usernameEditor, passwordEditor };

        private HashSet<ExtendedTextEditor> LoginTraitEditorsThatShouldIndicateErrorCalculated
        {
            get
            {
                bool canOnlyPasswordBeErroneous = CanOnlyPasswordBeErroneous;
                // Example: in UseExistingAbsentPassword mode with both fields untouched, the set
                // holds only passwordEditor. Once the user name differs from its initial value, a
                // recalculation yields all three editors.
                HashSet<ExtendedTextEditor> editors = new HashSet<ExtendedTextEditor>(capacity: canOnlyPasswordBeErroneous ? 1 : 3);
                editors.Add(passwordEditor);
                if (!canOnlyPasswordBeErroneous)
                {
                    editors.Add(organizationNameEditor);
                    editors.Add(usernameEditor);
                }
                return editors;
            }
        }

        protected override string SingleTextActionText => StringResources.login_button;

        private bool AreOrganizationNameAndUsernameUnchanged => AccountExtras.OrganizationNameEquals(OrganizationName, organizationNameInitial) && AccountExtras.UsernameEquals(usernameEditor.Text, usernameInitial);

        private bool EditedAccountEqualsExistingOne => existingAccount is Account anExistingAccount ? AccountExtras.UrlOrgUserPassEqualTo(account: anExistingAccount, urlString: DocuWareServerWebAddress, organization: OrganizationName, username: usernameEditor.Text, password: passwordEditor.Text) : false;

        /// <summary>
        /// Validity is judged by Account.IsAccountDataValid on the current field values, with a
        /// blank organization passed as null.
        /// </summary>
        private bool IsEditedAccountValid => Account.IsAccountDataValid(new Account.Data(url: DocuWareServerWebAddress, organization: OrganizationName, username: usernameEditor.Text, password: passwordEditor.Text));

        /// <summary>
        /// The login action stays disabled while an error is shown. Typing clears the error, which
        /// re-enables the action if the data is valid.
        /// </summary>
        protected override bool ShouldSingleTextActionBeEnabled => (!ErrorOccurred) && IsEditedAccountValid;

        /// <summary>
        /// Each read asks AccountsManager for a new Account built from the current fields.
        /// ResetNewAccount therefore captures a snapshot at the moment LogIn runs.
        /// </summary>
        private Account NewAccountCalculated => AccountsManager.Instance.CreateAccount(urlBase: DocuWareServerWebAddress, organization: OrganizationName, username: usernameEditor.Text, password: passwordEditor.Text);

        private void ResetNewAccount()
        {
            newAccount = NewAccountCalculated;
        }

        private void ClearError()
        {
            ErrorOccurred = false;
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ConnectActivity.OnCreate"));

            SetContentView(Resource.Layout.connect_activity);

            Init();
        }

        protected override void Init()
        {
            // The editors must exist before ApplyIntent writes their texts and before the full
            // UpdateErrorIndication reads them, which fixes the order of the steps below.
            base.Init();

            AddProgressIndicator(progressText: StringResources.authenticating);

            SetupToolbar(StringResources.login_title, Resource.Drawable.ic_arrow_back_white_24dp, true);

            LinearLayout promptSurface = FindViewById<LinearLayout>(Resource.Id.connection_surface);

            promptSurface.FindViewById<TextView>(Resource.Id.login_text).Text = StringResources.login_text;

            organizationNameEditor = new ExtendedTextEditor(promptSurface, Resource.Id.organization_editor, Resource.Id.editor_layout);
            organizationNameEditor.Hint = StringResources.organization;

            usernameEditor = new ExtendedTextEditor(promptSurface, Resource.Id.username_editor, Resource.Id.editor_layout);
            usernameEditor.Hint = StringResources.username;

            passwordEditor = new ExtendedTextEditor(promptSurface, Resource.Id.password_editor, Resource.Id.editor_layout);
            passwordEditor.Hint = StringResources.password;
            passwordEditor.IsPasswordEditor = true;
            passwordEditor.HidesPasswordOnLostFocus = true;

            ForEachLoginTraitEditor(editor =>
            {
                // All three editors share the same handlers, so a change in any field clears the
                // error and rechecks the login action.
                editor.TextChanged += ProcessLoginTraitEditorValueChanged;
                TextInputEditText editText = editor.Editor;
                // Routes the keyboard action of each field to OnEditorAction on this activity.
                editText.SetOnEditorActionListener(this);
                editText.FocusChange += ProcessLoginTraitEditorFocusChanged;
            });

            // Must come after the editors are created, because it writes their texts and may
            // change the mode.
            ApplyIntent();

            // Forces the highlight set to match the final mode, even when the mode setter saw no
            // change, as with a blank Intent that leaves CreateNewBlank in place. It also corrects
            // the set computed when the mode setter ran inside ApplyIntent, before
            // organizationNameInitial and usernameInitial were stored.
            UpdateErrorIndication(fully: true);
        }

        private void ProcessLoginTraitEditorFocusChanged(object sender, View.FocusChangeEventArgs e)
        {
            if (e.HasFocus == true)
            {
                // The base class helper refreshes the keyboard options for the focused field. It
                // consults IsLastSingleLineTextEditor below, which treats only the password field
                // as last.
                ResetSingleLineTextEditorImeOptions(sender as TextView);
            }
        }

        protected override bool IsLastSingleLineTextEditor(TextView singleLineTextEditor)
        {
            return singleLineTextEditor == passwordEditor.Editor;
        }

        private void ApplyIntent()
        {
            Intent intent = Intent;
            Bundle extras = intent.Extras;
            // With no extras, or with an address URLTools rejects, the form stays blank in
            // CreateNewBlank mode.
            if (extras == null || extras.IsEmpty)
                return;
            string url = intent.GetStringExtra("Server_Url");
            if (!URLTools.IsValidUrl(url))
            {
                return;
            }
            DocuWareServerWebAddress = url;
            // AccountSerializer may return null. Only a non-null account switches the mode to
            // EditExisting.
            existingAccount = AccountSerializer.ToAccount(intent, true, true);
            if (existingAccount != null)
            {
                AccountManipulationModeTrait = AccountManipulationMode.EditExisting;
            }
            // Explicit Intent extras take precedence over the existing account's values.
            string organizationNameFromIntent = intent.GetStringExtra("Organization_Name") ?? existingAccount?.Organization;
            string usernameFromIntent = intent.GetStringExtra("Username") ?? existingAccount?.Username;
            OrganizationName = organizationNameFromIntent;
            usernameEditor.Text = usernameFromIntent;
            // Editing an existing account keeps EditExisting and stores no initial values, so
            // CanOnlyPasswordBeErroneous stays false.
            if (IsEditingExistingAccount)
            {
                return;
            }
            if (!AccountExtras.IsUrlOrgUserValid(url, organizationNameFromIntent, usernameFromIntent))
            {
                AccountManipulationModeTrait = AccountManipulationMode.CreateNewBlank;
                return;
            }
            // The initial organization and user name are kept so
            // AreOrganizationNameAndUsernameUnchanged can later tell whether the user altered
            // them.
            AccountManipulationModeTrait = AccountManipulationMode.UseExistingAbsentPassword;
            organizationNameInitial = organizationNameFromIntent;
            usernameInitial = usernameFromIntent;
        }

        private void ProcessLoginTraitEditorValueChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            // Any edit removes the error state and its highlights before the enabled state is
            // rechecked.
            ClearError();

            UpdateSingleTextActionEnabledState();

            ResetSingleLineTextEditorImeOptions(sender as TextInputEditText);
        }

        private void ForEachLoginTraitEditor(Action<ExtendedTextEditor> loginTraitEditorProcessor)
        {
            var loginTraitEditors = AllLoginTraitEditors;
            foreach (var editor in loginTraitEditors)
            {
                loginTraitEditorProcessor(editor);
            }
        }

        /// <param name="fully">
        /// Indicates whether <see cref="loginTraitEditorsThatShouldIndicateError"/> should be reset (recalculated) or just precisely corrected in its current state.
        /// A good reason for the latter is, for example, that the error is likely to affect more views than already calculated in <see cref="loginTraitEditorsThatShouldIndicateError"/>.
        /// </param>
        private void UpdateErrorIndication(bool fully = false)
        {
            if (fully == true)
            {
                ResetLoginTraitEditorsThatShouldIndicateError();
            }
            ForEachLoginTraitEditor(editor =>
            {
                // An editor is highlighted only when the error flag is set and the editor is in
                // the cached set. The null check covers a call made before any full update.
                editor.IsIndicatingError = (loginTraitEditorsThatShouldIndicateError != null) && (loginTraitEditorsThatShouldIndicateError.Contains(editor)) && ErrorOccurred;
            });
            UpdateSingleTextActionEnabledState();
        }

        /// <summary>
        /// This is called when one of the <see cref="Toolbar" /> application bar buttons is pressed.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Lets the base class handle its own menu items first.
            if (base.OnOptionsItemSelected(item))
                return true;

            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ConnectActivity.OnOptionsItemSelected"));

            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                // Home logs the backward navigation and cancels any running connection before the
                // activity closes.
                ProcessNavigatedBackward();
                Finish();
                    return true;
            }

            return false;
        }

        protected override void ProcessSingleTextActionInvoked()
        {
            LogIn();
        }

        private void LogIn(bool isKeyboardTriggered = false)
        {
            string uiEvent = isKeyboardTriggered ? "LoginWithKeyboardEnterButton" : "LoginWithActionBarButton";
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ConnectActivity." + uiEvent));
            LogAnalyticsUserActionEvent(isKeyboardTriggered ? "Go" : "Login");

            // The action button and the keyboard Go action both end here. The UI event and the
            // analytics event are logged even when the disabled action then refuses the login.
            if (!singleTextAction.IsEnabled)
                return;

            // The account is rebuilt from the current fields on every attempt, including the retry
            // further down.
            ResetNewAccount();

            bool asCertSelfSigned = this.Intent.GetBooleanExtra("Is_Certificate_Self_Signed", false);

            // A stored copy of a new account that Realm does not hold is removed by LogIn first, so
            // that saving the new one does not hit a duplicate error.
            UniversalConnector.LogIn(this, newAccount, isQrCodeUsed: Intent.GetBooleanExtra("Is_Qr_Code_Used", false), isSelfSignedCertificateUsed: asCertSelfSigned, existingAccount: existingAccount,
                incidentProcessor: (reason, exception) =>
            {
                switch (reason)
                {
                    // Argument errors, and storage errors other than DuplicateAccountException,
                    // are shown as wrong credentials, with fields highlighted according to the
                    // current mode. A DuplicateAccountException goes to ExceptionHandler instead.
                    case UniversalConnector.Reason.NewAccountPreparationArgumentError:
                    ErrorOccurred = true;
                    break;
                    case UniversalConnector.Reason.NewAccountPreparationCredentialsStorageError:
                    {
                        if (exception is DuplicateAccountException)
                        {
                            ExceptionHandler.Handle(exception);
                        }
                        else
                        {
                            ErrorOccurred = true;
                        }
                        break;
                    }
                    case UniversalConnector.Reason.NewAccountPreparationGeneralError:
                    ExceptionHandler.Handle(exception);
                    break;
                    case UniversalConnector.Reason.ConnectionOldDocuWareVersionErrorBeforeDialog:
                    // UndoAccountChanges restores the existing account's data into newAccount when
                    // an account was being edited. For a new account it does nothing.
                    UndoAccountChanges();
                    break;
                    case UniversalConnector.Reason.ConnectionGeneralError:
                    {
                        UndoAccountChanges();
                        if (exception is HttpClientRequestException httpClientException)
                        {
                            // HTTP 401 means the server rejected the credentials, so it is shown
                            // as a field error rather than passed to the general handler.
                            if (httpClientException.Error != null && httpClientException.Error.StatusCode == 401)
                            {
                                ErrorOccurred = true;
                                return;
                            }
                        }
                        string urlString = newAccount.URL;
                        // For a default URL the error goes to ExceptionHandler and no retry
                        // happens.
                        if (URLTools.IsDefaultURL(urlString))
                        {
                            ExceptionHandler.Handle(exception);
                            return;
                        }
                        // Otherwise URLTools.ParseUrl rebuilds the address from the current
                        // address's host and secure flag, and LogIn runs again, which creates
                        // newAccount from that address.
                        string hostString = DocuWareServerWebAddress;
                        DocuWareServerWebAddress = URLTools.ParseUrl(URLTools.Host(hostString), URLTools.IsSecure(hostString));
                        LogIn();
                        break;
                    }

                    // Takes no action, unlike the before-dialog case, which undoes account
                    // changes.
                    case UniversalConnector.Reason.ConnectionOldDocuWareVersionErrorAfterDialog:
                    break;
                    case UniversalConnector.Reason.AccountSavingGeneralError:
                    UndoAccountChanges();
                    ExceptionHandler.Handle(exception);
                    break;
                }
            });
        }

        /// <summary>
        /// Copies the saved store dialogs string and the account data of existingAccount back onto
        /// newAccount. Without an existing account, newAccount is left as is.
        /// </summary>
        private void UndoAccountChanges()
        {
            if (existingAccount != null)
            {
                newAccount.SavedStoreDialogsString = existingAccount.SavedStoreDialogsString;
                newAccount.Update(existingAccount.AccountData);
            }
        }

        public override void OnBackPressed()
        {
            ProcessNavigatedBackward();
            base.OnBackPressed();
        }

        private void ProcessNavigatedBackward()
        {
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ConnectActivity.HomeButtonPressed"));
            LogAnalyticsUserActionEvent(UserNavigationActionName(false));
            ConnectorHelper.CancelConnection();
        }

        public override void SynchronizeUI()
        {
        }

        /// <summary>
        /// Cancelling from the progress indicator stops the connection and hides the indicator.
        /// </summary>
        protected override void ProcessInProgressOperationCancelRequested()
        {
            ConnectorHelper.CancelConnection();
            IsIndicatingProgress = false;
        }

        //
        // IOnEditorActionListener implementation
        //

        public bool OnEditorAction(TextView v, [GeneratedEnum] ImeAction actionId, KeyEvent e)
        {
            // Only ImeAction.Go triggers a login. Returning false for other actions leaves them to
            // the platform's default handling.
            if (actionId == ImeAction.Go)
            {
                LogIn(isKeyboardTriggered: true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Files every login-screen analytics event under the same category text.
        /// </summary>
        private static void LogAnalyticsUserActionEvent(string userActionDescription, bool asDevMessageAsWell = false)
        {
            LogAnalyticsUserActionEvent("Login - User Action", userActionDescription, asDevMessageAsWell);
        }
    }
}
