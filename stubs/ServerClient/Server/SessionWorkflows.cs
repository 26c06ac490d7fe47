// Part of the in-process replacement of the document server: workflows - tasks with their columns
// and decisions, confirming a decision (the task is then gone and the counts drop), the requests
// ("my tasks"), and the same workflows through the older servers' members (Bpw.Schemas).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DocuWare.Platform.ServerClient;
using Newtonsoft.Json.Linq;
using Bpw = DocuWare.Platform.Bpw.Schemas;

namespace DocumentServer
{
    internal partial class Session
    {
        /// <summary>
        /// Lookups first check the organization's workflow licence. Tasks and requests stay open
        /// until a decision confirms them: mandatory form fields are checked, the entry is marked
        /// done with the decision's label, and the change is saved. A done entry then fails lookups
        /// and drops out of counts and lists. Task lists are sorted by the requested columns, or
        /// else by the workflow's own sort, with the task id deciding ties. They are then paged, 20
        /// per page by default, and the older members' queries count their start from 1.
        /// </summary>
        private void CheckWorkflowLicense()
        {
            if (!Org.WorkflowLicense)
            {
                throw Errors.NotFound(0, "The organization has no workflow licence.");
            }
        }

        private WorkflowData WorkflowData(string id)
        {
            CheckWorkflowLicense();
            return Org.Workflows.FirstOrDefault(w => w.Id == id) ?? throw Errors.NotFound(Codes.WorkflowHidden, "The workflow " + id + " is not available.");
        }

        private TaskData TaskData(WorkflowData workflow, string taskId)
        {
            TaskData task = workflow.Tasks.FirstOrDefault(t => t.Id == taskId);
            if (task == null || task.Done)
            {
                throw Errors.NotFound(Codes.TaskNotFound, "The task " + taskId + " no longer exists (it may have been confirmed by another user).");
            }
            return task;
        }

        private static List<TaskData> OpenTasks(WorkflowData workflow)
        {
            return workflow.Tasks.Where(t => !t.Done).ToList();
        }

        // ---- 7.x workflows ----

        private Workflow MakeWorkflow(WorkflowData w, bool withColumns)
        {
            Workflow workflow = new Workflow
            {
                Conn = Conn,
                Id = w.Id,
                Name = w.Name,
                FileCabinetId = w.FileCabinetId,
                TaskCount = OpenTasks(w).Count,
                TimeStamp = w.TimeStamp
            };
            if (withColumns)
            {
                ColumnsDefinition definition = new ColumnsDefinition();
                foreach (ColumnData c in w.Columns)
                {
                    Column column = new Column
                    {
                        Id = c.Id,
                        Label = c.Label ?? c.Id,
                        ColumnType = c.ColumnType == "DateTime" ? ColumnTypeEnum.DateTime : ColumnTypeEnum.Text,
                        ColumnValueType = Enum.TryParse(c.ValueType, out ColumnValueTypeEnum valueType) ? valueType : ColumnValueTypeEnum.Text
                    };
                    if (column.ColumnValueType == ColumnValueTypeEnum.Number)
                    {
                        column.ColumnOptions = new ColumnOptions { Item = new NumberColumn { Precision = c.Precision } };
                    }
                    else if (column.ColumnValueType == ColumnValueTypeEnum.Text)
                    {
                        column.ColumnOptions = new ColumnOptions { Item = new TextColumn { Length = c.Length } };
                    }
                    definition.Column.Add(column);
                }
                definition.Sort.AddRange(w.Sort.Select(s => new ColumnSortOrder { ColumnId = s.Field, Direction = MakeSort(s).Direction }));
                workflow.ColumnDefinition = definition;
            }
            return workflow;
        }

        public Workflows GetWorkflows()
        {
            CheckWorkflowLicense();
            Workflows result = new Workflows();
            // A workflow is listed while it has open tasks.
            result.Workflow.AddRange(Org.Workflows.Where(w => OpenTasks(w).Count > 0).Select(w => MakeWorkflow(w, false)));
            return result;
        }

