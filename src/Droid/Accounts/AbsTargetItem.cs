/*
 * Adds what a toggleable target row shows to the account row: two texts, an icon and a visibility
 * flag, which SwitchIsVisible flips through the subclass's setter.
 */
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Widget;
using Mobile4;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.Accounts
{
    public abstract class AbsTargetItem : AbsAccountListItem
    {
        /// <summary>
        /// Backing field that subclasses use for IsVisible.
        /// </summary>
        protected bool isVisible;

        protected AbsTargetItem(RealmAccount realmAccount) : base(realmAccount)
        {
        }

        public abstract string PrimaryText { get; }

        public abstract string SecondaryText { get; }

        public abstract bool IsVisible { get; protected set; }

        public abstract int Icon { get; }

        internal void SwitchIsVisible()
        {
            IsVisible = !IsVisible;
        }
    }
}
