/*
 * Represents one account as a parent row in the expandable list. Build must be called to fill
 * ChildItemList, which is null before that. Build adds a section label followed by its items for
 * each non-empty group. The groups are, in order: trays (skipped for the self-registered license),
 * store dialogs with a saved store dialogs section and an add label, search dialogs, and result
 * lists. IsEqual compares two items by organization id and name, host and username.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Mobile4.Droid.Generic;
using Mobile4.Droid.Localization;
using Mobile4.PlatformWrappers;
using Mobile3Localization = Mobile4.Droid.Localization.StringResources;

namespace Mobile4.Droid.Accounts
{
    public class AccountListItem : AbsAccountListItem, ParentListItem
    {
        /// <summary>
        /// The three dialog codes are compared with each dialog's Type. SelfRegisteredUserLicense
        /// is compared with the organization's BookedLicense.
        /// </summary>
        private const int SearchDialogType = 1;
        private const int StoreDialogType = 2;
        private const int ResultListType = 6;
        private const int SelfRegisteredUserLicense = 2;

        private List<Object> childItemList;

        public AccountListItem(RealmAccount realmAccount) : base(realmAccount)
        {

        }

        public void Build()
        {
            childItemList = new List<Object>();

            // Baskets are ordered by name. Each dialog group is ordered by secondary text, then
            // primary text.
            var baskets = Account.Organization.FileCabinets.Where(fc => fc.IsBasket).Select(fc => new BasketListItem(Account, fc)).OrderBy(fc => fc.PrimaryText).ToList<BasketListItem>();
            var storeDialogs = Account.Organization.Dialogs.Where(dg => dg.Type == StoreDialogType).Select(dg => new DialogListItem(Account, dg, false)).OrderBy(dg => dg.SecondaryText).ThenBy(dg => dg.PrimaryText).ToList<DialogListItem>();
            var searchDialogs = Account.Organization.Dialogs.Where(dg => dg.Type == SearchDialogType).Select(dg => new DialogListItem(Account, dg, false)).OrderBy(dg => dg.SecondaryText).ThenBy(dg => dg.PrimaryText).ToList<DialogListItem>();
            var lists = Account.Organization.Dialogs.Where(dg => dg.Type == ResultListType).Select(dg => new DialogListItem(Account, dg, false)).OrderBy(dg => dg.SecondaryText).ThenBy(dg => dg.PrimaryText).ToList<DialogListItem>();

            if (baskets.Count > 0 && Account.Organization.BookedLicense != SelfRegisteredUserLicense)
            {
                childItemList.Add(new LabelListItem(Account, Mobile3Localization.document_trays_section));
                childItemList.AddRange(baskets);
            }
            if (storeDialogs.Count > 0)
            {
                childItemList.Add(new LabelListItem(Account, Mobile3Localization.store_dialogs_section));
                childItemList.AddRange(storeDialogs);
                // The saved store section appears only when store dialogs exist, even with no
                // saved dialogs. Saved dialogs keep their stored order, and the add label always
                // closes the section.
                childItemList.Add(new LabelListItem(Account, Mobile3Localization.saved_store_dialogs_section));
                childItemList.AddRange(Account.Organization.SavedStoreDialogs.Select(dg => new DialogListItem(Account, dg, true)));
                childItemList.Add(new LabelListItem(Account, Mobile3Localization.add));
            }
            if (searchDialogs.Count > 0)
            {
                childItemList.Add(new LabelListItem(Account, Mobile3Localization.search_dialogs_section));
                childItemList.AddRange(searchDialogs);
            }
            if (lists.Count > 0)
            {
                childItemList.Add(new LabelListItem(Account, Mobile3Localization.lists_section));
                childItemList.AddRange(lists);
            }
        }

        public List<Object> ChildItemList
        {
            get
            {
                return childItemList;
            }
        }

        public bool IsInitiallyExpanded { get; set; }

        public bool IsEqual(AccountListItem item)
        {
            // The comparison trims only trailing whitespace and ignores case. For example,
            // organization name "Org " equals "org".
            if (item == null) return false;

            return (Account.Organization.Id.TrimEnd().Equals(item.Account.Organization.Id.TrimEnd(), StringComparison.OrdinalIgnoreCase) &&
                    Account.Organization.Name.TrimEnd().Equals(item.Account.Organization.Name.TrimEnd(), StringComparison.OrdinalIgnoreCase) &&
                    Account.Host.TrimEnd().Equals(item.Account.Host.TrimEnd(), StringComparison.OrdinalIgnoreCase) &&
                    Account.Username.TrimEnd().Equals(item.Account.Username.TrimEnd(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
