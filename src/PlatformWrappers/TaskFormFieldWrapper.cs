/*
 * Persists one form field of a workflow task decision in Realm and turns it back into the answer
 * objects the DocuWare server expects. Init builds it from a TaskFormField for servers of version
 * 700 or later, or from a workflow Field for older ones. CreateTypedField then attaches one typed
 * value object in the same Realm, and Clone and Remove copy or delete that object together with
 * its keyword children. GetSelectListEntriesAsync and the older-server branch of
 * GetDecisionFormFieldValue find the owning decision and task by scanning the Realm, then read the
 * platform field cached under the key taskId_decisionId_Id, restoring the decision's platform
 * objects once on a miss. GetTypedValue converts the stored value, and GetDecisionFormFieldValue
 * wraps it for the server version in use. Methods that add or remove Realm objects need this
 * object to be managed and a write transaction to be open.
 */
using DocuWare.Platform.Bpw.Schemas;
using DocuWare.Platform.ServerClient;
using DocuWare.Services.Http;
using Mobile4.Connect;
using Mobile4.Droid.Localization;
using Mobile4.ErrorHandling;
using Realms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BpwDataType = DocuWare.Platform.Bpw.Schemas.BpwDataType;
using Field = DocuWare.Platform.Bpw.Schemas.Field;
using Task = System.Threading.Tasks.Task;

