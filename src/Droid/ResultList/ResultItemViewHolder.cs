/*
 * Caches the views of a result row that shows several documents side by side. The display format
 * decides how many document slots the row has: six for 1X6, two for 3X2 and three for any other
 * format. Each slot's sub-layout is wrapped in a `DocumentViewHolder`, which looks up its own
 * child views and tints its progress bars. A click on a slot reports that slot's `Index` to the
 * click listener unless its upload progress bar is visible.
 */
using Android.Graphics;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using Mobile4.Droid.Generic;
using System;

namespace Mobile4.Droid.ResultList
{
    public class ResultItemViewHolder : RecyclerView.ViewHolder
    {
        /// <summary>
        /// Length depends on the format; entries are in the order of the numbered layout ids.
        /// </summary>
        public DocumentViewHolder[] Document_Items { get; private set; }

        public ResultItemViewHolder(Android.Views.View itemView, ResultDisplay format, ResultClickListener resultClicklistener) : base(itemView)
        {
            this.ItemView = itemView;

            if (format == ResultDisplay.Format_1X6)
            {
                Document_Items = new DocumentViewHolder[6];
                Document_Items[0] = new DocumentViewHolder(itemView.FindViewById(Resource.Id.Document_Layout_1x6_1));
                Document_Items[1] = new DocumentViewHolder(itemView.FindViewById(Resource.Id.Document_Layout_1x6_2));
                Document_Items[2] = new DocumentViewHolder(itemView.FindViewById(Resource.Id.Document_Layout_1x6_3));
                Document_Items[3] = new DocumentViewHolder(itemView.FindViewById(Resource.Id.Document_Layout_1x6_4));
                Document_Items[4] = new DocumentViewHolder(itemView.FindViewById(Resource.Id.Document_Layout_1x6_5));
                Document_Items[5] = new DocumentViewHolder(itemView.FindViewById(Resource.Id.Document_Layout_1x6_6));
            }
            else if (format == ResultDisplay.Format_3X2)
            {
                Document_Items = new DocumentViewHolder[2];
                Document_Items[0] = new DocumentViewHolder(itemView.FindViewById(Resource.Id.Document_Layout_3x2_1));
                Document_Items[1] = new DocumentViewHolder(itemView.FindViewById(Resource.Id.Document_Layout_3x2_2));
            }
            else
            {
                Document_Items = new DocumentViewHolder[3];
                Document_Items[0] = new DocumentViewHolder(itemView.FindViewById(Resource.Id.Document_Layout_1x3_1));
                Document_Items[1] = new DocumentViewHolder(itemView.FindViewById(Resource.Id.Document_Layout_1x3_2));
                Document_Items[2] = new DocumentViewHolder(itemView.FindViewById(Resource.Id.Document_Layout_1x3_3));
            }

            // Without a listener no click handlers are attached at all.
            if (resultClicklistener != null)
            {
                foreach (var item in Document_Items)
                {
                    // The handler reads `item.Index` at click time, so rebinding a slot to another
                    // index needs no new handler.
                    item.Document_Layout.Click += (sender, e) =>
                    {
                        // Clicks are ignored while the slot's upload progress is showing.
                        if (item.Upload_Progress.Visibility != Android.Views.ViewStates.Visible)
                        {
                            resultClicklistener?.Invoke(item.Index);
                        }
                    };
                }
            }
        }
    }

    /// <summary>
    /// Holds the views of one document slot, found inside the view passed in rather than the whole
    /// row.
    /// </summary>
    public class DocumentViewHolder
    {
        /// <summary>
        /// Set from outside; this value, not a layout position, is what the slot reports on click.
        /// </summary>
        public int Index { get; set; }

        public Android.Views.View Intellix_Trust { get; private set; }
        public Android.Views.View Document_Layout { get; private set; }
        public Android.Widget.TextView Document_Name { get; private set; }
        public ThumbnailView Document_Image { get; private set; }
        public Android.Widget.ProgressBar Document_Progress { get; private set; }
        public Android.Widget.ProgressBar Upload_Progress { get; private set; }

        public DocumentViewHolder(Android.Views.View itemView)
        {
            Intellix_Trust = itemView.FindViewById(Resource.Id.intellix_background);
            Document_Layout = itemView.FindViewById(Resource.Id.Document_Layout);
            Document_Name = itemView.FindViewById<Android.Widget.TextView>(Resource.Id.Document_Name);
            Document_Image = itemView.FindViewById<ThumbnailView>(Resource.Id.Document_Image);

            Document_Progress = itemView.FindViewById<Android.Widget.ProgressBar>(Resource.Id.Document_Progress);
            // Colors come from `BaseActivity.CurrentActivity`, so one must be current when a
            // holder is built.
            Android.Graphics.Color progressBarColor = new Android.Graphics.Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.primary));
            // The loading spinner is tinted with the primary color using Multiply, while the
            // upload bar below uses SrcIn with the upload color.
            Document_Progress.IndeterminateDrawable.SetColorFilter(new PorterDuffColorFilter(progressBarColor, PorterDuff.Mode.Multiply));

            Android.Graphics.Color uploadBarColor = new Android.Graphics.Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.upload_progress_color));
            Upload_Progress = itemView.FindViewById<Android.Widget.ProgressBar>(Resource.Id.UploadProgressBar);
            Upload_Progress.ProgressDrawable.SetColorFilter(uploadBarColor, PorterDuff.Mode.SrcIn);
        }
    }
}