        public Workflow GetWorkflow(string id)
        {
            return MakeWorkflow(WorkflowData(id), true);
        }

        private static object ColumnValue(ColumnData column, JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            switch (column.ValueType)
            {
                case "Number":
                    decimal number = Values.ParseDecimal(token.ToString()) ?? 0m;
                    return column.Precision == 0 ? (object)(long)number : number;
                case "Date":
                case "DateTime":
                    return token.Type == JTokenType.Date ? DateTime.SpecifyKind((DateTime)token, DateTimeKind.Utc) : Values.ParseDate(token.ToString());
                default:
                    return token.ToString();
            }
        }

        private static ItemChoiceType1 ColumnItemType(ColumnData column)
        {
            switch (column.ValueType)
            {
                case "Number": return column.Precision == 0 ? ItemChoiceType1.Int : ItemChoiceType1.Decimal;
                case "Date": return ItemChoiceType1.Date;
                case "DateTime": return ItemChoiceType1.DateTime;
                default: return ItemChoiceType1.String;
            }
        }

        private static FormTypeEnum FormType(string type)
        {
            return Enum.TryParse(type, out FormTypeEnum value) ? value : FormTypeEnum.Text;
        }

        private Decision MakeDecision(WorkflowData w, TaskData t, DecisionData d, bool full)
        {
            Decision decision = new Decision
            {
                Id = d.Id,
                Label = d.Label,
                Color = d.Color,
                Description = d.Description,
                DecisionOperations = new DecisionOperations
                {
                    BaseDecisionOperations = new BaseDecisionOperations { Conn = Conn, WorkflowId = w.Id, TaskId = t.Id, DecisionId = d.Id }
                }
            };
            if (full)
            {
                decision.DecisionOperations.ExtendedDecisionOperations = new ExtendedDecisionOperations
                {
                    Conn = Conn,
                    WorkflowId = w.Id,
                    TaskId = t.Id,
                    DecisionId = d.Id,
                    StampBestPositionRelationLink = t.AllowDecisionStamp ? "Workflows/" + w.Id + "/Tasks/" + t.Id + "/Decisions/" + d.Id + "/StampBestPosition" : null
                };
                foreach (FormFieldData f in d.FormFields)
                {
                    decision.TaskFormField.Add(new TaskFormField
                    {
                        Item = new CommonFormField { Id = f.Id.ToString(CultureInfo.InvariantCulture), Label = f.Label, FormFieldType = FormType(f.Type), SelectListGuid = f.SelectListGuid }
                    });
                }
            }
            return decision;
        }

        private WorkflowTask MakeTask(WorkflowData w, TaskData t, bool full)
        {
            WorkflowTask task = new WorkflowTask
            {
                Id = t.Id,
                InstanceId = t.InstanceId,
                IsRead = t.IsRead,
                DocId = t.DocId,
                ActivityType = ActivityType.Task,
                AllowDecisionStamp = t.AllowDecisionStamp,
                TaskOperations = new TaskOperations
                {
                    BaseTaskOperations = new BaseTaskOperations
                    {
                        Conn = Conn,
                        WorkflowId = w.Id,
                        TaskId = t.Id,
                        StampSettingsRelationLink = t.AllowDecisionStamp ? "Workflows/" + w.Id + "/Tasks/" + t.Id + "/StampSettings" : null
                    }
                }
            };
            foreach (ColumnData column in w.Columns)
            {
                t.Values.TryGetValue(column.Id, out JToken token);
                task.ColumnValues.Add(new TaskColumnValue { Id = column.Id, Value = new TaskColumnItem { ItemElementName = ColumnItemType(column), Item = ColumnValue(column, token) } });
            }
            task.Decisions.AddRange(t.Decisions.Select(d => MakeDecision(w, t, d, full)));
            return task;
        }

