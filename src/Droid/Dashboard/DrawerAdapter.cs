/*
 * Feeds a navigation drawer list that shows one of two item sets at a time: the function sections,
 * or the accounts followed by a manage-accounts entry. Switch flips between the two and rebuilds
 * the function list on the way back. UpdateFunctions stores counts and visibility flags that
 * SetFunctionItems uses to decide which sections appear. Each section is one long-lived
 * DrawerListItem held in a field, so selection set through UpdateSelectedFunction survives list
 * rebuilds. Row clicks travel from the view holders through OnClick to the ItemClick event as an
 * adapter position, which callers resolve with GetItemAt against whichever list is current.
 */
using System;
using System.Collections.Generic;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;

using Mobile4.Droid.Localization;
using RealmAccount = Mobile4.PlatformWrappers.RealmAccount;

namespace Mobile4.Droid.Dashboard
{
    public class DrawerAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// Doubles as the RecyclerView view type. Accounts (0) picks the account row layout and
        /// Functions (1) picks the function row layout, besides naming which list is on screen.
        /// </summary>
        internal enum DrawerView
        {
            Accounts,
            Functions
        }

        public event EventHandler<int> ItemClick;

        /// <summary>
        /// Starts on Functions, so a new drawer shows the sections first.
        /// </summary>
        private DrawerView currentView = DrawerView.Functions;

        /// <summary>
        /// Holds the caller's list as given and is only read here. accountsItems is a separate list
        /// with the manage-accounts entry appended.
        /// </summary>
        private List<DrawerListItem> accounts;

        /// <summary>
        /// Holds the accounts plus manageAccountsItem as the last entry. GetItemViewType relies on
        /// that last position to give the manage entry the function layout.
        /// </summary>
        private List<DrawerListItem> accountsItems;

        /// <summary>
        /// SetFunctionItems clears and refills this same instance, and Functions returns it, so a
        /// caller holding the list sees each rebuild.
        /// </summary>
        private List<DrawerListItem> functionsItems;

        private DrawerListItem manageAccountsItem;

        private DrawerListItem selectedFunctionItem;

        /// <summary>
        /// Each section item is created once and reused on every rebuild, so the IsSelected flag
        /// stays with the section rather than with a list position.
        /// </summary>
        private DrawerListItem myTasksFunction;
        private DrawerListItem listsFunction;
        private DrawerListItem searchesFunction;
        private DrawerListItem documentTraysFunction;
        private DrawerListItem licensesFunction;
        private DrawerListItem uploadsFunction;

        /// <summary>
        /// Only UpdateFunctions sets these. Until then the counts are 0 and both flags are false,
        /// so a rebuild from Switch shows only searches, licenses and, while the upload service
        /// runs, uploads.
        /// </summary>
        private int myTasksCount;
        private int listsCount;
        private bool showLists;
        private bool showDocumentTrays;

        /// <summary>
        /// Until UpdateFunctions or Switch rebuilds it, the function list is a fixed five entries
        /// regardless of counts or flags: tasks, lists, searches, trays, licenses, in that order.
        /// </summary>
        public DrawerAdapter(List<DrawerListItem> accounts, DrawerFunction selectedFunction)
        {
            this.accounts = accounts;

            accountsItems = new List<DrawerListItem>();
            manageAccountsItem = new DrawerListItem(DrawerFunction.ManageAccounts);
            accountsItems.AddRange(accounts);
            accountsItems.Add(manageAccountsItem);

            functionsItems = new List<DrawerListItem>(5);
            myTasksFunction = new DrawerListItem(DrawerFunction.MyTasks);
            listsFunction = new DrawerListItem(DrawerFunction.Lists);
            searchesFunction = new DrawerListItem(DrawerFunction.Searches);
            documentTraysFunction = new DrawerListItem(DrawerFunction.DocumentTrays);
            licensesFunction = new DrawerListItem(DrawerFunction.Licenses);
            uploadsFunction = new DrawerListItem(DrawerFunction.Uploads);

            // Marks only the passed section as selected. Licenses and ManageAccounts have no case
            // here, and IsSelected reports false for them anyway.
            switch (selectedFunction)
            {
                case DrawerFunction.MyTasks:
                    myTasksFunction.IsSelected = true;
                    selectedFunctionItem = myTasksFunction;
                    break;
                case DrawerFunction.Lists:
                    listsFunction.IsSelected = true;
                    selectedFunctionItem = listsFunction;
                    break;
                case DrawerFunction.Searches:
                    searchesFunction.IsSelected = true;
                    selectedFunctionItem = searchesFunction;
                    break;
                case DrawerFunction.DocumentTrays:
                    documentTraysFunction.IsSelected = true;
                    selectedFunctionItem = documentTraysFunction;
                    break;
                case DrawerFunction.Uploads:
                    uploadsFunction.IsSelected = true;
                    selectedFunctionItem = uploadsFunction;
                    break;
            }

            functionsItems.Add(myTasksFunction);
            functionsItems.Add(listsFunction);
            functionsItems.Add(searchesFunction);
            functionsItems.Add(documentTraysFunction);
            functionsItems.Add(licensesFunction);
            accountsItems = new List<DrawerListItem>();

            accountsItems.AddRange(accounts);
            accountsItems.Add(manageAccountsItem);
        }

