// Stands in for the workflow members of the server client library for servers below 7.0
// (the *.Platform.Bpw.Schemas namespace). They serve the same workflows and requests as the
// 7.x members (Workflows.cs), so a data file naming an older server version runs that branch.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DocuWare.Platform.ServerClient;
using DocuWare.Services.Http;
using SC = DocuWare.Platform.ServerClient;

namespace DocuWare.Platform.Bpw.Schemas
{
    /// <summary>
    /// Stub workflow types that issue no HTTP request themselves: each request method passes the
    /// object's internal Conn and a lambda to Rel.Run, and the lambda calls a method on Rel.Run's
    /// argument with ids copied from the object's own fields (Id, WorkflowId, TaskId,
    /// SelectListGuid). Every cancellation token is ignored here, unlike the real client, which
    /// hands it to its HTTP call.
    /// </summary>
    public class BpwService
    {
        internal ServiceConnection Conn;

        public Task<DeserializedHttpResponse<UserWorkflows>> GetUserWorkflowsFromCommonUserRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => new UserWorkflows { Conn = Conn });
        }

        public Task<DeserializedHttpResponse<SimpleTasksData>> GetSimpleTasksDataFromSimpleTasksRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetSimpleTasksData());
        }
    }

    public class UserWorkflows
    {
        internal ServiceConnection Conn;

        public Task<DeserializedHttpResponse<Workflows>> GetWorkflowsFromWorkflowListRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetBpwWorkflows());
        }
    }

    public class Workflows
    {
        public List<Workflow> Workflow { get; set; } = new List<Workflow>();
    }

    public class Workflow : IRelationsWithProxy
    {
        internal ServiceConnection Conn;

        public string Id { get; set; }

        public string Name { get; set; }

        public string FileCabinetId { get; set; }

        public int TasksCount { get; set; }

        public DateTime AccessDateTime { get; set; }

        public Task<DeserializedHttpResponse<Tasks>> PostToTasksRelationForTasksAsync(CancellationToken cancellationToken, TaskQuery query)
        {
            return Rel.Run(Conn, s => s.GetBpwTasks(Id, query));
        }
    }

    public class SimpleTasksData : IRelationsWithProxy
    {
        internal ServiceConnection Conn;

        public int Count { get; set; }

        public DateTime AccessDateTime { get; set; }

        public Task<DeserializedHttpResponse<SimpleTaskListItems>> PostToTasksRelationForSimpleTaskListItemsAsync(CancellationToken cancellationToken, TaskQuery query)
        {
            return Rel.Run(Conn, s => s.GetSimpleTasks(query));
        }
    }

    public class TaskQuery
    {
        public int Start { get; set; }

        public int Count { get; set; }

        public List<SortedField> SortOrder { get; set; } = new List<SortedField>();
    }

    public class Tasks
    {
        public List<Task> Task { get; set; } = new List<Task>();

        public ColumnDefinitions ColumnDefinitions { get; set; }
    }

    public class Task
    {
        internal ServiceConnection Conn;
        internal string WorkflowId;

        public string Id { get; set; }

        public string InstanceId { get; set; }

        public bool IsRead { get; set; }

        public List<ColumnValue> ColumnsValue { get; set; } = new List<ColumnValue>();

        /// <summary>
        /// The StringParameter is ignored in this stub, and only WorkflowId and Id are forwarded;
        /// the real client posts the parameter as the request body.
        /// </summary>
        public Task<DeserializedHttpResponse<BpwDocument>> PostToDocumentRightsRelationForBpwDocumentAsync(CancellationToken cancellationToken, StringParameter parameter)
        {
            return Rel.Run(Conn, s => s.GetBpwDocument(WorkflowId, Id));
        }

        public Task<DeserializedHttpResponse<CompositeData>> GetCompositeDataFromCompositeDataRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetCompositeData(WorkflowId, Id));
        }

        public Task<DeserializedHttpResponse<DecisionStamps>> GetDecisionStampsFromDecisionStampRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetBpwDecisionStamps(WorkflowId, Id));
        }

        /// <summary>
        /// Only IsLock is forwarded and IsExtendLock is dropped, unlike the real client, which
        /// posts the whole LockParameter.
        /// </summary>
        public Task<DeserializedHttpResponse<string>> PostToLockRelationForStringAsync(CancellationToken cancellationToken, LockParameter parameter)
        {
            return Rel.Run(Conn, s => s.BpwLock(WorkflowId, Id, parameter.IsLock));
        }
    }

    public class ColumnValue
    {
        public string PropertyName { get; set; }

        public DocumentIndexFieldValue Value { get; set; }
    }

    public class BpwDocument
    {
        public int DocId { get; set; }
    }

    public class StringParameter
    {
        public string Parameter { get; set; }
    }

    public class CompositeData
    {
        public SC.ActivityType ActivityType { get; set; }

        public List<Decision> Decisions { get; set; } = new List<Decision>();

        public CompositeStampsSettings StampsSettings { get; set; }
    }

    public class CompositeStampsSettings
    {
        public bool SetStampAuto { get; set; }
    }

    public class DecisionStamps
    {
        public List<DecisionStampItem> Items { get; set; } = new List<DecisionStampItem>();

        public DecisionStampsSettings StampsSettings { get; set; }
    }

    public class DecisionStampItem
    {
        public string Id { get; set; }
    }

    public class DecisionStampsSettings
    {
        public string UseUserName { get; set; }

        public bool UseStampDate { get; set; }

        public bool UseStampTime { get; set; }

        public string UseWfStepName { get; set; }

        public bool UseDecisionName { get; set; }

        public bool UseFrame { get; set; }

        public bool EnableSimpleSignature { get; set; }

        public FontInfo InfoFontFamily { get; set; }

        public FontInfo StampFont { get; set; }
    }

    public class FontInfo
    {
        public string fontName { get; set; }

        public int fontSize { get; set; }

        public string fontWeight { get; set; }

        public string fontStyle { get; set; }

        public string textDecoration { get; set; }
    }

    public class LockParameter
    {
        public bool IsExtendLock { get; set; }

        public bool IsLock { get; set; }
    }

    public class Decision
    {
        internal ServiceConnection Conn;
        internal string WorkflowId;
        internal string TaskId;

        public string Id { get; set; }

        public string DecisionLabel { get; set; }

        public string StampColor { get; set; }

        public string Description { get; set; }

        public List<Field> FormField { get; set; } = new List<Field>();

        public Task<DeserializedHttpResponse<string>> PostToConfirmRelationForStringAsync(CancellationToken cancellationToken, DecisionData data)
        {
            return Rel.Run(Conn, s => s.ConfirmBpwDecision(WorkflowId, TaskId, Id, data));
        }
    }

    public class DecisionData
    {
        public List<Field> Fields { get; set; } = new List<Field>();
    }

    public class Field
    {
        internal ServiceConnection Conn;

        public string Id { get; set; }

        public string Label { get; set; }

        public string FilterGuid { get; set; }

        public string VariableName { get; set; }

        public string SelectListGuid { get; set; }

        public int AdditionalParameter { get; set; }

        public BpwDataType DataType { get; set; }

        public bool IsMultiselect { get; set; }

        public bool IsMandatory { get; set; }

        public bool IsSelectListOnly { get; set; }

        public DocumentIndexFieldValue Value { get; set; }

        public List<BpwSelectListItem> MultiValue { get; set; } = new List<BpwSelectListItem>();

        public Task<DeserializedHttpResponse<BpwSelectList>> PostToSelectListRelationForBpwSelectListAsync(CancellationToken cancellationToken, SelectListExpression expression)
        {
            return Rel.Run(Conn, s => s.GetBpwSelectList(SelectListGuid, expression));
        }
    }

    public enum BpwDataType
    {
        Text = 0,
        Integer = 1,
        Decimal = 2,
        Date = 3,
        DateTime = 4
    }

    public class BpwSelectList
    {
        public List<BpwSelectListItem> Items { get; set; } = new List<BpwSelectListItem>();
    }

    public class BpwSelectListItem
    {
        public DocumentIndexFieldValue Name { get; set; }

        public string Id { get; set; }
    }

    public class DecisionFormFieldValue : FormFieldValue
    {
        public string BpwDataType { get; set; }

        public int AdditionalParameter { get; set; }

        public string FilterGuid { get; set; }

        public string VariableName { get; set; }

        public string SelectListGuid { get; set; }

        public bool IsMandatory { get; set; }

        public bool IsMultiSelect { get; set; }

        public bool SelectListOnly { get; set; }
    }

    public class DecisionStampPlacement
    {
        public DWPoint Location { get; set; }

        public string DecisionId { get; set; }

        public string TaskId { get; set; }

        public int Layer { get; set; }

        public bool IsController { get; set; }

        public List<FormFieldValue> Field { get; set; } = new List<FormFieldValue>();
    }

    public class SimpleTaskListItems
    {
        public List<SimpleTaskListItem> SimpleTaskListItem { get; set; } = new List<SimpleTaskListItem>();
    }

    public class BaseSimpeWorkflowleItem
    {
        public string Id { get; set; }
    }

    public class SimpleTaskListItem : BaseSimpeWorkflowleItem
    {
        internal ServiceConnection Conn;

        public bool IsRead { get; set; }

        public string InstanceGuid { get; set; }

        public string Owner { get; set; }

        public string WorkflowName { get; set; }

        public string DocumentName { get; set; }

        public string Description { get; set; }

        public string FcGuid { get; set; }

        public DateTime CreateDate { get; set; }

        public bool SetStampAuto { get; set; }

        public DocumentInformation DocumentInformation { get; set; }

        public List<SimpleTaskDecision> Decisions { get; set; } = new List<SimpleTaskDecision>();

        public Task<DeserializedHttpResponse<SimpleTaskListItem>> GetSimpleTaskListItemFromSelfRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetSimpleTask(Id));
        }

        /// <summary>
        /// DecisionName is dropped, unlike the real client, which posts the whole
        /// ConfirmSimpleTaskData. DecisionId goes through int.Parse, so a null or non-numeric id
        /// such as "abc" throws before Rel.Run is reached.
        /// </summary>
        public Task<DeserializedHttpResponse<string>> PostToConfirmRelationForStringAsync(CancellationToken cancellationToken, ConfirmSimpleTaskData data)
        {
            return Rel.Run(Conn, s => s.ConfirmRequest(Id, int.Parse(data.DecisionId), data.Comment));
        }
    }

    public class DocumentInformation
    {
        public int DocId { get; set; }
    }

    public class SimpleTaskDecision
    {
        public string Id { get; set; }

        public string DecisionLabel { get; set; }
    }

    public class ConfirmSimpleTaskData
    {
        public string DecisionId { get; set; }

        public string DecisionName { get; set; }

        public string Comment { get; set; }
    }

    public class ColumnDefinitions
    {
        public List<Column> Columns { get; set; } = new List<Column>();

        public string OrderByPropertyName { get; set; }

        public SortDirection Order { get; set; }
    }

    public class Column
    {
        public string PropertyName { get; set; }

        public string DisplayLabel { get; set; }

        public string ColumnType { get; set; }

        public int AdditionalParameter { get; set; }
    }
}