        private List<TaskData> SortTasks(WorkflowData w, List<ColumnSortOrder> sort)
        {
            List<TaskData> tasks = OpenTasks(w);
            List<ColumnSortOrder> keys = sort != null && sort.Count > 0 ? sort : w.Sort.Select(s => new ColumnSortOrder { ColumnId = s.Field, Direction = MakeSort(s).Direction }).ToList();
            tasks.Sort((a, b) =>
            {
                foreach (ColumnSortOrder key in keys)
                {
                    ColumnData column = w.Columns.FirstOrDefault(c => c.Id == key.ColumnId);
                    if (column == null)
                    {
                        continue;
                    }
                    a.Values.TryGetValue(column.Id, out JToken ta);
                    b.Values.TryGetValue(column.Id, out JToken tb);
                    int c = Values.Compare(ColumnValue(column, ta), ColumnValue(column, tb));
                    if (c != 0)
                    {
                        return key.Direction == SortDirection.Desc ? -c : c;
                    }
                }
                return string.CompareOrdinal(a.Id, b.Id);
            });
            return tasks;
        }

        public WorkflowTasks GetWorkflowTasks(string workflowId, int start, int count, List<ColumnSortOrder> sort)
        {
            WorkflowData w = WorkflowData(workflowId);
            List<TaskData> tasks = SortTasks(w, sort);
            int size = count > 0 ? count : 20;
            WorkflowTasks result = new WorkflowTasks { Conn = Conn, WorkflowId = w.Id, NextStart = Math.Max(0, start) + size, PageSize = size, Sort = sort };
            result.Task.AddRange(tasks.Skip(Math.Max(0, start)).Take(size).Select(t => MakeTask(w, t, false)));
            result.NextRelationLink = result.NextStart < tasks.Count ? "Workflows/" + w.Id + "/Tasks?start=" + result.NextStart : null;
            return result;
        }

        public WorkflowTasks NextWorkflowTasks(WorkflowTasks previous)
        {
            if (previous.NextRelationLink == null)
            {
                throw Errors.NotFound(Codes.ObjectNotFound, "There are no more tasks.");
            }
            return GetWorkflowTasks(previous.WorkflowId, previous.NextStart, previous.PageSize, previous.Sort);
        }

        public WorkflowTask GetWorkflowTask(string workflowId, string taskId)
        {
            WorkflowData w = WorkflowData(workflowId);
            return MakeTask(w, TaskData(w, taskId), true);
        }

        public DecisionsStampSettings GetStampSettings(string workflowId, string taskId)
        {
            WorkflowData w = WorkflowData(workflowId);
            TaskData t = TaskData(w, taskId);
            return new DecisionsStampSettings
            {
                ActivityName = t.ActivityName ?? w.Name,
                StampsSettings = new StampsSettings
                {
                    UseUserName = true,
                    UseDate = true,
                    UseTime = true,
                    UseActivityName = true,
                    UseDecisionName = true,
                    UseFrame = true,
                    InfoFontFamily = new Font { FontName = "Arial", FontSize = 8 },
                    StampFont = new Font { FontName = "Arial", FontSize = 12, Bold = true }
                }
            };
        }

        public Decision GetDecision(string workflowId, string taskId, int decisionId)
        {
            WorkflowData w = WorkflowData(workflowId);
            TaskData t = TaskData(w, taskId);
            DecisionData d = t.Decisions.FirstOrDefault(x => x.Id == decisionId) ?? throw Errors.NotFound(Codes.DecisionRemoved, "The decision is not available.");
            return MakeDecision(w, t, d, true);
        }