        internal DrawerView CurrentView
        {
            get
            {
                return currentView;
            }
        }

        internal List<DrawerListItem> Accounts
        {
            get
            {
                return accounts;
            }

            // Rebuilds the copy with manage accounts kept last. It redraws only if the accounts
            // are on screen; otherwise Switch redraws when the accounts next appear.
            set
            {
                accounts = value;

                accountsItems.Clear();
                accountsItems.AddRange(accounts);
                accountsItems.Add(manageAccountsItem);

                if (currentView == DrawerView.Accounts)
                {
                    NotifyDataSetChanged();
                }
            }
        }

        internal List<DrawerListItem> Functions
        {
            get
            {
                return functionsItems;
            }
        }

        /// <summary>
        /// Example: UpdateFunctions(3, 0, true, false) while the upload service is idle gives
        /// tasks, lists, searches, licenses. The lists counter then shows 0, because showLists
        /// decides whether lists appear, not the count.
        /// </summary>
        internal void UpdateFunctions(int newTasksCount, int newListsCount, bool newShowLists, bool newShowDocumentTrays)
        {
            myTasksCount = newTasksCount;
            listsCount = newListsCount;
            showLists = newShowLists;
            showDocumentTrays = newShowDocumentTrays;

            SetFunctionItems();
            // While accounts are showing nothing is redrawn, because Switch rebuilds and redraws
            // on the way back.
            if (currentView == DrawerView.Functions)
            {
                NotifyDataSetChanged();
            }
        }

        /// <summary>
        /// Going to accounts leaves the function list as it is. Coming back calls SetFunctionItems,
        /// so the sections reflect the latest counts and the current upload service state, which
        /// may have changed while accounts were shown.
        /// </summary>
        internal void Switch()
        {
            if (currentView == DrawerView.Functions)
            {
                currentView = DrawerView.Accounts;
            }
            else
            {
                currentView = DrawerView.Functions;
                SetFunctionItems();
            }

            NotifyDataSetChanged();
        }

        /// <summary>
        /// Order is tasks, lists, trays, searches, uploads, licenses. Searches and licenses are always
        /// present. My tasks is listed only while the count is above zero, so a count of 0 hides it
        /// entirely.
        /// </summary>
        private void SetFunctionItems()
        {
            this.functionsItems.Clear();

            if (myTasksCount > 0)
            {
                this.functionsItems.Add(myTasksFunction);
            }

            if (showLists)
            {
                this.functionsItems.Add(listsFunction);
            }

            if (showDocumentTrays)
            {
                this.functionsItems.Add(documentTraysFunction);
            }

            this.functionsItems.Add(searchesFunction);

            // The uploads are listed while the upload service runs.
            if (Share.UploadService.IsRunning)
            {
                this.functionsItems.Add(uploadsFunction);
            }

            this.functionsItems.Add(licensesFunction);
        }

        /// <summary>
        /// In the accounts view the last position is manage accounts, which gets the function
        /// layout. With two accounts, positions 0 and 1 are account rows and position 2 is a
        /// function row.
        /// </summary>
        public override int GetItemViewType(int position)
        {
            if (currentView == DrawerView.Functions)
            {
                return (int)DrawerView.Functions;
            }

            if (position == accountsItems.Count - 1)
            {
                return (int)DrawerView.Functions;
            }

            return (int)DrawerView.Accounts;
        }

        /// <summary>
        /// Resolves a clicked position against whichever list is showing. An out-of-range position,
        /// including the -1 that AdapterPosition reports for a row no longer bound, gives null.
        /// </summary>
        public DrawerListItem GetItemAt(int position)
        {
            if (currentView == DrawerView.Functions)
            {
                if (position >= 0 && position < functionsItems.Count)
                {
                    return functionsItems[position];
                }
            }
            else
            {
                if (position >= 0 && position < accountsItems.Count)
                {
                    return accountsItems[position];
                }
            }

            return null;
        }

        /// <summary>
        /// Both holder types get OnClick, so every row click ends up in ItemClick.
        /// </summary>
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            DrawerView v = (DrawerView)viewType;

