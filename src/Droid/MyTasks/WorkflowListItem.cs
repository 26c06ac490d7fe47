/*
 * Supplies the display values for one workflow row: label, file cabinet name, visibility and a
 * colored icon. The file cabinet's color string is turned into a `Colors` value by `ColorHelper`,
 * and that value picks the drawable for the icon.
 */
using Mobile4.AccountsList;
using Mobile4.Droid.Accounts;
using Mobile4.PlatformWrappers;
using System;

namespace Mobile4.Droid.MyTasks
{
    public class WorkflowListItem : AbsTargetItem
    {
        /// <summary>
        /// Set once in the constructor and never null afterwards, so the getters below dereference
        /// it without checks.
        /// </summary>
        private WorkflowWrapper workflow;

        public WorkflowListItem(RealmAccount realmAccount, WorkflowWrapper workflow) : base(realmAccount)
        {
            // A null workflow throws `ArgumentException` at once instead of failing later in a
            // getter.
            this.workflow = workflow ?? throw new ArgumentException();
        }

        public override string PrimaryText
        {
            get
            {
                // These two ids get the localized received-requests label instead of the
                // workflow's own name.
                if(this.workflow.Id == "SimpleTasks_Id" || this.workflow.Id == "WorkflowRequests_Id")
                {
                    return Localization.StringResources.received_requests;
                }
                else
                {
                    return workflow.Name;
                }
            }
        }

        public override string SecondaryText
        {
            get
            {
                if (this.workflow.FileCabinet == null)
                {
                    // Without a file cabinet the secondary line is empty rather than null.
                    return string.Empty;
                }
                return this.workflow.FileCabinet.Name;
            }
        }

        /// <summary>
        /// Always reports visible; the setter discards any value assigned.
        /// </summary>
        public override bool IsVisible
        {
            get { return true; }
            protected set { }
        }

        public Colors Color
        {
            get
            {
                // Falls back to black when there is no file cabinet or its color string is null or
                // empty.
                if (this.workflow.FileCabinet != null && !string.IsNullOrEmpty(workflow.FileCabinet.Color))
                {
                    return ColorHelper.GetColor(this.workflow.FileCabinet.Color);
                }
                else
                {
                    return Colors.Black;
                }
            }
        }

        public override int Icon
        {
            get
            {
                // Red, green, blue and yellow have their own drawables; every other color uses the
                // black shape.
                switch (Color)
                {
                    case Colors.Red:
                        return Resource.Drawable.red_shape;
                    case Colors.Green:
                        return Resource.Drawable.green_shape;
                    case Colors.Blue:
                        return Resource.Drawable.blue_shape;
                    case Colors.Yellow:
                        return Resource.Drawable.yellow_shape;
                    default:
                        return Resource.Drawable.black_shape;
                }
            }
        }

        public WorkflowWrapper Workflow
        {
            get
            {
                return this.workflow;
            }
        }
    }
}
