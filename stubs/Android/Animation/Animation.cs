// Stands in for Android.Animation: Animator with its listener and events, ValueAnimator (an int value
// going from its first to its last value over the duration, on the main looper), AnimatorListenerAdapter
// LayoutTransition and ITimeInterpolator (the interpolators of Android.Views.Animations implement it).
using System;
using System.Collections.Generic;
using Android.OS;
using Android.Runtime;

namespace Android.Animation
{
    public interface ITimeInterpolator : IJavaObject
    {
        float GetInterpolation(float input);
    }

    public abstract class Animator : Java.Lang.Object
    {
        private readonly List<IAnimatorListener> listeners = new List<IAnimatorListener>();

        public event EventHandler AnimationStart;

        public event EventHandler AnimationEnd;

        public void AddListener(IAnimatorListener listener)
        {
            listeners.Add(listener);
        }

        public abstract void Start();

        protected void NotifyStart()
        {
            foreach (var l in listeners.ToArray())
            {
                l.OnAnimationStart(this);
            }
            AnimationStart?.Invoke(this, EventArgs.Empty);
        }

        protected void NotifyEnd()
        {
            foreach (var l in listeners.ToArray())
            {
                l.OnAnimationEnd(this);
            }
            AnimationEnd?.Invoke(this, EventArgs.Empty);
        }

        public interface IAnimatorListener : IJavaObject
        {
            void OnAnimationCancel(Animator animation);
            void OnAnimationEnd(Animator animation);
            void OnAnimationRepeat(Animator animation);
            void OnAnimationStart(Animator animation);
        }
    }

    public abstract class AnimatorListenerAdapter : Java.Lang.Object, Animator.IAnimatorListener
    {
        protected AnimatorListenerAdapter()
        {
        }

        public virtual void OnAnimationCancel(Animator animation)
        {
        }

        public virtual void OnAnimationEnd(Animator animation)
        {
        }

        public virtual void OnAnimationRepeat(Animator animation)
        {
        }

        public virtual void OnAnimationStart(Animator animation)
        {
        }
    }

    public class ValueAnimator : Animator
    {
        private readonly int[] values;
        private long duration = 300;

        private ValueAnimator(int[] values)
        {
            this.values = values;
        }

        public event EventHandler<AnimatorUpdateEventArgs> Update;

        public Java.Lang.Object AnimatedValue { get; private set; }

        public static ValueAnimator OfInt(params int[] values)
        {
            if (values == null || values.Length == 0)
            {
                throw new Java.Lang.IllegalArgumentException("values must not be empty");
            }
            return new ValueAnimator(values);
        }

        public ValueAnimator SetDuration(long duration)
        {
            if (duration < 0)
            {
                throw new Java.Lang.IllegalArgumentException("Animators cannot have negative duration: " + duration);
            }
            this.duration = duration;
            return this;
        }

        /// <summary>Starts at the first value at once; the last value and the end follow after the duration on the main looper.</summary>
        public override void Start()
        {
            NotifyStart();
            // Update fires only twice: once here with the first value, and once with the last
            // value after the duration. Android's ValueAnimator also delivers interpolated values
            // on every frame in between, so code that relies on intermediate frames sees none in
            // this stub.
            Step(values[0]);
            if (duration == 0)
            {
                Finish();
            }
            else
            {
                Looper.MainLooper.Enqueue(Finish, duration);
            }
        }

        private void Finish()
        {
            Step(values[values.Length - 1]);
            NotifyEnd();
        }

        private void Step(int value)
        {
            AnimatedValue = new Java.Lang.Integer(value);
            Update?.Invoke(this, new AnimatorUpdateEventArgs(this));
        }

        public class AnimatorUpdateEventArgs : EventArgs
        {
            public AnimatorUpdateEventArgs(ValueAnimator animation)
            {
                Animation = animation;
            }

            public ValueAnimator Animation { get; }
        }
    }

    public enum LayoutTransitionType
    {
        ChangeAppearing = 0,
        ChangeDisappearing = 1,
        Appearing = 2,
        Disappearing = 3,
        Changing = 4,
    }

    public class LayoutTransition : Java.Lang.Object
    {
        private readonly HashSet<LayoutTransitionType> disabled = new HashSet<LayoutTransitionType>();

        /// <summary>
        /// Every type counts as enabled until it is disabled here, Changing included. This is
        /// unlike Android, where a new LayoutTransition starts with Changing disabled.
        /// </summary>
        public bool IsTransitionTypeEnabled(LayoutTransitionType transitionType) => !disabled.Contains(transitionType);

        public void DisableTransitionType(LayoutTransitionType transitionType)
        {
            disabled.Add(transitionType);
        }
    }
}
