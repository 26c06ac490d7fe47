// Stand-in for the framework fragments of Android.App (Fragment, FragmentManager, FragmentTransaction) of the
// Android platform (Mono.Android). Committed transactions run on the main looper (or when the activity starts or
// resumes, or on ExecutePendingTransactions); an added fragment is brought to its activity's state: OnAttach,
// OnCreate, OnCreateView (its view goes into the container id), OnViewCreated, OnActivityCreated, OnStart, OnResume.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    internal enum FragmentState
    {
        Initialized,
        Created,
        ActivityCreated,
        Started,
        Resumed,
    }

    public class Fragment : Java.Lang.Object
    {
        public Fragment()
        {
        }

        protected Fragment(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        internal FragmentState State { get; set; } = FragmentState.Initialized;

        internal int ContainerId { get; set; }

        public Activity Activity { get; internal set; }

        public Context Context => Activity;

        public Bundle Arguments { get; set; }

        public FragmentManager FragmentManager { get; internal set; }

        /// <summary>
        /// Returns the same manager the fragment was added to, unlike Android, where a fragment's
        /// child fragment manager is a separate manager for fragments nested inside it.
        /// </summary>
        public FragmentManager ChildFragmentManager => FragmentManager;

        public View View { get; internal set; }

        public string Tag { get; internal set; }

        public int Id => ContainerId;

        public bool IsAdded => Activity != null && !IsRemoving;

        public bool IsRemoving { get; internal set; }

        public bool IsDetached { get; internal set; }

        public bool IsHidden { get; internal set; }

        public bool IsResumed => State == FragmentState.Resumed;

        public bool IsVisible => IsAdded && !IsHidden && View != null;

        public bool HasOptionsMenu { get; private set; }

        /// <summary>
        /// When the fragment is not attached, this stub falls back to Resources.Instance, unlike
        /// Android, where reading Resources from a detached fragment throws IllegalStateException.
        /// </summary>
        public Resources Resources => Activity?.Resources ?? Resources.Instance;

        public LayoutInflater LayoutInflater => LayoutInflater.From(Activity);

        public string GetString(int resId) => Resources.GetString(resId);

        public void SetHasOptionsMenu(bool hasMenu)
        {
            HasOptionsMenu = hasMenu;
        }

        public void StartActivity(Intent intent)
        {
            Activity.StartActivity(intent);
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Activity.StartActivityForResult(intent, requestCode);
        }

        public virtual void OnAttach(Context context)
        {
            if (context is Activity a)
            {
                OnAttach(a);
            }
        }

        public virtual void OnAttach(Activity activity)
        {
        }

        public virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return null;
        }

        public virtual void OnViewCreated(View view, Bundle savedInstanceState)
        {
        }

        public virtual void OnActivityCreated(Bundle savedInstanceState)
        {
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnResume()
        {
        }

        public virtual void OnPause()
        {
        }

        public virtual void OnStop()
        {
        }

        public virtual void OnDestroyView()
        {
        }

        public virtual void OnDestroy()
        {
        }

        public virtual void OnDetach()
        {
        }

        public virtual void OnSaveInstanceState(Bundle outState)
        {
        }

        public virtual void OnHiddenChanged(bool hidden)
        {
        }

        public virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item)
        {
            return false;
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
        private readonly Activity activity;
        private readonly List<Fragment> added = new List<Fragment>();
        private readonly List<FragmentTransaction> pending = new List<FragmentTransaction>();
        private readonly List<FragmentTransaction> backStack = new List<FragmentTransaction>();
        private bool executing;

        internal FragmentManager(Activity activity)
        {
            this.activity = activity;
        }

        public IList<Fragment> Fragments => added.ToList();

        public int BackStackEntryCount => backStack.Count;

        public FragmentTransaction BeginTransaction()
        {
            return new FragmentTransaction(this);
        }

        public Fragment FindFragmentByTag(string tag)
        {
            return added.LastOrDefault(f => f.Tag == tag && tag != null);
        }

        public Fragment FindFragmentById(int id)
        {
            return added.LastOrDefault(f => f.ContainerId == id);
        }

        internal void Enqueue(FragmentTransaction t)
        {
            pending.Add(t);
            Looper.MainLooper.Enqueue(() => ExecutePendingTransactions(), 0);
        }

        public bool ExecutePendingTransactions()
        {
            if (executing || activity.State == ActivityState.Initialized || activity.State == ActivityState.Destroyed)
            {
                return false;
            }
            bool any = false;
            executing = true;
            try
            {
                while (pending.Count > 0)
                {
                    var t = pending[0];
                    pending.RemoveAt(0);
                    Run(t);
                    any = true;
                }
            }
            finally
            {
                executing = false;
            }
            return any;
        }

        internal void Run(FragmentTransaction t)
        {
            foreach (var op in t.Ops)
            {
                switch (op.Kind)
                {
                    case FragmentTransaction.OpKind.Add:
                        AddFragment(op.Fragment, op.ContainerId, op.Tag);
                        break;
                    case FragmentTransaction.OpKind.Replace:
                        foreach (var f in added.Where(f => f.ContainerId == op.ContainerId).ToArray())
                        {
                            RemoveFragment(f);
                        }
                        AddFragment(op.Fragment, op.ContainerId, op.Tag);
                        break;
                    case FragmentTransaction.OpKind.Remove:
                        RemoveFragment(op.Fragment);
                        break;
                    case FragmentTransaction.OpKind.Show:
                    case FragmentTransaction.OpKind.Hide:
                        bool hide = op.Kind == FragmentTransaction.OpKind.Hide;
                        if (op.Fragment.IsHidden != hide)
                        {
                            op.Fragment.IsHidden = hide;
                            if (op.Fragment.View != null)
                            {
                                op.Fragment.View.Visibility = hide ? ViewStates.Gone : ViewStates.Visible;
                            }
                            op.Fragment.OnHiddenChanged(hide);
                        }
                        break;
                }
            }
            if (t.AddedToBackStack)
            {
                backStack.Add(t);
            }
        }

        private void AddFragment(Fragment f, int containerId, string tag)
        {
            if (added.Contains(f))
            {
                throw new Java.Lang.IllegalStateException("Fragment already added: " + f);
            }
            f.ContainerId = containerId;
            if (tag != null)
            {
                f.Tag = tag;
            }
            f.IsRemoving = false;
            f.FragmentManager = this;
            f.Activity = activity;
            added.Add(f);
            f.OnAttach((Context)activity);
            f.OnCreate(null);
            f.State = FragmentState.Created;
            ViewGroup container = null;
            if (containerId != 0)
            {
                container = activity.FindViewById(containerId) as ViewGroup;
                if (container == null)
                {
                    throw new Java.Lang.IllegalArgumentException("No view found for id 0x" + containerId.ToString("x") + " for fragment " + f);
                }
            }
            var view = f.OnCreateView(activity.LayoutInflater, container, null);
            f.View = view;
            if (view != null)
            {
                if (container != null)
                {
                    container.AddView(view);
                }
                if (f.IsHidden)
                {
                    view.Visibility = ViewStates.Gone;
                }
                f.OnViewCreated(view, null);
            }
            f.OnActivityCreated(null);
            f.State = FragmentState.ActivityCreated;
            MoveToActivityState(f);
            if (f.HasOptionsMenu)
            {
                activity.InvalidateOptionsMenu();
            }
        }

        private void MoveToActivityState(Fragment f)
        {
            var s = activity.State;
            bool started = s == ActivityState.Started || s == ActivityState.Resumed || s == ActivityState.Paused;
            if (started && f.State < FragmentState.Started)
            {
                f.OnStart();
                f.State = FragmentState.Started;
            }
            if (s == ActivityState.Resumed && f.State < FragmentState.Resumed)
            {
                f.OnResume();
                f.State = FragmentState.Resumed;
            }
        }

        private void RemoveFragment(Fragment f)
        {
            if (!added.Remove(f))
            {
                return;
            }
            f.IsRemoving = true;
            if (f.State == FragmentState.Resumed)
            {
                f.OnPause();
                f.State = FragmentState.Started;
            }
            if (f.State == FragmentState.Started)
            {
                f.OnStop();
                f.State = FragmentState.ActivityCreated;
            }
            if (f.View != null)
            {
                f.OnDestroyView();
                (f.View.Parent as ViewGroup)?.RemoveView(f.View);
                f.View = null;
            }
            f.OnDestroy();
            f.OnDetach();
            f.State = FragmentState.Initialized;
            f.Activity = null;
            f.FragmentManager = null;
        }

        public void PopBackStack()
        {
            Looper.MainLooper.Enqueue(() => PopBackStackImmediate(), 0);
        }

        public bool PopBackStackImmediate()
        {
            if (backStack.Count == 0)
            {
                return false;
            }
            var t = backStack[backStack.Count - 1];
            backStack.RemoveAt(backStack.Count - 1);
            // Only Add, Replace and Remove are undone here: Show and Hide are not reversed, and
            // popping a Replace does not re-add the fragments it removed, unlike Android, which
            // reverses every operation of the popped transaction.
            foreach (var op in Enumerable.Reverse(t.Ops))
            {
                switch (op.Kind)
                {
                    case FragmentTransaction.OpKind.Add:
                    case FragmentTransaction.OpKind.Replace:
                        RemoveFragment(op.Fragment);
                        break;
                    case FragmentTransaction.OpKind.Remove:
                        AddFragment(op.Fragment, op.ContainerId, op.Tag);
                        break;
                }
            }
            return true;
        }

        internal void DispatchStart()
        {
            foreach (var f in added.ToArray())
            {
                if (f.State == FragmentState.ActivityCreated)
                {
                    f.OnStart();
                    f.State = FragmentState.Started;
                }
            }
        }

        internal void DispatchResume()
        {
            foreach (var f in added.ToArray())
            {
                if (f.State == FragmentState.Started)
                {
                    f.OnResume();
                    f.State = FragmentState.Resumed;
                }
            }
        }

        internal void DispatchPause()
        {
            foreach (var f in added.ToArray())
            {
                if (f.State == FragmentState.Resumed)
                {
                    f.OnPause();
                    f.State = FragmentState.Started;
                }
            }
        }

        internal void DispatchStop()
        {
            foreach (var f in added.ToArray())
            {
                if (f.State == FragmentState.Started)
                {
                    f.OnStop();
                    f.State = FragmentState.ActivityCreated;
                }
            }
        }

        internal void DispatchDestroy()
        {
            foreach (var f in added.ToArray())
            {
                RemoveFragment(f);
            }
            pending.Clear();
        }

        internal bool DispatchOptionsItemSelected(IMenuItem item)
        {
            foreach (var f in added.ToArray())
            {
                if (f.HasOptionsMenu && !f.IsHidden && f.OnOptionsItemSelected(item))
                {
                    return true;
                }
            }
            return false;
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        private readonly FragmentManager manager;
        private bool committed;

        internal enum OpKind
        {
            Add,
            Replace,
            Remove,
            Show,
            Hide,
        }

        internal sealed class Op
        {
            public OpKind Kind;
            public int ContainerId;
            public Fragment Fragment;
            public string Tag;
        }

        internal readonly List<Op> Ops = new List<Op>();

        internal bool AddedToBackStack { get; private set; }

        internal FragmentTransaction(FragmentManager manager)
        {
            this.manager = manager;
        }

        private FragmentTransaction Add(OpKind kind, int containerId, Fragment fragment, string tag)
        {
            Ops.Add(new Op { Kind = kind, ContainerId = containerId, Fragment = fragment, Tag = tag });
            return this;
        }

        public FragmentTransaction Add(int containerViewId, Fragment fragment) => Add(OpKind.Add, containerViewId, fragment, null);

        public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) => Add(OpKind.Add, containerViewId, fragment, tag);

        public FragmentTransaction Add(Fragment fragment, string tag) => Add(OpKind.Add, 0, fragment, tag);

        public FragmentTransaction Replace(int containerViewId, Fragment fragment) => Add(OpKind.Replace, containerViewId, fragment, null);

        public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag) => Add(OpKind.Replace, containerViewId, fragment, tag);

        public FragmentTransaction Remove(Fragment fragment) => Add(OpKind.Remove, fragment.ContainerId, fragment, fragment.Tag);

        public FragmentTransaction Show(Fragment fragment) => Add(OpKind.Show, 0, fragment, null);

        public FragmentTransaction Hide(Fragment fragment) => Add(OpKind.Hide, 0, fragment, null);

        /// <summary>
        /// The name is ignored, so entries cannot be found or popped by name as in Android.
        /// </summary>
        public FragmentTransaction AddToBackStack(string name)
        {
            AddedToBackStack = true;
            return this;
        }

        /// <summary>
        /// Both resource ids are ignored and no animation runs, unlike Android, which plays them
        /// when the fragments enter and exit.
        /// </summary>
        public FragmentTransaction SetCustomAnimations(int enter, int exit)
        {
            return this;
        }

        /// <summary>
        /// The transition is ignored, unlike Android, which uses it to choose a standard animation.
        /// </summary>
        public FragmentTransaction SetTransition(int transit)
        {
            return this;
        }

        public int Commit()
        {
            if (committed)
            {
                throw new Java.Lang.IllegalStateException("commit already called");
            }
            committed = true;
            manager.Enqueue(this);
            // Always returns 0, unlike Android, which returns the back stack entry's identifier
            // when AddToBackStack was called and a negative number otherwise.
            return 0;
        }

        public int CommitAllowingStateLoss() => Commit();

        /// <summary>
        /// Unlike Android, no IllegalStateException is thrown when the transaction was already
        /// committed or was added to the back stack, and Run still pushes it onto the back stack.
        /// </summary>
        public void CommitNow()
        {
            committed = true;
            manager.Run(this);
        }

        public void CommitNowAllowingStateLoss() => CommitNow();
    }
}
