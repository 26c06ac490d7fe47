// Stands in for the dialog objects of the server client library: dialog infos, dialogs with their
// fields, queries, dialog expressions with conditions and sort orders, counts and select lists.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DocuWare.Services.Http;
using DocuWare.Services.Http.Client;

namespace DocuWare.Platform.ServerClient
{
    /// <summary>
    /// Plain data classes stand in for the library's dialog lists, dialogs with their fields,
    /// queries, search expressions and sort orders, counts, and select-list requests and results.
    /// Objects that can follow a relation carry an internal Conn field and, where needed, a
    /// DialogId that is set from outside. Each relation method passes Rel.Run that Conn and a
    /// lambda that calls one operation with the object's own ids. Those fields must therefore be
    /// filled in before any relation method is called.
    /// </summary>
    public class DialogInfos
    {
        public List<DialogInfo> Dialog { get; set; } = new List<DialogInfo>();
    }

    public class DialogInfo
    {
        internal ServiceConnection Conn;

        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string Color { get; set; }

        public bool IsDefault { get; set; }

        public bool IsForMobile { get; set; }

        public DialogTypes Type { get; set; }

        public string AssignedDialogId { get; set; }

        public string FileCabinetId { get; set; }

        /// <summary>
        /// Unlike the library client, which passes the cancellationToken on to the HTTP request,
        /// this stub never uses it. The same holds for every relation method in these stub files.
        /// </summary>
        public Task<DeserializedHttpResponse<Dialog>> GetDialogFromSelfRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetDialog(Id));
        }
    }

    public class Dialog : DialogInfo
    {
        public List<DialogField> Fields { get; set; } = new List<DialogField>();

        public DialogQuery Query { get; set; }

        public DialogProperties Properties { get; set; }

        public Task<DeserializedHttpResponse<CountResult>> GetCountResultFromCountRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.Count(Id));
        }

        public Task<DeserializedHttpResponse<DocumentsQueryResult>> PostToTransferRelationForDocumentsQueryResultAsync(DocumentsTransferInfo transferInfo)
        {
            return Rel.Run(Conn, s => s.Transfer(Id, transferInfo));
        }
    }

    public class DialogQuery
    {
        internal ServiceConnection Conn;
        internal string DialogId;

        public List<SortedField> SortOrder { get; set; } = new List<SortedField>();

        public Task<DeserializedHttpResponse<DocumentsQueryResult>> PostToDialogExpressionRelationForDocumentsQueryResultAsync(CancellationToken cancellationToken, DialogExpression expression)
        {
            return Rel.Run(Conn, s => s.Search(DialogId, expression));
        }
    }

    public class DialogProperties
    {
    }

    public class DialogPropertiesTaskList : DialogProperties
    {
        public DialogExpression Conditions { get; set; }
    }

    public class DialogExpression
    {
        public int Count { get; set; }

        public int Start { get; set; }

        public List<SortedField> SortOrder { get; set; }

        public DialogExpressionOperation Operation { get; set; }

        public List<DialogExpressionCondition> Condition { get; set; } = new List<DialogExpressionCondition>();

        public string CompleteCondition { get; set; }

        public bool CompleteConditionInInvariantCulture { get; set; }
    }

    public class DialogExpressionCondition
    {
        public string DBName { get; set; }

        public List<string> Value { get; set; } = new List<string>();

        /// <summary>One value, or a from/to range where null or "" is an open bound.</summary>
        public static DialogExpressionCondition Create(string dbName, params string[] values)
        {
            return new DialogExpressionCondition { DBName = dbName, Value = new List<string>(values ?? new string[] { null }) };
        }
    }

    public class SortedField
    {
        public string Field { get; set; }

        public SortDirection Direction { get; set; }

        public static SortedField Create(string field, SortDirection direction)
        {
            return new SortedField { Field = field, Direction = direction };
        }
    }

    public class CountResult
    {
        public List<CountGroup> Group { get; set; } = new List<CountGroup>();
    }

    public class CountGroup
    {
        public int Count { get; set; }
    }

    public class DialogField
    {
        internal ServiceConnection Conn;
        internal string DialogId;

        public string DBFieldName { get; set; }

        public string SequenceId { get; set; }

        public string DlgLabel { get; set; }

        public string Mask { get; set; }

        public string MaskErrorText { get; set; }

        public string SampleEditText { get; set; }

        public string SimpleSelectListRelationLink { get; set; }

        public bool Locked { get; set; }

        public bool ReadOnly { get; set; }

        public bool NotEmpty { get; set; }

        public bool Visible { get; set; }

        public bool SelectListsAssigned { get; set; }

        public bool UsedAsDocumentName { get; set; }

        public bool AllowFiltering { get; set; }

        public bool SelectListOnly { get; set; }

        public bool AssignedInternalSelectList { get; set; }

        public int Precision { get; set; }

        public int Length { get; set; }

        public DWFieldType DWFieldType { get; set; }

        public SelectListType SelectListType { get; set; }

        public List<DocumentIndexFieldValue> PrefillValue { get; set; } = new List<DocumentIndexFieldValue>();

        public List<DynamicValueType> DynamicPrefillValue { get; set; } = new List<DynamicValueType>();

        public Task<DeserializedHttpResponse<SelectListResult>> PostToSimpleSelectListRelationForSelectListResultAsync(CancellationToken cancellationToken, SelectListExpression expression)
        {
            return Rel.Run(Conn, s => s.DialogSelectList(DialogId, DBFieldName, expression));
        }

        public Task<DeserializedHttpResponse<SelectListResult>> GetSelectListResultFromSimpleSelectListRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.DialogSelectList(DialogId, DBFieldName, null));
        }
    }

    public class SelectListExpression
    {
        public DialogExpression DialogExpression { get; set; }

        public bool Typed { get; set; }

        public bool ExcludeExternal { get; set; }

        public int Limit { get; set; }

        public int Count { get; set; }

        public int Start { get; set; }

        public string ValuePrefix { get; set; }
    }

    public class SelectListResult
    {
        public List<DocumentIndexFieldValue> TypedValue { get; set; } = new List<DocumentIndexFieldValue>();

        public List<string> Value { get; set; } = new List<string>();
    }
}