namespace Mobile4.PlatformWrappers
{
    /// <summary>
    /// Keeps every member of this Realm model from being stripped by the linker.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class TaskFormFieldWrapper : RealmObject, Wrappable, IDialogField
    {
        /// <summary>
        /// Class name under which the connector caches TaskFormField objects; lookups for servers
        /// of version 700 or later pass it together with the taskId_decisionId_Id key.
        /// </summary>
        public static readonly string Platform_ClassName = "TaskFormField";

        /// <summary>
        /// Class name for the cached workflow Field objects of servers older than version 700,
        /// looked up with the same key format as Platform_ClassName.
        /// </summary>
        public static readonly string Field_Platform_ClassName = "Field";

        /// <summary>
        /// Class name GetDecisionFormFieldValue uses to read back the select list items that
        /// GetSelectListEntriesAsync cached by their display text for multi-select fields on older
        /// servers.
        /// </summary>
        public static readonly string BpwSelectListItem_Platform_ClassName = "BpwSelectListItem";

        /// <summary>
        /// The ID of the Comment field of the Decision represented by this TaskForm.
        /// </summary>
        public static readonly string RequestCommentField_Id = "RequestCommentField_Id";

        #region Interface Wrapper<T>

        /// <summary>
        /// Fills the field from its platform form field: a TaskFormField (servers from version 700
        /// on) or a workflow Field (older servers). The Id is the key part under which the task
        /// caches that platform field. Decimal fields allow two decimal places.
        /// </summary>
        /// <param name="platformObj">The platform TaskFormField or Field</param>
        public void Init(object platformObj)
        {
            // Branch for servers of version 700 or later; it leaves NotEmpty and IsMultiSelect
            // untouched, so they keep whatever value this object already holds (false on a new
            // object).
            if (platformObj is TaskFormField taskFormField)
            {
                FormFieldBase item = taskFormField.Item;
                // The numeric item Id is stored as text; GetDecisionFormFieldValue parses it back
                // with int.Parse, so for example Id 5 becomes "5" here and 5 again there.
                Id = item.Id.ToString();
                Label = item.Label;
                // Only CommonFormField items carry a select list GUID; any other item type, or an
                // empty GUID, leaves HasSelectList false.
                HasSelectList = !string.IsNullOrEmpty((item as CommonFormField)?.SelectListGuid);
                // Each form type maps to one dialog type, which CreateTypedField stores and uses
                // to choose the value object; any form type not listed falls to the default text
                // case.
                switch (item.FormFieldType)
                {
                    case FormTypeEnum.Numeric:
                        CreateTypedField(DialogFieldTypeEnum.Integer);
                        break;
                    case FormTypeEnum.Decimal:
                        CreateTypedField(DialogFieldTypeEnum.Decimal);
                        break;
                    case FormTypeEnum.Date:
                        CreateTypedField(DialogFieldTypeEnum.Date);
                        break;
                    case FormTypeEnum.DateTime:
                        CreateTypedField(DialogFieldTypeEnum.DateTime);
                        break;
                    // Keyword is mapped only in this branch; the older-server Field branch below
                    // never produces a keyword field.
                    case FormTypeEnum.Keyword:
                        CreateTypedField(DialogFieldTypeEnum.Keyword);
                        break;
                    // User, role and substitution-rule fields pick one name from their list and
                    // keep it in a text field.
                    case FormTypeEnum.User:
                        CreateTypedField(DialogFieldTypeEnum.User);
                        break;
                    case FormTypeEnum.Role:
                        CreateTypedField(DialogFieldTypeEnum.Role);
                        break;
                    case FormTypeEnum.SubstitutionRule:
                        CreateTypedField(DialogFieldTypeEnum.SubstitutionRule);
                        break;
                    default:
                        // Text and memo fields both take free text.
                        CreateTypedField(DialogFieldTypeEnum.Text);
                        break;
                }
            }
            else if (platformObj is Field field)
            {
                // The Field Id is already a string; the older-server answer path never parses it
                // as a number.
                Id = field.Id;
                Label = field.Label;
                // Only this branch copies the mandatory and multi-select flags from the server;
                // IsMultiSelect is later read by the select list caching and by the value
                // conversion.
                NotEmpty = field.IsMandatory;
                IsMultiSelect = field.IsMultiselect;
                HasSelectList = !string.IsNullOrEmpty(field.SelectListGuid);
                // Older servers only map integer, decimal, date and date-time; every other data
                // type, for example BpwDataType.Text, becomes a plain text field.
                switch (field.DataType)
                {
                    case BpwDataType.Integer:
                        CreateTypedField(DialogFieldTypeEnum.Integer);
                        break;
                    case BpwDataType.Decimal:
                        CreateTypedField(DialogFieldTypeEnum.Decimal);
                        break;
                    case BpwDataType.Date:
                        CreateTypedField(DialogFieldTypeEnum.Date);
                        break;
                    case BpwDataType.DateTime:
                        CreateTypedField(DialogFieldTypeEnum.DateTime);
                        break;
                    default:
                        CreateTypedField(DialogFieldTypeEnum.Text);
                        break;
                }
            }
            else
            {
                // Any other argument, including null, matches neither pattern and fails here
                // before anything is written.
                throw new ArgumentException("Called WrappableFactory.Create<TaskFormFieldWrapper> with an argument that is neither TaskFormField nor Field.");
            }
        }

        /// <summary>
        /// Sets the field type and adds its typed field to this object's Realm, so this object
        /// must already be managed inside a write transaction.
        /// </summary>
        private void CreateTypedField(DialogFieldTypeEnum type)
        {
            // The enum is stored as an int because that is the persisted property; FieldType casts
            // it back.
            DialogFieldType = (int)type;
            // Integer and Decimal share the numeric object, Date and DateTime each get their own,
            // Keyword gets a keyword object, and every other type, which includes Text, User, Role
            // and SubstitutionRule, gets a text object.
            switch (type)
            {
                case DialogFieldTypeEnum.Integer:
                case DialogFieldTypeEnum.Decimal:
                    // Integer fields get precision 0 and decimal fields 2;
                    // GetDecisionFormFieldValue passes this precision to StringValue when it
                    // builds the display text.
                    var numericField = new DialogNumericFieldWrapper { Precision = type == DialogFieldTypeEnum.Decimal ? 2 : 0 };
                    // The new object is added to this object's Realm before it is linked, so both
                    // live in the same Realm; outside a write transaction Realm.Add throws.
                    Realm.Add(numericField);
                    NumericField = numericField;
                    break;
                case DialogFieldTypeEnum.Date:
                    var dateField = new DialogDateFieldWrapper();
                    Realm.Add(dateField);
                    DateField = dateField;
                    break;
                case DialogFieldTypeEnum.DateTime:
                    var dateTimeField = new DialogDateTimeFieldWrapper();
                    Realm.Add(dateTimeField);
                    DateTimeField = dateTimeField;
                    break;
                case DialogFieldTypeEnum.Keyword:
                    var keywordField = new DialogKeywordFieldWrapper();
                    Realm.Add(keywordField);
                    KeywordField = keywordField;
                    break;
                default:
                    // Text fields created here always start with Length -1, which Clone copies
                    // unchanged.
                    var textField = new DialogTextFieldWrapper { Length = -1 };
                    Realm.Add(textField);
                    TextField = textField;
                    break;
            }
        }

        /// <summary>
        /// This must exist to fulfill the interface, but TaskFormFields are not updated, but removed and re-added.
        /// </summary>
        /// <exception cref="NotImplementedException"></exception>
        public void Update(object platformObj)
        {
            // Always throws; callers must Remove this field and Init a new one instead of updating
            // it.
            throw new NotImplementedException("Called TaskFormFieldWrapper.Update, tasks are not update but deleted and re-created instead");
        }

        /// <summary>
        /// TaskFormFields do not have platform properties, so just returns CompletedTask (this function exists,
        /// since this function is needed for the Wrappable interface
        /// </summary>
        /// <param name="token">The token to be used to abort the the update.</param>
        /// <returns>A Task denoting the update.</returns>
        public Task UpdatePlatformPropertiesAsync(CancellationToken token)
        {
            // Although there is nothing to update, the call still fails with DisconnectedException
            // when the connector is not logged in.
            Connector conn = Connector.Instance;

            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException("Called DecisionFormFieldWrapper.UpdatePlatformPropertiesAsync while not logged in.");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Removes the TaskFormField from the local Realm Database
        /// </summary>
        public void Remove()
        {
            // At most one typed object is deleted: the first non-null one in the order text,
            // numeric, memo, date, date-time, keyword, multi-select, which is the same order Clone
            // uses.
            RealmObject toDelete = null;
            if (TextField != null)
            {
                toDelete = TextField;
            }
            else if (NumericField != null)
            {
                toDelete = NumericField;
            }
            else if (MemoField != null)
            {
                toDelete = MemoField;
            }
            else if (DateField != null)
            {
                toDelete = DateField;
            }
            else if(DateTimeField != null)
            {
                toDelete = DateTimeField;
            }
            else if (KeywordField != null)
            {
                toDelete = KeywordField;

                // Keyword entries are Realm objects of their own, so they are deleted explicitly
                // rather than left behind when the keyword field goes.
                if(KeywordField.PrefilledValue != null && KeywordField.PrefilledValue.Count > 0)
                {
                    // The list is copied before Clear because Clear empties the live Realm list;
                    // the copy keeps the references so each entry can still be removed afterwards.
                    List<KeywordWrapper> prefilledValues = KeywordField.PrefilledValue.ToList();
                    KeywordField.PrefilledValue.Clear();
                    foreach (KeywordWrapper prefilled in prefilledValues)
                    {
                        this.Realm.Remove(prefilled);
                    }
                }

                if(KeywordField.Keywords != null && KeywordField.Keywords.Count > 0)
                {
                    List<KeywordWrapper> keywords = KeywordField.Keywords.ToList();
                    KeywordField.Keywords.Clear();
                    foreach (KeywordWrapper keyword in keywords)
                    {
                        this.Realm.Remove(keyword);
                    }
                }
            }
            else if(DecisionMultiSelectField != null)
            {
                // Multi-select fields hold both chosen values and prefilled values as
                // KeywordWrapper objects, and both lists are emptied and deleted the same way as
                // keyword entries.
                toDelete = DecisionMultiSelectField;

                if (DecisionMultiSelectField.PrefilledValues != null && DecisionMultiSelectField.PrefilledValues.Count > 0)
                {
                    List<KeywordWrapper> prefilledValues = DecisionMultiSelectField.PrefilledValues.ToList();
                    DecisionMultiSelectField.PrefilledValues.Clear();
                    foreach (KeywordWrapper prefilled in prefilledValues)
                    {
                        this.Realm.Remove(prefilled);
                    }
                }

                if (DecisionMultiSelectField.Values != null && DecisionMultiSelectField.Values.Count > 0)
                {
                    List<KeywordWrapper> values = DecisionMultiSelectField.Values.ToList();
                    DecisionMultiSelectField.Values.Clear();
                    foreach (KeywordWrapper value in values)
                    {
                        this.Realm.Remove(value);
                    }
                }
            }

            // Children go first and this object last; after Realm.Remove(this) the object is
            // invalid, so nothing may read its properties afterwards.
            if (toDelete != null)
            {
                Realm.Remove(toDelete);
            }
            Realm.Remove(this);
        }

        #endregion

        #region Interface Dialog Field Wrappable

        /// <summary>
        /// Used both as Name and as the last part of the cache key taskId_decisionId_Id; for
        /// servers of version 700 or later it must hold an integer unless it equals
        /// RequestCommentField_Id.
        /// </summary>
        public string Id { get; set; }


        /// <summary>
        /// Alias of Id; setting Name changes Id.
        /// </summary>
        public string Name
        {
            get
            {
                return this.Id;
            }
            set
            {
                this.Id = value;
            }
        }

        public string Label { get; set; }

        /// <summary>
        /// Reads the persisted DialogFieldType back as the enum; an int that matches no member
        /// still casts without error.
        /// </summary>
        public DialogFieldTypeEnum FieldType
        {
            get
            {
                return (DialogFieldTypeEnum) this.DialogFieldType;
            }
        }

        /// <summary>
        /// Set only by Init from the platform field's select list GUID; GetSelectListEntriesAsync
        /// does not check it.
        /// </summary>
        public bool HasSelectList { get; set; }

        /// <summary>
        /// Task form fields have no sequence, lock or visibility of their own: SequenceId, Locked
        /// and Visible return fixed values and ignore every assignment.
        /// </summary>
        public string SequenceId
        {
            get
            {
                return null;
            }
            set { }
        }

        public bool Locked
        {
            get
            {
                return false;
            }
            set { }
        }

        /// <summary>
        /// Init never sets ReadOnly; it keeps whatever value callers or Clone give it.
        /// </summary>
        public bool ReadOnly { get; set; }

        public bool NotEmpty { get; set; }

        public bool Visible
        {
            get
            {
                return true;
            }
            set { }
        }

        /// <summary>
        /// Of these typed value objects Init sets at most one, matching DialogFieldType; the rest
        /// stay null.
        /// </summary>
        public DialogTextFieldWrapper TextField { get; set; }

        public DialogNumericFieldWrapper NumericField { get; set; }

        /// <summary>
        /// Not persisted: the getter always returns null and the setter discards the value, so no
        /// memo object is ever linked to this field.
        /// </summary>
        [Ignored]
        public DialogMemoFieldWrapper MemoField { get => null; set { } }

        public DialogDateFieldWrapper DateField { get; set; }

        public DialogDateTimeFieldWrapper DateTimeField { get; set; }

        public DialogKeywordFieldWrapper KeywordField { get; set; }

        /// <summary>
        /// Builds a separate copy in the same Realm: scalar properties are copied, the first
        /// non-null typed object is recreated, and each keyword entry gets a new KeywordWrapper so
        /// that Remove on either field never deletes the other's entries. Must run inside a write
        /// transaction on a managed object.
        /// </summary>
        public IDialogField Clone()
        {
            // Name copies Id; the assignments to SequenceId, Locked and Visible have no effect
            // because those properties are fixed.
            TaskFormFieldWrapper wrapper = new TaskFormFieldWrapper
            {
                Name = Name,
                DialogFieldType = DialogFieldType,
                SequenceId = SequenceId,
                Label = Label,
                Locked = Locked,
                ReadOnly = ReadOnly,
                NotEmpty = NotEmpty,
                Visible = Visible,
                HasSelectList = HasSelectList,
                IsMultiSelect = IsMultiSelect,
                Description = Description,
                IsHiddenInStamp = IsHiddenInStamp

            };

            // Each copied typed object is added with update: false, so Realm inserts it as a new
            // object before it is linked to the clone.
            if (TextField != null)
            {
                DialogTextFieldWrapper textField = new DialogTextFieldWrapper
                {
                    Text = TextField.Text,
                    PrefilledValue = TextField.PrefilledValue,
                    Mask = TextField.Mask,
                    MaskErrorText = TextField.MaskErrorText,
                    SampleEditText = TextField.SampleEditText,
                    IsAutoNumber = TextField.IsAutoNumber,
                    Length = TextField.Length,
                    UsedAsDocumentName = TextField.UsedAsDocumentName,
                    AllowFiltering = TextField.AllowFiltering,
                    SelectListOnly = TextField.SelectListOnly,
                    SelectListType = TextField.SelectListType,
                    AssignedInternalSelectList = TextField.AssignedInternalSelectList
                };
                Realm.Add(textField, update: false);

                wrapper.TextField = textField;
            }
            else if (NumericField != null)
            {
                DialogNumericFieldWrapper numericField = new DialogNumericFieldWrapper
                {
                    Value = NumericField.Value,
                    PrefilledValue = NumericField.PrefilledValue,
                    Precision = NumericField.Precision,
                    UsedAsDocumentName = NumericField.UsedAsDocumentName,
                    AllowFiltering = NumericField.AllowFiltering,
                    SelectListOnly = NumericField.SelectListOnly,
                    SelectListType = NumericField.SelectListType,
                    AssignedInternalSelectList = NumericField.AssignedInternalSelectList,
                    Value2 = NumericField.Value2,
                    PrefilledValue2 = NumericField.PrefilledValue2
                };
                Realm.Add(numericField, update: false);

                wrapper.NumericField = numericField;
            }
            else if (MemoField != null)
            {
                DialogMemoFieldWrapper memoField = new DialogMemoFieldWrapper
                {
                    Memo = MemoField.Memo,
                    PrefilledValue = MemoField.PrefilledValue
                };
                Realm.Add(memoField, update: false);

                wrapper.MemoField = memoField;
            }
            else if (DateField != null)
            {
                DialogDateFieldWrapper dateField = new DialogDateFieldWrapper
                {
                    Date = DateField.Date,
                    PrefilledValue = DateField.PrefilledValue,
                    IsCurrentDate = DateField.IsCurrentDate,
                    UsedAsDocumentName = DateField.UsedAsDocumentName,
                    AllowFiltering = DateField.AllowFiltering,
                    SelectListOnly = DateField.SelectListOnly,
                    SelectListType = DateField.SelectListType,
                    AssignedInternalSelectList = DateField.AssignedInternalSelectList,
                    Date2 = DateField.Date2,
                    PrefilledValue2 = DateField.PrefilledValue2
                };
                Realm.Add(dateField, update: false);

                wrapper.DateField = dateField;
            }
            else if (DateTimeField != null)
            {
                DialogDateTimeFieldWrapper dateTimeField = new DialogDateTimeFieldWrapper
                {
                    DateTime = DateTimeField.DateTime,
                    PrefilledValue = DateTimeField.PrefilledValue,
                    IsCurrentDateTime = DateTimeField.IsCurrentDateTime,
                    UsedAsDocumentName = DateTimeField.UsedAsDocumentName,
                    DateTime2 = DateTimeField.DateTime2,
                    PrefilledValue2 = DateTimeField.PrefilledValue2
                };
                Realm.Add(dateTimeField, update: false);

                wrapper.DateTimeField = dateTimeField;
            }
            else if (KeywordField != null)
            {
                // The keyword object is added after its entries, which are created one by one and
                // appended to its lists; three keywords, for example, give three new
                // KeywordWrapper objects.
                DialogKeywordFieldWrapper keywordField = new DialogKeywordFieldWrapper
                {
                    Mask = KeywordField.Mask,
                    MaskErrorText = KeywordField.MaskErrorText,
                    SampleEditText = KeywordField.SampleEditText,
                    Length = KeywordField.Length,
                    AllowFiltering = KeywordField.AllowFiltering,
                    SelectListOnly = KeywordField.SelectListOnly,
                    SelectListType = KeywordField.SelectListType,
                    AssignedInternalSelectList = KeywordField.AssignedInternalSelectList
                };
                if(KeywordField.Keywords != null && KeywordField.Keywords.Count > 0)
                {
                    foreach(KeywordWrapper keyword in KeywordField.Keywords)
                    {
                        KeywordWrapper keywordCopy = new KeywordWrapper
                        {
                            Keyword = keyword.Keyword
                        };
                        Realm.Add(keywordCopy, update: false);
                        keywordField.Keywords.Add(keywordCopy);
                    }
                }
                if(KeywordField.PrefilledValue != null && KeywordField.PrefilledValue.Count > 0)
                {
                    foreach (KeywordWrapper keyword in KeywordField.PrefilledValue)
                    {
                        KeywordWrapper keywordCopy = new KeywordWrapper
                        {
                            Keyword = keyword.Keyword
                        };
                        Realm.Add(keywordCopy, update: false);
                        keywordField.PrefilledValue.Add(keywordCopy);
                    }
                }
                Realm.Add(keywordField, update: false);

                wrapper.KeywordField = keywordField;
            }
            else if(DecisionMultiSelectField != null)
            {
                // Multi-select chosen and prefilled values are copied the same way, each into a
                // fresh KeywordWrapper.
                DecisionMultiSelectFieldWrapper decisionMultiSelectField = new DecisionMultiSelectFieldWrapper();

                if(DecisionMultiSelectField.Values != null && DecisionMultiSelectField.Values.Count > 0)
                {
                    foreach (KeywordWrapper value in DecisionMultiSelectField.Values)
                    {
                        KeywordWrapper valueCopy = new KeywordWrapper
                        {
                            Keyword = value.Keyword
                        };
                        Realm.Add(valueCopy, update: false);
                        decisionMultiSelectField.Values.Add(valueCopy);
                    }
                }

                if (DecisionMultiSelectField.PrefilledValues != null && DecisionMultiSelectField.PrefilledValues.Count > 0)
                {
                    foreach (KeywordWrapper prefilledValue in DecisionMultiSelectField.PrefilledValues)
                    {
                        KeywordWrapper prefilledValueCopy = new KeywordWrapper
                        {
                            Keyword = prefilledValue.Keyword
                        };
                        Realm.Add(prefilledValueCopy, update: false);
                        decisionMultiSelectField.PrefilledValues.Add(prefilledValueCopy);
                    }
                }

                Realm.Add(decisionMultiSelectField, update: false);
                wrapper.DecisionMultiSelectField = decisionMultiSelectField;
            }
            // The clone is added last, once all its typed objects are linked, and is returned as a
            // managed object.
            Realm.Add(wrapper, update: false);

            return wrapper;
        }

        /// <summary>
        /// Retrives the select list for this TaskFormField, the TaskFormFieldWrapper must be uploaded to Platform.
        /// If the restriction on the TaskFormField is DateTime but the data type of the list is int, the call will work but the InvalidCastExceptions will be thrown during conversion.
        /// </summary>
        /// <typeparam name="T">int, double, string or DateTime, depending on the field type. DateTime fields only support DateTime type.</typeparam>
        /// <param name="expression">Expression to specify what data is retrieved. Used for downloading data in parts.</param>
        /// <param name="token">The token to be used to abort the retrieval. For requests that should have a timeout, make sure its source has a timeouts specified.</param>
        /// <returns>The list of all select list entries (all of the same type).</returns>
        public async Task<List<T>> GetSelectListEntriesAsync<T>(SelectListExpression expression, CancellationToken token)
        {
            // Fails early with DisconnectedException when offline, before any Realm lookup.
            Connector conn = Connector.Instance;

            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException("Called DecisionFormFieldWrapper.GetSelectListEntriesAsync while not logged in.");
            }

            DialogFieldTypeEnum type = (DialogFieldTypeEnum)this.DialogFieldType;

            // T must match the field type: DateTime for Date, double for Integer and Decimal,
            // string for the text-like types. Any other field type, DateTime included, throws
            // here; for example asking an Integer field for List<int> fails while List<double>
            // works.
            switch (type)
            {
                case DialogFieldTypeEnum.Date:
                    if (typeof(T) != typeof(System.DateTime))
                    {
                        throw new InvalidOperationException("Date field supports only select lists of type DateTime.");
                    }
                    break;
                case DialogFieldTypeEnum.Integer:
                case DialogFieldTypeEnum.Decimal:
                    if (typeof(T) != typeof(double))
                    {
                        throw new InvalidOperationException("Numeric or Decimal fields support only select lists of type double.");
                    }
                    break;
                case DialogFieldTypeEnum.Text:
                case DialogFieldTypeEnum.Keyword:
                case DialogFieldTypeEnum.User:
                case DialogFieldTypeEnum.Role:
                case DialogFieldTypeEnum.SubstitutionRule:
                    if (typeof(T) != typeof(string))
                    {
                        throw new InvalidOperationException(type.ToString() + " field supports only select lists of type string.");
                    }
                    break;

                default:
                    throw new InvalidOperationException("This field does not support select lists of any type.");
            }

            // ToList loads every decision so the nested predicate runs in memory; the first valid
            // decision that lists this field among its form fields is taken as the owner.
            DecisionWrapper decisionWrapper = Realm.All<DecisionWrapper>().ToList().FirstOrDefault(d => d.IsValid && d.FormFields != null && d.FormFields.FirstOrDefault(f => f.Equals(this)) != null);

            if (decisionWrapper == null)
            {
                throw new InvalidOperationException("This TaskFormField does not belong to any decision or decision is not valid.");
            }
            string decisionId = decisionWrapper.Id;

            // The owning task is found the same way, by scanning every task for one whose
            // Decisions contain the decision just found.
            WorkflowTaskWrapper taskWrapper = Realm.All<WorkflowTaskWrapper>().ToList().FirstOrDefault(t => t.IsValid && t.Decisions != null && t.Decisions.FirstOrDefault(f => f.Equals(decisionWrapper)) != null);

            if (taskWrapper == null)
            {
                throw new InvalidOperationException("This TaskFormField's decision does not belong to any task or task is not valid.");
            }
            string taskId = taskWrapper.Id;

            // The cache key joins task, decision and field Id with underscores, e.g. task "t1",
            // decision "d2" and field "5" give "t1_d2_5"; the class name depends on the server
            // version.
            object platformField = null;
            if (conn.DocuWareVersion >= 700)
            {
                platformField = conn.GetCachedObject(taskId + "_" + decisionId + "_" + this.Id, Platform_ClassName) as TaskFormField;
            }
            else
            {
                platformField = conn.GetCachedObject(taskId + "_" + decisionId + "_" + this.Id, Field_Platform_ClassName) as Field;
            }
            // On a miss the decision restores its platform objects and the cache is read exactly
            // once more; a second miss raises ObjectGoneException.
            if (platformField == null)
            {
                await decisionWrapper.RestorePlatformObjectsAsync(token);

                if (conn.DocuWareVersion >= 700)
                {
                    platformField = conn.GetCachedObject(taskId + "_" + decisionId + "_" + this.Id, Platform_ClassName) as TaskFormField;
                }
                else
                {
                    platformField = conn.GetCachedObject(taskId + "_" + decisionId + "_" + this.Id, Field_Platform_ClassName) as Field;
                }
                if (platformField == null)
                {
                    throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Field, "Called TaskFormFieldWrapper.GetSelectListEntriesAsync for a field that is missing on the server (e.g. task has been already completed).");
                }
            }

            // Entries are appended in server order or in sorted order; when nothing matches or
            // Start is past the end, the list comes back empty.
            List<T> selectListValues = new List<T>();
            if (conn.DocuWareVersion >= 700)
            {
                CommonFormField taskFormField = (platformField as TaskFormField).Item as CommonFormField;

                // First throws if no stored account matches the current one; that account's
                // organization must already be cached for the lookups below.
                RealmAccount ownedRealm = Realm.All<RealmAccount>().ToList().First(a => a.IsEqualToAccount(conn.CurrentAccount));
                Organization platformOrganization = conn.GetCachedObject(ownedRealm.Organization.Id, OrganizationWrapper.Platform_ClassName) as Organization;

                // User fields list the members of the group whose Id equals the field's select
                // list GUID, sorted by name.
                if (type == DialogFieldTypeEnum.User)
                {
                    DocuWare.Platform.ServerClient.Groups groupsRelation = (await PlatformTaskQueue.Instance.QueueTaskAsync((t) => platformOrganization.GetGroupsFromGroupsRelationAsync(t),
                                                                            token, true)).Content;
                    DocuWare.Platform.ServerClient.Group group = groupsRelation.Item.FirstOrDefault(g => g.Id == taskFormField.SelectListGuid);
                    DocuWare.Platform.ServerClient.Users groupUsers = (await PlatformTaskQueue.Instance.QueueTaskAsync((t) => group.GetUsersFromUsersRelationAsync(t),
                                                                       token, true)).Content;
                    // Paging is done locally: with 10 users, Start 8 and Count 5, GetRange takes
                    // min(5, 10 - 8) = 2 names from index 8. If Start is not below the count,
                    // nothing is added.
                    if (groupUsers.User.Count > expression.Start)
                    {
                        List<User> orderedUsers = groupUsers.User.OrderBy(u => u.Name).ToList();
                        orderedUsers.GetRange(expression.Start, Math.Min(expression.Count, groupUsers.User.Count - expression.Start)).ForEach(u => selectListValues.Add((T)Convert.ChangeType(u.Name, typeof(T))));
                    }
                }
                else if (type == DialogFieldTypeEnum.Role)
                {
                    // Role fields list every role of the organization, sorted by name and paged
                    // the same way; the select list GUID is not used.
                    DocuWare.Platform.ServerClient.Roles rolesRelation = (await PlatformTaskQueue.Instance.QueueTaskAsync((t) => platformOrganization.GetRolesFromRolesRelationAsync(t),
                                                                          token, true)).Content;
                    if (rolesRelation.Item.Count > expression.Start)
                    {
                        List<Role> orderedRoles = rolesRelation.Item.OrderBy(r => r.Name).ToList();
                        orderedRoles.GetRange(expression.Start, Math.Min(expression.Count, rolesRelation.Item.Count - expression.Start)).ForEach(r => selectListValues.Add((T)Convert.ChangeType(r.Name, typeof(T))));
                    }
                }
                else if (type == DialogFieldTypeEnum.SubstitutionRule)
                {
                    // Substitution-rule fields take the rules of the substitution list whose Guid
                    // equals the select list GUID, sorted by name and paged locally.
                    DocuWare.Platform.ServerClient.SubstitutionLists substitutionListsRelation = (await PlatformTaskQueue.Instance.QueueTaskAsync((t) => platformOrganization.GetSubstitutionListsFromSubstitutionListsRelationAsync(t),
                                                                                                  token, true)).Content;
                    DocuWare.Platform.ServerClient.SubstitutionList substitutionList = substitutionListsRelation.Item.FirstOrDefault(s => s.Guid == taskFormField.SelectListGuid);
                    DocuWare.Platform.ServerClient.SubstitutionRules rules = (await PlatformTaskQueue.Instance.QueueTaskAsync((t) => substitutionList.GetSubstitutionRulesFromSubstitutionRulesRelationAsync(t),
                                                                              token, true)).Content;
                    if (rules.Item.Count > expression.Start)
                    {
                        List<SubstitutionRule> orderedRules = rules.Item.OrderBy(r => r.Name).ToList();
                        orderedRules.GetRange(expression.Start, Math.Min(expression.Count, rules.Item.Count - expression.Start)).ForEach(r => selectListValues.Add((T)Convert.ChangeType(r.Name, typeof(T))));
                    }
                }
                else
                {
                    // Text, keyword, date and numeric fields read values from the organization's
                    // select list with the matching Guid; with no match the result stays empty.
                    DocuWare.Platform.ServerClient.SelectListInfos selectListInfosRelation = (await PlatformTaskQueue.Instance.QueueTaskAsync((t) => platformOrganization.GetSelectListInfosFromSelectListInfosRelationAsync(t),
                                                                                              token, true)).Content;
                    DocuWare.Platform.ServerClient.SelectListInfo selectListInfo = selectListInfosRelation.SelectLists.FirstOrDefault(s => s.Guid == taskFormField.SelectListGuid);
                    if (selectListInfo != null)
                    {
                        // Here the server does the paging and prefix filtering, using Start, Count
                        // and ValuePrefix from the expression.
                        SelectListValuesQuery query = new SelectListValuesQuery()
                        {
                            Count = expression.Count,
                            Start = expression.Start,
                            ValuePrefix = expression.ValuePrefix
                        };

                        // The return type asks the server for typed values that fit the field:
                        // date, decimal or string.
                        switch (type)
                        {
                            case DialogFieldTypeEnum.Date:
                                query.ReturnType = ItemChoiceType1.Date.ToString();
                                break;
                            case DialogFieldTypeEnum.Integer:
                            case DialogFieldTypeEnum.Decimal:
                                query.ReturnType = ItemChoiceType1.Decimal.ToString();
                                break;
                            case DialogFieldTypeEnum.Text:
                            case DialogFieldTypeEnum.Keyword:
                                query.ReturnType = ItemChoiceType1.String.ToString();
                                break;
                        }

                        SelectListValuesResult result = (await PlatformTaskQueue.Instance.QueueTaskAsync((t) => selectListInfo.PostToValuesRelationForSelectListValuesResultAsync(t, query),
                                                         token, true)).Content;

                        // Typed values are preferred; when the server sends none, the plain Value
                        // strings are walked instead.
                        int count = ((result.SingleColumn.TypedValue.Count > 0) ? result.SingleColumn.TypedValue.Count : result.SingleColumn.Value.Count);
                        for (int i = 0; i < count; ++i)
                        {
                            bool typedValueParsed = false;
                            // A typed item is used only if its runtime type fits the field:
                            // DateTime for dates, long or decimal for numbers, string for text and
                            // keywords.
                            if (result.SingleColumn.TypedValue.Count > 0)
                            {
                                switch (type)
                                {
                                    case DialogFieldTypeEnum.Date:
                                        typedValueParsed = result.SingleColumn.TypedValue[i].Item is DateTime;
                                        break;
                                    case DialogFieldTypeEnum.Integer:
                                    case DialogFieldTypeEnum.Decimal:
                                        typedValueParsed = (result.SingleColumn.TypedValue[i].Item is long) || (result.SingleColumn.TypedValue[i].Item is decimal);
                                        break;
                                    case DialogFieldTypeEnum.Text:
                                    case DialogFieldTypeEnum.Keyword:
                                        typedValueParsed = result.SingleColumn.TypedValue[i].Item is string;
                                        break;
                                }
                            }

                            if (typedValueParsed)
                            {
                                switch (type)
                                {
                                    case DialogFieldTypeEnum.Date:
                                    case DialogFieldTypeEnum.DateTime:
                                        selectListValues.Add((T)result.SingleColumn.TypedValue[i].Item);
                                        break;
                                    case DialogFieldTypeEnum.Integer:
                                    case DialogFieldTypeEnum.Decimal:
                                        // Numbers are converted to T, which is double here, e.g.
                                        // long 42 becomes 42.0.
                                        selectListValues.Add((T)Convert.ChangeType(result.SingleColumn.TypedValue[i].Item, typeof(T)));
                                        break;
                                    case DialogFieldTypeEnum.Text:
                                    case DialogFieldTypeEnum.Keyword:
                                        selectListValues.Add((T)result.SingleColumn.TypedValue[i].Item);
                                        break;
                                }
                            }
                            else
                            {
                                // Otherwise the string form at the same index is parsed with the
                                // current culture.
                                try
                                {
                                    selectListValues.Add((T)Convert.ChangeType(result.SingleColumn.Value[i], typeof(T), System.Globalization.CultureInfo.CurrentCulture));
                                }
                                catch
                                {
                                    // Under en-GB a failed parse is retried with en-US; for
                                    // example "12/31/2020" fails as day/month in en-GB but parses
                                    // as December 31 in en-US, and continue skips the rethrow.
                                    if (System.Globalization.CultureInfo.CurrentCulture.Name.Equals("en-GB"))
                                    {
                                        try
                                        {
                                            selectListValues.Add((T)Convert.ChangeType(result.SingleColumn.Value[i], typeof(T), new System.Globalization.CultureInfo("en-US")));
                                            continue;
                                        }
                                        catch
                                        { }
                                    }

                                    // Any entry that still cannot be converted aborts the whole
                                    // call; no partial list is returned.
                                    throw new InvalidOperationException("Error converting " + result.SingleColumn.Value[i] + " to " + typeof(T).Name);
                                }

                            }
                        }
                    }
                }
            }
            else
            {
                // Older servers: DialogExpression is cleared and typed results are requested
                // before the expression is posted; a null expression is posted as null.
                if (expression != null)
                {
                    expression.DialogExpression = null;
                }
                if (expression != null)
                {
                    expression.Typed = true;
                }
                if ((expression != null) && (expression.DialogExpression != null))
                {
                    expression.ExcludeExternal = true;
                }
                // The server pages and filters the list for this Field; each item's Name.Item
                // carries the value.
                DeserializedHttpResponse<BpwSelectList> result = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => (platformField as Field).PostToSelectListRelationForBpwSelectListAsync(t, expression),
                                                                 token, true);
                BpwSelectList selectListValuesResult = result.Content;
                for (int i = 0; i < selectListValuesResult.Items.Count; ++i)
                {
                    bool typedValueParsed = false;

                    switch (type)
                    {
                        case DialogFieldTypeEnum.Date:
                            typedValueParsed = selectListValuesResult.Items[i].Name.Item is DateTime;
                            break;
                        case DialogFieldTypeEnum.Integer:
                        case DialogFieldTypeEnum.Decimal:
                            typedValueParsed = (selectListValuesResult.Items[i].Name.Item is long) || (selectListValuesResult.Items[i].Name.Item is decimal);
                            break;
                        case DialogFieldTypeEnum.Text:
                        case DialogFieldTypeEnum.Keyword:
                        case DialogFieldTypeEnum.User:
                        case DialogFieldTypeEnum.Role:
                        case DialogFieldTypeEnum.SubstitutionRule:
                            typedValueParsed = selectListValuesResult.Items[i].Name.Item is string;

                            // For multi-select fields each item is cached under its display text,
                            // so GetDecisionFormFieldValue can later turn chosen texts back into
                            // item Ids.
                            if (IsMultiSelect)
                            {
                                conn.CacheObject(selectListValuesResult.Items[i], selectListValuesResult.Items[i].Name.Item.ToString());
                            }
                            break;
                    }
                    // Items whose type already fits are cast directly, except numbers, which are
                    // converted to double.
                    if (typedValueParsed)
                    {
                        switch (type)
                        {
                            case DialogFieldTypeEnum.Date:
                            case DialogFieldTypeEnum.DateTime:
                            case DialogFieldTypeEnum.Text:
                            case DialogFieldTypeEnum.Keyword:
                            case DialogFieldTypeEnum.User:
                            case DialogFieldTypeEnum.SubstitutionRule:
                            case DialogFieldTypeEnum.Role:
                                selectListValues.Add((T)selectListValuesResult.Items[i].Name.Item);
                                break;
                            case DialogFieldTypeEnum.Integer:
                            case DialogFieldTypeEnum.Decimal:
                                selectListValues.Add((T)Convert.ChangeType(selectListValuesResult.Items[i].Name.Item, typeof(T)));
                                break;
                        }
                    }
                    else 
                    {
                        // Items that do not fit are converted from the raw item with the current
                        // culture, with the same en-GB to en-US retry and the same failure on the
                        // first entry that cannot be converted.
                        try
                        {
                            selectListValues.Add((T)Convert.ChangeType(selectListValuesResult.Items[i].Name.Item, typeof(T), System.Globalization.CultureInfo.CurrentCulture));
                        }
                        catch
                        {
                            if (System.Globalization.CultureInfo.CurrentCulture.Name.Equals("en-GB"))
                            {
                                try
                                {
                                    selectListValues.Add((T)Convert.ChangeType(selectListValuesResult.Items[i].Name.Item, typeof(T), new System.Globalization.CultureInfo("en-US")));
                                    continue;
                                }
                                catch
                                { }
                            }

                            throw new InvalidOperationException("Error converting " + selectListValuesResult.Items[i].Name.Item + " to " + typeof(T).Name);
                        }
                    }
                    
                }
            }