        public string ConfirmDecision(string workflowId, string taskId, int decisionId, ConfirmedData data)
        {
            WorkflowData w = WorkflowData(workflowId);
            TaskData t = TaskData(w, taskId);
            DecisionData d = t.Decisions.FirstOrDefault(x => x.Id == decisionId) ?? throw Errors.NotFound(Codes.DecisionRemoved, "The decision is not available.");
            foreach (FormFieldData field in d.FormFields.Where(f => f.Mandatory))
            {
                ConfirmedField value = data?.ConfirmedFields?.FirstOrDefault(c => c.Id == field.Id);
                if (value?.Value?.Item == null || (value.Value.Item is string s && s.Length == 0))
                {
                    throw Errors.Unprocessable("The field " + (field.Label ?? field.Id.ToString(CultureInfo.InvariantCulture)) + " must be filled in.");
                }
            }
            t.Done = true;
            t.Confirmed = d.Label;
            Server.Save();
            return "Confirmed";
        }

        /// <summary>A decision stamp placed on a page (servers 7.0+) confirms that decision of its task.</summary>
        internal void ConfirmDecisionByStamp(DecisionStampPlacement placement)
        {
            WorkflowData w = WorkflowData(placement.WorkflowId);
            TaskData t = TaskData(w, placement.TaskId);
            DecisionData d = t.Decisions.FirstOrDefault(x => x.Id == placement.DecisionId) ?? throw Errors.NotFound(Codes.DecisionRemoved, "The decision is not available.");
            foreach (FormFieldData field in d.FormFields.Where(f => f.Mandatory))
            {
                object value = placement.Field?.OfType<DecisionFormFieldValue>().FirstOrDefault(v => v.Id == field.Id)?.TypedValue?.Item;
                if (value == null || (value is string s && s.Length == 0))
                {
                    throw Errors.Unprocessable("The field " + (field.Label ?? field.Id.ToString(CultureInfo.InvariantCulture)) + " must be filled in.");
                }
            }
            t.Done = true;
            t.Confirmed = d.Label;
        }

        // ---- requests (my tasks) ----

        private RequestData RequestData(string id)
        {
            RequestData request = Org.Requests.FirstOrDefault(r => r.Id == id);
            if (request == null || request.Done)
            {
                throw Errors.NotFound(Codes.TaskNotFound, "The task " + id + " no longer exists.");
            }
            return request;
        }

        public WorkflowRequests GetWorkflowRequests()
        {
            CheckWorkflowLicense();
            return new WorkflowRequests { Conn = Conn };
        }

        public WorkflowTasksCount GetRequestCount()
        {
            CheckWorkflowLicense();
            return new WorkflowTasksCount { Count = Org.Requests.Count(r => !r.Done) };
        }

        private RequestTask MakeRequest(RequestData r, bool full)
        {
            RequestTask task = new RequestTask
            {
                Conn = Conn,
                Id = r.Id,
                FcGuid = r.FcGuid,
                WorkflowId = r.WorkflowId,
                Owner = r.Owner,
                WorkflowName = r.WorkflowName,
                DocumentName = r.DocumentName,
                Description = r.Description,
                DocId = r.DocId,
                IsRead = r.IsRead,
                CreateDate = r.CreateDate
            };
            if (full)
            {
                task.Decisions.AddRange(r.Decisions.Select(d => new RequestDecision { Conn = Conn, TaskId = r.Id, Id = d.Id.ToString(CultureInfo.InvariantCulture), Label = d.Label }));
            }
            return task;
        }

        public RequestTasks GetRequestTasks(int start, int count)
        {
            CheckWorkflowLicense();
            RequestTasks result = new RequestTasks();
            IEnumerable<RequestData> open = Org.Requests.Where(r => !r.Done).OrderByDescending(r => r.CreateDate).Skip(Math.Max(0, start));
            result.Task.AddRange(open.Take(count > 0 ? count : 20).Select(r => MakeRequest(r, false)));
            return result;
        }

        public RequestTask GetRequestTask(string id)
        {
            CheckWorkflowLicense();
            return MakeRequest(RequestData(id), true);
        }

        public string ConfirmRequest(string id, int decisionId, string comment)
        {
            CheckWorkflowLicense();
            RequestData request = RequestData(id);
            RequestDecisionData decision = request.Decisions.FirstOrDefault(d => d.Id == decisionId) ?? throw Errors.NotFound(Codes.DecisionRemoved, "The decision is not available.");
            request.Done = true;
            request.Confirmed = decision.Label;
            Server.Save();
            return "Confirmed";
        }

