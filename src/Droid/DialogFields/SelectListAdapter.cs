/*
 * Backs a RecyclerView list of strings, with prefix filtering, a list of selected entries and a
 * list of suggested entries. AddEntries loads suggestions first, then the remaining entries, and
 * drops any filter. Filter swaps in a filtered copy, which binding and ItemCount use instead of
 * the full list while it is set. A tap either toggles the row's selection or raises ItemClick,
 * depending on the mode chosen at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Views;
using AndroidX.RecyclerView.Widget;

namespace Mobile4.Droid.DialogFields
{
    public class SelectListAdapter : RecyclerView.Adapter
    {
        public event EventHandler<string> ItemClick;

        private List<string> items;
        /// <summary>
        /// Null means no filter is active. When it is set, positions index into this list instead
        /// of items.
        /// </summary>
        private List<string> filteredItems;
        private List<string> selectedItems;
        private List<string> suggestionItems;

        private bool isMultiSelect;

        public SelectListAdapter(bool isMultiSelect)
        {
            this.isMultiSelect = isMultiSelect;
            
            items = new List<string>();
            selectedItems = new List<string>();
            suggestionItems = new List<string>();
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.selectListItemView, parent, false);
            var vh = new PopListItemViewHolder(itemView, OnClick);
            return vh;
        }

        /// <summary>
        /// The position resolves against filteredItems when a filter is active, otherwise against
        /// items. The check icon shows when that text is in selectedItems, and the Intellix icon
        /// shows when it is among the suggestions.
        /// </summary>
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var myHolder = holder as PopListItemViewHolder;

            if (filteredItems == null)
            {
                myHolder.Entry.Text = items[position];

                if (selectedItems.Count == 0 || !selectedItems.Contains(items[position]))
                {
                    myHolder.Selected.Visibility = ViewStates.Gone;
                }
                else
                {
                    myHolder.Selected.Visibility = ViewStates.Visible;
                }
            }
            else
            {
                myHolder.Entry.Text = filteredItems[position];

                if (selectedItems.Count == 0 || !selectedItems.Contains(filteredItems[position]))
                {
                    myHolder.Selected.Visibility = ViewStates.Gone;
                }
                else
                {
                    myHolder.Selected.Visibility = ViewStates.Visible;
                }
            }

            // Uses the text just bound, so it works the same with and without a filter.
            myHolder.Intellix.Visibility = suggestionItems.Contains(myHolder.Entry.Text) ? ViewStates.Visible : ViewStates.Gone;
        }

        public override int ItemCount
        {
            get
            {
                return filteredItems == null ? items.Count : filteredItems.Count;
            }
        }

        /// <summary>
        /// Leaves the selected and suggestion lists as they are; AddEntries replaces both.
        /// </summary>
        public void Clear()
        {
            items.Clear();
            filteredItems = null;
            NotifyDataSetChanged();
        }

        public List<string> SelectedItems
        {
            get
            {
                return selectedItems;
            }
        }

        /// <summary>
        /// Appends to items rather than replacing them, so call Clear first to start over. Example:
        /// suggestions [A, B] with entries [B, C] append A, B, C and give newSize 3, because B is
        /// dropped from entries.
        /// </summary>
        public void AddEntries(List<string> entries, List<string> suggestions, List<string> selectedEntries)
        {
            int oldSize = items.Count;
            // Remembers whether a filter was active, because dropping it changes every position
            // and needs a full refresh instead of a range insert.
            bool wasFiltered = filteredItems != null;

            filteredItems = null;

            selectedItems.Clear();
            suggestionItems.Clear();

            if (selectedEntries != null)
            {
                selectedItems.AddRange(selectedEntries);
            }

            int newSize = 0;

            if (suggestions != null)
            {
                suggestionItems.AddRange(suggestions);
                items.AddRange(suggestions);

                newSize += suggestions.Count;
            }

            if (entries != null)
            {
                if (suggestionItems.Count == 0)
                {
                    items.AddRange(entries);

                    newSize += entries.Count;
                }
                else
                {
                    // Entries already listed as suggestions are skipped, so no text appears twice.
                    // The query is deferred and is enumerated again by Count().
                    var currentEntries = entries.Where(e => !suggestionItems.Contains(e));

                    items.AddRange(currentEntries);

                    newSize += currentEntries.Count();
                }
            }

            if (wasFiltered)
            {
                NotifyDataSetChanged();
            }
            else if (newSize > 0)
            {
                NotifyItemRangeInserted(oldSize, newSize);
            }
        }

        /// <summary>
        /// Keeps items that start with the prefix, ignoring case under the invariant culture; a
        /// null or empty prefix removes the filter. Example: "ber" keeps "Berlin" but not
        /// "Alberta".
        /// </summary>
        public void Filter(string prefix)
        {
            if (string.IsNullOrEmpty(prefix))
            {
                filteredItems = null;
            }
            else
            {
                filteredItems = items.Where(i => i.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase)).ToList();
            }

            NotifyDataSetChanged();
        }

        /// <summary>
        /// In multi-select mode the row icon's visibility decides whether the text is added to or
        /// removed from selectedItems, and no event is raised. In single-select mode nothing is
        /// stored here, and ItemClick carries the text.
        /// </summary>
        private void OnClick(PopListItemViewHolder vh)
        {
            if (isMultiSelect)
            {
                if (vh.Selected.Visibility == ViewStates.Visible)
                {
                    vh.Selected.Visibility = ViewStates.Gone;
                    selectedItems.Remove(vh.Entry.Text);
                }
                else
                {
                    vh.Selected.Visibility = ViewStates.Visible;
                    selectedItems.Add(vh.Entry.Text);
                }
            }
            else
            {
                ItemClick?.Invoke(this, vh.Entry.Text);
            }
        }
    }
}
