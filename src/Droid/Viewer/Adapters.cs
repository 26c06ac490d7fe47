/*
 * Shows one list at a time in a RecyclerView: stamps, decisions, store dialogs or download types.
 * The list shown is whichever Update overload ran last. Each Update clears the shared item list,
 * drops invalid entries, may sort, stores any display flags and calls NotifyDataSetChanged.
 * Dialogs use a two-line layout and every other kind shares the single-line StampViewHolder
 * layout. Binding picks a Show method by the item's runtime type. View holders report the clicked
 * adapter position to OnClick, which raises ItemClick with the item object itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.Content;
using Android.Graphics;

using Android.Views;
using Android.Widget;

using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;

using Mobile4.Connect;
using Mobile4.Droid.Localization;
using Mobile4.PlatformWrappers;

using GStoreDocument = DocuWare.Platform.ServerClient.StoreDocument;
using static Mobile4.Droid.StoreDialogs.StoreDialogViewHolder;

namespace Mobile4.Droid.Viewer
{
    internal class FragmentDataAdapter : RecyclerView.Adapter
	{
		/// <summary>
		/// The argument is the bound item itself (a StampWrapper, DecisionWrapper, DialogWrapper or
		/// boxed DownloadTypeEnum), not its position, so handlers must test its type.
		/// </summary>
		public event EventHandler<Object> ItemClick;

		/// <summary>
		/// May hold mixed types in principle, but each Update refills it with one kind only,
		/// replacing all earlier content.
		/// </summary>
		private List<Object> items;
		/// <summary>
		/// This flag and allowSignatureStamps are set only by the stamp Update and are read in
		/// ShowStamp to decide which stamps are enabled.
		/// </summary>
		private bool allowStamps;
		private bool allowSignatureStamps;
		/// <summary>
		/// Id of the one store dialog that shows the Intellix marker; null marks none.
		/// </summary>
		private string intellixDialogId;

		/// <summary>
		/// View type ids returned by GetItemViewType and tested again in OnCreateViewHolder.
		/// </summary>
		private static readonly int Type_SingleLine = 0;
		private static readonly int Type_MultiLine = 1;

        public FragmentDataAdapter()
        {
            items = new List<Object>();
        }

		/// <summary>
		/// Only DialogWrapper items need the layout with two text lines; stamps, decisions and
		/// download types share the single-line one.
		/// </summary>
		public override int GetItemViewType(int position) {
			if (items[position] is DialogWrapper) {
				return Type_MultiLine;
			} else {
				return Type_SingleLine;
			}
		}

		// Create new views (invoked by the layout manager)
		public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType) {
			// Anything other than Type_SingleLine falls to the dialog layout, so a new view type
			// would need a branch here.
			if (viewType == Type_SingleLine) {
				var itemLayoutView = LayoutInflater
					.From (parent.Context)
					.Inflate (Resource.Layout.StampLayout, parent, false);
				return new StampViewHolder (itemLayoutView, OnClick);
			} else {
				var itemLayoutView = LayoutInflater
					.From (parent.Context)
					.Inflate (Resource.Layout.StoreDialogViewHolderInFileCabinetListFragment, parent, false);
				return new Mobile4.Droid.StoreDialogs.StoreDialogViewHolder (itemLayoutView, OnClick);
			}
		}

		// Replace the contents of a view (invoked by the layout manager)
		public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position) {
			// The `as` casts depend on GetItemViewType having chosen the matching holder type; an
			// item of any other type leaves the recycled holder unchanged.
			if (items [position] is StampWrapper) {
				ShowStamp (holder as StampViewHolder, position);
			} else if (items [position] is DecisionWrapper) {
				ShowDecision (holder as StampViewHolder, position);
			} else if (items [position] is DialogWrapper) {
				ShowDialog (holder as Mobile4.Droid.StoreDialogs.StoreDialogViewHolder, position);
			} else if (items [position] is DownloadTypeEnum) {
				ShowDownloadType (holder as StampViewHolder, position);
			}
		}

        private void ShowDecision(StampViewHolder vh, int position)
        {
            DecisionWrapper decision = items[position] as DecisionWrapper;
            // An invalid decision returns before any view is touched, so the holder keeps whatever
            // a previous item left in it.
            if (!decision.IsValid)
                return;
            vh.Stamp.Text = decision.DisplayName;
            
            // The color is matched case-insensitively, so "Green" gives decision_green; a null
            // color (through ?.) or an unlisted one gets the transparent icon.
            switch (decision.Color?.ToLower())
            {
                case "blue":
                    {
                        vh.Icon.SetImageResource(Resource.Drawable.decision_blue);
                    }
                    break;
                case "green":
                    {
                        vh.Icon.SetImageResource(Resource.Drawable.decision_green);
                    }
                    break;
                case "red":
                    {
                        vh.Icon.SetImageResource(Resource.Drawable.decision_red);
                    }
                    break;
                case "yellow":
                    {
                        vh.Icon.SetImageResource(Resource.Drawable.decision_yellow);
                    }
                    break;
                default:
                    {
                        vh.Icon.SetImageResource(Resource.Drawable.decisions_transparent);
                    }
                    break;
            }
            // Decisions have no permission check and are always shown enabled; each property is
            // set again because a recycled holder may come from a disabled stamp.
            vh.Icon.Visibility = ViewStates.Visible;

            vh.Layout.Clickable = true;
            vh.Layout.SetBackgroundResource(Resource.Drawable.transparent_black_background);
            vh.Stamp.Alpha = 0.87f;
            vh.Icon.Alpha = 0.87f;
        }

        private void ShowStamp(StampViewHolder vh, int position) {
			StampWrapper stamp = items[position] as StampWrapper;
			if (!stamp.IsValid)
				return;
			vh.Stamp.Text = stamp.Name;
			switch (stamp.Color?.ToLower ()) {
				case "blue": {
						vh.Icon.SetImageResource (Resource.Drawable.stamp_blue);
					}
					break;
				case "green": {
						vh.Icon.SetImageResource (Resource.Drawable.stamp_green);
					}
					break;
				case "red": {
						vh.Icon.SetImageResource (Resource.Drawable.stamp_red);
					}
					break;
				case "yellow": {
						vh.Icon.SetImageResource (Resource.Drawable.stamp_yellow);
					}
					break;
				default: {
						vh.Icon.SetImageResource (Resource.Drawable.stamp_transparent);
					}
					break;
			}

            var stampType = stamp.StampType;
            
            vh.Icon.Visibility = ViewStates.Visible;
			// A stamp is enabled only if the permission for its kind is granted and its StampType
			// is 0 or 1; for example, a signature stamp with allowSignatureStamps false is
			// disabled whatever its color.
			if (((allowStamps && stamp.Signature == false) || (allowSignatureStamps && stamp.Signature == true))
                && (stampType == 0 || stampType == 1)) {
                vh.Layout.Clickable = true;
                vh.Layout.SetBackgroundResource(Resource.Drawable.transparent_black_background);
                vh.Stamp.Alpha = 0.87f;
                vh.Icon.Alpha = 0.87f;
			} else {
				// Disabled rows are not clickable, get a plain white background and 0.54 alpha,
				// and the transparent icon replaces the color chosen above.
				vh.Layout.Clickable = false;
				vh.Layout.SetBackgroundColor (Color.White);
				vh.Stamp.Alpha = 0.54f;
				vh.Icon.Alpha = 0.54f;
				vh.Icon.SetImageResource (Resource.Drawable.stamp_transparent);
			}
		}

		private void ShowDialog(Mobile4.Droid.StoreDialogs.StoreDialogViewHolder vh, int position) {
			DialogWrapper dialogWrapper = items [position] as DialogWrapper;
			if (!dialogWrapper.IsValid)
				return;
			vh.Dialog.Text = dialogWrapper.DisplayName;
			vh.FileCabinet.Text = dialogWrapper.FileCabinet.Name;
			// Hidden here and decided again at the end of the method, so a recycled holder never
			// keeps an old marker.
			vh.Intellix.Visibility = ViewStates.Gone;

			// The dialog's own color wins, then the file cabinet's, otherwise Black; Black matches
			// no case below and gives the transparent icon.
			var color = Colors.Black;
			if (!string.IsNullOrEmpty(dialogWrapper.Color)) {
				color = ColorHelper.GetColor(dialogWrapper.Color);
			} else if (dialogWrapper.FileCabinet != null && !string.IsNullOrEmpty(dialogWrapper.FileCabinet.Color)) {
				color = ColorHelper.GetColor(dialogWrapper.FileCabinet.Color);
			}
			switch (color) {
				case Colors.Blue: {
						vh.Icon.SetImageResource (Resource.Drawable.field_file_cabinets_blue);
					}
					break;
				case Colors.Green: {
						vh.Icon.SetImageResource (Resource.Drawable.field_file_cabinets_green);
					}
					break;
				case Colors.Red: {
						vh.Icon.SetImageResource (Resource.Drawable.field_file_cabinets_red);
					}
					break;
				case Colors.Yellow: {
						vh.Icon.SetImageResource (Resource.Drawable.field_file_cabinets_yellow);
					}
					break;
				default: {
						vh.Icon.SetImageResource (Resource.Drawable.field_file_cabinets_transparent);
					}
					break;
			}

			// When not logged in and the dialog has no fields, the text uses the theme's primary
			// and secondary colors at full opacity on a plain white background; otherwise it uses
			// black text at 0.87/0.54 alpha on the pressable background.
			if (!Connector.Instance.IsLoggedIn && dialogWrapper.DialogFields.Count == 0) {
				vh.Dialog.SetTextColor (new Color (ContextCompat.GetColor (BaseActivity.CurrentActivity, Resource.Color.primary_text)));
				vh.Dialog.Alpha = 1f;
				vh.FileCabinet.SetTextColor (new Color (ContextCompat.GetColor (BaseActivity.CurrentActivity, Resource.Color.secondary_text)));
				vh.FileCabinet.Alpha = 1f;
				vh.Layout.SetBackgroundColor (Color.White);
			} else {
				vh.Dialog.SetTextColor (Color.Black);
				vh.Dialog.Alpha = 0.87f;
				vh.FileCabinet.SetTextColor (Color.Black);
				vh.FileCabinet.Alpha = 0.54f;
				vh.Layout.SetBackgroundResource(Resource.Drawable.transparent_black_background);
			}
			// The marker appears only for a Store-type dialog whose Id equals intellixDialogId.
			if (dialogWrapper.DialogType == ExtendedDialogTypes.Store && intellixDialogId != null && dialogWrapper.Id == intellixDialogId) {
				vh.Intellix.Visibility = ViewStates.Visible;
			} else {
				vh.Intellix.Visibility = ViewStates.Gone;
			}
		}

		private void ShowDownloadType(StampViewHolder vh, int position) {
			// Unboxes the stored enum; a value outside the three cases leaves the label text
			// unchanged.
			DownloadTypeEnum type = (DownloadTypeEnum)items[position];
			switch (type)
			{
				case DownloadTypeEnum.OriginalFormat:
					vh.Stamp.Text = StringResources.original_format;
					break;
				case DownloadTypeEnum.PDFWithAnnotations:
                    vh.Stamp.Text = StringResources.pdf_with_annotations;
                    break;
                case DownloadTypeEnum.PDFWithoutAnnotations:
                    vh.Stamp.Text = StringResources.pdf_without_annotations;
                    break;
			}

			// Download rows hide the icon and are always clickable; only the label alpha is reset.
			vh.Icon.Visibility = ViewStates.Gone;
			vh.Layout.Clickable = true;
			vh.Layout.SetBackgroundResource(Resource.Drawable.transparent_black_background);
			vh.Stamp.Alpha = 0.87f;
		}

		public override int ItemCount {
			// Falls back to 0 if items is null, although the constructor always creates the list.
			get { return items == null ? 0 : items.Count; }
		}

		private void OnClick(int position) {
			// AdapterPosition is NoPosition when the holder has no current adapter position, so
			// such clicks raise no event.
			if (position != RecyclerView.NoPosition)
				ItemClick?.Invoke(this, items[position]);
		}

		public void Update(List<StampWrapper> stamps, bool allowStamps, bool allowSignatureStamps) {
			items.Clear();
			// Stamps are sorted by Name; decisions below keep the order given by the caller.
			items.AddRange(stamps.Where(s => s.IsValid).OrderBy(s => s.Name));
			this.allowStamps = allowStamps;
			this.allowSignatureStamps = allowSignatureStamps;
			NotifyDataSetChanged ();
		}

		public void Update(List<DecisionWrapper> decisions) {
			items.Clear();
			items.AddRange(decisions.Where(d => d.IsValid));
			NotifyDataSetChanged ();
		}

		public void Update(List<DialogWrapper> dialogs, string intellixDialogId) {
			items.Clear();
			// Dialogs are grouped by file cabinet name, then sorted by display name within each
			// cabinet.
			items.AddRange(dialogs.Where(d => d.IsValid).OrderBy(d => d.FileCabinet.Name).ThenBy(d => d.DisplayName));
			this.intellixDialogId = intellixDialogId;
			NotifyDataSetChanged();
		}

		public void Update(List<DownloadTypeEnum> downloadTypes)
		{
			items.Clear();
			// Cast<Object> boxes each enum value so it fits the shared item list.
			items.AddRange(downloadTypes.Cast<Object>());
			NotifyDataSetChanged();
		}
	}

	/// <summary>
	/// Holder for the single-line layout used by stamp, decision and download-type rows; it caches
	/// the row view, its label and its icon.
	/// </summary>
	internal class StampViewHolder : RecyclerView.ViewHolder
	{
		public View Layout{ get; private set; }
		public TextView Stamp{ get; private set; }
		public ImageView Icon{ get; private set; }

		public StampViewHolder(View itemView, Action<int> listener) : base(itemView) {
			// Locate and cache view references:
			Layout = itemView;
			Stamp = itemView.FindViewById<TextView>(Resource.Id.result_label);
			Icon = itemView.FindViewById<ImageView>(Resource.Id.category_image);
            // Detect user clicks on the item view and report which item
            // was clicked (by position) to the given callback:
            itemView.Click += (sender, e) => listener(this.AdapterPosition);
		}
	}
}
