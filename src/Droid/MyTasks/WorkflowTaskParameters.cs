using Android.Content;
using Android.OS;

namespace Mobile4.Droid.MyTasks
{
    /// <summary>
    /// The task to open. The workflow id is required; optional are the workflow instance id (must be given if the task id
    /// is specified) and the task id.
    /// </summary>
    public class WorkflowTaskParameters
    {
        public string workflowId;
        public string workflowInstanceId;
        public string workflowTaskId;

        public WorkflowTaskParameters(string workflowId, string workflowInstanceId = null, string workflowTaskId = null)
        {
            this.workflowId = workflowId;
            this.workflowInstanceId = workflowInstanceId;
            this.workflowTaskId = workflowTaskId;
        }

        /// <summary>
        /// Looks into a bundle and returns a parameter object if the bundle contains valid parameters. The bundle is not modified.
        /// </summary>
        /// <param name="bundle">The bundle to look into.</param>
        /// <returns>The task to open or null if the bundle does not contain valid parameters.</returns>
        public static WorkflowTaskParameters GetFrom(Bundle bundle)
        {
            // A null bundle and an empty bundle are both treated as holding no parameters.
            if (bundle is not { IsEmpty: false})
            {
                return null;
            }

            string workflowId = bundle.GetString("Workflow_Id");
            // Without a workflow id nothing can be opened. In that case the other keys are not
            // read.
            if (string.IsNullOrEmpty(workflowId))
            {
                return null;
            }

            string workflowInstanceId = bundle.GetString("Workflow_Instance_Id");
            string workflowTaskId = bundle.GetString("Workflow_Task_Id");

            // This does not check IsValid, so a task id without an instance id is still returned.
            return new WorkflowTaskParameters(workflowId: workflowId, workflowInstanceId: workflowInstanceId, workflowTaskId: workflowTaskId);
        }

        /// <summary>
        /// Looks into a bundle and returns a parameter object if the bundle contains valid parameters. The parameters are removed from
        /// a non-empty bundle.
        /// </summary>
        /// <param name="bundle">The bundle to look into.</param>
        /// <returns>The task to open or null if the bundle does not contain valid parameters.</returns>
        public static WorkflowTaskParameters GetAndRemoveFrom(Bundle bundle)
        {
            if (bundle is not { IsEmpty: false })
            {
                return null;
            }

            // The three keys are removed even when GetFrom returned null. This means partial or
            // invalid parameters are also cleared.
            var retval = GetFrom(bundle);
            bundle.Remove("Workflow_Id");
            bundle.Remove("Workflow_Instance_Id");
            bundle.Remove("Workflow_Task_Id");

            return retval;
        }

        /// <summary>
        /// Looks into an intent and returns a parameter object if the intent contains valid parameters. The intent is not modified.
        /// </summary>
        /// <param name="intent">The intent to look into.</param>
        /// <returns>The task to open or null if the intent does not contain valid parameters.</returns>
        public static WorkflowTaskParameters GetFrom(Intent intent)
        {
            return GetFrom(intent?.Extras);
        }

        /// <summary>
        /// Looks into an intent and returns a parameter object if the intent contains valid parameters. The parameters are removed from
        /// the intent's extras.
        /// </summary>
        /// <param name="intent">The intent to look into.</param>
        /// <returns>The task to open or null if the intent does not contain valid parameters.</returns>
        public static WorkflowTaskParameters GetAndRemoveFrom(Intent intent)
        {
            // Extras is a copy: the edited bundle is put back into the intent.
            var extras = intent?.Extras;
            var retval = GetAndRemoveFrom(extras);
            if (extras != null)
            {
                intent.ReplaceExtras(extras);
            }
            return retval;
        }

        /// <summary>
        /// Saves the task parameters to a bundle if they are valid.
        /// </summary>
        /// <param name="bundle">The bundle to add the values to.</param>
        public void SaveTo(Bundle bundle)
        {
            // Invalid parameters write nothing at all. This covers a task id given without an
            // instance id.
            if (bundle is null || !IsValid)
            {
                return;
            }

            if (!IsWorkflowIdSpecified)
            {
                return;
            }

            bundle.PutString("Workflow_Id", workflowId);

            // The keys are written in dependency order. The instance id is written only after the
            // workflow id, and the task id only after the instance id.
            if (!IsWorkflowInstanceIdSpecified)
            {
                return;
            }

            bundle.PutString("Workflow_Instance_Id", workflowInstanceId);

            if(IsWorkflowTaskIdSpecified)
            {
                bundle.PutString("Workflow_Task_Id", workflowTaskId);
            }
        }

        /// <summary>
        /// Saves the task parameters to an intent if they are valid.
        /// </summary>
        /// <param name="intent">The intent to add the values to.</param>
        public void SaveTo(Intent intent)
        {
            // A fresh bundle is used when the intent has no extras. ReplaceExtras then attaches
            // the edited bundle back to the intent.
            var extras = intent.Extras ?? new Bundle();
            this.SaveTo(extras);
            intent.ReplaceExtras(extras);
        }

        /// <summary>
        /// True if the <see cref="workflowId"/> is given.
        /// </summary>
        public bool IsWorkflowIdSpecified
        {
            get
            {
                return !string.IsNullOrEmpty(workflowId);
            }
        }

        /// <summary>
        /// True if the <see cref="workflowInstanceId"/> is given.
        /// </summary>
        public bool IsWorkflowInstanceIdSpecified
        {
            get
            {
                return !string.IsNullOrEmpty(workflowInstanceId);
            }
        }

        /// <summary>
        /// True if the <see cref="workflowTaskId"/> is given.
        /// </summary>
        public bool IsWorkflowTaskIdSpecified
        {
            get
            {
                return !string.IsNullOrEmpty(workflowTaskId);
            }
        }

        /// <summary>
        /// True if the <see cref="workflowId"/> is given, and the <see cref="workflowInstanceId"/> is also given whenever the <see cref="workflowTaskId"/> is.
        /// </summary>
        public bool IsValid
        {
            get
            {
                // A task id requires an instance id. An instance id on its own is allowed.
                return IsWorkflowIdSpecified && (IsWorkflowInstanceIdSpecified || !IsWorkflowTaskIdSpecified);
            }
        }
    }
}
