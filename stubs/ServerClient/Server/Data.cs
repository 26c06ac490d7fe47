// Part of the in-process replacement of the document server: the shape of its data file
// (server-data.json) and of its state file in the device folder, which also holds what calls changed.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

// The fields are filled by the JSON reader.
#pragma warning disable CS0649

namespace DocumentServer
{
    internal class ServerData
    {
        public string ServerUrl;
        // A second address of the same server, the one whose sign-in goes through the identity service.
        public string SsoServerUrl;
        public string IdentityServiceUrl;
        public string Version = "7.4.2";
        // In the state file: the data file it started from (Convert.ToHexString of its SHA-256).
        public string StartedFrom;
        public List<OrgData> Organizations = new List<OrgData>();
    }

    internal class OrgData
    {
        public string Id;
        public string Name;
        public bool WorkflowLicense = true;
        public List<UserData> Users = new List<UserData>();
        public List<GroupData> Groups = new List<GroupData>();
        public List<string> Roles = new List<string>();
        public List<ListData> SubstitutionLists = new List<ListData>();
        public List<ListData> SelectLists = new List<ListData>();
        public List<CabinetData> FileCabinets = new List<CabinetData>();
        public List<DialogData> Dialogs = new List<DialogData>();
        public List<WorkflowData> Workflows = new List<WorkflowData>();
        public List<RequestData> Requests = new List<RequestData>();
    }

    internal class UserData
    {
        public string Name;
        public string LongName;
        public string Email;
        public string Password;
        public int License;
        public List<string> Tokens = new List<string>();
    }

    internal class GroupData
    {
        public string Id;
        public string Name;
        public List<string> Users = new List<string>();
    }

    internal class ListData
    {
        public string Guid;
        public string Name;
        public List<string> Values = new List<string>();
    }

    internal class FieldDef
    {
        public string DBName;
        public string Label;
        public string Type = "Text";
        public int Length = 50;
        public int Precision;
    }

    internal class CabinetData
    {
        public string Id;
        public string Name;
        public string Color;
        public bool IsBasket;
        public bool Default;
        public bool Usable = true;
        public List<int> Rights = new List<int>();
        public string AssignedCabinetId;
        public string IntellixDialogId;
        public List<FieldDef> Fields = new List<FieldDef>();
        public Dictionary<string, long> Sequences = new Dictionary<string, long>();
        public List<DocData> Documents = new List<DocData>();
        public List<StampData> Stamps = new List<StampData>();
    }

    internal class DocData
    {
        public int Id;
        public string Title;
        public Dictionary<string, JToken> Fields = new Dictionary<string, JToken>();
        public bool IsDBRecord;
        public bool IsEmail;
        public bool HasAppendedDocuments;
        public string IntellixTrust = "None";
        public List<SectionData> Sections = new List<SectionData>();
        public List<SuggestionData> Suggestions = new List<SuggestionData>();

        // runtime state (the state file keeps the values in Fields)
        [Newtonsoft.Json.JsonIgnore] public Dictionary<string, object> Values = new Dictionary<string, object>();
        [Newtonsoft.Json.JsonIgnore] public string LockedBy;
        [Newtonsoft.Json.JsonIgnore] public DateTime LockedUntil;
    }

    internal class SectionData
    {
        public string Id;
        public int Pages = 1;
        public string Text;
        public List<string> SignatureStatus = new List<string> { "Annotation", "Stamp" };

        // changed by calls: the uploaded bytes (null: generated) and the marks placed on each page
        public byte[] Content;
        public string ContentName;
        public Dictionary<int, List<PageMark>> Marks = new Dictionary<int, List<PageMark>>();
    }

    internal class PageMark
    {
        public string StampId;
        public string Color;
        public double X;
        public double Y;
        public string Text;
    }

    internal class SuggestionData
    {
        public string DBName;
        public string Name;
        public string Confidence = "Valid";
        public List<JToken> Values = new List<JToken>();
    }

    internal class StampData
    {
        public string Id;
        public string Name;
        public string DisplayName;
        public string Color = "#0000ff";
        public string Type = "Text";
        public string Password;
        public string Signature = "None";
        public bool IsHidden;
        public bool CloseAfterStampSet;
        public bool AutomaticallyOpenNextDocument;
        public List<StampFieldData> FormFields = new List<StampFieldData>();
    }

    internal class StampFieldData
    {
        public string Name;
        public string Label;
        public string Type = "Text";
        public int Length = 50;
        public int Precision;
        public bool NotEmpty;
        public List<string> SelectList;
    }

    internal class DialogData
    {
        public string Id;
        public string DisplayName;
        public int Type;
        public string FileCabinetId;
        public string AssignedDialogId;
        public bool IsDefault;
        public bool IsForMobile = true;
        public string Color;
        public List<DialogFieldData> Fields = new List<DialogFieldData>();
        public List<SortData> SortOrder = new List<SortData>();
        public List<ConditionData> Conditions = new List<ConditionData>();
    }

    internal class DialogFieldData
    {
        public string DBName;
        public string Label;
        public bool Visible = true;
        public bool ReadOnly;
        public bool Locked;
        public bool NotEmpty;
        public bool SelectList;
        public string SelectListType = "Internal";
        public bool SelectListOnly;
        public bool AllowFiltering = true;
        public bool UsedAsDocumentName;
        public List<JToken> Prefill = new List<JToken>();
        public string DynamicPrefill;
        public string SequenceId;
        public string Mask;
        public string MaskErrorText;
        public string SampleEditText;
    }

    internal class SortData
    {
        public string Field;
        public string Direction = "Asc";
    }

    internal class ConditionData
    {
        public string DBName;
        public List<string> Value = new List<string>();
    }

    internal class WorkflowData
    {
        public string Id;
        public string Name;
        public string FileCabinetId;
        public DateTime TimeStamp;
        public List<ColumnData> Columns = new List<ColumnData>();
        public List<SortData> Sort = new List<SortData>();
        public List<TaskData> Tasks = new List<TaskData>();
    }

    internal class ColumnData
    {
        public string Id;
        public string Label;
        public string ColumnType = "Text";
        public string ValueType = "Text";
        public int Length = 50;
        public int Precision;
    }

    internal class TaskData
    {
        public string Id;
        public string InstanceId;
        public int DocId;
        public bool IsRead;
        public string ActivityName;
        public bool AllowDecisionStamp = true;
        public Dictionary<string, JToken> Values = new Dictionary<string, JToken>();
        public List<DecisionData> Decisions = new List<DecisionData>();

        // changed by calls
        public bool Done;
        public string Confirmed;
    }

    internal class DecisionData
    {
        public int Id;
        public string Label;
        public string Color = "#008000";
        public string Description;
        public List<FormFieldData> FormFields = new List<FormFieldData>();
    }

    internal class FormFieldData
    {
        public int Id;
        public string Label;
        public string Type = "Text";
        public string SelectListGuid;
        public bool Mandatory;
    }

    internal class RequestData
    {
        public string Id;
        public string InstanceId;
        public int DocId;
        public string FcGuid;
        public DateTime CreateDate;
        public string Owner;
        public string WorkflowId;
        public string WorkflowName;
        public string DocumentName;
        public string Description;
        public bool IsRead;
        public List<RequestDecisionData> Decisions = new List<RequestDecisionData>();

        public bool Done;
        public string Confirmed;
    }

    internal class RequestDecisionData
    {
        public int Id;
        public string Label;
    }
}
