/*
 * Runs a browser-based OpenID Connect sign-in and turns its result into an account login. Init
 * checks the identity server URL from the launching intent. DisplayWebBasedCredentialsGatherer
 * then prepares an authorization request and opens its start URL in a Custom Tab. The identity
 * server redirects to the scheme and host registered by the intent filter, and because the
 * activity is single-top that redirect arrives in OnNewIntent. OnNewIntent hands the URL and the
 * stored authorization state to the client and passes the result to
 * ApplyObtainedWebBasedLoginDetails. webUiDisplayState turns a return from the tab without a
 * redirect into a back action, and every exit goes through GoBack, which cancels the login before
 * finishing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Views;

using AndroidX.Browser.CustomTabs;
using AndroidX.Core.Content;

using IdentityModel.Client;
using IdentityModel.OidcClient;

using Mobile4.Droid.Generic;

using Mobile4.AccountsList;
using Mobile4.Droid.Localization;
using Mobile4.Droid.Util;
using Mobile4.ErrorHandling;

using Platform = Xamarin.Essentials.Platform;

using DebugInfoBackend;

using static Mobile4.Droid.Localization.StringResources;

namespace Mobile4.Droid.Connect
{
	[SuppressMessage("ReSharper", "UseNameofExpression")]
	[SuppressMessage("ReSharper", "RedundantNameQualifier")]
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	[Activity(
		Label = nameof(IdsConnectActivity),
		ScreenOrientation = ScreenOrientation.Portrait,
		LaunchMode = LaunchMode.SingleTop)]
	[IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
		DataScheme = Scheme, DataHost = Host)]
	public class IdsConnectActivity : BaseActivity
	{
		// Scheme and Host make up both the redirect URI sent to the identity server (Scheme +
		// "://" + Host) and the intent filter data, so a change to either changes where the server
		// redirects and which URL Android routes back to this activity.
		public const string Scheme = "docuware";
		public const string Host = "identity_service_callback";

		private FullscreenIndeterminateProgressIndicatorLite progressIndicator;
		private CancellationTokenSource loginCancellationTokenSource;

		private OidcClient oidcClient;
		private CustomTabsActivityManager customTabsActivityManager;

		// Set once PrepareLoginAsync completes and cleared in OnNewIntent right after it is handed
		// to ProcessResponseAsync, so it belongs to a single redirect.
		private AuthorizeState authorizationState;

		/// <summary>
		/// Used to detect back gesture.
		/// </summary>
		private WebUiDisplayState webUiDisplayState;

		#region LifecycleMethods

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.in_progress_indication_activity);
			Init();
		}

		protected override void Init()
		{
			base.Init();

			SetupToolbar(in_progress, Resource.Drawable.ic_server, true);
			progressIndicator =
				new FullscreenIndeterminateProgressIndicatorLite(FindViewById(Resource.Id.indeterminate_progress_indicator_view));
			progressIndicator.SetColorScheme(FullscreenIndeterminateProgressIndicatorLite.ColorScheme.Light);
			// Cancelling from the progress indicator takes the same exit as the Home button: the
			// login is cancelled, then the activity finishes.
			progressIndicator.CancelRequested += (sender, args) => GoBack();
			progressIndicator.Text = in_progress;

			ApplyIntent();
		}

		private void GoBack()
		{
			CancelLogin();
			Finish();
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (base.OnOptionsItemSelected(item)) return true;

			var id = item.ItemId;
			UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent(nameof(IdsConnectActivity)
																									 + ".OnOptionsItemSelected"));
			if (id == Android.Resource.Id.Home)
			{
				UILogger.Instance.LogUIEvent(DateTime.Now,
					UILogger.Instance.GetMappingTable().getByUIEvent(nameof(IdsConnectActivity) + ".HomeButtonPressed"));
				LogAnalyticsUserNavigationActionEvent("SSO Login In Progress - User Action", false);
				GoBack();
				return true;
			}

			return false;
		}

		#endregion

		// Rebuilds the account the flow was started for, if any, from the launching intent's
		// extras; it is passed to LogIn as the existing account.
		private Account ExistingAccountCalculated() => AccountSerializer.ToAccount(Intent, true, true);

		// The new account takes its server from the "Server_Url" extra and its access token and
		// expiry from the OIDC result; the three other arguments are passed as null.
		private Account NewAccountCalculated(LoginResult loginResult) =>
			AccountsManager.Instance.CreateAccount(
				Intent.GetStringExtra("Server_Url"), null, null, null,
				loginResult.AccessToken, loginResult.AccessTokenExpiration);

		private void ApplyIntent()
		{
			var intent = Intent;
			var identityServerUrl = intent.GetStringExtra("Identity_Server_Url");
			// Without a valid identity server URL the activity closes at once; no token source has
			// been created yet, so CancelLogin only cancels the connector.
			if (!URLTools.IsValidUrl(identityServerUrl))
			{
				GoBack();
				return;
			}
			loginCancellationTokenSource = new CancellationTokenSource();
			DisplayWebBasedCredentialsGatherer(identityServerUrl, loginCancellationTokenSource.Token);
		}

		// Runs as the continuation of ProcessResponseAsync; GetResult rethrows any exception from
		// that task, which the catch below handles like the other failures.
		private void ApplyObtainedWebBasedLoginDetails(TaskAwaiter<LoginResult> webBasedLoginDetails)
		{
			try
			{
				var result = webBasedLoginDetails.GetResult();
				if (result.IsError)
				{
					ShowErrorDialog(result.Error, false, () => GoBack());
					return;
				}
				var newAccount = NewAccountCalculated(result);
				if (!newAccount.IsValid)
				{
					GoBack();
					return;
				}
				// When another activity such as the Custom Tab is in front, SingleTop with
				// ClearTop brings this existing instance back instead of creating a new one; that
				// intent carries no data, so OnNewIntent returns at its null check.
				if (!ReferenceEquals(Platform.CurrentActivity, this))
				{
					var intent = new Intent(this, GetType());
					intent.SetFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTop);
					StartActivity(intent);
				}
				progressIndicator.Text = authenticating;
				var intentValue = Intent;
				// Login failures reported by the connector go to ExceptionHandler, and the
				// activity closes once handling is done.
				UniversalConnector.LogIn(
					this, newAccount,
					intentValue.GetBooleanExtra("Is_Qr_Code_Used", false),
					intentValue.GetBooleanExtra("Is_Certificate_Self_Signed", false),
					ExistingAccountCalculated(), (reason, exception) => ExceptionHandler.Handle(exception, () => GoBack()));
			}
			catch (Exception e)
			{
				// Ignorable errors close the activity silently; all others are shown by
				// ExceptionHandler before closing.
				if (ExceptionHelper.IsIgnorableError(e, ExceptionHandler.IsIgnorableError))
					GoBack();
				else
					ExceptionHandler.Handle(e, () => GoBack());
			}
		}

		#region WebBasedAccountGatherer

		private void DisplayWebBasedCredentialsGatherer(string identityServerWebAddress, CancellationToken canceller = new CancellationToken())
		{
			var options = new OidcClientOptions
			{
				Authority = identityServerWebAddress,
				ClientId = "YOUR_CLIENT_ID",
				Scope = "openid dwprofile docuware.platform",
				RedirectUri = Scheme + System.Uri.SchemeDelimiter + Host,
				ResponseMode = OidcClientOptions.AuthorizeResponseMode.Redirect,
				Policy =
				{
					Discovery =
					{
						AuthorityValidationStrategy = new StringComparisonAuthorityValidationStrategy(StringComparison.OrdinalIgnoreCase),
						RequireHttps = false
					}
				},
				Flow = OidcClientOptions.AuthenticationFlow.Hybrid
			};
			// The client is built only once, so for later calls the authority and other options
			// come from the first call.
			if (oidcClient == null)
				oidcClient = new OidcClient(options);

			// The "prompt=login" parameter asks the identity server to show its login form even
			// when a browser session already exists.
			var authorizationStateAwaiter = oidcClient.PrepareLoginAsync(new Dictionary<string, string>{{
						                  "prompt",
						                  "login"
				                  }}, canceller)
			          .GetAwaiter();
			// Failures while preparing or launching are passed to ExceptionHandler.Handle without
			// a callback, so this path does not call GoBack.
			authorizationStateAwaiter.OnCompleted(() =>
			                       {
				                       try
				                       {
					                       authorizationState = authorizationStateAwaiter.GetResult();
					                       LaunchUrl(authorizationState.StartUrl);
				                       }
				                       catch (Exception ex)
				                       {
					                       ExceptionHandler.Handle(ex);
				                       }
			                       });
		}

		public override void SynchronizeUI()
		{
		}

		private void CancelLogin()
		{
			ConnectorHelper.CancelConnection();
			// Safe to call twice: after the first call the source is null, and only the connector
			// is cancelled again.
			if (loginCancellationTokenSource == null)
				return;
			loginCancellationTokenSource.Cancel();
			loginCancellationTokenSource = null;
		}

		#endregion

		#region SsoDisplayRoutines

		protected override void OnResume()
		{
			base.OnResume();
			// The first resume comes during startup and marks the tab as opened. A later resume
			// while still Opened means the user left the tab without a redirect, so the login is
			// abandoned. A redirect sets Closed in OnNewIntent before the resume, so nothing
			// happens then.
			switch (webUiDisplayState)
			{
			case WebUiDisplayState.NotYetOpened:
				webUiDisplayState = WebUiDisplayState.Opened;
				break;
			case WebUiDisplayState.Opened:
				GoBack();
				break;
			}
		}

		protected override void OnNewIntent(Intent intent)
		{
			base.OnNewIntent(intent);
			// the identity server redirect to application
			var intentData = intent.DataString;
			if (intentData == null)
				return;

			// The state is captured before authorizationState is cleared below, and
			// webUiDisplayState becomes Closed before the next OnResume so that the redirect is
			// not read as a back gesture.
			var webBasedCredentialsGathererAwaiter = oidcClient.ProcessResponseAsync(intentData, authorizationState).GetAwaiter();
			webUiDisplayState = WebUiDisplayState.Closed;
			authorizationState = null;
			webBasedCredentialsGathererAwaiter.OnCompleted(() =>
			{
				ApplyObtainedWebBasedLoginDetails(webBasedCredentialsGathererAwaiter);
			});
		}

		/// <summary>
		/// The way this is done is inspired by <see href="https://github.com/IdentityModel/IdentityModel.OidcClient.Samples/blob/master/ClientApp.Xam/TheWebsite.Android/AbstractLoginActivity.cs">this</see>.
		/// </summary>
		private void LaunchUrl(string url)
		{
			// Created lazily and reused for every launch from this activity.
			if (customTabsActivityManager == null)
				customTabsActivityManager = new CustomTabsActivityManager(this);
			var customTabsIntent = new CustomTabsIntent.Builder(customTabsActivityManager.Session)
					.SetToolbarColor(ContextCompat.GetColor(this, Resource.Color.colorPrimary))
					.SetShowTitle(true)
					.Build();
			var intent = customTabsIntent.Intent;
			// Keeps the tab's URL bar from hiding while the page scrolls.
			intent.PutExtra("android.support.customtabs.extra.ENABLE_URLBAR_HIDING", false);
			// NoHistory drops the tab from the back stack once it is left, so back navigation
			// after the redirect does not return to the login page.
			intent.AddFlags(ActivityFlags.NoHistory);
			customTabsIntent.LaunchUrl(this, Android.Net.Uri.Parse(url));
		}

		#endregion

		// Moves NotYetOpened, then Opened on first resume, then Closed when a redirect arrives.
		private enum WebUiDisplayState
		{
			NotYetOpened,
			Opened,
			Closed
		}
	}
}
