/*
 * Makes an ImageView checkable by adding the platform's checked state to its drawable state, so
 * state-list drawables can show a checked look. Changing Checked rebuilds the drawable state,
 * which in turn triggers a redraw. A click toggles the state when this view is registered as its
 * own click listener.
 */
using System;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Mobile4.Droid.Generic
{
    public class CheckableImageView : ImageView, ICheckable, Android.Views.View.IOnClickListener
    {
        static readonly int[] CheckedStateSet = { Android.Resource.Attribute.StateChecked };

        public CheckableImageView(Context context): base(context){}
        public CheckableImageView(Context context, IAttributeSet attrs): base(context, attrs){}
        public CheckableImageView(Context context, IAttributeSet attrs, int defStyle): base(context, attrs, defStyle){}
        /// <summary>
        /// Used by the Xamarin runtime when it wraps an existing Java instance.
        /// </summary>
        public CheckableImageView(IntPtr intPtr, Android.Runtime.JniHandleOwnership jniHandleOwnership) : base(intPtr, jniHandleOwnership) { }

        bool mChecked;
        public bool Checked
        {
            set
            {
                // The drawable state is rebuilt only on a real change, so setting the same value
                // again costs nothing.
                if (value != mChecked)
                {
                    mChecked = value;
                    RefreshDrawableState();
                }
            }
            get
            {
                return mChecked;
            }
        }

        public void Toggle()
        {
            Checked = !mChecked;
        }

        public override int[] OnCreateDrawableState(int extraSpace)
        {
            // Asks the base for one spare slot, which holds the merged checked state when Checked
            // is true.
            var drawableState = base.OnCreateDrawableState(extraSpace + 1);
            if (Checked)
            {
                Android.Views.View.MergeDrawableStates(drawableState, CheckedStateSet);
            }
            return drawableState;

        }

        protected override void DrawableStateChanged()
        {
            base.DrawableStateChanged();
            // Forces a redraw so the drawable picked for the new state appears at once.
            Invalidate();
        }

        public void OnClick(Android.Views.View v)
        {
            Toggle();
        }
    }
}
