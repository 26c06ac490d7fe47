/*
 * Stores a workflow decision in a Realm database and sends the user's answer back to the server.
 * Init fills the object from one of four server decision types and creates its form field
 * wrappers. ConfirmAsync finds the task that owns the decision and picks a confirm protocol from
 * the server version and the task kind. It reads server objects from the connector's cache under
 * keys such as taskId_decisionId. When an object is missing, it calls RestorePlatformObjectsAsync,
 * which refetches the objects and caches them under those keys, then looks again.
 * GetBestPositionForStampAsync uses the same cache to ask the server where a stamp should go.
 */
using DocuWare.Platform.Bpw.Schemas;
using DocuWare.Platform.ServerClient;
using DocuWare.Services.Http;
using Mobile4.Connect;
using Mobile4.ErrorHandling;
using Realms;
using System . Collections . Generic ;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Decision = DocuWare.Platform.ServerClient.Decision;
using DecisionBpw = DocuWare.Platform.Bpw.Schemas.Decision;
using Field = DocuWare.Platform.Bpw.Schemas.Field;
using Task = System.Threading.Tasks.Task;

namespace Mobile4.PlatformWrappers
{
    /// <summary>
    /// Preserve with AllMembers keeps every member from being stripped by the linker, because Realm
    /// reaches the woven properties only through reflection.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class DecisionWrapper : RealmObject, Wrappable, IDialog
    {
#pragma warning disable 0108

        /// <summary>
        /// The Realm primary key, so two wrappers with the same Id cannot coexist in one realm.
        /// Init copies it from the server decision, and ConfirmAsync and
        /// RestorePlatformObjectsAsync join it with the task Id to build cache keys.
        /// </summary>
        [PrimaryKey]
        [Preserve]
        [WovenProperty]
        public string Id { get; set; }

#pragma warning restore 0108

        /// <summary>
        /// Maps a server decision onto this object, choosing the branch by runtime type. Each
        /// branch uses this.Realm, so the wrapper must already belong to a realm; an unmanaged
        /// RealmObject has no realm. A null argument matches no branch and reaches the
        /// ArgumentException.
        /// </summary>
        public void Init(object platformObj)
        {
            if (platformObj is Decision)
            {
                Decision platformDecision = platformObj as Decision;
                // This decision type has a non-string Id, so it is stored as text, which keeps one
                // key format across all four source types.
                this.Id = platformDecision.Id.ToString();
                this.DisplayName = platformDecision.Label;
                this.Color = platformDecision.Color;
                this.Description = platformDecision.Description;

                // A null or empty field list leaves FormFields empty; ConfirmAsync then sends no
                // confirmed fields and GetConfirmedFields returns null.
                if (platformDecision.TaskFormField != null && platformDecision.TaskFormField.Count > 0)
                {
                    foreach (TaskFormField taskFormField in platformDecision.TaskFormField)
                    {
                        // Only this branch drops File and Image fields; the branch for the other
                        // decision schema below wraps every field it receives.
                        if (taskFormField.Item.FormFieldType == FormTypeEnum.File || taskFormField.Item.FormFieldType == FormTypeEnum.Image)
                        {
                            continue;
                        }

                        // The factory creates each field wrapper in this realm, so it can be
                        // linked into the managed FormFields list on the next line.
                        var taskFormFieldWrapper = WrappableFactory.Create<TaskFormFieldWrapper>(this.Realm, taskFormField);
                        this.FormFields.Add(taskFormFieldWrapper);
                    }
                }
            }
            else if (platformObj is DecisionBpw)
            {
                DecisionBpw platformDecision = platformObj as DecisionBpw;
                this.Id = platformDecision.Id;
                this.DisplayName = platformDecision.DecisionLabel;
                this.Color = platformDecision.StampColor;
                this.Description = platformDecision.Description;

                if (platformDecision.FormField != null && platformDecision.FormField.Count > 0)
                {
                    foreach (Field field in platformDecision.FormField)
                    {
                        var taskFormFieldWrapper = WrappableFactory.Create<TaskFormFieldWrapper>(this.Realm, field);
                        this.FormFields.Add(taskFormFieldWrapper);
                    }
                }
            }
            else if (platformObj is SimpleTaskDecision)
            {
                SimpleTaskDecision platformDecision = platformObj as SimpleTaskDecision;
                // Simple-task and request decisions carry no server form fields, so only an id and
                // label are copied and one comment field is built locally.
                this.Id = platformDecision.Id;
                this.DisplayName = platformDecision.DecisionLabel;

                // A text field with the fixed comment id is added to the realm before it is
                // linked. ConfirmAsync later finds it by that id and sends its text as the
                // decision comment.
                var commentField = new DialogTextFieldWrapper { Length = -1 };
                this.Realm.Add(commentField);
                var taskFormFieldWrapper = new TaskFormFieldWrapper { Id = TaskFormFieldWrapper.RequestCommentField_Id, DialogFieldType = (int)DialogFieldTypeEnum.Text, TextField = commentField };
                this.Realm.Add(taskFormFieldWrapper);
                this.FormFields.Add(taskFormFieldWrapper);
            }
            else if (platformObj is RequestDecision)
            {
                // Same as the simple-task branch, except the label comes from Label rather than
                // DecisionLabel.
                RequestDecision platformDecision = platformObj as RequestDecision;
                this.Id = platformDecision.Id;
                this.DisplayName = platformDecision.Label;

                var commentField = new DialogTextFieldWrapper { Length = -1 };
                this.Realm.Add(commentField);
                var taskFormFieldWrapper = new TaskFormFieldWrapper { Id = TaskFormFieldWrapper.RequestCommentField_Id, DialogFieldType = (int)DialogFieldTypeEnum.Text, TextField = commentField };
                this.Realm.Add(taskFormFieldWrapper);
                this.FormFields.Add(taskFormFieldWrapper);
            }
            else
            {
                throw new ArgumentException("Called WrappableFactory.Create<DecisionWrapper> with argument that is neither Decision nor SimpleTask nor Request.");
            }
        }

        public void Update(object platformObj)
        {
            // Decisions are never updated in place; the message says they are deleted and
            // re-created instead.
            throw new NotImplementedException("Called DecisionWrapper.Update - decisions are never updated, but deleted and re-created instead.");
        }

        /// <summary>
        /// Nothing is pushed to the server for a decision; the method only enforces that a session
        /// is logged in and then completes at once.
        /// </summary>
        public Task UpdatePlatformPropertiesAsync(CancellationToken token)
        {
            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException("Called DecisionWrapper.UpdatePlatformPropertiesAsync while not logged in.");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Deletes the form field wrappers this decision owns before deleting the decision itself.
        /// The list is copied and cleared first, so the loop walks a fixed snapshot and not a live
        /// Realm list that changes as its elements are deleted.
        /// </summary>
        public void Remove()
        {
            if (this.FormFields != null && this.FormFields.Count > 0)
            {
                var formFields = this.FormFields.ToList();
                this.FormFields.Clear();
                foreach (Wrappable wrappable in formFields)
                {
                    wrappable.Remove();
                }
            }

            this.Realm.Remove(this);
        }

        /// <summary>
        /// Class-name keys passed to GetCachedObject together with taskId_decisionId, one for each
        /// server decision kind cached by RestorePlatformObjectsAsync.
        /// </summary>
        public static readonly string Platform_ClassName = "Decision";
        public static readonly string Platform_ClassName_RequestDecision = "RequestDecision";
        public static readonly string Platform_ClassName_SimpleTaskDecision = "SimpleTaskDecision";

#pragma warning disable 0108

        [Preserve]
        [WovenProperty]
        public string DisplayName { get; set; }

#pragma warning restore 0108

#pragma warning disable 0108

        [Preserve]
        [WovenProperty]
        public string Color { get; set; }

#pragma warning restore 0108

        /// <summary>
        /// Builds a new list on each read, viewing the stored field wrappers through the dialog
        /// field interface. ConfirmAsync searches it for the comment field.
        /// </summary>
        public IList<IDialogField> Fields => this.FormFields.ToList<IDialogField>();

#pragma warning disable 0108

        /// <summary>
        /// A Realm-managed list with no setter, filled by Init. Remove deletes every element along
        /// with the decision.
        /// </summary>
        [Preserve]
        [WovenProperty]
        public IList<TaskFormFieldWrapper> FormFields { get; }

#pragma warning restore 0108

#pragma warning disable 0108

        /// <summary>
        /// No Init branch sets this flag. GetBestPositionForStampAsync refuses to run unless it is
        /// true.
        /// </summary>
        [Preserve]
        [WovenProperty]
        public bool TakenByStamp { get; set; }

#pragma warning restore 0108

#pragma warning disable 0108

        [Preserve]
        [WovenProperty]
        public bool AutoStamp { get; set; }

#pragma warning restore 0108

        public ExtendedDialogTypes DialogType => ExtendedDialogTypes.Decision;

        public RealmObject RealmObject => this;

#pragma warning disable 0108

        [Preserve]
        [WovenProperty]
        public string Description { get; set; }

#pragma warning restore 0108

        /// <summary>
        /// Sends the user's choice for this decision to the server. The protocol has three
        /// branches: request tasks on servers below version 700, all tasks on 700 or later, and
        /// older workflow tasks. Each branch reads its server objects from the cache, restores them
        /// once if they are missing, and throws ObjectGoneException if they are still missing.
        /// </summary>
        public async Task ConfirmAsync(CancellationToken token)
        {
            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException("Called DecisionWrapper.ConfirmAsync while not logged in.");
            }

            // Scans every stored task and keeps the first valid one whose Decisions list contains
            // this wrapper. IsValid skips tasks already deleted from the realm.
            WorkflowTaskWrapper taskWrapper = this.Realm.All<WorkflowTaskWrapper>().ToList().FirstOrDefault(t => t.IsValid && t.Decisions != null && t.Decisions.Count() > 0 && t.Decisions.FirstOrDefault(d => d.Equals(this)) != null);
            if (taskWrapper == null)
            {
                throw new InvalidOperationException("This decision does not belong to any workflow task.");
            }

            if (taskWrapper.RequestTask != null && conn.DocuWareVersion < 700)
            {
                // Locates the synthetic comment field that Init created. The null-conditional
                // chain sends a null comment when the field or its text is absent.
                var commentField = this.Fields.FirstOrDefault(f => f.Name == TaskFormFieldWrapper.RequestCommentField_Id);
                var data = new ConfirmSimpleTaskData
                {
                    DecisionId = this.Id,
                    DecisionName = this.DisplayName,
                    Comment = commentField?.TextField?.Text
                };

                // Request tasks on older servers are cached under the task Id alone with the
                // simple-task class name, so the task wrapper, not this decision, restores them.
                var platformSimpleTask = conn.GetCachedObject(taskWrapper.Id, WorkflowTaskWrapper.Platform_ClassName_SimpleTask) as SimpleTaskListItem;
                if (platformSimpleTask == null)
                {
                    await taskWrapper.RestorePlatformObjectsAsync(token);
                    platformSimpleTask = conn.GetCachedObject(taskWrapper.Id, WorkflowTaskWrapper.Platform_ClassName_SimpleTask) as SimpleTaskListItem;
                    if (platformSimpleTask == null)
                    {
                        throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Decision, "Attempting to confirm a simple task that don't exist on the server (has been already confirmed by another user.)");
                    }
                }

                // The cached item is re-read from its self relation, and the confirm is posted on
                // that fresh copy.
                var result = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformSimpleTask.GetSimpleTaskListItemFromSelfRelationAsync(t), token);
                platformSimpleTask = result.Content;

                var responseString = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformSimpleTask.PostToConfirmRelationForStringAsync(t, data), token);
                string res = responseString.Content;
            }
            else if (conn.DocuWareVersion >= 700)
            {
                if (taskWrapper.WorkflowTask != null)
                {
                    // The key joins the two ids with an underscore; for task "42" and decision "3"
                    // it is "42_3", the same shape RestorePlatformObjectsAsync caches under.
                    var platformDecision = conn.GetCachedObject(taskWrapper.Id + "_" + this.Id, DecisionWrapper.Platform_ClassName) as Decision;
                    if (platformDecision == null)
                    {
                        await this.RestorePlatformObjectsAsync(token);
                        platformDecision = conn.GetCachedObject(taskWrapper.Id + "_" + this.Id, DecisionWrapper.Platform_ClassName) as Decision;
                        if (platformDecision == null)
                        {
                            throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Decision, "Attempting to confirm a decision that don't exist on the server (has been already confirmed by another user.)");
                        }
                    }

                    // The decision is refetched so the confirm relation is taken from current
                    // server data and not from the cached copy.
                    var result = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformDecision.DecisionOperations.BaseDecisionOperations.GetDecisionFromSelfRelationAsync(t), token);
                    platformDecision = result.Content;

                    // GetConfirmedFields returns null when the decision has no fields, so
                    // ConfirmedFields may be null.
                    var data = new ConfirmedData { ConfirmedFields = this.GetConfirmedFields() };

                    string platformFileCabinetId = taskWrapper.Document.GetFileCabinetId();
                    // Documents are cached under fileCabinetId_documentId. When the entry is
                    // missing, the document wrapper restores it.
                    var platformDocument = conn.GetCachedObject(platformFileCabinetId + "_" + taskWrapper.Document.Id, DocumentWrapper.Platform_ClassName) as Document;
                    if (platformDocument == null)
                    {
                        await taskWrapper.Document.RestorePlatformObjectsAsync(token);
                        platformDocument = conn.GetCachedObject(platformFileCabinetId + "_" + taskWrapper.Document.Id, DocumentWrapper.Platform_ClassName) as Document;
                        if (platformDocument == null)
                        {
                            throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Decision, "Attempting to confirm a decision whereas the corresponding document has been removed on the server.");
                        }
                    }

                    // The document is locked for the Viewer operation, with the interval string
                    // sent as given, before the confirm is posted.
                    var interval = new LockInfo { Interval = "00:01:00", Operation = "Viewer" };
                    var responseLock = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformDocument.PostToLockRelationForStringAsync(t, interval), token);
                    string dummy = responseLock.Content;

                    // Any confirm failure is held here instead of being thrown, so the unlock
                    // below still runs.
                    Exception exceptionToRethrow = null;
                    try
                    {
                        var responseConfirm = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformDecision.DecisionOperations.ExtendedDecisionOperations.PostToConfirmRelationForStringAsync(t, data), token);
                        dummy = responseConfirm.Content;
                    }
                    catch (Exception ex)
                    {
                        exceptionToRethrow = ex;
                    }

                    // Caution!!! It is mandatory to always unlock documents. Actually, in version >= 6.6 the server checks that documents are no more locked at the end of every client call.                      

                    var responseUnlock = await PlatformTaskQueue.Instance.QueueTaskAsync(_ => platformDocument.DeleteLockRelationAsync(CancellationToken.None), token);
                    // If the unlock itself throws, that exception propagates, and the held confirm
                    // exception is not rethrown.
                    dummy = responseUnlock.Content;

                    if (exceptionToRethrow != null)
                    {
                        // ExceptionDispatchInfo rethrows the original exception with its original
                        // stack trace, which a plain throw of the variable would lose.
                        ExceptionDispatchInfo.Capture(exceptionToRethrow).Throw();
                    }
                }
                else
                {
                    // A task with no WorkflowTask is treated as a request task here. Its decisions
                    // are cached under the request-decision class name.
                    var platformRequestDecision = conn.GetCachedObject(taskWrapper.Id + "_" + this.Id, DecisionWrapper.Platform_ClassName_RequestDecision) as RequestDecision;
                    if (platformRequestDecision == null)
                    {
                        await this.RestorePlatformObjectsAsync(token);
                        platformRequestDecision = conn.GetCachedObject(taskWrapper.Id + "_" + this.Id, DecisionWrapper.Platform_ClassName_RequestDecision) as RequestDecision;
                        if (platformRequestDecision == null)
                        {
                            throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Decision, "Attempting to confirm a decision that don't exist on the server (has been already confirmed by another user.)");
                        }
                    }

                    var commentField = this.Fields.FirstOrDefault(f => f.Name == TaskFormFieldWrapper.RequestCommentField_Id);
                    // Convert.ToInt32 throws FormatException when Id is not numeric text. The
                    // comment text comes from the synthetic field, as in the simple-task branch.
                    var data = new RequestConfirmedData()
                    {
                        DecisionId = System.Convert.ToInt32(this.Id),
                        Comment = commentField?.TextField?.Text
                    };

                    var responseConfirm = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformRequestDecision.PostToConfirmRelationForStringAsync(t, data), token);
                    string dummy = responseConfirm.Content;
                }
            }
            else
            {
                // Older workflow tasks use the other decision schema and post a DecisionData built
                // from the cached field definitions and the values the user entered.
                var platformDecision = conn.GetCachedObject(taskWrapper.Id + "_" + this.Id, DecisionWrapper.Platform_ClassName) as DocuWare.Platform.Bpw.Schemas.Decision;
                if (platformDecision == null)
                {
                    await this.RestorePlatformObjectsAsync(token);
                    platformDecision = conn.GetCachedObject(taskWrapper.Id + "_" + this.Id, DecisionWrapper.Platform_ClassName) as DocuWare.Platform.Bpw.Schemas.Decision;
                    if (platformDecision == null)
                    {
                        throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Decision, "Attempting to confirm a decision that don't exist on the server (has been already confirmed by another user.)");
                    }
                }

                var data = new DecisionData();
                if (this.FormFields != null && this.FormFields.Count > 0)
                {
                    data.Fields = new List<Field>();
                    foreach (var formField in this.FormFields)
                    {
                        // The field definition is cached under taskId_decisionId_fieldId, a shape
                        // RestorePlatformObjectsAsync writes when it restores composite data.
                        var field = conn.GetCachedObject(taskWrapper.Id + "_" + this.Id + "_" + formField.Id, TaskFormFieldWrapper.Field_Platform_ClassName) as Field;
                        // A new Field carries over only the definition's metadata, so the value
                        // set below is the only data that comes from the user.
                        Field baseField = new Field
                        {
                            Id = field.Id,
                            Label = field.Label,
                            DataType = field.DataType,
                            FilterGuid = field.FilterGuid,
                            AdditionalParameter = field.AdditionalParameter,
                            VariableName = field.VariableName,
                            IsMultiselect = field.IsMultiselect,
                            IsMandatory = field.IsMandatory,
                            SelectListGuid = field.SelectListGuid,
                            IsSelectListOnly = field.IsSelectListOnly
                        };
                        // A field type with no matching case is still added, but with no Value or
                        // MultiValue.
                        switch ((DialogFieldTypeEnum)formField.DialogFieldType)
                        {
                            case DialogFieldTypeEnum.Text:
                                baseField.Value = new DocumentIndexFieldValue
                                {
                                    ItemElementName = ItemChoiceType.String,
                                    Item = formField.TextField.Text
                                };
                                break;

                            case DialogFieldTypeEnum.Integer:
                            case DialogFieldTypeEnum.Decimal:
                                // The value type depends on precision, not on the dialog type:
                                // precision 0 sends Int, and any other precision sends Decimal,
                                // even for an Integer field.
                                baseField.Value = new DocumentIndexFieldValue
                                {
                                    ItemElementName = (formField.NumericField.Precision == 0 ? ItemChoiceType.Int : ItemChoiceType.Decimal)
                                };
                                // An empty numeric field sends a typed value with no item. When
                                // the value holds a fraction such as 2.5, Convert rounds it to the
                                // nearest even integer, giving 2.
                                if (formField.NumericField.Value.HasValue)
                                {
                                    if (baseField.Value.ItemElementName == ItemChoiceType.Int)
                                    {
                                        baseField.Value.Item = System.Convert.ChangeType(formField.NumericField.Value.Value, System.TypeCode.Int32);
                                    }
                                    else
                                    {
                                        baseField.Value.Item = System.Convert.ChangeType(formField.NumericField.Value.Value, System.TypeCode.Decimal);
                                    }
                                }
                                break;

                            case DialogFieldTypeEnum.Keyword:
                                // Each selected keyword becomes one entry in a new keyword list,
                                // in the stored order.
                                baseField.Value = new DocumentIndexFieldValue
                                {
                                    ItemElementName = ItemChoiceType.Keywords,
                                    Item = new DocumentIndexFieldKeywords { Keyword = new List<string>(formField.KeywordField.Keywords.Select(k => k.Keyword)) }
                                };
                                break;

                            case DialogFieldTypeEnum.Date:
                                // DateTimeOffset.DateTime drops the offset and keeps the local
                                // clock time. A missing field or date sends a null item.
                                baseField.Value = new DocumentIndexFieldValue
                                {
                                    ItemElementName = ItemChoiceType.Date,
                                    Item = formField.DateField?.Date?.DateTime
                                };
                                break;

                            case DialogFieldTypeEnum.DateTime:
                                baseField.Value = new DocumentIndexFieldValue
                                {
                                    ItemElementName = ItemChoiceType.DateTime,
                                    Item = formField.DateTimeField.DateTime?.DateTime
                                };
                                break;

                            case DialogFieldTypeEnum.User:
                            case DialogFieldTypeEnum.Role:
                            case DialogFieldTypeEnum.SubstitutionRule:
                                // Multi-select answers go into MultiValue as a list of items. Each
                                // item holds one keyword, and all items share the form field's Id.
                                if (formField.IsMultiSelect)
                                {
                                    baseField.MultiValue = new List<BpwSelectListItem>(formField.DecisionMultiSelectField.Values.Select(value => new BpwSelectListItem
                                    {
                                        Name = new DocumentIndexFieldValue { ItemElementName = ItemChoiceType.String, Item = value.Keyword },
                                        Id = formField.Id
                                    }));
                                }
                                else
                                {
                                    // Single-select user, role and rule answers are read from the
                                    // text field as a plain string.
                                    baseField.Value = new DocumentIndexFieldValue { ItemElementName = ItemChoiceType.String, Item = formField.TextField.Text };
                                }
                                break;
                        }
                        data.Fields.Add(baseField);
                    }
                }

                // The task is locked before the confirm; the matching unlock parameter below
                // differs only in IsLock.
                var lockParameter = new LockParameter { IsExtendLock = false, IsLock = true };
                // The task object is cached under the task Id alone with the task class name, so a
                // missing entry is restored through the task wrapper.
                var taskTask = conn.GetCachedObject(taskWrapper.Id, WorkflowTaskWrapper.Platform_ClassName_Task) as DocuWare.Platform.Bpw.Schemas.Task;
                if (taskTask == null)
                {
                    await taskWrapper.RestorePlatformObjectsAsync(token);
                    taskTask = conn.GetCachedObject(taskWrapper.Id, WorkflowTaskWrapper.Platform_ClassName_Task) as DocuWare.Platform.Bpw.Schemas.Task;
                    if (taskTask == null)
                    {
                        throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Decision, "Attempting to confirm a decision whereas the corresponding task does not exist on the server (has been already confirmed by another user.)");
                    }
                }

                var responseLock = await PlatformTaskQueue.Instance.QueueTaskAsync(t => taskTask.PostToLockRelationForStringAsync(t, lockParameter), token);
                string dummy = responseLock.Content;

                // Holding the exception lets the unlock run whether the confirm succeeds, fails or
                // is cancelled.
                Exception exceptionToRethrow = null;
                try
                {
                    var responseConfirm = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformDecision.PostToConfirmRelationForStringAsync(t, data), token);
                    dummy = responseConfirm.Content;
                }
                catch (Exception ex)
                {
                    exceptionToRethrow = ex;
                }

                // Caution!!!! It is mandatory to always unlock documents. Actually, in version >= 6.6 the server checks that documents are no more locked at the end of every client call.                       

                var unlockParameter = new LockParameter { IsExtendLock = false, IsLock = false };
                // Unlock errors are swallowed, so the caller sees only the confirm's outcome.
                try
                {
                    // _Not_ supplying a token here... unlikely to succeed if the same token is used and the confirm operation failed because the token was cancelled.
                    var r1 = await PlatformTaskQueue.Instance.QueueTaskAsync(_ => taskTask.PostToLockRelationForStringAsync(CancellationToken.None, unlockParameter), token);
                    dummy = r1.Content;
                }
                catch
                {
                    // Ignoring errors for unlocking.
                }

                // The held confirm exception is rethrown after unlocking, with its original stack
                // trace.
                if (exceptionToRethrow != null)
                {
                    ExceptionDispatchInfo.Capture(exceptionToRethrow).Throw();
                }
            }
        }

        /// <summary>
        /// Converts the field wrappers into the confirmed-field format of the newer protocol.
        /// Fields whose dialog type matches no case are left out. Returns null, not an empty list,
        /// when there are no fields.
        /// </summary>
        private List<ConfirmedField> GetConfirmedFields()
        {
            List<ConfirmedField> convertedFields = null;
            if (this.FormFields != null && this.FormFields.Count > 0)
            {
                convertedFields = new List<ConfirmedField>();
                foreach (TaskFormFieldWrapper taskFormField in this.FormFields)
                {
                    // Int32.Parse throws FormatException when the stored field Id is not numeric.
                    // IdSpecified is set so the Id is included in the request.
                    ConfirmedField newField = new ConfirmedField { Id = Int32.Parse(taskFormField.Id), IdSpecified = true };
                    switch ((DialogFieldTypeEnum)taskFormField.DialogFieldType)
                    {
                        case DialogFieldTypeEnum.Text:
                            newField.Value = new WFFormFieldValue
                            {
                                ItemElementName = ItemChoiceType.String,
                                Item = taskFormField.TextField.Text
                            };
                            break;

                        // Unlike the older protocol, Integer and Decimal are chosen by dialog
                        // type, not by precision, and an empty value sends a typed value with no
                        // item.
                        case DialogFieldTypeEnum.Integer:
                            newField.Value = new WFFormFieldValue
                            {
                                ItemElementName = ItemChoiceType.Int
                            };
                            if (taskFormField.NumericField.Value.HasValue)
                            {
                                newField.Value.Item = System.Convert.ChangeType(taskFormField.NumericField.Value.Value, System.TypeCode.Int32);
                            }
                            break;

                        case DialogFieldTypeEnum.Decimal:
                            newField.Value = new WFFormFieldValue
                            {
                                ItemElementName = ItemChoiceType.Decimal
                            };
                            if (taskFormField.NumericField.Value.HasValue)
                            {
                                newField.Value.Item = System.Convert.ChangeType(taskFormField.NumericField.Value.Value, System.TypeCode.Decimal);
                            }
                            break;

                        case DialogFieldTypeEnum.Keyword:
                            newField.Value = new WFFormFieldValue
                            {
                                ItemElementName = ItemChoiceType.Keywords,
                                Item = new DocumentIndexFieldKeywords { Keyword = new List<string>(taskFormField.KeywordField.Keywords.Select(k => k.Keyword)) }
                            };
                            break;

                        case DialogFieldTypeEnum.Date:
                            newField.Value = new WFFormFieldValue
                            {
                                ItemElementName = ItemChoiceType.Date,
                                Item = taskFormField.DateField.Date?.DateTime
                            };
                            break;

                        case DialogFieldTypeEnum.DateTime:
                            // On version 700 or later the instant is sent in UTC; for example,
                            // 10:00 at +02:00 becomes 08:00 UTC. Older servers get the local clock
                            // time, 10:00, with no offset.
                            if (Connector.Instance.DocuWareVersion >= 700)
                            {
                                newField.Value = new WFFormFieldValue
                                {
                                    ItemElementName = ItemChoiceType.DateTime,
                                };
                                if (taskFormField.DateTimeField.DateTime.HasValue)
                                {
                                    newField.Value.Item = DateTime.SpecifyKind(taskFormField.DateTimeField.DateTime.Value.UtcDateTime, DateTimeKind.Utc);
                                }
                            }
                            else
                            {
                                newField.Value = new WFFormFieldValue
                                {
                                    ItemElementName = ItemChoiceType.DateTime,
                                    Item = taskFormField.DateTimeField.DateTime?.DateTime
                                };
                            }
                            break;

                        case DialogFieldTypeEnum.User:
                        case DialogFieldTypeEnum.Role:
                        case DialogFieldTypeEnum.SubstitutionRule:
                            // Multi-select answers are sent as a keyword list here, whereas the
                            // older protocol uses MultiValue items.
                            if (taskFormField.IsMultiSelect)
                            {
                                newField.Value = new WFFormFieldValue
                                {
                                    ItemElementName = ItemChoiceType.Keywords,
                                    Item = new DocumentIndexFieldKeywords { Keyword = new List<string>(taskFormField.DecisionMultiSelectField.Values.Select(v => v.Keyword)) }
                                };
                            }
                            else
                            {
                                newField.Value = new WFFormFieldValue
                                {
                                    ItemElementName = ItemChoiceType.String,
                                    Item = taskFormField.TextField.Text
                                };
                            }
                            break;
                    }

                    // Only fields that received a value are sent; unmatched dialog types end here
                    // with a null Value.
                    if (newField.Value != null)
                    {
                        convertedFields.Add(newField);
                    }
                }
            }

            return convertedFields;
        }

        /// <summary>
        /// Asks the server where to place the stamp for this decision on the given section and
        /// page. Only version 700 or later with a stamp link available makes the request; every
        /// other case returns the fixed point below.
        /// </summary>
        public async Task<DWPoint> GetBestPositionForStampAsync(string sectionId, int page, CancellationToken token)
        {
            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException("Called DecisionWrapper.GetBestPositionForStampAsync while not logged in.");
            }

            WorkflowTaskWrapper taskWrapper = this.Realm.All<WorkflowTaskWrapper>().ToList().FirstOrDefault(t => t.IsValid && t.Decisions != null && t.Decisions.Count() > 0 && t.Decisions.FirstOrDefault(d => d.Equals(this)) != null);
            if (taskWrapper == null)
            {
                throw new InvalidOperationException("This decision does not belong to any workflow task.");
            }

            // The cache entry is restored if it is missing, and this happens before the
            // TakenByStamp check, so a decision that needs no stamp may still trigger a server
            // round trip before it is rejected.
            object cachedDecision = conn.GetCachedObject(taskWrapper.Id + "_" + this.Id, DecisionWrapper.Platform_ClassName);
            if (cachedDecision == null)
            {
                await this.RestorePlatformObjectsAsync(token);
                cachedDecision = conn.GetCachedObject(taskWrapper.Id + "_" + this.Id, DecisionWrapper.Platform_ClassName);
                if (cachedDecision == null)
                {
                    throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Decision, "Attempting to get the best stamp position for a decision that don't exist on the server (has been already confirmed by another user.)");
                }
            }

            if (!this.TakenByStamp)
            {
                throw new InvalidOperationException("Attempting to get the best stamp position for a decision that does not require a stamp.");
            }

            if (conn.DocuWareVersion >= 700)
            {
                var platformDecision = cachedDecision as Decision;
                // Every link in the chain is checked, because a cached object of the other
                // decision schema or one without extended operations casts to null or lacks the
                // link.
                if (platformDecision?.DecisionOperations?.ExtendedDecisionOperations != null && !String.IsNullOrEmpty(platformDecision.DecisionOperations.ExtendedDecisionOperations.StampBestPositionRelationLink))
                {
                    var data = new StampPositionData
                    {
                        ConfirmedFields = this.GetConfirmedFields(),
                        SectionId = sectionId,
                        Page = page
                    };

                    // This call passes the caller's token straight into the request instead of the
                    // queue's own token.
                    var result = await PlatformTaskQueue.Instance.QueueTaskAsync(_ => platformDecision.DecisionOperations.ExtendedDecisionOperations.PostToStampBestPositionRelationForDWPointAsync(token, data), token, true);
                    return result.Content;
                }
            }

            // Default fallback when the server cannot suggest a position: a fixed offset from the top left corner of the page.
            return new DWPoint { X = 100, Y = 100 };
        }

        /// <summary>
        /// Refetches the server objects for this decision's task and caches them under the keys
        /// that ConfirmAsync and GetBestPositionForStampAsync read. It first checks that the
        /// decision belongs to the current account's organization. It returns quietly when the task
        /// cannot be restored, so callers find the cache still empty and throw.
        /// </summary>
        internal async Task RestorePlatformObjectsAsync(CancellationToken token)
        {
            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException("Called DecisionWrapper.RestorePlatformObjectsAsync while not logged in.");
            }

            // First throws InvalidOperationException when no stored account matches the connected
            // one.
            var accountWrapper = this.Realm.All<RealmAccount>().ToList().First(a => a.IsEqualToAccount(conn.CurrentAccount));

            var taskWrapper = this.Realm.All<WorkflowTaskWrapper>().ToList().FirstOrDefault(t => t.IsValid && t.Decisions != null && t.Decisions.Count() > 0 && t.Decisions.FirstOrDefault(d => d.Equals(this)) != null);
            // The chain runs from the decision to its task, to that task's workflow, to the
            // workflow's organization. A missing link anywhere leaves organizationWrapper null and
            // fails the check below.
            var workflowWrapper = this.Realm.All<WorkflowWrapper>().ToList().FirstOrDefault(w => w.IsValid && w.Tasks != null && w.Tasks.Count() > 0 && w.Tasks.FirstOrDefault(s => s.Equals(taskWrapper)) != null);
            var organizationWrapper = this.Realm.All<OrganizationWrapper>().ToList().FirstOrDefault(o => o.Workflows != null && o.Workflows.FirstOrDefault(wf => wf.IsValid && wf.Equals(workflowWrapper)) != null);
            if (organizationWrapper == null || !organizationWrapper.Equals(accountWrapper.Organization))
            {
                throw new InvalidOperationException("This decision does not belong to the organization of the currently connected account.");
            }

            var platformOrganization = conn.GetCachedObject(organizationWrapper.Id, OrganizationWrapper.Platform_ClassName) as DocuWare.Platform.ServerClient.Organization;
            if (platformOrganization == null)
            {
                // When the organization is not cached, it is fetched from the service description.
                // Exactly one organization is expected; zero or several raise
                // UnexpectedPlatformResponseException.
                Organizations organizations = (await PlatformTaskQueue.Instance.QueueTaskAsync(t => conn.ServiceConnection.ServiceDescription.GetOrganizationsFromOrganizationsRelationAsync(t), token)).Content;
                if (organizations.Organization.Count != 1)
                {
                    throw new UnexpectedPlatformResponseException("No or more than one Organisation for an account.");
                }
                platformOrganization = organizations.Organization[0];
                // The organization is cached under its own Id, the key looked up just above.
                conn.CacheObject(platformOrganization, platformOrganization.Id);
            }

            if (conn.DocuWareVersion >= 700)
            {
                if (taskWrapper.WorkflowTask != null)
                {
                    var platformWorkflowTask = conn.GetCachedObject(taskWrapper.Id, WorkflowTaskWrapper.Platform_ClassName_WorkflowTask) as WorkflowTask;
                    if (platformWorkflowTask == null)
                    {
                        await taskWrapper.RestorePlatformObjectsAsync(token);
                        platformWorkflowTask = conn.GetCachedObject(taskWrapper.Id, WorkflowTaskWrapper.Platform_ClassName_WorkflowTask) as WorkflowTask;
                        if (platformWorkflowTask == null)
                        {
                            return;
                        }
                    }

                    // The full task is read from its self relation to get its decision list.
                    var rTask = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformWorkflowTask.TaskOperations.BaseTaskOperations.GetWorkflowTaskFromSelfRelationAsync(t), token);
                    WorkflowTask platformTaskComplete = rTask.Content;
                    if (platformTaskComplete?.Decisions != null)
                    {
                        List<Decision> completeDecisions = new List<Decision>(platformTaskComplete.Decisions.Count);
                        foreach (var decision in platformTaskComplete.Decisions)
                        {
                            // Each decision is re-read one at a time from its own self relation,
                            // and the full copies are what get cached.
                            var rDecision = await PlatformTaskQueue.Instance.QueueTaskAsync(t => decision.DecisionOperations.BaseDecisionOperations.GetDecisionFromSelfRelationAsync(t), token);
                            Decision completeDecision = rDecision.Content;
                            completeDecisions.Add(completeDecision);
                        }

                        // Caching starts only after every fetch succeeds, so a failure partway
                        // through caches none of the decisions.
                        foreach (var decision in completeDecisions)
                        {
                            conn.CacheObject(decision, platformWorkflowTask.Id + "_" + decision.Id, null);
                            // Field keys use field.Item.Id, giving taskId_decisionId_fieldId.
                            decision.TaskFormField.ForEach(field => Connector.Instance.CacheObject(field, platformTaskComplete.Id + "_" + decision.Id + "_" + field.Item.Id, null));
                        }
                    }
                }
                else
                {
                    var platformRequestTask = conn.GetCachedObject(taskWrapper.Id, WorkflowTaskWrapper.Platform_ClassName_RequestTask) as RequestTask;
                    if (platformRequestTask == null)
                    {
                        await taskWrapper.RestorePlatformObjectsAsync(token);
                        platformRequestTask = conn.GetCachedObject(taskWrapper.Id, WorkflowTaskWrapper.Platform_ClassName_RequestTask) as RequestTask;
                        if (platformRequestTask == null)
                        {
                            return;
                        }
                    }

                    var response = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformRequestTask.GetRequestTaskFromSelfRelationAsync(t), token);
                    RequestTask completeRequestTask = response.Content;
                    // Request decisions are cached without any form fields, because the comment
                    // field exists only on the device.
                    completeRequestTask.Decisions.ForEach(decision => conn.CacheObject(decision, platformRequestTask.Id + "_" + decision.Id, null));
                }
            }
            else if (taskWrapper.WorkflowTask != null)
            {
                // Older workflow tasks are cached under the task class name and restored through
                // the task wrapper when missing.
                var platformWorkflowTask = conn.GetCachedObject(taskWrapper.Id, WorkflowTaskWrapper.Platform_ClassName_Task) as DocuWare.Platform.Bpw.Schemas.Task;
                if (platformWorkflowTask == null)
                {
                    await taskWrapper.RestorePlatformObjectsAsync(token);
                    platformWorkflowTask = conn.GetCachedObject(taskWrapper.Id, WorkflowTaskWrapper.Platform_ClassName_Task) as DocuWare.Platform.Bpw.Schemas.Task;
                    if (platformWorkflowTask == null)
                    {
                        return;
                    }
                }

                // The composite data returns the task's decisions together with their form fields
                // in one response.
                var rComposite = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformWorkflowTask.GetCompositeDataFromCompositeDataRelationAsync(t), token);
                var platformComposite = rComposite.Content;
                foreach (var decision in platformComposite.Decisions)
                {
                    conn.CacheObject(decision, platformWorkflowTask.Id + "_" + decision.Id, null);
                    // Each field is cached under taskId_decisionId_fieldId, the key the older
                    // confirm branch reads for every form field.
                    decision.FormField.ForEach(field => Connector.Instance.CacheObject(field, platformWorkflowTask.Id + "_" + decision.Id + "_" + field.Id, null));
                }
            }
            else
            {
                // The remaining case is a simple task on an older server, cached under the
                // simple-task class name.
                var platformSimpleTask = conn.GetCachedObject(taskWrapper.Id, WorkflowTaskWrapper.Platform_ClassName_SimpleTask) as SimpleTaskListItem;
                if (platformSimpleTask == null)
                {
                    await taskWrapper.RestorePlatformObjectsAsync(token);
                    platformSimpleTask = conn.GetCachedObject(taskWrapper.Id, WorkflowTaskWrapper.Platform_ClassName_SimpleTask) as SimpleTaskListItem;
                    if (platformSimpleTask == null)
                    {
                        return;
                    }
                }

                var response = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformSimpleTask.GetSimpleTaskListItemFromSelfRelationAsync(t), token);
                platformSimpleTask = response.Content;

                // Only the decisions are cached, keyed taskId_decisionId; simple-task decisions
                // have no server fields to cache.
                platformSimpleTask.Decisions.ForEach(decision => conn.CacheObject(decision, platformSimpleTask.Id + "_" + decision.Id, null));
            }
        }
    }
}
