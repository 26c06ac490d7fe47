/*
 * Shows a short text pop-up centered in a given ViewGroup as a single shared instance. It fades
 * in, stays for a set time, fades out and then removes itself. This object listens to its own
 * animations, and their start and end callbacks drive the state from Hidden to Appearing, Shown,
 * Disappearing and back to Hidden. The TextView is kept only through a weak reference and is
 * rebuilt from a context if it has been collected. Tapping the pop-up ends the stay early.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.Animation;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Interpolator.View.Animation;

namespace Mobile4.Droid.Generic.View
{
    public class OnScreenPopUp : AnimatorListenerAdapter, Android.Views.View.IOnClickListener
    {
        private enum State
        {
            Hidden, Appearing, Shown, Disappearing
        }

        public long TransitionDurationMs
        {
            get { return transitionDurationMs; }
            set
            {
                // Negative durations are ignored, while 0 is allowed.
                if (value >= 0)
                {
                    transitionDurationMs = value;
                }
            }
        }

        public int StayDurationMs
        {
            get { return stayDurationMs; }
            set
            {
                // Only positive stay times are accepted, and other values are ignored.
                if (value > 0)
                {
                    stayDurationMs = value;
                }
            }
        }

        private long transitionDurationMs = 300;

        private int stayDurationMs = 3000;

        private OnScreenPopUp() { }

        private TextView CreateOnScreenPopUpActual(Context context)
        {
            TextView onScreenPopUpActual = LayoutInflater.From(context).Inflate(Resource.Layout.OnScreenPopUp, null) as TextView;
            // The pop-up listens to clicks on its own view so that a tap can cut the stay short.
            onScreenPopUpActual.SetOnClickListener(this);
            return onScreenPopUpActual;
        }

        private static OnScreenPopUp singleInstance;

        public static OnScreenPopUp Instance
        {
            get
            {
                if (singleInstance == null)
                {
                    Instance = new OnScreenPopUp();
                }
                return singleInstance;
            }
            private set
            {
                singleInstance = value;
            }
        }

        private ViewGroup parent;

        private WeakReference<TextView> onScreenPopUpActualWeak;

        /// <summary>
        /// Gives back the live view if there is one. Without a context it returns that view or
        /// null. With a context and no live view it inflates a new one and stores it weakly,
        /// reusing the existing WeakReference if there is one.
        /// </summary>
        private TextView OnScreenPopUpActual(Context context = null)
        {
            TextView onScreenPopUpActual = null;
            bool weakExists = onScreenPopUpActualWeak != null;
            if (weakExists && onScreenPopUpActualWeak.TryGetTarget(out onScreenPopUpActual) || context == null)
            {
                return onScreenPopUpActual;
            }

            onScreenPopUpActual = CreateOnScreenPopUpActual(context);
            if (weakExists)
            {
                onScreenPopUpActualWeak.SetTarget(onScreenPopUpActual);
            }
            else
            {
                onScreenPopUpActualWeak = new WeakReference<TextView>(onScreenPopUpActual);
            }

            return onScreenPopUpActual;
        }

        private State state;

        private void Appear(bool shouldAppear = true, TextView onScreenPopUpActual = null)
        {
            if (onScreenPopUpActual == null)
            {
                onScreenPopUpActual = OnScreenPopUpActual();
            }
            if (onScreenPopUpActual == null)
            {
                return;
            }

            // Made visible before the alpha animation so that the fade-in can be seen. The
            // disappearing path hides it again when its animation ends.
            onScreenPopUpActual.Visibility = ViewStates.Visible;

            onScreenPopUpActual.Animate()
                .Alpha(shouldAppear ? 1 : 0)
                .SetDuration(TransitionDurationMs)
                .SetInterpolator(shouldAppear ? new LinearOutSlowInInterpolator() : new FastOutLinearInInterpolator())
                .SetListener(this)
                .Start();
        }

        private static ViewGroup.MarginLayoutParams BaseLayoutParameters(ViewGroup layout)
        {
            // Picks the layout params type of the parent so the pop-up can be centered. Other
            // ViewGroups only get margins, with no centering, and a null layout gives null.
            if (layout is FrameLayout)
            {
                var layoutParams = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                layoutParams.Gravity = GravityFlags.Center;
                return layoutParams;
            }
            if (layout is RelativeLayout)
            {
                var layoutParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                layoutParams.AddRule(LayoutRules.CenterInParent);
                return layoutParams;
            }
            if (layout is LinearLayout)
            {
                var layoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                layoutParams.Gravity = GravityFlags.Center;
                return layoutParams;
            }
            if (layout != null)
            {
                var layoutParams = new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                return layoutParams;
            }
            return null;
        }

        private static ViewGroup.MarginLayoutParams LayoutParameters(ViewGroup layout)
        {
            ViewGroup.MarginLayoutParams layoutParams = BaseLayoutParameters(layout);
            if (layoutParams != null)
            {
                // The margin dimension is rounded to whole pixels and applied on all four sides.
                int margin = (int)Math.Round(layout.Resources.GetDimension(Resource.Dimension.on_screen_pop_up_margin));
                layoutParams.SetMargins(margin, margin, margin, margin);
            }
            return layoutParams;
        }

        private void AddToParent(TextView onScreenPopUp, ViewGroup parent)                          // NOTE: This needs to be called on each show, for cases where activity is restarted - The onScreenPopUp remains cached, but it's parent needs to be changed.
        {
            // Detaches the view from its last parent before adding it to the new one.
            RemoveFromParent();

            onScreenPopUp.Gravity = GravityFlags.Center;

            parent.AddView(onScreenPopUp, LayoutParameters(parent));
            this.parent = parent;
        }

        private void RemoveFromParent()
        {
            if (parent == null)
            {
                return;
            }

            TextView onScreenPopUpActual = OnScreenPopUpActual();
            if (onScreenPopUpActual != null)
            {
                parent.RemoveView(onScreenPopUpActual);
            }
        }

        public void Show(string text, ViewGroup parent)
        {
            // A call is ignored off the main thread, for a null parent or blank text, or while an
            // earlier pop-up is still on screen in any state.
            if (parent == null || string.IsNullOrWhiteSpace(text) || Looper.MyLooper() != Looper.MainLooper || state != State.Hidden)
            {
                return;
            }

            TextView onScreenPopUpActual = OnScreenPopUpActual(parent.Context);
            onScreenPopUpActual.Text = text;
            AddToParent(onScreenPopUpActual, parent);

            Appear(true, onScreenPopUpActual);
        }

        CancellationTokenSource stayTaskCanceler;

        public override void OnAnimationStart(Animator animation)
        {
            switch (state)
            {
                case State.Hidden:
                    // Only Hidden and Shown move forward here, and a start in any other state
                    // leaves the state unchanged.
                    state = State.Appearing;
                    break;
                case State.Shown:
                    state = State.Disappearing;
                    break;
            }
        }

        public override void OnAnimationEnd(Animator animation)
        {
            switch (state)
            {
                case State.Appearing:
                    state = State.Shown;

                    stayTaskCanceler = new CancellationTokenSource();
                    // Cancelling the delay ends the task in the canceled state, but ContinueWith
                    // with default options still runs. A tap therefore starts the fade-out at
                    // once. The scheduler is captured on the UI thread, so Appear runs there.
                    Task.Delay(StayDurationMs, stayTaskCanceler.Token).ContinueWith(_ => { Appear(false); }, TaskScheduler.FromCurrentSynchronizationContext());
                    break;
                case State.Disappearing:
                    state = State.Hidden;

                    // Hidden and detached only after the fade-out completes, which lets the next
                    // Show start again.
                    OnScreenPopUpActual().Visibility = ViewStates.Invisible;

                    RemoveFromParent();
                    break;
            }
        }

        public void OnClick(Android.Views.View v)
        {
            // Does nothing before the first stay timer exists. Once the pop-up is gone, cancelling
            // the old timer has no effect.
            stayTaskCanceler?.Cancel();
        }
    }
}
