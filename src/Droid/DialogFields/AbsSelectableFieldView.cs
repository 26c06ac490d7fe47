/*
 * Adds a drop-down select list to a field view through a SelectListManager, which is created on
 * the first ShowSelectList. That manager's EntrySelected closes the list, passes the entry to the
 * subclass through OnEntrySelected, and then raises SelectListEntrySelected. ShowSelectList stores
 * the filter conditions that UpdateSelectList later puts into a SelectListExpression.
 * UpdateSelectList, DismissSelectList, OnMultiSelectListDismissed and CancelUpdate all cancel the
 * current tokenSource, so only the newest update stays live. The list button rotates to -180 when
 * the list opens and back to 0 when it closes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Android.Views;
using DocuWare.Platform.ServerClient;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.DialogFields
{
    public abstract class AbsSelectableFieldView : AbsFieldView
    {
        public event EventHandler SelectListClick;
        public event EventHandler SelectListEntrySelected;

        protected SelectListManager selectListManager;
        protected SelectListExpression expression;
        protected List<DialogExpressionCondition> conditions;
        protected SelectListType selectListType;
        /// <summary>
        /// Each UpdateSelectList replaces this source after cancelling the previous one; dismissing
        /// or CancelUpdate cancels it too.
        /// </summary>
        protected CancellationTokenSource tokenSource;

        /// <summary>
        /// True only for Search dialogs, as set in Init.
        /// </summary>
        private bool defaultFiltering;

        internal abstract View AnchorView { get; }
        internal abstract bool ShowFiltering { get; }
        internal abstract View SelectListButton { get; }

        protected abstract void OnEntrySelected(string entry);

        protected AbsSelectableFieldView(Context context) : base(context) { }

        internal override void Init(IDialogField iDialogField, ExtendedDialogTypes dialogType)
        {
            base.Init(iDialogField, dialogType);

            defaultFiltering = dialogType == ExtendedDialogTypes.Search;
        }

        internal ViewGroup Container
        {
            get { return Parent as ViewGroup; }
        }

        internal bool DefaultFiltering
        {
            get { return defaultFiltering; }
        }

        /// <summary>
        /// AnchorView is checked first, so a subclass without an anchor throws
        /// InvalidOperationException before a manager is created.
        /// </summary>
        public virtual void ShowSelectList(List<DialogExpressionCondition> conditions)
        {
            if (AnchorView == null)
                throw new InvalidOperationException();

            // Creating the manager lazily and only once means the EntrySelected handler is
            // attached exactly one time.
            if (selectListManager == null)
            {
                selectListManager = new SelectListManager(this);
                selectListManager.EntrySelected += (sender, entry) =>
                {
                    this.DismissSelectList();
                    this.OnEntrySelected(entry);
                    this.SelectListEntrySelected?.Invoke(this, EventArgs.Empty);
                };
            }

            // A second call while the list is open returns here, so the earlier conditions are
            // kept and not replaced.
            if (selectListManager.IsShowing)
                return;

            if (SelectListButton != null)
                SelectListButton.Animate().Rotation(-180).SetDuration(250);

            // If the anchor does not have focus, the soft keyboard is closed and focus moves to
            // this field before the list opens.
            if (!AnchorView.HasFocus)
            {
                ((BaseActivity)BaseActivity.CurrentActivity).CloseKeyboard();
                RequestFocus();
            }

            this.conditions = conditions;
            selectListManager.ShowSelectList();
        }

        public void RedrawSelectList()
        {
            if (selectListManager != null)
                selectListManager.Redraw();
        }

        /// <summary>
        /// The pending token is cancelled even when the list is hidden; a new token and expression
        /// are built only while the list is showing.
        /// </summary>
        internal virtual void UpdateSelectList()
        {
            if (tokenSource != null)
                tokenSource.Cancel();

            if (selectListManager == null || !selectListManager.IsShowing)
                return;

            tokenSource = new CancellationTokenSource();

            expression = new SelectListExpression();
            expression.Limit = SelectListManager.Query_Limit;
            // With no filtering and a non-MDB list, the query asks for a count of up to
            // Query_Limit entries and has no conditions. Otherwise the stored conditions are
            // attached, but only when there is at least one.
            if (!selectListManager.IsFiltering && selectListType != SelectListType.MDB)
                expression.Count = SelectListManager.Query_Limit;
            else
            {
                if (conditions.Count > 0)
                {
                    expression.DialogExpression = new DialogExpression
                    {
                        Condition = conditions
                    };
                }
            }
        }

        public virtual void DismissSelectList()
        {
            if (selectListManager == null || !selectListManager.IsShowing)
                return;

            if (tokenSource != null)
                tokenSource.Cancel();

            if (SelectListButton != null)
                SelectListButton.Animate().Rotation(0).SetDuration(250);

            selectListManager.CloseSelectList();
        }

        /// <summary>
        /// Multi-select lists finish here and not through EntrySelected. This runs only once the
        /// manager reports the list closed, and it raises SelectListEntrySelected after
        /// CloseSelectList.
        /// </summary>
        public void OnMultiSelectListDismissed()
        {
            if (!IsMultiSelect || selectListManager == null || selectListManager.IsShowing)
                return;

            if (tokenSource != null)
                tokenSource.Cancel();

            if (SelectListButton != null && SelectListButton.RotationX == 0)
                SelectListButton.Animate().Rotation(0).SetDuration(250);

            selectListManager.CloseSelectList();

            this.SelectListEntrySelected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unlike the other paths, this also clears tokenSource, so later checks see no update in
        /// flight.
        /// </summary>
        public void CancelUpdate()
        {
            if (tokenSource != null)
            {
                tokenSource.Cancel();
                tokenSource = null;
            }
        }

        /// <summary>
        /// Dims the list button more when offline (0.37) than when online (0.54).
        /// </summary>
        public void UpdateLayout(bool isOffline)
        {
            if (SelectListButton != null)
            {
                if (isOffline)
                    SelectListButton.Alpha = 0.37f;
                else
                    SelectListButton.Alpha = 0.54f;
            }
        }

        protected virtual void OnSelectListClick(EventArgs e)
        {
            SelectListClick?.Invoke(this, e);
        }

        public bool IsSelectListShowing { get { return selectListManager != null && selectListManager.IsShowing; } }

        internal virtual bool IsMultiSelect { get { return false; } }
    }
}
