/*
 * Screen listing the store dialogs of one stored account. The account is rebuilt from intent
 * extras and matched against the accounts stored in Realm, and that account's dialogs are
 * filtered, sorted and handed to StoreDialogsAdapter. A tap opens DialogFieldsActivity for the
 * chosen dialog, and an OK result from it closes this screen as well. Background synchronization
 * reloads the list while taps are locked out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Views;
using Mobile4.Connect;
using Mobile4.Droid.Accounts;
using Mobile4.Droid.DialogFields;
using Mobile4.Droid.Localization;
using Mobile4.PlatformWrappers;
using AndroidX.RecyclerView.Widget;
using Mobile4.AccountsList;

namespace Mobile4.Droid.StoreDialogs
{
    [Activity(Label = "StoreDialogsActivity", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class StoreDialogsActivity : BaseActivity
    {
        private RecyclerView recyclerView;
        private StoreDialogsAdapter adapter;
        private LinearLayoutManager layoutManager;
        private List<DialogListItem> items;
        private Account account;
        /// <summary>
        /// Request code that ties the DialogFieldsActivity result to this screen in
        /// OnActivityResult.
        /// </summary>
        private static readonly int request_dialog_fields = 1;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.Activity_StoreDialogs);
            Init();
        }

        protected override void Init()
        {
            base.Init();

            SetupToolbar(StringResources.store_dialogs, Resource.Drawable.ic_arrow_back, true);

            recyclerView = FindViewById<RecyclerView>(Resource.Id.recyclerView);
            layoutManager = new LinearLayoutManager(this);
            recyclerView.SetLayoutManager(layoutManager);

            // Server URL, organization and user name come from the starting intent; Load matches
            // this account against the stored ones, and Adapter_ItemClick passes the same three
            // values on.
            account = AccountsManager.Instance.CreateAccount(Intent.GetStringExtra("Server_Url"), Intent.GetStringExtra("Organization_Name"), Intent.GetStringExtra("Username"), "password placeholder");

            adapter = new StoreDialogsAdapter();
            adapter.ItemClick += Adapter_ItemClick;
            recyclerView.SetAdapter(adapter);

            // Load hands this same list object to the adapter, so the adapter and this activity
            // share it.
            items = new List<DialogListItem>();
        }

        protected override void OnResume()
        {
            base.OnResume();
            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("StoreDialogsActivity.OnResume"));

            // Nothing is loaded while the base activity's migrate flag is set.
            if (!migrate)
            {
                Load();
            }
        }

        /// <summary>
        /// Rebuilds the list from the stored account that IsEqualToAccount matches; with no match,
        /// the list keeps its previous content. Only dialogs with Type 2 are kept, sorted by file
        /// cabinet name and then by display name, so dialog A in cabinet Z and dialog B in cabinet
        /// Y come out as B, A.
        /// </summary>
        private void Load()
        {
            var accounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList();
            var accountStored = accounts.FirstOrDefault(r => r.IsEqualToAccount(account));

            if (accountStored == null)
                return;

            items.Clear();

            var dialogs = accountStored.Organization.Dialogs.Where(dg => dg.Type == 2).Select(dg => new DialogListItem(accountStored, dg, false)).ToList();
            var orderedDialoges = dialogs.OrderBy(d => d.Dialog.FileCabinet.Name).ThenBy(d => d.Dialog.DisplayName);
            items.AddRange(orderedDialoges);

            adapter.Update(items);
        }

        /// <summary>
        /// Returns true only for the toolbar Home button, which closes the screen.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            base.OnOptionsItemSelected(item);
            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("StoreDialogsActivity.OnOptionsItemSelected"));

            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("StoreDialogsActivity.HomeButtonPressed"));

                    Finish();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Taps are ignored while SynchronizeUI holds the lock. A dialog opens only when the user
        /// is logged in or the dialog has fields, which is the same test the adapter uses to style
        /// rows, so the two must change together.
        /// </summary>
        private void Adapter_ItemClick(object sender, int position)
        {
            if (locked)
                return;

            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("StoreDialogsActivity.Adapter_ItemClick"));

            var item = adapter.GetListItem(position) as DialogListItem;
            if (item != null)
            {
                if (Connector.Instance.IsLoggedIn || item.Dialog.Fields.Count > 0)
                {
                    var intent = new Intent(this, typeof(DialogFieldsActivity));
                    intent.PutExtra("Organization_Name", account.Organization);
                    intent.PutExtra("Username", account.Username);
                    intent.PutExtra("Server_Url", account.URL);
                    intent.PutExtra("Dialog", item.Dialog.DisplayName);
                    intent.PutExtra("Dialog_Id", item.Dialog.Id);
                    StartActivityForResult(intent, request_dialog_fields);
                }
            }
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // An OK result from the fields screen closes this list too; any other result leaves it
            // open.
            if (requestCode == request_dialog_fields && resultCode == Result.Ok)
            {
                Finish();
            }
        }

        #region BackgroundSynchronizer

        /// <summary>
        /// Reloads only when rows are already shown. locked is set around Load so that a tap cannot
        /// act on the list while it is cleared and refilled.
        /// </summary>
        public override void SynchronizeUI()
        {
            if (adapter != null && adapter.ItemCount > 0)
            {
                locked = true;
                Load();
                locked = false;
            }
        }

        #endregion
    }
}
