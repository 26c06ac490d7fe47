/*
 * Base for the dashboard's section fragments: each reports its drawer function and resynchronizes
 * its UI, and RequireRefresh raises a flag subclasses can check.
 */
using Android.App;

namespace Mobile4.Droid.Dashboard
{
    public abstract class BaseFragment : Fragment
    {
        internal abstract DrawerFunction Function { get; }

        protected bool requireRefresh;

        protected bool trackLogEvent;

        public abstract void SynchronizeUI();

        internal void RequireRefresh()
        {
            requireRefresh = true;
        }
    }
}