            return selectListValues;
        }

        #endregion

        #region Interface Dialog Field Stampable

        /// <summary>
        /// Set only by the older-server branch of Init; it decides whether user, role and
        /// substitution-rule values go out as keywords and whether select list items are cached.
        /// </summary>
        public bool IsMultiSelect { get; set; }

        /// <summary>
        /// Init never creates this object; when it is set, Remove and Clone handle its lists and
        /// GetTypedValue reads its Values.
        /// </summary>
        public DecisionMultiSelectFieldWrapper DecisionMultiSelectField { get; set; }

        /// <summary>
        /// Confidence and Suggestions are not persisted and always return 0 and null.
        /// </summary>
        [Ignored]
        public int Confidence { get => 0; set { } }

        [Ignored]
        public IList<DocumentIndexFieldValueWrapper> Suggestions { get => null; }

        #endregion

        /// <summary>
        /// Persisted int form of DialogFieldTypeEnum, written by CreateTypedField and read through
        /// FieldType and the casts in the conversion methods.
        /// </summary>
        public int DialogFieldType { get; set; }

        /// <summary>
        /// Converts this TaskFormField's value to a typed value, containing the current information.
        /// </summary>
        /// <returns>The typed value.</returns>
        internal DocumentIndexFieldValue GetTypedValue()
        {
            // Reads the typed object that belongs to DialogFieldType, so that object must be set
            // for the matching case.
            DialogFieldTypeEnum type = (DialogFieldTypeEnum)this.DialogFieldType;

            switch (type)
            {
                case DialogFieldTypeEnum.Text:
                    // Servers older than version 700 get an empty string for a missing text, newer
                    // ones get null.
                    return new DocumentIndexFieldValue()
                    {
                        ItemElementName = ItemChoiceType.String,
                        Item = (Connector.Instance.DocuWareVersion < 700) ? (TextField.Text ?? String.Empty) : TextField.Text
                    };
                // Numeric fields send their element type even when no value is set; Item then
                // stays null.
                case DialogFieldTypeEnum.Integer:
                    DocumentIndexFieldValue integer = new DocumentIndexFieldValue()
                    {
                        ItemElementName = ItemChoiceType.Int
                    };
                    if (NumericField.Value != null)
                    {
                        integer.Item = Convert.ToInt32(NumericField.Value.Value);
                    }
                    return integer;
                case DialogFieldTypeEnum.Decimal:
                    DocumentIndexFieldValue dec = new DocumentIndexFieldValue()
                    {
                        ItemElementName = ItemChoiceType.Decimal
                    };
                    if (NumericField.Value != null)
                    {
                        dec.Item = Convert.ToDecimal(NumericField.Value.Value);
                    }
                    return dec;
                case DialogFieldTypeEnum.Keyword:
                    // Keywords are sent in list order as plain strings.
                    return new DocumentIndexFieldValue()
                    {
                        Item = new DocumentIndexFieldKeywords()
                        {
                            Keyword = new List<string>(KeywordField.Keywords.Select(k => k.Keyword))
                        },
                        ItemElementName = ItemChoiceType.Keywords
                    };
                case DialogFieldTypeEnum.Date:
                    // The date is taken in local time with the time of day dropped: 23:30 stored
                    // at offset 0, read in a UTC+2 zone, is 01:30 the next day, so the next day's
                    // date is sent.
                    return new DocumentIndexFieldValue()
                    {
                        ItemElementName = ItemChoiceType.Date,
                        Item = DateField.Date?.LocalDateTime.Date
                    };
                case DialogFieldTypeEnum.DateTime:
                    // Servers of version 700 or later get the instant converted to UTC and marked
                    // DateTimeKind.Utc.
                    if (Connector.Instance.DocuWareVersion >= 700)
                    {
                        DocumentIndexFieldValue dateTime = new DocumentIndexFieldValue()
                        {
                            ItemElementName = ItemChoiceType.DateTime
                        };
                        if (DateTimeField.DateTime != null)
                        {
                            dateTime.Item = DateTime.SpecifyKind(DateTimeField.DateTime.Value.UtcDateTime, DateTimeKind.Utc);
                        }
                        return dateTime;
                    }
                    // Older servers get the clock time as stored, with its offset dropped.
                    return new DocumentIndexFieldValue()
                    {
                        ItemElementName = ItemChoiceType.DateTime,
                        Item = DateTimeField.DateTime?.DateTime
                    };
                case DialogFieldTypeEnum.User:
                case DialogFieldTypeEnum.Role:
                case DialogFieldTypeEnum.SubstitutionRule:
                    // Multi-select user, role and substitution-rule fields send their chosen
                    // values as keywords; single-select ones send the text like a text field.
                    if (IsMultiSelect)
                    {
                        return new DocumentIndexFieldValue()
                        {
                            ItemElementName = ItemChoiceType.Keywords,
                            Item = new DocumentIndexFieldKeywords()
                            {
                                Keyword = new List<string>(DecisionMultiSelectField.Values.Select(v => v.Keyword))
                            }
                        };
                    }
                    return new DocumentIndexFieldValue()
                    {
                        ItemElementName = ItemChoiceType.String,
                        Item = (Connector.Instance.DocuWareVersion < 700) ? (TextField.Text ?? String.Empty) : TextField.Text
                    };
            }
            // Any other field type yields null.
            return null;
        }

        /// <summary>
        /// Converts this TaskFormField to a DecisionFormFieldValue object required to answer a UserTask.
        /// </summary>
        /// <param name="token">The token to be used to abort the conversion, only necessary for DocuWare version &lt;7.0.0.</param>
        /// <returns>The DecisionFormFieldValue object required to answer a UserTask.</returns>
        internal async Task<FormFieldValue> GetDecisionFormFieldValue(CancellationToken token)
        {
            // The typed value is built first and used by both server-version branches.
            DocumentIndexFieldValue typedValue = GetTypedValue();

            Connector conn = Connector.Instance;

            if (conn.DocuWareVersion >= 700)
            {
                // The decision comment is answered under the localized comment name; Value is that
                // name, a colon and the text, or just the name and colon when the text is null.
                if (this.Id == RequestCommentField_Id)
                {
                    return new DocuWare.Platform.ServerClient.DecisionFormFieldValue()
                    {
                        Name = StringResources.comment,
                        Value = StringResources.comment + ": " + ((typedValue.StringValue(this.NumericField?.Precision ?? 0) == null) ? "" : typedValue.StringValue(this.NumericField?.Precision ?? 0) ),
                        TypedValue = typedValue,
                    };
                }
                else
                {
                    // Other fields send their numeric Id; int.Parse throws FormatException if Id
                    // holds no integer.
                    return new DocuWare.Platform.ServerClient.DecisionFormFieldValue()
                    {
                        Id = int.Parse(Id),
                        Name = Label,
                        TypedValue = typedValue,
                    };
                }
            }
            else
            {
                // The display text is taken before the GUID swap below, so Value shows the chosen
                // names while TypedValue carries the item Ids.
                string stringValue = typedValue.StringValue(this.NumericField?.Precision ?? 0);
                
                DialogFieldTypeEnum type = (DialogFieldTypeEnum)this.DialogFieldType;

                // Each chosen text is looked up among the select list items cached by
                // GetSelectListEntriesAsync and replaced by that item's Id, keeping the order.
                if (this.IsMultiSelect && (type == DialogFieldTypeEnum.Role || type == DialogFieldTypeEnum.User || type == DialogFieldTypeEnum.SubstitutionRule))
                {
                    // we must swap the select list text values to GUIDs
                    var guids = (typedValue.Item as DocumentIndexFieldKeywords).Keyword.Select(v => (conn.GetCachedObject(v, BpwSelectListItem_Platform_ClassName) as BpwSelectListItem).Id);
                    (typedValue.Item as DocumentIndexFieldKeywords).Keyword = guids.ToList();
                }

                if (this.Id == RequestCommentField_Id)
                {
                    // The comment is always sent with data type Text, whatever type the field
                    // holds.
                    return new DocuWare.Platform.Bpw.Schemas.DecisionFormFieldValue()
                    {
                        Name = StringResources.comment,
                        Value = StringResources.comment + ": " + ((stringValue == null) ? "" : stringValue),
                        TypedValue = typedValue,
                        BpwDataType = BpwDataType.Text.ToString(),
                    };
                }
                else
                {
                    // Same owner search as in GetSelectListEntriesAsync, needed here to build the
                    // cache key of the workflow Field.
                    DecisionWrapper decisionWrapper = Realm.All<DecisionWrapper>().ToList().FirstOrDefault(d => d.IsValid && d.FormFields != null && d.FormFields.FirstOrDefault(f => f.Equals(this)) != null);

                    if (decisionWrapper == null)
                    {
                        throw new InvalidOperationException("This TaskFormField does not belong to any decision or decision is not valid.");
                    }
                    string decisionId = decisionWrapper.Id;

                    WorkflowTaskWrapper taskWrapper = Realm.All<WorkflowTaskWrapper>().ToList().FirstOrDefault(t => t.IsValid && t.Decisions != null && t.Decisions.FirstOrDefault(f => f.Equals(decisionWrapper)) != null);

                    if (taskWrapper == null)
                    {
                        throw new InvalidOperationException("This TaskFormField's decision does not belong to any task or task is not valid.");
                    }
                    string taskId = taskWrapper.Id;

                    // The cached Field supplies the attributes that the older answer format
                    // repeats; one restore and retry is made before giving up.
                    Field field = conn.GetCachedObject(taskId + "_" + decisionId + "_" + this.Id, Field_Platform_ClassName) as Field;
                    if (field == null)
                    {
                        //try to fetch this Task's data (maybe this was just moved to DB, the platformObject wasn't cached and this is running in another thread.)
                        await decisionWrapper.RestorePlatformObjectsAsync(token);

                        field = conn.GetCachedObject(taskId + "_" + decisionId + "_" + this.Id, Field_Platform_ClassName) as Field;
                        if (field == null)
                        {
                            throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Field, "Called TaskFormFieldWrapper.GetDecisionFormFieldValue for a field that is missing on the server (e.g. task has been already completed).");
                        }
                    }

                    // Value is the label, a colon and the text; the remaining attributes are
                    // copied from the server's Field rather than from this object.
                    return new DocuWare.Platform.Bpw.Schemas.DecisionFormFieldValue()
                    {
                        Name = this.Label,
                        TypedValue = typedValue,
                        Value = Label + ": " + ((stringValue == null) ? "" : stringValue),

                        AdditionalParameter = field.AdditionalParameter,
                        BpwDataType = field.DataType.ToString(),
                        FilterGuid = field.FilterGuid,
                        VariableName = field.VariableName,
                        IsMandatory = field.IsMandatory,
                        IsMultiSelect = field.IsMultiselect,
                        SelectListGuid = field.SelectListGuid,
                        SelectListOnly = field.IsSelectListOnly,
                    };
                }
            }
        }

        #region Interface DialogFieldStampable

        /// <summary>
        /// Description and IsHiddenInStamp are plain stored values; within this class only Clone
        /// reads them.
        /// </summary>
        public string Description { get; set; }

        public bool IsHiddenInStamp { get; set; }

        #endregion
    }
}
