// Stand-in for Android.Views.Animations and Android.Views.InputMethods of the Android platform (Mono.Android).
// A started Animation applies its end state (ApplyTransformation(1)) on the main looper after its duration and
// raises AnimationStart/AnimationEnd; the input method manager records whether the soft keyboard is shown.
using System;
using Android.Animation;
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace Android.Views.Animations
{
    public interface IInterpolator : ITimeInterpolator
    {
    }

    public class Transformation : Java.Lang.Object
    {
        public float Alpha { get; set; } = 1f;

        public void Clear()
        {
            Alpha = 1f;
        }
    }

    public abstract class Animation : Java.Lang.Object
    {
        protected Animation()
        {
        }

        protected Animation(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public long Duration { get; set; }

        public long StartOffset { get; set; }

        public bool FillAfter { get; set; }

        public IInterpolator Interpolator { get; set; }

        public bool HasStarted { get; private set; }

        public bool HasEnded { get; private set; }

        public event EventHandler<AnimationStartEventArgs> AnimationStart;

        public event EventHandler<AnimationEndEventArgs> AnimationEnd;

        public event EventHandler<AnimationRepeatEventArgs> AnimationRepeat;

        private IAnimationListener listener;

        public void SetAnimationListener(IAnimationListener listener)
        {
            this.listener = listener;
        }

        public virtual void Initialize(int width, int height, int parentWidth, int parentHeight)
        {
        }

        protected virtual void ApplyTransformation(float interpolatedTime, Transformation t)
        {
        }

        public virtual bool WillChangeBounds() => true;

        /// <summary>
        /// Only marks the animation ended, so the pending end step returns early. Unlike Android,
        /// no end callback or AnimationEnd event is raised.
        /// </summary>
        public void Cancel()
        {
            HasEnded = true;
        }

        internal void RunOn(View view)
        {
            HasStarted = true;
            HasEnded = false;
            Looper.MainLooper.Enqueue(() =>
            {
                listener?.OnAnimationStart(this);
                AnimationStart?.Invoke(this, new AnimationStartEventArgs(this));
                Looper.MainLooper.Enqueue(() =>
                {
                    if (HasEnded)
                    {
                        return;
                    }
                    // The end state is applied once, with no intermediate frames. The Interpolator
                    // is never consulted, and no repeat callback or AnimationRepeat event is ever
                    // raised.
                    ApplyTransformation(1f, new Transformation());
                    HasEnded = true;
                    listener?.OnAnimationEnd(this);
                    AnimationEnd?.Invoke(this, new AnimationEndEventArgs(this));
                }, Duration);
            }, StartOffset);
        }

        public interface IAnimationListener : IJavaObject
        {
            void OnAnimationEnd(Animation animation);
            void OnAnimationRepeat(Animation animation);
            void OnAnimationStart(Animation animation);
        }

        public class AnimationStartEventArgs : EventArgs
        {
            public AnimationStartEventArgs(Animation animation)
            {
                Animation = animation;
            }

            public Animation Animation { get; }
        }

        public class AnimationEndEventArgs : EventArgs
        {
            public AnimationEndEventArgs(Animation animation)
            {
                Animation = animation;
            }

            public Animation Animation { get; }
        }

        public class AnimationRepeatEventArgs : EventArgs
        {
            public AnimationRepeatEventArgs(Animation animation)
            {
                Animation = animation;
            }

            public Animation Animation { get; }
        }
    }

    public class AlphaAnimation : Animation
    {
        /// <summary>
        /// This constructor and TranslateAnimation's ignore their arguments, and neither class
        /// overrides ApplyTransformation. Running them therefore changes nothing on the view,
        /// unlike Android.
        /// </summary>
        public AlphaAnimation(float fromAlpha, float toAlpha)
        {
        }
    }

    public class TranslateAnimation : Animation
    {
        public TranslateAnimation(float fromXDelta, float toXDelta, float fromYDelta, float toYDelta)
        {
        }
    }

    public class BaseInterpolator : Java.Lang.Object, IInterpolator
    {
        public virtual float GetInterpolation(float input) => input;
    }

    public class LinearInterpolator : BaseInterpolator
    {
    }

    public class AccelerateInterpolator : BaseInterpolator
    {
        public override float GetInterpolation(float input) => input * input;
    }

    public class DecelerateInterpolator : BaseInterpolator
    {
        public DecelerateInterpolator()
        {
        }

        /// <summary>
        /// The factor is ignored, so the curve is always 1 - (1 - x)^2. Android uses 1 - (1 - x)^(2
        /// × factor), which agrees only at factor 1.
        /// </summary>
        public DecelerateInterpolator(float factor)
        {
        }

        public override float GetInterpolation(float input) => 1f - (1f - input) * (1f - input);
    }

    public class AccelerateDecelerateInterpolator : BaseInterpolator
    {
        public override float GetInterpolation(float input) => (float)(Math.Cos((input + 1) * Math.PI) / 2.0) + 0.5f;
    }

    /// <summary>
    /// Uses the inherited linear curve here, unlike Android's, which passes beyond 1 before
    /// settling.
    /// </summary>
    public class OvershootInterpolator : BaseInterpolator
    {
    }
}

namespace Android.Views.InputMethods
{
    [Flags]
    public enum HideSoftInputFlags
    {
        None = 0,
        ImplicitOnly = 1,
        NotAlways = 2,
    }

    [Flags]
    public enum ShowFlags
    {
        None = 0,
        Implicit = 1,
        Forced = 2,
    }

    [Flags]
    public enum ImeAction
    {
        Unspecified = 0,
        None = 1,
        Go = 2,
        Search = 3,
        Send = 4,
        Next = 5,
        Done = 6,
        Previous = 7,
        ImeMaskAction = 255,
        ImeFlagNoExtractUi = 268435456,
        ImeFlagNoFullscreen = 33554432,
    }

    public class InputMethodManager : Java.Lang.Object
    {
        internal static readonly InputMethodManager Instance = new InputMethodManager();

        /// <summary>Whether the stand-in's soft keyboard is shown (host reads it).</summary>
        public bool IsSoftInputShown { get; private set; }

        public bool IsActive => true;

        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            bool was = IsSoftInputShown;
            IsSoftInputShown = false;
            return was;
        }

        public bool ShowSoftInput(View view, ShowFlags flags)
        {
            IsSoftInputShown = true;
            return true;
        }

        public void ToggleSoftInput(ShowFlags showFlags, HideSoftInputFlags hideFlags)
        {
            IsSoftInputShown = !IsSoftInputShown;
        }

        public void RestartInput(View view)
        {
        }
    }
}
