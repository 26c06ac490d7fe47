/*
 * Row in the accounts list that carries only a text, stored as given, which a label row displays.
 */
using Android.Content;
using Android.Views;
using Android.Widget;
using Mobile4;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.Accounts
{
    public class LabelListItem : AbsAccountListItem
    {
        private readonly string text;

        public LabelListItem(RealmAccount realmAccount, string text) : base(realmAccount)
        {
            this.text = text;
        }

        public string Text => text;
    }
}