        // ---- the older servers' members (Bpw.Schemas) ----

        public Bpw.BpwService GetBpwService()
        {
            CheckWorkflowLicense();
            return new Bpw.BpwService { Conn = Conn };
        }

        public Bpw.Workflows GetBpwWorkflows()
        {
            CheckWorkflowLicense();
            Bpw.Workflows result = new Bpw.Workflows();
            result.Workflow.AddRange(Org.Workflows.Where(w => OpenTasks(w).Count > 0).Select(w => new Bpw.Workflow
            {
                Conn = Conn,
                Id = w.Id,
                Name = w.Name,
                FileCabinetId = w.FileCabinetId,
                TasksCount = OpenTasks(w).Count,
                AccessDateTime = w.TimeStamp
            }));
            return result;
        }

        private static string BpwColumnType(ColumnData column)
        {
            switch (column.ValueType)
            {
                case "Number": return column.Precision == 0 ? "Integer" : "Decimal";
                case "Date": return "Date";
                case "DateTime": return "DateTime";
                default: return "Text";
            }
        }

        private static ItemChoiceType ItemType(ColumnData column)
        {
            switch (ColumnItemType(column))
            {
                case ItemChoiceType1.Int: return ItemChoiceType.Int;
                case ItemChoiceType1.Decimal: return ItemChoiceType.Decimal;
                case ItemChoiceType1.Date: return ItemChoiceType.Date;
                case ItemChoiceType1.DateTime: return ItemChoiceType.DateTime;
                default: return ItemChoiceType.String;
            }
        }

        public Bpw.Tasks GetBpwTasks(string workflowId, Bpw.TaskQuery query)
        {
            WorkflowData w = WorkflowData(workflowId);
            List<ColumnSortOrder> sort = query?.SortOrder?.Where(s => s?.Field != null).Select(s => new ColumnSortOrder { ColumnId = s.Field, Direction = s.Direction }).ToList();
            List<TaskData> tasks = SortTasks(w, sort);
            int start = Math.Max(1, query?.Start ?? 1) - 1;
            int count = query != null && query.Count > 0 ? query.Count : 20;
            Bpw.Tasks result = new Bpw.Tasks
            {
                ColumnDefinitions = new Bpw.ColumnDefinitions
                {
                    OrderByPropertyName = w.Sort.FirstOrDefault()?.Field,
                    Order = w.Sort.Count > 0 ? MakeSort(w.Sort[0]).Direction : SortDirection.Default
                }
            };
            result.ColumnDefinitions.Columns.AddRange(w.Columns.Select(c => new Bpw.Column
            {
                PropertyName = c.Id,
                DisplayLabel = c.Label ?? c.Id,
                ColumnType = BpwColumnType(c),
                AdditionalParameter = c.ValueType == "Number" ? c.Precision : c.Length
            }));
            foreach (TaskData t in tasks.Skip(start).Take(count))
            {
                Bpw.Task task = new Bpw.Task { Conn = Conn, WorkflowId = w.Id, Id = t.Id, InstanceId = t.InstanceId, IsRead = t.IsRead };
                foreach (ColumnData column in w.Columns)
                {
                    t.Values.TryGetValue(column.Id, out JToken token);
                    task.ColumnsValue.Add(new Bpw.ColumnValue { PropertyName = column.Id, Value = new DocumentIndexFieldValue { ItemElementName = ItemType(column), Item = ColumnValue(column, token) } });
                }
                result.Task.Add(task);
            }
            return result;
        }

        public Bpw.BpwDocument GetBpwDocument(string workflowId, string taskId)
        {
            WorkflowData w = WorkflowData(workflowId);
            return new Bpw.BpwDocument { DocId = TaskData(w, taskId).DocId };
        }

