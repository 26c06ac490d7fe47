/*
 * Animates a view's height from a start value to an end value by setting its layout height on
 * every frame.
 */
using Android.Views;
using Android.Views.Animations;

namespace Mobile4.Droid.Generic
{
    public class ResizeAnimation : Animation
    {
        private int startHeight;
        private int deltaHeight;
        private Android.Views.View view;

        public ResizeAnimation(Android.Views.View v)
        {
            view = v;
        }

        protected override void ApplyTransformation(float interpolatedTime, Transformation t)
        {
            // SetParams must be called first, otherwise both values stay 0 and the height is set
            // to 0. For example, start 100 and end 300 give a delta of 200, so at interpolated
            // time 0.5 the height is 200.
            view.LayoutParameters.Height = (int)(startHeight + deltaHeight * interpolatedTime);
            view.RequestLayout();
        }

        public void SetParams(int start, int end)
        {
            startHeight = start;
            deltaHeight = end - startHeight;
        }
    }
}
