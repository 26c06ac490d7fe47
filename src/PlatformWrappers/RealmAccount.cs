/*
 * Realm-stored account record holding a host without scheme, a username and a linked organization.
 * Each property reads and writes Realm storage once the object is managed; before that it uses a
 * backing field, and RealmHelper copies those fields in when the object is added. Create and
 * Update copy values from an AccountsList account. UpdatePlatformPropertiesAsync asks the
 * logged-in connection for the single organization and the user info, reconciles the current
 * account, and writes the result in one realm transaction. It then runs the organization's own
 * update, using thread-safe references to move objects between realm contexts. IsEqual and
 * IsEqualToAccount compare a record with another record or with an account.
 */
using DocuWare.Services.Http;
using Mobile4.AccountsList;
using Mobile4.Connect;
using Mobile4.ErrorHandling;
using Realms;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Mobile4.PlatformWrappers
{
	[Preserve(true, false)]
    [WovenAttribute(typeof(RealmAccount.RealmHelper))]
	public class RealmAccount : RealmObject
    {
		[Preserve]
		[WovenProperty]
        public string Host
		{
			// A managed object reads from the realm; an unmanaged one returns the backing field
			// that CopyToRealm later moves in.
			get
			{
				if (this.IsManaged)
				{
					return this.GetStringValue("Host");
				}
				return this.host;
			}
			// Only the unmanaged path raises PropertyChanged here.
			set
			{
				if (!this.IsManaged)
				{
					this.host = value;
					this.RaisePropertyChanged("Host");
					return;
				}
				this.SetStringValue("Host", value);
			}
		}
		[Preserve]
		[WovenProperty]
		public string Username
		{
			get
			{
				if (this.IsManaged)
				{
					return this.GetStringValue("Username");
				}
				return this.username;
			}
			set
			{
				if (!this.IsManaged)
				{
					this.username = value;
					this.RaisePropertyChanged("Username");
					return;
				}
				this.SetStringValue("Username", value);
			}
		}
		[Preserve]
		[WovenProperty]
		public OrganizationWrapper Organization
		{
			get
			{
				if (this.IsManaged)
				{
					return this.GetObjectValue<OrganizationWrapper>("Organization");
				}
				return this.organization;
			}
			set
			{
				if (!this.IsManaged)
				{
					this.organization = value;
					this.RaisePropertyChanged("Organization");
					return;
				}
				this.SetObjectValue<OrganizationWrapper>("Organization", value);
			}
		}

		/// <summary>
		/// Stores the URL without its scheme and leaves the organization empty until
		/// UpdatePlatformPropertiesAsync fills it. realm.Add requires an open write transaction.
		/// </summary>
		public static RealmAccount Create(Realm realm, Mobile4.AccountsList.Account account)
		{
			if (realm == null || account == null)
			{
				throw new ArgumentException("Called RealmAccount.Create with a null argument.");
			}

			var realmAccount = new RealmAccount();
			realmAccount.Host = URLTools.UrlWithoutScheme(account.URL);
			realmAccount.Username = account.Username;
			realmAccount.Organization = null;
			realm.Add(realmAccount);
			return realmAccount;
        }
		/// <summary>
		/// Refreshes only host and username and leaves the organization link alone. On a managed
		/// record this needs a write transaction.
		/// </summary>
		public void Update(Mobile4.AccountsList.Account account)
		{
			if (account == null)
			{
				throw new ArgumentException("Called RealmAccount.Update with a null argument.");
			}
			this.Host = URLTools.UrlWithoutScheme(account.URL);
			this.Username = account.Username;
		}
        /// <summary>
        /// Deletes the linked organization first so it isn't left behind, then this record. Both
        /// deletions need a write transaction.
        /// </summary>
        public void Remove()
        {
			if (this.Organization != null)
			{
				this.Organization.Remove();
			}
			this.Realm.Remove(this);
        }

		public async Task UpdatePlatformPropertiesAsync(CancellationToken token)
		{
			var conn = Connector.Instance;
			if (!conn.IsLoggedIn)
			{
				throw new DisconnectedException("Called RealmAccount.UpdatePlatformPropertiesAsync while not logged in.");
			}
			// A managed object can't be used across realm instances, so a thread-safe reference is
			// passed into the DB callback below.
			var accountReference = ThreadSafeReference.Create(this);
			ThreadSafeReference.Object<OrganizationWrapper> organizationReference = null;
			var organizations = await PlatformTaskQueue.Instance.QueueTaskAsync(t => conn.ServiceConnection.ServiceDescription.GetOrganizationsFromOrganizationsRelationAsync(t), token, false);
			var organizationsList = organizations.Content.Organization;
			// Exactly one organization is accepted; zero or several counts as an unexpected
			// response.
			if (organizationsList.Count != 1)
			{
				throw new UnexpectedPlatformResponseException("No or more than one Organisation for an account.");
			}
			var organization = organizationsList[0];
			conn.CacheObject(organization, organization.Id);

			var userDetails = await PlatformTaskQueue.Instance.QueueTaskAsync(t => organization.GetUserInfoFromUserInfoRelationAsync(t), token, true);
			var userInfo = userDetails.Content;

			// The current account is rewritten only when the organization name or the platform
			// user name differs. A missing platform user name counts as no difference, because the
			// null-propagated comparison is then null, not false.
			if (organization.Name != conn.CurrentAccount.Organization || (userInfo?.User?.Name?.Equals(conn.CurrentAccount.Username) == false))
			{
				var test = conn.CurrentAccount.AccountData;
				test.Organization = organization.Name;
				// Keeps the stored username when the platform supplies none.
				test.Username = userInfo?.User?.Name != null ? userInfo.User.Name : conn.CurrentAccount.Username;

				// If the new organization and user pair matches another stored account,
				// DuplicateAccountException stops the method before the current account is
				// changed.
				if (!conn.CurrentAccount.OrgUsernameEqualTo(organization.Name, userInfo?.User?.Name))
				{
					var tempAccount = AccountsManager.Instance.CreateAccount(test);
					if (AccountsManager.Instance.Accounts.Any(acc => acc.IsEqual(tempAccount)))
					{
						throw new DuplicateAccountException();
					}
				}

				conn.CurrentAccount.Update(test);
			}

			// In one transaction the account is resolved and synced. Its organization is then
			// created if absent, updated in place when the Ids match, or removed and recreated
			// when they differ.
			await DB.Instance.PerformAsync(realm =>
			{
				var account = realm.ResolveReference(accountReference);
				using (var transaction = realm.BeginWrite())
				{
					account.Update(conn.CurrentAccount);
					if (account.Organization == null)
					{
						account.Organization = WrappableFactory.Create<OrganizationWrapper>(realm, organization);
					}
					else
					{
						if (account.Organization.Id.Equals(organization.Id))
						{
							account.Organization.Update(organization);
						}
						else
						{
							account.Organization.Remove();
							account.Organization = WrappableFactory.Create<OrganizationWrapper>(realm, organization);
						}
					}
					account.Organization.BookedLicense = (int)(userInfo?.LoginInfo?.BookedLicense);
					transaction.Commit();
				}
				// Taken after the commit so the organization can be resolved outside this
				// callback.
				organizationReference = ThreadSafeReference.Create(account.Organization);
			});

			token.ThrowIfCancellationRequested();
			// Realm here is this account's own realm, so the organization is resolved there before
			// its platform update runs.
			var result = Realm.ResolveReference(organizationReference);
			await result.UpdatePlatformPropertiesAsync(token);
		}

		/// <summary>
		/// Records are equal when organization Id, username and host match, ignoring case under the
		/// invariant culture. Two records that both lack an organization can still be equal. This
		/// record's Username and Host must be non-null.
		/// </summary>
		public bool IsEqual(RealmAccount account)
		{
			if (account == null)
			{
				return false;
			}

			if (this.Organization == null && account.Organization != null)
			{
				return false;
			}

			if (this.Organization != null && account.Organization == null)
			{
				return false;
			}

			if (this.Organization != null && account.Organization != null && !this.Organization.Id.Equals(account.Organization.Id, StringComparison.InvariantCultureIgnoreCase))
			{
				return false;
			}

			if (!this.Username.Equals(account.Username, StringComparison.InvariantCultureIgnoreCase))
			{
				return false;
			}

			if (!this.Host.Equals(account.Host, StringComparison.InvariantCultureIgnoreCase))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Compares trimmed host, username and organization name, ignoring case under the current
		/// culture. The account URL loses its scheme before comparison. An account with no
		/// organization name matches any organization, e.g. same host and user with Organization ""
		/// returns true. This record's Host must be non-null.
		/// </summary>
		public bool IsEqualToAccount(Account account)
		{
			var thisHost = this.Host?.Trim();
			var thatHost = account?.URL != null ? URLTools.UrlWithoutScheme(account.URL) : null;
			var thisUsername = this.Username?.Trim();
			var thatUsername = account?.Username?.Trim();
			var thisOrganization = this.Organization?.Name?.Trim();
			var thatOrganization = account?.Organization?.Trim();

			if (!thisHost.Equals(thatHost, StringComparison.CurrentCultureIgnoreCase))
			{
				return false;
			}

			// Null usernames on both sides count as equal; null against non-null does not.
			if (!(thisUsername?.Equals(thatUsername, StringComparison.CurrentCultureIgnoreCase) ?? thatUsername == null))
			{
				return false;
			}

			if (string.IsNullOrEmpty(thatOrganization))
			{
				return true;
			}
			return thatOrganization.Equals(thisOrganization, StringComparison.CurrentCultureIgnoreCase);
		}



		/// <summary>
		/// Realm weaving helper: it creates blank instances, copies unmanaged field values into
		/// managed storage on add, and reports no primary key.
		/// </summary>
		class RealmHelper : Realms.Weaving.IRealmObjectHelper
		{
            public RealmObject CreateInstance()
            {
				return new RealmAccount();
            }

			[Preserve]
			public void CopyToRealm(RealmObject instance, bool update, bool skipDefaults)
			{
				var target = (RealmAccount)instance;

				// With skipDefaults set, null fields are not written, so the realm's defaults stay
				// in place.
				if (!skipDefaults || target.host != null) { target.Host = target.host; }
				if (!skipDefaults || target.username != null) { target.Username = target.username; }

				// An unmanaged linked organization is added first, with the caller's update flag,
				// before the link is set.
				if (target.organization != null) { target.Realm.Add(target.organization, update); }
				target.Organization = target.organization;
			}

			[Preserve]
			public bool TryGetPrimaryKeyValue(RealmObject instance, out object value)
			{
				// Reports that this type has no primary key.
				value = null;
				return false;
			}

			[Preserve]
			public RealmHelper() { }
		}
		/// <summary>
		/// Backing fields used only while the object is unmanaged.
		/// </summary>
		string host;
		string username;
		OrganizationWrapper organization;


		[Preserve]
		public RealmAccount() { }
	}
}
