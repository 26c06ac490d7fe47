/*
 * Binds WorkflowListItem entries to list_workflow_task rows, showing each workflow's name, file
 * cabinet and TasksCount. The owner replaces the rows with SetItems and reads them back through
 * GetItems to find a workflow by id. It maps tap positions to items with GetListItem; ItemClick
 * carries the position from the view holder. Row styling reads shared connection state at bind
 * time, so it changes only on rebind.
 */
using System;
using System.Collections.Generic;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using Mobile4.Connect;
using Mobile4.Droid.Localization;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.MyTasks
{
    public class TasksAdapter : RecyclerView.Adapter
    {
        #region Protected Fields

        protected List<WorkflowListItem> items;

        #endregion

        #region Public Events

        public event EventHandler<int> ItemClick;

        #endregion

        #region Constructors

        public TasksAdapter()
        {
        }

        #endregion

        #region Public Methods

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.list_workflow_task, parent, false);
            TaskViewHolder viewHolder = new TaskViewHolder(itemView, OnClick);
            return viewHolder;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            TaskViewHolder viewHolder = holder as TaskViewHolder;
            viewHolder.Task.Text = items[position].PrimaryText;

            // Holders are recycled, so both branches set the cabinet text, its visibility and both
            // spacers; a workflow without a cabinet collapses all three.
            if (items[position].Workflow.FileCabinet == null)
            {
                viewHolder.FileCabinet.Visibility = ViewStates.Gone;
                viewHolder.FileCabinet.Text = string.Empty;
                viewHolder.MarginTop.Visibility = ViewStates.Gone;
                viewHolder.MarginBottom.Visibility = ViewStates.Gone;
            }
            else
            {
                viewHolder.FileCabinet.Visibility = ViewStates.Visible;
                viewHolder.FileCabinet.Text = items[position].SecondaryText;
                viewHolder.MarginTop.Visibility = ViewStates.Visible;
                viewHolder.MarginBottom.Visibility = ViewStates.Visible;
            }

            viewHolder.Counter.Text = items[position].Workflow.TasksCount.ToString();
            // While offline or connecting, a workflow with an empty Tasks list is drawn disabled
            // and the method returns early, skipping the enabled styling. The counter still shows
            // TasksCount.
            if (BaseActivity.isConnecting || !Connector.Instance.IsLoggedIn)
            {
                if (items[position].Workflow.Tasks.Count == 0)
                {
                    // There are no tasks in the workflow, make the list item disabled
                    viewHolder.Layout.Clickable = false;
                    viewHolder.Layout.SetBackgroundResource(Resource.Drawable.abc_list_selector_disabled_holo_light);
                    viewHolder.Task.SetTextColor(new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.primary_dark_material_light)));
                    viewHolder.Task.Alpha = 1f;
                    viewHolder.FileCabinet.SetTextColor(new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.primary_dark_material_light)));
                    viewHolder.FileCabinet.Alpha = 1f;
                    viewHolder.Icon.SetImageResource(Resource.Drawable.icon_workflow_disabled);
                    return;
                }
            }
            // Reached for every enabled row, resetting any disabled styling a recycled holder
            // carries.
            viewHolder.Layout.Clickable = true;
            viewHolder.Layout.SetBackgroundResource(Resource.Drawable.list_item_selector);
            viewHolder.Task.SetTextColor(Color.Black);
            viewHolder.Task.Alpha = 0.87f;
            viewHolder.FileCabinet.SetTextColor(Color.Black);
            viewHolder.FileCabinet.Alpha = 0.54f;
            viewHolder.Icon.SetImageResource(items[position].Icon);
        }

        #endregion

        #region Public Properties

        public override int ItemCount => items?.Count ?? 0;

        #endregion

        #region Public Methods

        public object GetListItem(int position)
        {
            // Check whether the index is out of range
            if (0 > position || position >= ItemCount)
            {
                // Return null as invalid index
                return null;
            }

            return items[position];
        }

        #endregion

        #region Private Methods

        private void OnClick(int position)
        {
            ItemClick?.Invoke(this, position);
        }

        /// <summary>
        /// Keeps the caller's list instance, not a copy, and rebinds all visible rows.
        /// </summary>
        public void SetItems(List<WorkflowListItem> items)
        {
            this.items = items;
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Returns the stored list itself as a read-only view, or null before SetItems.
        /// </summary>
        public IReadOnlyList<WorkflowListItem> GetItems()
        {
            return items;
        }
        #endregion
    }
}
