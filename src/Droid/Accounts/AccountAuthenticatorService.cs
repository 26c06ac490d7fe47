/*
 * Exposes an account authenticator to the Android account framework through a bound service. The
 * attributes register the service for the authenticator intent action and point the framework at
 * the XML metadata resource. OnBind hands out the binder of one lazily created authenticator. That
 * authenticator answers AddAccount with an empty bundle and throws NotSupportedException for every
 * other operation.
 */
using System;
using Android.App;
using Android.Accounts;
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace Mobile4.Droid.Accounts
{
	[Service, IntentFilter(new[] { "android.accounts.AccountAuthenticator" }), MetaData("android.accounts.AccountAuthenticator", Resource = "@xml/authenticator")]
	public class AccountAuthenticatorService : Service
	{
		private class AccountAuthenticatorImpl : AbstractAccountAuthenticator
		{
			public AccountAuthenticatorImpl(Context context) : base(context)
			{
			}

			public override Bundle EditProperties(AccountAuthenticatorResponse response, string accountType)
			{
				throw new NotSupportedException();
			}
			public override Bundle AddAccount(AccountAuthenticatorResponse response, string accountType, string authTokenType, string[] requiredFeatures, Bundle options)
			{
				return new Bundle();
			}
			public override Bundle ConfirmCredentials(AccountAuthenticatorResponse response, Account account, Bundle options)
			{
				throw new NotSupportedException();
			}
			public override Bundle GetAuthToken(AccountAuthenticatorResponse response, Account account, string authTokenType, Bundle options)
			{
				throw new NotSupportedException();
			}
			public override string GetAuthTokenLabel(string authTokenType)
			{
				throw new NotSupportedException();
			}
			public override Bundle UpdateCredentials(AccountAuthenticatorResponse response, Account account, string authTokenType, Bundle options)
			{
				throw new NotSupportedException();
			}
			public override Bundle HasFeatures(AccountAuthenticatorResponse response, Account account, string[] features)
			{
				throw new NotSupportedException();
			}
		}

		// Static, so one authenticator is shared by the whole process. Its context is the first
		// service instance that receives a matching bind.
		private static AccountAuthenticatorImpl accountAuthenticator;

		public override IBinder OnBind(Intent intent)
		{
			IBinder result = null;
			// Binds with any other action return null, so the caller gets no binder.
			if (intent.Action.Equals("android.accounts.AccountAuthenticator"))
			{
				if (accountAuthenticator == null)
				{
					accountAuthenticator = new AccountAuthenticatorImpl(this);
				}
				result = accountAuthenticator.IBinder;
			}
			return result;
		}
	}
}