        private static Bpw.BpwDataType BpwType(string type)
        {
            switch (type)
            {
                case "Numeric": return Bpw.BpwDataType.Integer;
                case "Decimal": return Bpw.BpwDataType.Decimal;
                case "Date": return Bpw.BpwDataType.Date;
                case "DateTime": return Bpw.BpwDataType.DateTime;
                default: return Bpw.BpwDataType.Text;
            }
        }

        public Bpw.CompositeData GetCompositeData(string workflowId, string taskId)
        {
            WorkflowData w = WorkflowData(workflowId);
            TaskData t = TaskData(w, taskId);
            Bpw.CompositeData result = new Bpw.CompositeData { ActivityType = ActivityType.Task, StampsSettings = new Bpw.CompositeStampsSettings { SetStampAuto = false } };
            foreach (DecisionData d in t.Decisions)
            {
                Bpw.Decision decision = new Bpw.Decision
                {
                    Conn = Conn,
                    WorkflowId = w.Id,
                    TaskId = t.Id,
                    Id = d.Id.ToString(CultureInfo.InvariantCulture),
                    DecisionLabel = d.Label,
                    StampColor = d.Color,
                    Description = d.Description
                };
                decision.FormField.AddRange(d.FormFields.Select(f => new Bpw.Field
                {
                    Conn = Conn,
                    Id = f.Id.ToString(CultureInfo.InvariantCulture),
                    Label = f.Label,
                    VariableName = "V" + f.Id,
                    SelectListGuid = f.SelectListGuid,
                    DataType = BpwType(f.Type),
                    IsMandatory = f.Mandatory,
                    IsMultiselect = f.Type == "Keyword"
                }));
                result.Decisions.Add(decision);
            }
            return result;
        }

        public Bpw.DecisionStamps GetBpwDecisionStamps(string workflowId, string taskId)
        {
            WorkflowData w = WorkflowData(workflowId);
            TaskData t = TaskData(w, taskId);
            if (!t.AllowDecisionStamp)
            {
                throw Errors.NotFound(Codes.ObjectNotFound, "The task has no decision stamps.");
            }
            Bpw.DecisionStamps result = new Bpw.DecisionStamps
            {
                StampsSettings = new Bpw.DecisionStampsSettings
                {
                    UseUserName = "ShortName",
                    UseStampDate = true,
                    UseStampTime = true,
                    UseWfStepName = t.ActivityName ?? w.Name,
                    UseDecisionName = true,
                    UseFrame = true,
                    InfoFontFamily = new Bpw.FontInfo { fontName = "Arial", fontSize = 8, fontWeight = "normal", fontStyle = "normal", textDecoration = "none" },
                    StampFont = new Bpw.FontInfo { fontName = "Arial", fontSize = 12, fontWeight = "bold", fontStyle = "normal", textDecoration = "none" }
                }
            };
            result.Items.AddRange(t.Decisions.Select(d => new Bpw.DecisionStampItem { Id = d.Id.ToString(CultureInfo.InvariantCulture) }));
            return result;
        }

        public string BpwLock(string workflowId, string taskId, bool isLock)
        {
            WorkflowData w = WorkflowData(workflowId);
            TaskData(w, taskId);
            return isLock ? "Locked" : "Unlocked";
        }

        public string ConfirmBpwDecision(string workflowId, string taskId, string decisionId, Bpw.DecisionData data)
        {
            WorkflowData w = WorkflowData(workflowId);
            TaskData t = TaskData(w, taskId);
            DecisionData d = t.Decisions.FirstOrDefault(x => x.Id.ToString(CultureInfo.InvariantCulture) == decisionId) ?? throw Errors.NotFound(Codes.DecisionRemoved, "The decision is not available.");
            foreach (FormFieldData field in d.FormFields.Where(f => f.Mandatory))
            {
                Bpw.Field value = data?.Fields?.FirstOrDefault(f => f.Id == field.Id.ToString(CultureInfo.InvariantCulture));
                if (value == null || (value.Value?.Item == null && (value.MultiValue == null || value.MultiValue.Count == 0)))
                {
                    throw Errors.Unprocessable("The field " + (field.Label ?? field.Id.ToString(CultureInfo.InvariantCulture)) + " must be filled in.");
                }
            }
            t.Done = true;
            t.Confirmed = d.Label;
            Server.Save();
            return "Confirmed";
        }

