/*
 * Decides which dashboard section fragment fills a container in the activity and keeps the last
 * chosen section in shared preferences. The constructor reads the stored section and shows it at
 * once, so a section is on screen from construction on. Show builds the fragment through
 * CreateFragment, sets the activity title, and adds or replaces the fragment in one committed
 * transaction, then records it as CurrentFragment. PersistCurrentFunction writes that fragment's
 * function back under the same preference key that startup reads.
 */
using Android.Content;
using Android.OS;
using Android.Preferences;
using DebugInfoBackend;
using Mobile4.Droid.DocumentTrays;
using Mobile4.Droid.Localization;
using Mobile4.Droid.Lists;
using Mobile4.Droid.MyTasks;
using Mobile4.Droid.Searches;
using System;

namespace Mobile4.Droid.Dashboard
{
    public class FragmentNavigator
    {
        private DashboardActivity activity;
        private readonly int containerId;

        internal FragmentNavigator(DashboardActivity activity, int containerId)
        {
            this.activity = activity;
            this.containerId = containerId;
            Init();
        }

        internal BaseFragment CurrentFragment { get; private set; }

        private ISharedPreferences Persistor => PreferenceManager.GetDefaultSharedPreferences(activity);

        /// <summary>
        /// The section is stored as the enum's int value. With nothing stored yet, the first launch
        /// opens Searches.
        /// </summary>
        private DrawerFunction PersistedCurrentFunction => (DrawerFunction)Persistor.GetInt("Drawer_Preference", (int)DrawerFunction.Searches);

        /// <summary>
        /// Requires that a fragment has already been shown. Apply writes asynchronously, so this
        /// returns before the value reaches storage.
        /// </summary>
        internal void PersistCurrentFunction()
        {
            Persistor.Edit().PutInt("Drawer_Preference", (int)CurrentFragment.Function).Apply();
        }

        private void Init()
        {
            Show(PersistedCurrentFunction);
        }

        /// <summary>
        /// Uses the same string resources as the drawer item names for the five sections that have
        /// fragments.
        /// </summary>
        private static string Title(DrawerFunction function)
        {
            switch (function)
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
            }

            return null;
        }

        /// <summary>
        /// Only the five drawer sections have fragments. Any other value gives null, and Show
        /// rejects it with an exception.
        /// </summary>
        private static BaseFragment CreateFragment(DrawerFunction function)
        {
            switch (function)
            {
                case DrawerFunction.MyTasks:
                    return new MyTasksFragment();
                case DrawerFunction.Lists:
                    return new ListsFragment();
                case DrawerFunction.Searches:
                    return new SearchesFragment();
                case DrawerFunction.DocumentTrays:
                    return new DocumentTraysFragment();
                case DrawerFunction.Uploads:
                    return new Uploads.UploadsFragment();
            }

            return null;
        }

        /// <summary>
        /// Showing the current section again without arguments reuses the fragment and only updates
        /// the title; with arguments a new fragment gets them before it is added. The first call
        /// adds the fragment, and later calls replace it.
        /// </summary>
        internal void Show(DrawerFunction function, string title = null, Bundle args = null)
        {
            // Example: showing Lists while Lists is current and no args are passed only updates
            // the title. Passing args, even for the current section, builds a new fragment and
            // replaces the old one.
            BaseFragment tempFragment = CurrentFragment;
            bool isFirstTime = tempFragment == null;
            bool isTheSame = !isFirstTime && tempFragment.Function == function && args == null;
            if (isTheSame == false)
            {
                tempFragment = CreateFragment(function);
                if (tempFragment == null)
                {
                    throw new ArgumentException(
                        string.Format("There is no fragment for the corresponding function {0}.", function),
                        nameof(function));
                }
            }

            if (args != null)
            {
                tempFragment.Arguments = args;
            }

            // An explicit title takes priority over the default, and it is applied even when the
            // fragment is reused.
            activity.Title = title ?? Title(function);

            if (isTheSame)
            {
                return;
            }

            // The first call adds the fragment to the empty container, and later calls use Replace
            // to remove the previous section's fragment. Commit only schedules the transaction,
            // but CurrentFragment is updated right away.
            var tr = activity.FragmentManager.BeginTransaction();
            if (isFirstTime)
            {
                tr.Add(containerId, tempFragment);
            }
            else
            {
                tr.Replace(containerId, tempFragment);
            }

            tr.Commit();
            CurrentFragment = tempFragment;
        }
    }
}