            if (v == DrawerView.Accounts)
            {
                View accountView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.DrawerAccountItem, parent, false);
                DrawerAccountViewHolder accountViewHolder = new DrawerAccountViewHolder(accountView, OnClick);
                return accountViewHolder;
            }

            View functionView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.DrawerFunctionItem, parent, false);
            DrawerFunctionViewHolder functionViewHolder = new DrawerFunctionViewHolder(functionView, OnClick);
            return functionViewHolder;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // Account holders are bound only in the accounts view, since GetItemViewType returns
            // Accounts nowhere else, so indexing accountsItems here is consistent.
            if (holder is DrawerAccountViewHolder)
            {
                var accountHolder = holder as DrawerAccountViewHolder;
                accountHolder.Username.Text = accountsItems[position].Account.Username;
                // A null or empty organization name clears the field, so a recycled row does not
                // keep another account's organization.
                if (!string.IsNullOrEmpty(accountsItems[position].Account.Organization.Name))
                {
                    accountHolder.Organization.Text = accountsItems[position].Account.Organization.Name;
                } else
                {
                    accountHolder.Organization.Text = "";
                }
            }
            else
            {
                var functionHolder = holder as DrawerFunctionViewHolder;
                // The counter is hidden by default and shown only for tasks and lists, so a row
                // recycled from one of those does not show a stale counter on another section.
                functionHolder.CounterLayout.Visibility = ViewStates.Invisible;

                // In the accounts view the only function-layout row is manage accounts, at the
                // last position.
                DrawerListItem item = (currentView == DrawerView.Functions) ? functionsItems[position] : accountsItems[position];
                functionHolder.Function.Text = item.Name;

                switch (item.Function)
                {
                    case DrawerFunction.MyTasks:
                        {
                            functionHolder.Icon.SetImageResource(Resource.Drawable.ic_assignment);
                            // Tasks use a white counter on the Counter background. Lists below use
                            // the primary color on DarkCounter.
                            functionHolder.CounterLayout.Visibility = ViewStates.Visible;
                            functionHolder.CounterLayout.SetBackgroundResource(Resource.Drawable.Counter);

                            functionHolder.CounterText.SetTextColor(Color.White);
                            functionHolder.CounterText.Text = myTasksCount.ToString();
                        }

                        break;
                    case DrawerFunction.Lists:
                        {
                            functionHolder.Icon.SetImageResource(Resource.Drawable.ic_format_list_bulleted);
                            functionHolder.CounterLayout.Visibility = ViewStates.Visible;
                            functionHolder.CounterLayout.SetBackgroundResource(Resource.Drawable.DarkCounter);

                            functionHolder.CounterText.SetTextColor(new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.primary)));
                            functionHolder.CounterText.Text = listsCount.ToString();
                        }

                        break;
                    case DrawerFunction.Searches:
                        functionHolder.Icon.SetImageResource(Resource.Drawable.ic_search);
                        break;
                    case DrawerFunction.DocumentTrays:
                        functionHolder.Icon.SetImageResource(Resource.Drawable.ic_all_inbox);
                        break;
                    case DrawerFunction.Licenses:
                        functionHolder.Icon.SetImageResource(Resource.Drawable.ic_description);
                        break;
                    case DrawerFunction.ManageAccounts:
                        functionHolder.Icon.SetImageResource(Resource.Drawable.ic_account_circle);
                        break;
                }

                // Items whose IsSelected getter forces false (accounts, Licenses and
                // ManageAccounts) always draw without the highlight and with the icon at 54%
                // opacity.
                if (item.IsSelected)
                {
                    functionHolder.Layout.SetBackgroundColor(new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.background)));
                    functionHolder.Icon.Alpha = 1.0f;
                }
                else
                {
                    functionHolder.Layout.SetBackgroundColor(Color.Transparent);
                    functionHolder.Icon.Alpha = 0.54f;
                }
            }
        }

        /// <summary>
        /// Compares by function rather than by reference, so passing the already-selected section
        /// only redraws. Otherwise the old item is cleared before the new one is marked, so one
        /// section stays highlighted.
        /// </summary>
        internal void UpdateSelectedFunction(DrawerListItem item)
        {
            if (item.Function != selectedFunctionItem.Function)
            {
                selectedFunctionItem.IsSelected = false;
                item.IsSelected = true;
                selectedFunctionItem = item;
            }

            if (currentView == DrawerView.Functions)
            {
                NotifyDataSetChanged();
            }
        }

        /// <summary>
        /// Reports whether a section is in the current function list, which depends on the last
        /// rebuild or on the constructor. Licenses and ManageAccounts fall to the default case and
        /// give false.
        /// </summary>
        internal bool Contains(DrawerFunction function)
        {
            switch (function)
            {
                case DrawerFunction.MyTasks:
                    return functionsItems.Contains(myTasksFunction);
                case DrawerFunction.Lists:
                    return functionsItems.Contains(listsFunction);
                case DrawerFunction.Searches:
                    return functionsItems.Contains(searchesFunction);
                case DrawerFunction.DocumentTrays:
                    return functionsItems.Contains(documentTraysFunction);
                case DrawerFunction.Uploads:
                    return functionsItems.Contains(uploadsFunction);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Follows the current view, which keeps it in step with GetItemAt and OnBindViewHolder,
        /// since those index the same list.
        /// </summary>
        public override int ItemCount => currentView == DrawerView.Functions ? functionsItems.Count : accountsItems.Count;

        /// <summary>
        /// Passes the raw adapter position on. The handler maps it to an item with GetItemAt while
        /// the view is unchanged.
        /// </summary>
        private void OnClick(int position)
        {
            this.ItemClick?.Invoke(this, position);
        }
    }

    public class DrawerAccountViewHolder : RecyclerView.ViewHolder
    {
        public TextView Username { get; private set; }

        public TextView Organization { get; private set; }

        /// <summary>
        /// Looks up the two text views once per holder. The click handler reads AdapterPosition at
        /// click time, so a row that has moved still reports its current position.
        /// </summary>
        public DrawerAccountViewHolder(View itemView, Action<int> listener) : base(itemView)
        {
            Username = itemView.FindViewById<TextView>(Resource.Id.username);
            Organization = itemView.FindViewById<TextView>(Resource.Id.organization);

            itemView.Click += (sender, e) => listener(AdapterPosition);
        }
    }

    public class DrawerFunctionViewHolder : RecyclerView.ViewHolder
    {
        public View Layout { get; private set; }

        public TextView Function { get; private set; }

        public ImageView Icon { get; private set; }

        public View CounterLayout { get; private set; }

        public TextView CounterText { get; private set; }

        /// <summary>
        /// Caches the five subviews that OnBindViewHolder fills. Clicks forward the position read
        /// at click time, as in the account holder.
        /// </summary>
        public DrawerFunctionViewHolder(View itemView, Action<int> listener) : base(itemView)
        {
            Layout = itemView.FindViewById<View>(Resource.Id.layout);
            Function = itemView.FindViewById<TextView>(Resource.Id.function);
            Icon = itemView.FindViewById<ImageView>(Resource.Id.icon);
            CounterLayout = itemView.FindViewById<View>(Resource.Id.counterLayout);
            CounterText = itemView.FindViewById<TextView>(Resource.Id.counterText);

            itemView.Click += (sender, e) => listener(AdapterPosition);
        }
    }

    /// <summary>
    /// An item is either a section (Function set, Account null) or an account (Account set,
    /// Function left at the enum default).
    /// </summary>
    public class DrawerListItem
    {
        private bool isSelected;

        internal DrawerListItem(DrawerFunction function)
        {
            Function = function;
        }

        internal DrawerListItem(RealmAccount realmAccount)
        {
            // Rejects a null account, so an item built this way always counts as an account in
            // Name and IsSelected.
            Account = realmAccount ?? throw new ArgumentException();
        }

        public DrawerFunction Function { get; }

        public string Name
        {
            get
            {
                // Account rows show their own username and organization, so their Name is empty.
                if (Account != null)
                {
                    return string.Empty;
                }

                switch (Function)
                {
                    case DrawerFunction.MyTasks:
                        return StringResources.my_tasks;
                    case DrawerFunction.Lists:
                        return StringResources.lists;
                    case DrawerFunction.Searches:
                        return StringResources.searches;
                    case DrawerFunction.DocumentTrays:
                        return StringResources.document_trays_section;
                    case DrawerFunction.Uploads:
                        return StringResources.uploads;
                    case DrawerFunction.Licenses:
                        return StringResources.licenses;
                    case DrawerFunction.ManageAccounts:
                        return StringResources.manage_accounts;
                    default:
                        return string.Empty;
                }
            }
        }

        public RealmAccount Account { get; }

        /// <summary>
        /// Only sections other than Licenses and ManageAccounts can report selected. The setter
        /// stores the value for any item, but the getter masks it.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                if (Account != null)
                {
                    return false;
                }

                if (Function == DrawerFunction.Licenses || Function == DrawerFunction.ManageAccounts)
                {
                    return false;
                }

                return isSelected;
            }

            set
            {
                isSelected = value;
            }
        }
    }
}
