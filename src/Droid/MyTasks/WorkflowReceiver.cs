/*
 * On each broadcast, reconnects the stored current account, refreshes that account's workflows in
 * the local Realm data and sets the launcher shortcut badge to the total task count. `OnReceive`
 * starts the update without waiting for it and attaches a continuation that observes the outcome.
 * The update stops silently at each missing piece: no stored account, no matching entry in
 * `AccountsManager`, not logged in after connecting, or no matching `RealmAccount`.
 */
using Android.App;
using Android.Content;
using AndroidX.Core.App;
using DocuWare.Platform.ServerClient;
using Mobile4.Connect;
using Mobile4.Droid.Connect;
using Mobile4.PlatformWrappers;
using Realms;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Mobile4.Droid.MyTasks
{
    /// <summary>
    /// Updates the shortcut badges for all workflows.
    /// </summary>
    [BroadcastReceiver(Enabled = true, Exported = false, Process = ":remote")]
    public class WorkflowReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            // `OnReceive` returns immediately while the update runs on.
            var workflowUpdateTask = UpdateWorkflowsAsync(context);
            var awaiter = workflowUpdateTask.GetAwaiter();
            awaiter.OnCompleted(() =>
            {
                try
                {
                    // `GetResult` rethrows any failure of the update; the empty catch discards it,
                    // so a failed run leaves the badge as it was.
                    awaiter.GetResult();
                }
                catch
                {

                }
            });
        }

        private async Task UpdateWorkflowsAsync(Context context)
        {
            Connector connector = Connector.Instance;

            var currentAccount = ConnectorHelper.LoadCurrentAccount(context);
            if (currentAccount != null)
            {
                var accountToConnect = Mobile4.AccountsList.AccountsManager.Instance.Accounts.FirstOrDefault(a => a.IsEqual(currentAccount));
                if(accountToConnect != null)
                {
                    // The receiver runs in its own ":remote" process, so the resource culture is
                    // set here for localized strings to follow the current UI culture.
                    Localization.StringResources.Culture = System.Globalization.CultureInfo.CurrentUICulture;

                    await ConnectorHelper.ConnectAsync(accountToConnect, context);

                    if (connector.IsLoggedIn)
                    {
                        var organizationsResult = await connector.ServiceConnection.ServiceDescription.GetOrganizationsFromOrganizationsRelationAsync();
                        Organizations organizations = organizationsResult.Content;

                        // The first organization returned is used and cached under its id.
                        var organization = organizations.Organization[0];
                        connector.CacheObject(organization, organization.Id);

                        var realm = RealmHelper.Instance.Realm;

                        var realmAccount = realm.All<RealmAccount>().ToList().FirstOrDefault(r => r.IsEqualToAccount(accountToConnect));
                        if(realmAccount != null)
                        {
                            await realmAccount.Organization.UpdateWorkflowsAsync(System.Threading.CancellationToken.None);

                            // The account is queried again after the update so the workflow list
                            // below comes from a fresh read.
                            realmAccount = realm.All<Mobile4.PlatformWrappers.RealmAccount>().ToList().FirstOrDefault(r => r.IsEqualToAccount(accountToConnect));

                            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("WorkflowReceiver.UpdateWorkflowsAsync"));

                            var workflows = realmAccount.Organization.Workflows;
                            // Example: workflows with 2, 0 and 5 tasks give a badge of 7; a null
                            // workflow list gives 0.
                            int badgeValue = workflows?.Sum(w => w.TasksCount) ?? 0;

                            ME.Leolin.Shortcutbadger.ShortcutBadger.ApplyCount(context, badgeValue);
                        }
                    }
                }
            }
        }
    }
}
