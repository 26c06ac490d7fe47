/*
 * Stores one workflow request task as a Realm object, linked to its file cabinet, with a nullable
 * start time and text fields.
 */
using Realms;
using System;

namespace Mobile4.PlatformWrappers
{
    [Preserve(AllMembers = true)]
    public class WorkflowRequestTaskWrapper: RealmObject
    {
        /// <summary>
        /// Field identifiers for the task's columns; as constants they are not persisted by Realm.
        /// </summary>
        public const string RequestTaskFieldDocumentId = "WF_DOCUMENTNAME";
        public const string RequestTaskFieldSubjectId = "WF_TASKNAME";
        public const string RequestTaskFieldStartedId = "WF_STARTED";
        public const string RequestTaskFieldAssignedById = "WF_ASSIGEDBY";

        /// <summary>
        /// A link to another Realm object rather than a copied value.
        /// </summary>
        public FileCabinetWrapper FileCabinet { get; set; }

        public DateTimeOffset? Started { get; set; }

        public string AssignedBy { get; set; }

        public string Subject { get; set; }

        public string DocumentName { get; set; }

        public string Description { get; set; }
    }
}
