/*
 * Collects a server address and an SSL switch, then probes the server to choose a login route.
 * Continue first normalizes the input, then ObtainIdentityServiceUrl asynchronously asks for the
 * identity service URL. That result leads to SSO through UniversalConnector, standard login in
 * ConnectActivity, a self-signed certificate prompt, or an error. ErrorOccurred and the continue
 * action stay in step: any edit or switch change clears the error, and the action is enabled only
 * for a valid complete URL with no pending error. connectionCanceler is shared between the probe
 * and the progress indicator's cancel request.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;

using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

using AndroidX.AppCompat.Widget;

using Google.Android.Material.TextField;

using ModernHttpClient;

using DebugInfoBackend;

using Mobile4.Droid.Localization;
using Mobile4.Droid.Source.Generic.View;
using Mobile4.Droid.Util;

using Mobile4.AccountsList;
using Mobile4.ErrorHandling;
using Uri = System.Uri;

using static Mobile4.Droid.Localization.StringResources;

namespace Mobile4.Droid.Connect
{
	[SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
	[SuppressMessage("ReSharper", "RedundantNameQualifier")]
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	[Activity(
		Label = nameof(ServerWebAddressEditActivity),
		ScreenOrientation = ScreenOrientation.Portrait)]
	public class ServerWebAddressEditActivity : BaseActivity,
		TextView.IOnEditorActionListener
	{
		private ExtendedTextEditor serverWebAddressEditor;
		private SwitchCompat connectionSecurityEditor;
		/// <summary>
		/// Replaced only when absent or already cancelled, so a retry after trusting a certificate
		/// reuses the current token.
		/// </summary>
		private CancellationTokenSource connectionCanceler;
		private Account existingAccount;
		/// <summary>
		/// Once the user trusts a certificate this stays true for the activity's lifetime and is
		/// forwarded to ConnectActivity as "Is_Certificate_Self_Signed".
		/// </summary>
		private bool isTrustedSelfSignedCertificateUsed;

		#region ServerUrlDependentProperties

		private string ServerWebAddress
		{
			get => serverWebAddressEditor.Editor.Text;
			set => serverWebAddressEditor.Editor.Text = value;
		}

		/// <summary>
		/// The typed text without its scheme; ServerWebAddressComplete passes it to
		/// URLTools.ParseUrl together with the switch state, so the switch supplies the security
		/// choice of the final URL.
		/// </summary>
		private string ServerWebAddressOptimized => URLTools.UrlWithoutScheme(ServerWebAddress);

		private string ServerWebAddressComplete => URLTools.ParseUrl(ServerWebAddressOptimized, ShouldConnectionBeSecure);

		private void OptimizeServerWebAddress()
		{
			ServerWebAddress = ServerWebAddressOptimized;
		}

		#endregion

		#region ConnectionSecurityDependentProperties

		/// <summary>Enables secure connection.</summary>
		private bool ShouldConnectionBeSecure
		{
			get => connectionSecurityEditor.Checked;
			set => connectionSecurityEditor.Checked = value;
		}

		/// <summary>Enables secure connection in advance if URL starts with HTTPS://</summary>
		private bool ShouldConnectionBeSecureOptimized => ShouldConnectionBeSecure || URLTools.IsSecure(ServerWebAddress);

		private void OptimizeConnectionSecurity()
		{
			ShouldConnectionBeSecure = ShouldConnectionBeSecureOptimized;
		}

		#endregion

		private void OptimizeServerWebAddressAndConnectionSecurity()
		{
			OptimizeConnectionSecurity();
			OptimizeServerWebAddress();
		}

		private bool errorOccurred;

		private bool ErrorOccurred
		{
			get => errorOccurred;
			set
			{
				// Repeated assignments of the same value return early, so the snackbar appears
				// once per error rather than on every set.
				if (value == errorOccurred)
					return;
				errorOccurred = value;
				if (value)
					ShowSnackMessage(StringResources.cannot_connect_to_the_server, true);
				UpdateErrorIndication();
			}
		}

		private void ClearError() => ErrorOccurred = false;

		private void UpdateErrorIndication()
		{
			serverWebAddressEditor.IsIndicatingError = ErrorOccurred;
			UpdateSingleTextActionEnabledState();
		}

		protected override string SingleTextActionText => continue_button;

		/// <summary>
		/// Combines both gates: a URL that URLTools accepts after the scheme is applied, and no
		/// error still shown from the last attempt.
		/// </summary>
		protected override bool ShouldSingleTextActionBeEnabled => URLTools.IsValidUrl(ServerWebAddressComplete) && !ErrorOccurred;

		#region LifecycleMethods

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			UILogger.Instance.LogUIEvent(DateTime.Now,
				UILogger.Instance.GetMappingTable().getByUIEvent(nameof(ServerWebAddressEditActivity) + ".OnCreate"));
			SetContentView(Resource.Layout.server_web_address_edit_activity);
			Init();
		}

		protected override void Init()
		{
			base.Init();

			AddProgressIndicator(null, false, docuware_url_in_progress_text);

			SetupToolbar(docuware_url_title, Resource.Drawable.ic_server, true);
			var mainLayout = FindViewById<LinearLayout>(Resource.Id.main_layout);

			mainLayout.FindViewById<TextView>(Resource.Id.top_text_view).Text = docuware_url_text;

			serverWebAddressEditor = new ExtendedTextEditor(mainLayout, Resource.Id.complex_text_edit_layout, Resource.Id.error_text_view);
			serverWebAddressEditor.TextChanged += ApplyServerWebAddress;
			serverWebAddressEditor.Hint = url;
			serverWebAddressEditor.ErrorMessageVisibility = ViewStates.Gone;
			serverWebAddressEditor.IsUrlEditor = true;
			var editor = serverWebAddressEditor.Editor;
			editor.SetOnEditorActionListener(this);
			editor.FocusChange += ProcessServerWebAddressEditorFocusChanged;

			connectionSecurityEditor = mainLayout.FindViewById<SwitchCompat>(Resource.Id.connection_security_edit_switch);
			connectionSecurityEditor.Text = ssl;
			// Flipping SSL changes the target URL, so an earlier connection error no longer
			// applies.
			connectionSecurityEditor.CheckedChange += (sender, e) => ClearError();

			UpdateSingleTextActionEnabledState();

			ApplyIntent();
		}

		private void ProcessServerWebAddressEditorFocusChanged(object sender, View.FocusChangeEventArgs e)
		{
			if (e.HasFocus)
				ResetSingleLineTextEditorImeOptions(sender as TextView);
		}

		private void ApplyIntent()
		{
			// When started for an existing account, its URL prefills the editor without a scheme
			// and sets the switch from that scheme; with no URL the fields stay empty.
			existingAccount = AccountSerializer.ToAccount(Intent, true, true);
			var url = existingAccount?.URL;
			if (string.IsNullOrEmpty(url))
				return;
			ServerWebAddress = URLTools.UrlWithoutScheme(url);
			ShouldConnectionBeSecure = URLTools.IsSecure(url);
		}

		private void ApplyServerWebAddress(object sender, TextChangedEventArgs args)
		{
			ClearError();
			UpdateSingleTextActionEnabledState();
			ResetSingleLineTextEditorImeOptions(sender as TextView);
		}

		#endregion

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (base.OnOptionsItemSelected(item))
			{
				return true;
			}

			UILogger.Instance.LogUIEvent(DateTime.Now,
				UILogger.Instance.GetMappingTable().getByUIEvent(nameof(ServerWebAddressEditActivity) + ".OnOptionsItemSelected"));

			var id = item.ItemId;

			if (id == Android.Resource.Id.Home)
			{
				ProcessNavigatedBackward();
				Finish();
				return true;
			}

			return false;
		}

		private void Continue(bool isKeyboardTriggered = false)
		{
			UILogger.Instance.LogUIEvent(DateTime.Now,
				UILogger.Instance.GetMappingTable().getByUIEvent(nameof(ServerWebAddressEditActivity)
																 + "."
																 + (isKeyboardTriggered
																		? "ContinueWithKeyboardEnterButton"
																		: "ContinueWithActionBarButton")));
			LogAnalyticsUserActionEvent(isKeyboardTriggered ? "Go pressed" : "Continue pressed");
			IsIndicatingProgress = true;
			OptimizeServerWebAddressAndConnectionSecurity();
			ObtainIdentityServiceUrl();
		}

		#region OtherInitiatedConnectionResponses

		private void ObtainIdentityServiceUrl()
		{
			// A null source or a cancelled one is replaced, so an attempt after a cancel starts
			// with a fresh token.
			if (connectionCanceler?.IsCancellationRequested ?? true)
				connectionCanceler = new CancellationTokenSource();
			var identityServerWebAddressProvider = ConnectorHelper.GetIdentityServiceUrlAsync(
					               new Uri(ServerWebAddressComplete),
					               connectionCanceler.Token).GetAwaiter();
			identityServerWebAddressProvider.OnCompleted(
					               () => ProcessDocuWareServerExistenceAndSsoSupportChecked(identityServerWebAddressProvider));
		}

		private void FurtherSetUpStandardLogin(bool isCertificateSelfSigned = false)
		{
			var intent = new Android.Content.Intent(this, typeof(ConnectActivity));
			// All incoming extras are copied before the server URL and certificate flag are set,
			// so these two values take precedence over any copied keys with the same names.
			intent.PutExtras(Intent);    // NOTE Forwards the original account to preset the credentials if any
			intent.PutExtra("Server_Url", ServerWebAddressComplete);
			intent.PutExtra("Is_Certificate_Self_Signed", isCertificateSelfSigned);
			StartActivityForwardResult(intent);
		}

		#endregion

		#region ServerResponses

		/// <summary>
		/// Determines server existence and SSO support by the end of <paramref name="identityServerWebAddressProvider"/>-task.
		/// </summary>
		private void ProcessDocuWareServerExistenceAndSsoSupportChecked(TaskAwaiter<string> identityServerWebAddressProvider)
		{
			// After a cancel any result is dropped and only the progress indicator is hidden.
			if (connectionCanceler.IsCancellationRequested)
			{
				IsIndicatingProgress = false;
				return;
			}
			if (!identityServerWebAddressProvider.IsCompleted)
				return;
			try
			{
				var identityServerWebAddress = identityServerWebAddressProvider.GetResult();
				// A valid identity service URL means the server supports SSO; a null or invalid
				// one falls through to the standard login screen.
				if (identityServerWebAddress != null && URLTools.IsValidUrl(identityServerWebAddress))
				{
					UniversalConnector.LogInUsingSso(this, ServerWebAddressComplete, identityServerWebAddress, existingAccount);
					return;
				}
				FurtherSetUpStandardLogin(isTrustedSelfSignedCertificateUsed);
			}
			catch (CertificateAuthorityException ex)
			{
				// The user is asked whether to trust the certificate for the server's host; if
				// they accept, the flag is set and the whole probe runs again.
				UniversalConnector.TryTrustSelfSignedCertificate(this, ex, () => URLTools.Host(ServerWebAddressComplete), isCertificateTrusted =>
				{
					if (isCertificateTrusted)
					{
						isTrustedSelfSignedCertificateUsed = true;
						ObtainIdentityServiceUrl();
					}
					else
						IsIndicatingProgress = false;
				});
			}
			catch (InvalidCertificateException)
			{
				IsIndicatingProgress = false;
				ShowErrorDialog(StringResources.TrustFailure, false);
			}
			catch (Exception e)
			{
				IsIndicatingProgress = false;
				string endPointAddress = ServerWebAddressComplete;
				// A generic failure on a default-form URL is shown as an error. Otherwise the
				// typed address is cut down to its host and Continue runs again as if Go had been
				// pressed, so normalizing and probing repeat on the shorter address.
				if (URLTools.IsDefaultURL(endPointAddress))
				{
					ErrorOccurred = true;
					ExceptionHandler.Handle(e);
				}
				else
				{
					ServerWebAddress = URLTools.Host(ServerWebAddress);
					Continue(true);
				}
			}
		}
		#endregion

		protected override void ProcessSingleTextActionInvoked() => Continue();

		public override void SynchronizeUI()
		{
		}

		private static void LogAnalyticsUserActionEvent(string userActionDescription, bool asDevMessageAsWell = false) =>
			LogAnalyticsUserActionEvent("DocuWare URL - User Action", userActionDescription, asDevMessageAsWell);

		protected override void ProcessInProgressOperationCancelRequested()
		{
			UILogger.Instance.LogUIEvent(DateTime.Now,
				UILogger.Instance.GetMappingTable().getByUIEvent(nameof(ServerWebAddressEditActivity) + ".ServerConnectionAttemptCancelled"));
			// Cancelling the token makes the pending completion drop its result and hide the
			// progress indicator.
			connectionCanceler.Cancel();
		}

		public bool OnEditorAction(TextView textView, [GeneratedEnum] ImeAction imeActionId, KeyEvent keyEvent)
		{
			// The keyboard Go key follows the same path as the action button, logged as
			// keyboard-triggered.
			if (imeActionId == ImeAction.Go)
			{
				Continue(true);
				return true;
			}

			return false;
		}

		public override void OnBackPressed()
		{
			// Backing out is logged before the base implementation closes the activity.
			ProcessNavigatedBackward();
			base.OnBackPressed();
		}

		private void ProcessNavigatedBackward()
		{
			UILogger.Instance.LogUIEvent(DateTime.Now,
				UILogger.Instance.GetMappingTable().getByUIEvent(nameof(ServerWebAddressEditActivity) + ".HomeButtonPressed"));
			LogAnalyticsUserActionEvent(UserNavigationActionName(false));
		}
	}
}
