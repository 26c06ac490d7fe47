// Stands in for the workflow objects of the server client library (servers 7.0 and later):
// workflows with their columns and tasks, decisions with form fields and confirmation,
// the requests ("my tasks") and their decisions.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DocuWare.Services.Http;

namespace DocuWare.Platform.ServerClient
{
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

        public int TaskCount { get; set; }

        public DateTime TimeStamp { get; set; }

        public ColumnsDefinition ColumnDefinition { get; set; }

        /// <summary>
        /// The cancellation token is never used here or in the other relation methods of this stub,
        /// while the library passes it on to the HTTP request it sends.
        /// </summary>
        public Task<DeserializedHttpResponse<Workflow>> GetWorkflowFromSelfRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetWorkflow(Id));
        }

        public Task<DeserializedHttpResponse<WorkflowTasks>> PostToTasksRelationForWorkflowTasksAsync(CancellationToken cancellationToken, TasksQuery query)
        {
            return Rel.Run(Conn, s => s.GetWorkflowTasks(Id, query.Start, query.Count, query.SortOrder));
        }
    }

    public class WorkflowRequests : IRelationsWithProxy
    {
        internal ServiceConnection Conn;

        public Task<DeserializedHttpResponse<WorkflowTasksCount>> GetWorkflowTasksCountFromMyTasksCountRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetRequestCount());
        }

        public Task<DeserializedHttpResponse<RequestTasks>> PostToMyTasksRelationForRequestTasksAsync(CancellationToken cancellationToken, TasksQuery query)
        {
            return Rel.Run(Conn, s => s.GetRequestTasks(query.Start, query.Count));
        }
    }

    public class WorkflowTasksCount
    {
        public int Count { get; set; }
    }

    public class TasksQuery
    {
        public int Start { get; set; }

        public int Count { get; set; }

        public List<ColumnSortOrder> SortOrder { get; set; } = new List<ColumnSortOrder>();
    }

    public class ColumnSortOrder
    {
        public string ColumnId { get; set; }

        public SortDirection Direction { get; set; }
    }

    public class WorkflowTasks
    {
        internal ServiceConnection Conn;
        internal string WorkflowId;
        internal int NextStart;
        internal int PageSize;
        internal List<ColumnSortOrder> Sort;

        public List<WorkflowTask> Task { get; set; } = new List<WorkflowTask>();

        public string NextRelationLink { get; set; }

        public Task<DeserializedHttpResponse<WorkflowTasks>> GetWorkflowTasksFromNextRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.NextWorkflowTasks(this));
        }
    }

    public class WorkflowTask
    {
        public string Id { get; set; }

        public string InstanceId { get; set; }

        public bool IsRead { get; set; }

        public int DocId { get; set; }

        public ActivityType ActivityType { get; set; }

        public List<TaskColumnValue> ColumnValues { get; set; } = new List<TaskColumnValue>();

        public bool AllowDecisionStamp { get; set; }

        public List<Decision> Decisions { get; set; } = new List<Decision>();

        public TaskOperations TaskOperations { get; set; }
    }

    public class TaskColumnValue
    {
        public string Id { get; set; }

        public TaskColumnItem Value { get; set; }
    }

    public class TaskColumnItem
    {
        public ItemChoiceType1 ItemElementName { get; set; }

        public object Item { get; set; }
    }

    public class TaskOperations
    {
        public BaseTaskOperations BaseTaskOperations { get; set; }
    }

    public class BaseTaskOperations
    {
        internal ServiceConnection Conn;
        internal string WorkflowId;
        internal string TaskId;

        public string StampSettingsRelationLink { get; set; }

        public Task<DeserializedHttpResponse<DecisionsStampSettings>> GetDecisionsStampSettingsFromStampSettingsRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetStampSettings(WorkflowId, TaskId));
        }

        public Task<DeserializedHttpResponse<WorkflowTask>> GetWorkflowTaskFromSelfRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetWorkflowTask(WorkflowId, TaskId));
        }
    }

    public class DecisionsStampSettings
    {
        public string ActivityName { get; set; }

        public StampsSettings StampsSettings { get; set; }
    }

    public class StampsSettings
    {
        public bool UseUserName { get; set; }

        public bool UseDate { get; set; }

        public bool UseTime { get; set; }

        public bool UseActivityName { get; set; }

        public bool UseDecisionName { get; set; }

        public bool UseFrame { get; set; }

        public bool IsSignature { get; set; }

        public Font InfoFontFamily { get; set; }

        public Font StampFont { get; set; }
    }

    public class Font
    {
        public string FontName { get; set; }

        public int FontSize { get; set; }

        public int Spacing { get; set; }

        public bool Bold { get; set; }

        public bool Italic { get; set; }

        public bool StrikeThrough { get; set; }

        public bool Underlined { get; set; }
    }

    public class Decision
    {
        public int Id { get; set; }

        public string Label { get; set; }

        public string Color { get; set; }

        public string Description { get; set; }

        public List<TaskFormField> TaskFormField { get; set; } = new List<TaskFormField>();

        public DecisionOperations DecisionOperations { get; set; }
    }

    public class DecisionOperations
    {
        public BaseDecisionOperations BaseDecisionOperations { get; set; }

        public ExtendedDecisionOperations ExtendedDecisionOperations { get; set; }
    }

    public class BaseDecisionOperations
    {
        internal ServiceConnection Conn;
        internal string WorkflowId;
        internal string TaskId;
        internal int DecisionId;

        public Task<DeserializedHttpResponse<Decision>> GetDecisionFromSelfRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetDecision(WorkflowId, TaskId, DecisionId));
        }
    }

    public class ExtendedDecisionOperations
    {
        internal ServiceConnection Conn;
        internal string WorkflowId;
        internal string TaskId;
        internal int DecisionId;

        public string StampBestPositionRelationLink { get; set; }

        public Task<DeserializedHttpResponse<string>> PostToConfirmRelationForStringAsync(CancellationToken cancellationToken, ConfirmedData data)
        {
            return Rel.Run(Conn, s => s.ConfirmDecision(WorkflowId, TaskId, DecisionId, data));
        }

        public Task<DeserializedHttpResponse<DWPoint>> PostToStampBestPositionRelationForDWPointAsync(CancellationToken cancellationToken, StampPositionData data)
        {
            // The data is ignored and the point is always (100, 100); the library's method posts
            // the data to the server's stamp best-position relation and returns the position the
            // server computes.
            return Rel.Run(Conn, s => new DWPoint { X = 100, Y = 100 });
        }
    }

    public class TaskFormField
    {
        public FormFieldBase Item { get; set; }
    }

    public class FormFieldBase
    {
        public string Id { get; set; }

        public string Label { get; set; }

        public FormTypeEnum FormFieldType { get; set; }
    }

    public class CommonFormField : FormFieldBase
    {
        public string SelectListGuid { get; set; }
    }

    public class ConfirmedData
    {
        public List<ConfirmedField> ConfirmedFields { get; set; } = new List<ConfirmedField>();
    }

    public class ConfirmedField
    {
        public int Id { get; set; }

        public bool IdSpecified { get; set; }

        public WFFormFieldValue Value { get; set; }
    }

    public class WFFormFieldValue
    {
        public ItemChoiceType ItemElementName { get; set; }

        public object Item { get; set; }
    }

    public class StampPositionData
    {
        public List<ConfirmedField> ConfirmedFields { get; set; } = new List<ConfirmedField>();

        public string SectionId { get; set; }

        public int Page { get; set; }
    }

    public class RequestTasks
    {
        public List<RequestTask> Task { get; set; } = new List<RequestTask>();
    }

    public class RequestTask
    {
        internal ServiceConnection Conn;

        public string Id { get; set; }

        public string FcGuid { get; set; }

        public string WorkflowId { get; set; }

        public string Owner { get; set; }

        public string WorkflowName { get; set; }

        public string DocumentName { get; set; }

        public string Description { get; set; }

        public int DocId { get; set; }

        public bool IsRead { get; set; }

        public DateTime CreateDate { get; set; }

        public List<RequestDecision> Decisions { get; set; } = new List<RequestDecision>();

        public Task<DeserializedHttpResponse<RequestTask>> GetRequestTaskFromSelfRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetRequestTask(Id));
        }
    }

    public class RequestDecision
    {
        internal ServiceConnection Conn;
        internal string TaskId;

        public string Id { get; set; }

        public string Label { get; set; }

        public Task<DeserializedHttpResponse<string>> PostToConfirmRelationForStringAsync(CancellationToken cancellationToken, RequestConfirmedData data)
        {
            return Rel.Run(Conn, s => s.ConfirmRequest(TaskId, data.DecisionId, data.Comment));
        }
    }

    public class RequestConfirmedData
    {
        public int DecisionId { get; set; }

        public string Comment { get; set; }
    }

    public class ColumnsDefinition
    {
        public List<Column> Column { get; set; } = new List<Column>();

        public List<ColumnSortOrder> Sort { get; set; } = new List<ColumnSortOrder>();
    }

    public class Column
    {
        public string Id { get; set; }

        public string Label { get; set; }

        public ColumnTypeEnum ColumnType { get; set; }

        public ColumnValueTypeEnum ColumnValueType { get; set; }

        public ColumnOptions ColumnOptions { get; set; }
    }

    public class ColumnOptions
    {
        public object Item { get; set; }
    }

    public class TextColumn
    {
        public int Length { get; set; }
    }

    public class NumberColumn
    {
        public int Precision { get; set; }
    }
}
