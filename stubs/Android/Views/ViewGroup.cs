// Stand-in for Android.Views.ViewGroup of the Android platform (Mono.Android): an ordered list of child views,
// layout params classes, depth-first FindViewById, touch interception hooks. No real measuring/layout.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
    public interface IViewManager : IJavaObject
    {
        void AddView(View view, ViewGroup.LayoutParams @params);
        void RemoveView(View view);
        void UpdateViewLayout(View view, ViewGroup.LayoutParams @params);
    }

    public abstract class ViewGroup : View, IViewParent, IViewManager
    {
        private readonly List<View> children = new List<View>();

        protected ViewGroup(Context context) : base(context)
        {
        }

        protected ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        protected ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes)
        {
        }

        protected ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public int ChildCount => children.Count;

        public View GetChildAt(int index)
        {
            return index >= 0 && index < children.Count ? children[index] : null;
        }

        public int IndexOfChild(View child)
        {
            return children.IndexOf(child);
        }

        public virtual void AddView(View child)
        {
            AddView(child, -1);
        }

        public virtual void AddView(View child, int index)
        {
            var lp = child.LayoutParameters ?? GenerateDefaultLayoutParams();
            AddView(child, index, lp);
        }

        public virtual void AddView(View child, int width, int height)
        {
            var lp = GenerateDefaultLayoutParams();
            lp.Width = width;
            lp.Height = height;
            AddView(child, -1, lp);
        }

        public virtual void AddView(View child, LayoutParams @params)
        {
            AddView(child, -1, @params);
        }

        public virtual void AddView(View child, int index, LayoutParams @params)
        {
            if (child == null)
            {
                throw new ArgumentNullException(nameof(child));
            }
            if (child.Parent != null)
            {
                throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            }
            if (@params != null && !CheckLayoutParams(@params))
            {
                @params = GenerateLayoutParams(@params);
            }
            child.LayoutParameters = @params ?? GenerateDefaultLayoutParams();
            // An index above the child count appends the child here, where Android throws
            // IndexOutOfBoundsException; a negative index appends in both.
            if (index < 0 || index > children.Count)
            {
                children.Add(child);
            }
            else
            {
                children.Insert(index, child);
            }
            child.Parent = this;
            child.MergeObserverInto(RootView);
            ScheduleLayoutPass();
            OnViewAdded(child);
            if (IsAttachedToWindow)
            {
                child.DispatchAttached(true);
            }
        }

        /// <summary>
        /// This goes through AddView, so it schedules a layout pass, where Android adds the child
        /// without requesting layout.
        /// </summary>
        protected bool AddViewInLayout(View child, int index, LayoutParams @params)
        {
            AddView(child, index, @params);
            return true;
        }

        /// <summary>
        /// The params are set with no checks, where Android throws IllegalArgumentException if
        /// CheckLayoutParams rejects them or the view is not a child of this group.
        /// </summary>
        public virtual void UpdateViewLayout(View view, LayoutParams @params)
        {
            view.LayoutParameters = @params;
        }

        public virtual void RemoveView(View view)
        {
            int index = children.IndexOf(view);
            if (index >= 0)
            {
                RemoveViewAt(index);
            }
        }

        public virtual void RemoveViewAt(int index)
        {
            var child = children[index];
            bool attached = IsAttachedToWindow;
            if (child.HasFocus)
            {
                child.FindFocus()?.ClearFocus();
            }
            children.RemoveAt(index);
            child.Parent = null;
            ScheduleLayoutPass();
            OnViewRemoved(child);
            if (attached)
            {
                child.DispatchAttached(false);
            }
        }

        public virtual void RemoveViews(int start, int count)
        {
            for (int i = 0; i < count; i++)
            {
                RemoveViewAt(start);
            }
        }

        public virtual void RemoveAllViews()
        {
            while (children.Count > 0)
            {
                RemoveViewAt(children.Count - 1);
            }
        }

        public void RemoveAllViewsInLayout()
        {
            RemoveAllViews();
        }

        public virtual void OnViewAdded(View child)
        {
        }

        public virtual void OnViewRemoved(View child)
        {
        }

        internal override View FindViewTraversal(int id)
        {
            if (id == Id && id != NoId)
            {
                return this;
            }
            foreach (var child in children.ToArray())
            {
                var found = child.FindViewTraversal(id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// This gives MarginLayoutParams, both here and from GenerateLayoutParams(IAttributeSet),
        /// where Android's ViewGroup gives plain LayoutParams.
        /// </summary>
        protected virtual LayoutParams GenerateDefaultLayoutParams()
        {
            return new MarginLayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
        }

        public virtual LayoutParams GenerateLayoutParams(IAttributeSet attrs)
        {
            return new MarginLayoutParams(Context, attrs);
        }

        protected virtual LayoutParams GenerateLayoutParams(LayoutParams p)
        {
            return p;
        }

        protected virtual bool CheckLayoutParams(LayoutParams p)
        {
            return p != null;
        }

        protected void MeasureChildren(int widthMeasureSpec, int heightMeasureSpec)
        {
            foreach (var child in children)
            {
                if (child.Visibility != ViewStates.Gone)
                {
                    MeasureChild(child, widthMeasureSpec, heightMeasureSpec);
                }
            }
        }

        /// <summary>
        /// The parent's specs pass unchanged, where Android derives the child's spec from them, the
        /// padding and the child's LayoutParams; MeasureChildWithMargins here also ignores the
        /// margins and the used sizes.
        /// </summary>
        protected void MeasureChild(View child, int parentWidthMeasureSpec, int parentHeightMeasureSpec)
        {
            child.Measure(parentWidthMeasureSpec, parentHeightMeasureSpec);
        }

        protected void MeasureChildWithMargins(View child, int parentWidthMeasureSpec, int widthUsed, int parentHeightMeasureSpec, int heightUsed)
        {
            child.Measure(parentWidthMeasureSpec, parentHeightMeasureSpec);
        }

        /// <summary>
        /// This is empty here, where ViewGroup.OnLayout is abstract in Android.
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
        }

        public bool DisallowIntercept { get; private set; }

        public virtual void RequestDisallowInterceptTouchEvent(bool disallowIntercept)
        {
            DisallowIntercept = disallowIntercept;
            (Parent as IViewParent)?.RequestDisallowInterceptTouchEvent(disallowIntercept);
        }

        public virtual bool OnInterceptTouchEvent(MotionEvent ev)
        {
            return false;
        }

        public override bool DispatchTouchEvent(MotionEvent e)
        {
            // No hit testing in the stand-in: the group sees the event (interception hook first), then handles it.
            if (!DisallowIntercept)
            {
                OnInterceptTouchEvent(e);
            }
            return base.DispatchTouchEvent(e);
        }

        public bool ClipChildren { get; set; } = true;

        public bool ClipToPadding { get; set; } = true;

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int FillParent = -1;
            public const int WrapContent = -2;

            public int Width;
            public int Height;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public LayoutParams(LayoutParams source)
            {
                Width = source.Width;
                Height = source.Height;
            }

            /// <summary>
            /// A missing layout_width or layout_height falls back to WrapContent, where Android
            /// throws.
            /// </summary>
            public LayoutParams(Context c, IAttributeSet attrs)
            {
                Width = LayoutAttributes.Dimension(attrs, "layout_width", WrapContent);
                Height = LayoutAttributes.Dimension(attrs, "layout_height", WrapContent);
            }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public int LeftMargin;
            public int TopMargin;
            public int RightMargin;
            public int BottomMargin;

            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }

            public MarginLayoutParams(LayoutParams source) : base(source)
            {
                if (source is MarginLayoutParams m)
                {
                    LeftMargin = m.LeftMargin;
                    TopMargin = m.TopMargin;
                    RightMargin = m.RightMargin;
                    BottomMargin = m.BottomMargin;
                }
            }

            public MarginLayoutParams(MarginLayoutParams source) : this((LayoutParams)source)
            {
            }

            public MarginLayoutParams(Context c, IAttributeSet attrs) : base(c, attrs)
            {
                int all = LayoutAttributes.Dimension(attrs, "layout_margin", 0);
                LeftMargin = LayoutAttributes.Dimension(attrs, "layout_marginLeft", LayoutAttributes.Dimension(attrs, "layout_marginStart", all));
                RightMargin = LayoutAttributes.Dimension(attrs, "layout_marginRight", LayoutAttributes.Dimension(attrs, "layout_marginEnd", all));
                TopMargin = LayoutAttributes.Dimension(attrs, "layout_marginTop", all);
                BottomMargin = LayoutAttributes.Dimension(attrs, "layout_marginBottom", all);
            }

            /// <summary>
            /// These alias the left and right margins, where Android keeps start and end margins
            /// apart and resolves them by layout direction.
            /// </summary>
            public int MarginStart
            {
                get => LeftMargin;
                set => LeftMargin = value;
            }

            public int MarginEnd
            {
                get => RightMargin;
                set => RightMargin = value;
            }

            public void SetMargins(int left, int top, int right, int bottom)
            {
                LeftMargin = left;
                TopMargin = top;
                RightMargin = right;
                BottomMargin = bottom;
            }
        }
    }

    public enum FocusSearchDirection
    {
        Backward = 1,
        Forward = 2,
        Left = 17,
        Up = 33,
        Right = 66,
        Down = 130,
    }
}
