/*
 * Moves a CoordinatorLayout child upward so a Snackbar does not cover it, and lets it slide back
 * as the Snackbar leaves.
 */
using System;
using Android.Content;
using Android.Util;
using Android.Views;
using AndroidX.CoordinatorLayout.Widget;

namespace Mobile4.Droid.Generic
{
    public class MoveUpBehavior : CoordinatorLayout.Behavior
    {
        public override bool LayoutDependsOn(CoordinatorLayout parent, Java.Lang.Object child, Android.Views.View dependency)
        {
            // Compares exact types, so only a SnackbarLayout itself counts, not a subclass.
            return dependency.GetType() == typeof(Google.Android.Material.Snackbar.Snackbar.SnackbarLayout);
        }

        public override bool OnDependentViewChanged(CoordinatorLayout parent, Java.Lang.Object child, Android.Views.View dependency)
        {
            // For example, a 100-pixel Snackbar with translation 0 gives −100. When its
            // translation reaches 100 while sliding out, the result is 0, and Math.Min keeps the
            // child from ever moving down.
            float translationY = Math.Min(0, dependency.TranslationY - dependency.Height);
            (child as Android.Views.View).TranslationY = translationY;
            return true;
        }
    }
}
