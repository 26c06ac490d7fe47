/*
 * `JWrapper` wraps any managed value in a `Java.Lang.Object`. `ResultCardViewHolder` caches the
 * views of one result card and tints its progress bars. It also routes clicks to three listeners:
 * the arrow reports the holder and its adapter position for expanding, the card reports `Index`
 * unless an upload is showing, and the cancel button reports `Index`. `ExpandView` and
 * `CollapseView` set `IsExpanded` at once and animate the card height from its measured height to
 * the target.
 */
using Android.Animation;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.CardView.Widget;
using AndroidX.Core.Content;
using AndroidX.Core.View;
using AndroidX.RecyclerView.Widget;
using DocuWare.Platform.ServerClient;
using Mobile4.Droid.Generic;
using Mobile4.PlatformWrappers;
using System;

namespace Mobile4.Droid.ResultList
{
    /// <summary>
    /// Lets a .NET value of any type be passed where a `Java.Lang.Object` is required.
    /// </summary>
    public class JWrapper<T> : Java.Lang.Object
    {
        public T Data;
    }

    public class ResultCardViewHolder : RecyclerView.ViewHolder
    {
        /// <summary>
        /// Set by the binding code; card and cancel clicks report this, while the arrow reports
        /// `AdapterPosition`.
        /// </summary>
        public int Index { get; set; }

        public CardView Card_Layout { get; private set; }
        public Android.Views.View Intellix_Trust { get; private set; }
        public TextView Document_Name { get; private set; }
        public ThumbnailView Document_Image { get; private set; }
        public TextView Document_Field_1 { get; private set; }
        public TextView Document_Field_2 { get; private set; }
        public TextView Document_Field_3 { get; private set; }
        public LinearLayout All_Fields_Layout { get; private set; }
        public RelativeLayout Progress_Layout { get; private set; }
        public ProgressBar ProgressBar { get; private set; }
        public ProgressBar IntellixProgressBar { get; private set; }
        public ProgressBar UploadProgressBar { get; private set; }
        public TextView UploadCancelButton { get; private set; }
        public ImageView Arrow { get; private set; }
        public bool IsExpanded { get; private set; }

        public ResultCardViewHolder(Android.Views.View itemView, ExpandListener expandListener, ResultClickListener resultClicklistener, CancelUploadClickListener cancelUploadClicklistener) : base(itemView)
        {
            Card_Layout = itemView.FindViewById<CardView>(Resource.Id.Card_Layout);
            Intellix_Trust = itemView.FindViewById(Resource.Id.intellix_background);
            Document_Name = itemView.FindViewById<TextView>(Resource.Id.Document_Name);
            Document_Image = itemView.FindViewById<ThumbnailView>(Resource.Id.Document_Image);
            Document_Field_1 = itemView.FindViewById<TextView>(Resource.Id.Document_Field_1);
            Document_Field_2 = itemView.FindViewById<TextView>(Resource.Id.Document_Field_2);
            Document_Field_3 = itemView.FindViewById<TextView>(Resource.Id.Document_Field_3);
            All_Fields_Layout = itemView.FindViewById<LinearLayout>(Resource.Id.All_Fields);
            Progress_Layout = itemView.FindViewById<RelativeLayout>(Resource.Id.Progress_Layout);
            // Both the general and the Intellix spinners use this color with SrcIn; the upload bar
            // gets its own color below.
            Android.Graphics.Color progressBarColor = new Android.Graphics.Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.upload_background));
            ProgressBar = itemView.FindViewById<ProgressBar>(Resource.Id.ProgressBar);
            ProgressBar.IndeterminateDrawable.SetColorFilter(progressBarColor, PorterDuff.Mode.SrcIn);
            IntellixProgressBar = itemView.FindViewById<ProgressBar>(Resource.Id.intellix_progress);
            IntellixProgressBar.IndeterminateDrawable.SetColorFilter(progressBarColor, PorterDuff.Mode.SrcIn);
            Android.Graphics.Color uploadBarColor = new Android.Graphics.Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.upload_progress_color));
            UploadProgressBar = itemView.FindViewById<ProgressBar>(Resource.Id.UploadProgressBar);
            UploadProgressBar.ProgressDrawable.SetColorFilter(uploadBarColor, PorterDuff.Mode.SrcIn);
            UploadCancelButton = itemView.FindViewById<TextView>(Resource.Id.UploadCancelButton);
            // The cancel label is set in code from localized resources.
            UploadCancelButton.Text = Mobile4.Droid.Localization.StringResources.cancel_button;
            Arrow = itemView.FindViewById<ImageView>(Resource.Id.Arrow);
            Arrow.Click += (sender, e) =>
            {
                // `AdapterPosition` is read at click time and is -1 (`NO_POSITION`) when the
                // holder has no current position.
                expandListener?.Invoke(this, AdapterPosition);
            };

            Card_Layout.Clickable = true;
            // The card is made clickable and given a clickable background drawable.
            Card_Layout.Background = ContextCompat.GetDrawable(BaseActivity.CurrentActivity, Resource.Drawable.card_background_clickable);
            Card_Layout.Click += (sender, e) =>
            {
                // Card clicks are ignored while the upload progress bar is visible, so an
                // uploading document cannot be opened.
                if (UploadProgressBar.Visibility != ViewStates.Visible)
                {
                    resultClicklistener?.Invoke(Index);
                }
            };
            // Cancel clicks are reported regardless of upload state.
            UploadCancelButton.Click += (sender, e) =>
            {
                cancelUploadClicklistener?.Invoke(Index);
            };
        }

        /// <summary>
        /// Each animation frame writes the current value into the card's layout height. The field
        /// area is hidden only when the animation ends, so it stays visible while the card shrinks.
        /// With the default duration of 0 the height jumps to the target.
        /// </summary>
        public void CollapseView(int height, int duration = 0)
        {
            IsExpanded = false;
            // Example: measured height 600 and target 200 animate the height from 600 down to 200.
            var anim = ValueAnimator.OfInt(Card_Layout.MeasuredHeight, height);
            anim.SetDuration(duration);
            anim.Update += (sender, e) =>
            {
                int val = (int)e.Animation.AnimatedValue;
                ViewGroup.LayoutParams layoutParams = Card_Layout.LayoutParameters;
                layoutParams.Height = val;
                Card_Layout.LayoutParameters = layoutParams;
            };

            anim.AnimationEnd += (sender, e) => { All_Fields_Layout.Visibility = ViewStates.Invisible; };
            anim.Start();
        }

        /// <summary>
        /// Same height animation as collapse, but the field area is shown when the animation starts
        /// so it appears as the card grows.
        /// </summary>
        public void ExpandView(int height, int duration = 0)
        {
            IsExpanded = true;
            var anim = ValueAnimator.OfInt(Card_Layout.MeasuredHeight, height);
            anim.SetDuration(duration);
            anim.Update += (sender, e) =>
            {
                int val = (int)e.Animation.AnimatedValue;
                ViewGroup.LayoutParams layoutParams = Card_Layout.LayoutParameters;
                layoutParams.Height = val;
                Card_Layout.LayoutParameters = layoutParams;
            };

            anim.AnimationStart += (sender, e) => { All_Fields_Layout.Visibility = ViewStates.Visible; };
            anim.Start();
        }
    }

}