        public Bpw.BpwSelectList GetBpwSelectList(string selectListGuid, SelectListExpression expression)
        {
            CheckWorkflowLicense();
            ListData list = Org.SelectLists.FirstOrDefault(l => l.Guid == selectListGuid)
                ?? Org.SubstitutionLists.FirstOrDefault(l => l.Guid == selectListGuid)
                ?? Org.Groups.Where(g => g.Id == selectListGuid).Select(g => new ListData { Guid = g.Id, Name = g.Name, Values = g.Users }).FirstOrDefault()
                ?? throw Errors.NotFound(Codes.ObjectNotFound, "The select list is not known.");
            IEnumerable<string> values = FilterPrefix(list.Values, expression?.ValuePrefix).OrderBy(v => v, StringComparer.OrdinalIgnoreCase).Skip(Math.Max(0, expression?.Start ?? 0));
            int limit = expression == null ? 0 : (expression.Count > 0 ? expression.Count : expression.Limit);
            if (limit > 0)
            {
                values = values.Take(limit);
            }
            Bpw.BpwSelectList result = new Bpw.BpwSelectList();
            result.Items.AddRange(values.Select(v => new Bpw.BpwSelectListItem
            {
                Id = NameGuid(list.Guid + "/" + v),
                Name = new DocumentIndexFieldValue { ItemElementName = ItemChoiceType.String, Item = v }
            }));
            return result;
        }

        private static string NameGuid(string name)
        {
            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name))).ToString();
            }
        }

        public Bpw.SimpleTasksData GetSimpleTasksData()
        {
            CheckWorkflowLicense();
            return new Bpw.SimpleTasksData { Conn = Conn, Count = Org.Requests.Count(r => !r.Done), AccessDateTime = DateTime.UtcNow };
        }

        private Bpw.SimpleTaskListItem MakeSimpleTask(RequestData r, bool full)
        {
            Bpw.SimpleTaskListItem item = new Bpw.SimpleTaskListItem
            {
                Conn = Conn,
                Id = r.Id,
                IsRead = r.IsRead,
                InstanceGuid = r.InstanceId ?? r.Id,
                Owner = r.Owner,
                WorkflowName = r.WorkflowName,
                DocumentName = r.DocumentName,
                Description = r.Description,
                FcGuid = r.FcGuid,
                CreateDate = r.CreateDate
            };
            if (full)
            {
                item.DocumentInformation = new Bpw.DocumentInformation { DocId = r.DocId };
                item.Decisions.AddRange(r.Decisions.Select(d => new Bpw.SimpleTaskDecision { Id = d.Id.ToString(CultureInfo.InvariantCulture), DecisionLabel = d.Label }));
            }
            return item;
        }

        public Bpw.SimpleTaskListItems GetSimpleTasks(Bpw.TaskQuery query)
        {
            CheckWorkflowLicense();
            int start = Math.Max(1, query?.Start ?? 1) - 1;
            int count = query != null && query.Count > 0 ? query.Count : 20;
            Bpw.SimpleTaskListItems result = new Bpw.SimpleTaskListItems();
            result.SimpleTaskListItem.AddRange(Org.Requests.Where(r => !r.Done).OrderByDescending(r => r.CreateDate).Skip(start).Take(count).Select(r => MakeSimpleTask(r, false)));
            return result;
        }

        public Bpw.SimpleTaskListItem GetSimpleTask(string id)
        {
            CheckWorkflowLicense();
            return MakeSimpleTask(RequestData(id), true);
        }
    }
}
