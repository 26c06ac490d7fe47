/*
 * Keeps a server stamp form field as a Realm object and presents it through the dialog-field
 * interface. Init copies the name, label, type, select-list flag and not-empty flag from a
 * StampFormField and creates one typed child object (date, date-time, numeric, text or keyword) in
 * the same Realm. Update refreshes those values, either adjusting the child's constraints in place
 * or replacing the child when the server type changed. GetFormFieldValue turns the child's current
 * value into a FormFieldValue to post, Clone copies the field and its child into the Realm, and
 * GetSelectListEntriesAsync finds the owning stamp, resolves the platform field from the connector
 * cache and converts the server's select list into a typed list. Every method that adds or removes
 * children goes through this.Realm, so the object must already be managed and the call must run
 * inside a write transaction.
 */
using DocuWare.Platform.ServerClient;
using DocuWare.Services.Http;
using DocuWare.Services.Http.Client;
using Mobile4.Connect;
using Mobile4.ErrorHandling;
using Mobile4.PlatformWrappers;
using Realms;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Mobile4.PlatformWrappers
{
    /// <summary>
    /// Wrapper around the <see cref="StampFormField">StampFormField</see>.
    /// </summary>
    /// <remarks>
    /// Subclasses <see cref="Realms.RealmObject">RealmObject</see>.<br />
    /// Implements the <see cref="IDialogField">IDialogField</see> interface.<br />
    /// Use <see cref="IDialogField">IDialogField</see> if you want to write code that can be used regardless whether the stamp form field is loaded from the server, e.g. as part of an import dialog, or filled in locally by the user.<br />
    /// StampFormFieldWrapper stores information from its <see cref="StampFormField">StampFormField</see>, e.g. Label, Length, Mask, etc.<br />
    /// You may clone this object via the <see cref="Clone">Clone</see> method. The clone is added to the same Realm.<br />
    /// Requires an open server connection when calling <see cref="UpdatePlatformPropertiesAsync">UpdatePlatformPropertiesAsync</see> or <see cref="GetSelectListEntriesAsync">GetSelectListEntriesAsync</see>.
    /// </remarks>
    public class StampFormFieldWrapper : RealmObject, Wrappable, IDialogField
    {
        #region Constants

        /// <summary>
        /// Type key for connector cache lookups. GetSelectListEntriesAsync pairs it with keys of
        /// the form stampId_fieldName.
        /// </summary>
        public static readonly string Platform_ClassName = "StampFormField";

        #endregion

        /// <summary>
        /// Holds the platform field's Name. The Name property reads and writes this same value, and
        /// GetSelectListEntriesAsync appends it to the stamp Id to build the cache key.
        /// </summary>
        public string Id { get; set; }

        #region Factory methods

        //Initialize the wrapper from a platform object
        public void Init(Object platformObj)
        {
            // Only a StampFormField is accepted. Any other object, and null as well, fails the
            // type test and raises ArgumentException.
            if (platformObj is StampFormField)
            {
                StampFormField platformStampFormField = platformObj as StampFormField;
                Id = platformStampFormField.Name;
                Label = platformStampFormField.Label;
                // The platform DWFieldType is stored as an int. FieldType and the switches in
                // GetFormFieldValue and GetSelectListEntriesAsync cast it to DialogFieldTypeEnum,
                // so the code relies on the two enums sharing numeric values.
                DialogFieldType = (int)platformStampFormField.DWFieldType;
                // The field counts as having a select list only when lists are assigned and a
                // simple select-list relation link is present. That link is what
                // GetSelectListEntriesAsync later posts to.
                HasSelectList = platformStampFormField.SelectListsAssigned && platformStampFormField.SimpleSelectListRelationLink != null;
                NotEmpty = platformStampFormField.NotEmpty;

                // Creates the one typed child that matches the server type. For any type other
                // than the five handled, this throws after the scalar properties above have
                // already been assigned.
                CreateTypedField(platformStampFormField);
            }
            else
                throw new ArgumentException("Called WrappableFactory.Create<StampFormFieldWrapper> with an argument that is not a StampFormField.");
        }

        //Update the wrapper from a platform object
        public void Update(Object platformObj)
        {
            if (platformObj is StampFormField)
            {
                StampFormField platformStampFormField = platformObj as StampFormField;
                Label = platformStampFormField.Label;
                HasSelectList = platformStampFormField.SelectListsAssigned;
                NotEmpty = platformStampFormField.NotEmpty;

                //If the field type is unchanged, update the constraints of the typed field
                if ((int)platformStampFormField.DWFieldType == this.DialogFieldType)
                {
                    // Updating the existing child in place keeps its user-entered and prefilled
                    // values, and only the server constraints are overwritten. Date and DateTime
                    // children have no server constraints, and Numeric and Decimal share one
                    // numeric child.
                    switch (platformStampFormField.DWFieldType)
                    {
                        case DWFieldType.DateTime:
                        case DWFieldType.Date:
                            //no constraints
                            break;
                        case DWFieldType.Numeric:
                        case DWFieldType.Decimal:
                            // Precision decides how GetFormFieldValue posts the value. Changing it
                            // from 0 to 2, for example, switches the posted item from Int to
                            // Decimal.
                            this.NumericField.Precision = platformStampFormField.Precision;
                            break;
                        case DWFieldType.Text:
                            this.TextField.Mask = platformStampFormField.Mask;
                            this.TextField.MaskErrorText = platformStampFormField.MaskErrorText;
                            this.TextField.SampleEditText = platformStampFormField.SampleEditText;
                            this.TextField.Length = platformStampFormField.Length;
                            break;
                        case DWFieldType.Keyword:
                            this.KeywordField.Mask = platformStampFormField.Mask;
                            this.KeywordField.MaskErrorText = platformStampFormField.MaskErrorText;
                            this.KeywordField.SampleEditText = platformStampFormField.SampleEditText;
                            this.KeywordField.Length = platformStampFormField.Length;
                            break;
                        // A type that matched the stored DialogFieldType but is none of the
                        // handled ones ends here with an ArgumentException, and the child is left
                        // unchanged.
                        default:
                            throw new ArgumentException("Called StampFormFieldWrapper.Update with StampFormField.DWFieldType that is neither Date, DateTime, Numeric, Decimal, Text, nor Keyword.");
                    }
                }
                else
                {
                    //If the platform object type changed, remove typed field and recreate
                    RemoveTypedField();
                    // The old child and any values entered in it are discarded. For example, a
                    // Text-to-Keyword change removes the text child from the Realm and builds a
                    // fresh keyword child from the server's mask and length.
                    this.DialogFieldType = (int)platformStampFormField.DWFieldType;
                    CreateTypedField(platformStampFormField);
                }
            }
            else
                throw new ArgumentException("Called StampFormFieldWrapper.Update with an argument that is not a StampFormField.");
        }

        #endregion

        #region Platform object updating

        //Give the wrapper a chance to retrieve properties from the server or cache, e.g. by calling RestoreXyz on the platform object
        public Task UpdatePlatformPropertiesAsync(CancellationToken token)
        {
            // Only the login state is checked. Nothing is fetched, and an already completed task
            // is returned.
            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn)
                throw new DisconnectedException("Called FileCabinetWrapper.UpdatePlatformPropertiesAsync while not logged in.");
            return Task.CompletedTask;
        }

        #endregion

        public void Remove()
        {
            // The child is removed first because, once this object is removed from the Realm, its
            // properties can no longer be read to reach the child.
            RemoveTypedField();
            this.Realm.Remove(this);
        }

        /// <summary>
        /// Each new child is added to the Realm before it is linked. Only the property for the
        /// server type is set, and Numeric and Decimal both use NumericField.
        /// </summary>
        private void CreateTypedField(StampFormField formField)
        {
            switch (formField.DWFieldType)
            {
                case DWFieldType.Date:
                    DialogDateFieldWrapper dateField = new DialogDateFieldWrapper();
                    this.Realm.Add(dateField);
                    this.DateField = dateField;
                    break;
                case DWFieldType.DateTime:
                    DialogDateTimeFieldWrapper dateTimeField = new DialogDateTimeFieldWrapper();
                    this.Realm.Add(dateTimeField);
                    this.DateTimeField = dateTimeField;
                    break;
                case DWFieldType.Numeric:
                case DWFieldType.Decimal:
                    // The precision is copied at creation. Update later refreshes it in place as
                    // long as the type stays Numeric or Decimal.
                    DialogNumericFieldWrapper numericField = new DialogNumericFieldWrapper()
                    {
                        Precision = formField.Precision
                    };
                    this.Realm.Add(numericField);
                    this.NumericField = numericField;
                    break;
                case DWFieldType.Text:
                    // Text and keyword children receive the same four constraints from the
                    // platform field: mask, mask error text, sample edit text and length.
                    DialogTextFieldWrapper textField = new DialogTextFieldWrapper()
                    {
                        Mask = formField.Mask,
                        MaskErrorText = formField.MaskErrorText,
                        SampleEditText = formField.SampleEditText,
                        Length = formField.Length
                    };
                    this.Realm.Add(textField);
                    this.TextField = textField;
                    break;
                case DWFieldType.Keyword:
                    DialogKeywordFieldWrapper keywordField = new DialogKeywordFieldWrapper()
                    {
                        Mask = formField.Mask,
                        MaskErrorText = formField.MaskErrorText,
                        SampleEditText = formField.SampleEditText,
                        Length = formField.Length
                    };
                    this.Realm.Add(keywordField);
                    this.KeywordField = keywordField;
                    break;
                default:
                    throw new ArgumentException("Called StampFormFieldWrapper.CreateTypedField with StampFormField.DWFieldType that is neither Date, DateTime, Numeric, Decimal, Text nor Keyword.");
            }
        }
        private void RemoveTypedField()
        {
            // The child properties are checked in a fixed order, and the first non-null one is
            // removed. MemoField's getter always returns null, so that branch never matches.
            RealmObject oldDialogFieldWrapper = null;
            if (this.TextField != null)
                oldDialogFieldWrapper = this.TextField;
            else if (this.NumericField != null)
                oldDialogFieldWrapper = this.NumericField;
            else if (this.MemoField != null)
                oldDialogFieldWrapper = this.MemoField;
            else if (this.DateField != null)
                oldDialogFieldWrapper = this.DateField;
            else if (this.DateTimeField != null)
                oldDialogFieldWrapper = this.DateTimeField;
            else if (this.KeywordField != null)
            {
                oldDialogFieldWrapper = this.KeywordField;
                // Realm does not cascade deletes, so the KeywordWrapper objects linked from the
                // keyword child's two lists must be removed one by one, or they would remain in
                // the Realm after the child is gone.
                if (this.KeywordField.PrefilledValue != null && this.KeywordField.PrefilledValue.Count > 0)
                {
                    // The entries are copied to a plain list before Clear, because the live list
                    // is empty afterwards and the references are still needed to delete the
                    // objects.
                    List<KeywordWrapper> keywords = this.KeywordField.PrefilledValue.ToList();
                    this.KeywordField.PrefilledValue.Clear();
                    foreach (var keyword in keywords)
                        this.Realm.Remove(keyword);
                }
                if (this.KeywordField.Keywords != null && this.KeywordField.Keywords.Count > 0)
                {
                    List<KeywordWrapper> keywords = this.KeywordField.Keywords.ToList();
                    this.KeywordField.Keywords.Clear();
                    foreach (var keyword in keywords)
                        this.Realm.Remove(keyword);
                }
            }
            // Removes whichever child was found.
            this.Realm.Remove(oldDialogFieldWrapper);
        }

        /// <summary>
        /// Converts this stamp form field to a platform <see cref="FormFieldValue">FormFieldValue</see> structure to post to the server
        /// </summary>
        /// <returns>The form field value of the indicated form field</returns>
        internal FormFieldValue GetFormFieldValue()
        {
            // typedValue stays null when the child holds no value. An empty numeric, date or
            // date-time field is then posted with its item type but a null Item.
            object typedValue = null;
            ItemChoiceType itemChoiceType;
            switch ((DialogFieldTypeEnum)this.DialogFieldType)
            {
                case DialogFieldTypeEnum.Text:
                    itemChoiceType = ItemChoiceType.String;
                    typedValue = this.TextField.Text;
                    break;
                case DialogFieldTypeEnum.Numeric:
                case DialogFieldTypeEnum.Decimal:
                    // Precision 0 sends an Int. The value is cast to long, which truncates toward
                    // zero, so 12.7 is sent as 12. Any other precision sends the value as a
                    // decimal.
                    itemChoiceType = this.NumericField.Precision == 0 ? ItemChoiceType.Int : ItemChoiceType.Decimal;
                    //We need to create a new Decimal, f the decimal precision config object has more than 1
                    if (this.NumericField.Value.HasValue)
                    {
                        if (this.NumericField.Precision == 0)
                            typedValue = (long)this.NumericField.Value;
                        else
                            typedValue = (decimal)this.NumericField.Value;
                    }
                    break;
                case DialogFieldTypeEnum.Date:
                    itemChoiceType = ItemChoiceType.Date;
                    if (this.DateField.Date.HasValue)
                        typedValue = this.DateField.Date.Value.Date;
                    break;
                case DialogFieldTypeEnum.DateTime:
                    itemChoiceType = ItemChoiceType.DateTime;
                    if (this.DateTimeField.DateTime.HasValue)
                        typedValue = this.DateTimeField.DateTime.Value;
                    break;
                case DialogFieldTypeEnum.Keyword:
                    itemChoiceType = ItemChoiceType.Keywords;
                    // A keywords object is always sent, even when it is empty. Its Keyword list is
                    // only created when the child has at least one entry, and only the Keywords
                    // collection is sent, not PrefilledValue.
                    DocumentIndexFieldKeywords keywords = new DocumentIndexFieldKeywords();
                    if (this.KeywordField.Keywords.Count > 0)
                    {
                        var keywordTexts = this.KeywordField.Keywords.Select(k => k.Keyword);
                        keywords.Keyword = new List<string>(); ;
                        keywords.Keyword.AddRange(keywordTexts);
                    }
                    typedValue = keywords;
                    break;
                default:
                    throw new ArgumentException("Called StampFormFieldWrapper.GetFormFieldValue for invalid StampFormFieldWrapper: DialogFieldType is neither Date, DateTime, Numeric, Decimal, Text nor Keyword.");
            }
            // The posted Name is the Id copied from the platform field in Init.
            return new FormFieldValue()
            {
                Name = this.Name,
                TypedValue = new DocumentIndexFieldValue()
                {
                    ItemElementName = itemChoiceType,
                    Item = typedValue
                }
            };
        }
        #region Dialog-only properties

        #region IDialogField implementation
        /// <summary>
        /// Alias for Id, so renaming through the interface changes the stored key as well.
        /// </summary>
        public string Name
        {
            get => this.Id;
            set => this.Id = value;
        }
        public string Label { get; set; }
        public DialogFieldTypeEnum FieldType => (DialogFieldTypeEnum)DialogFieldType;
        public bool HasSelectList { get; set; }
        /// <summary>
        /// These interface members return fixed values, and their setters discard what is assigned.
        /// A stamp field therefore never has a sequence id and is never locked, read-only or
        /// hidden.
        /// </summary>
        public string SequenceId { get => null; set { } }
        public bool Locked { get => false; set { } }
        public bool ReadOnly { get => false; set { } }
        public bool NotEmpty { get; set; }
        public bool Visible { get => true; set { } }
        /// <summary>
        /// Persisted links to the typed child. After Init or Update, the one matching the server
        /// type is set.
        /// </summary>
        public DialogTextFieldWrapper TextField { get; set; }
        public DialogNumericFieldWrapper NumericField { get; set; }
        /// <summary>
        /// Ignored keeps Realm from mapping this property. It always reads null.
        /// </summary>
        [Ignored]
        public DialogMemoFieldWrapper MemoField { get => null; set { } }
        public DialogDateFieldWrapper DateField { get; set; }
        public DialogDateTimeFieldWrapper DateTimeField { get; set; }
        public DialogKeywordFieldWrapper KeywordField { get; set; }

        /// <summary>
        /// Builds a new managed copy of the field. Only the first non-null child, checked in the
        /// same order as in RemoveTypedField, is copied. Each child and each keyword is created as
        /// a new Realm object, so the clone owns its own children, and RemoveTypedField on either
        /// field leaves the other's objects intact.
        /// </summary>
        public IDialogField Clone()
        {
            StampFormFieldWrapper fieldClone = new StampFormFieldWrapper()
            {
                Name = this.Name,
                DialogFieldType = this.DialogFieldType,
                Label = this.Label,
                HasSelectList = this.HasSelectList,
                NotEmpty = this.NotEmpty,
            };
            if (this.TextField != null)
            {
                DialogTextFieldWrapper textFieldMock = new DialogTextFieldWrapper()
                {
                    Text = this.TextField.Text,
                    PrefilledValue = this.TextField.PrefilledValue,
                    Mask = this.TextField.Mask,
                    MaskErrorText = this.TextField.MaskErrorText,
                    SampleEditText = this.TextField.SampleEditText,
                    IsAutoNumber = this.TextField.IsAutoNumber,
                    Length = this.TextField.Length,
                    UsedAsDocumentName = this.TextField.UsedAsDocumentName,
                    AllowFiltering = this.TextField.AllowFiltering,
                    SelectListOnly = this.TextField.SelectListOnly,
                    SelectListType = this.TextField.SelectListType,
                    AssignedInternalSelectList = this.TextField.AssignedInternalSelectList
                };
                // Each child copy is added before the clone itself. The clone is added last and
                // links to a child that is already managed.
                this.Realm.Add(textFieldMock, update: false);
                fieldClone.TextField = textFieldMock;
            }
            else if (this.NumericField != null)
            {
                DialogNumericFieldWrapper numericFieldMock = new DialogNumericFieldWrapper()
                {
                    Value = this.NumericField.Value,
                    PrefilledValue = this.NumericField.PrefilledValue,
                    Precision = this.NumericField.Precision,
                    UsedAsDocumentName = this.NumericField.UsedAsDocumentName,
                    AllowFiltering = this.NumericField.AllowFiltering,
                    SelectListOnly = this.NumericField.SelectListOnly,
                    SelectListType = this.NumericField.SelectListType,
                    AssignedInternalSelectList = this.NumericField.AssignedInternalSelectList,
                    Value2 = this.NumericField.Value2,
                    PrefilledValue2 = this.NumericField.PrefilledValue2
                };
                this.Realm.Add(numericFieldMock, update: false);
                fieldClone.NumericField = numericFieldMock;
            }
            else if (this.DateField != null)
            {
                DialogDateFieldWrapper dateFieldMock = new DialogDateFieldWrapper()
                {
                    Date = this.DateField.Date,
                    PrefilledValue = this.DateField.PrefilledValue,
                    IsCurrentDate = this.DateField.IsCurrentDate,
                    UsedAsDocumentName = this.DateField.UsedAsDocumentName,
                    AllowFiltering = this.DateField.AllowFiltering,
                    SelectListOnly = this.DateField.SelectListOnly,
                    SelectListType = this.DateField.SelectListType,
                    AssignedInternalSelectList = this.DateField.AssignedInternalSelectList,
                    Date2 = this.DateField.Date2,
                    PrefilledValue2 = this.DateField.PrefilledValue2
                };
                this.Realm.Add(dateFieldMock, update: false);
                fieldClone.DateField = dateFieldMock;
            }
            else if (this.DateTimeField != null)
            {
                DialogDateTimeFieldWrapper dateTimeFieldMock = new DialogDateTimeFieldWrapper()
                {
                    DateTime = this.DateTimeField.DateTime,
                    PrefilledValue = this.DateTimeField.PrefilledValue,
                    IsCurrentDateTime = this.DateTimeField.IsCurrentDateTime,
                    UsedAsDocumentName = this.DateTimeField.UsedAsDocumentName,
                    DateTime2 = this.DateTimeField.DateTime2,
                    PrefilledValue2 = this.DateTimeField.PrefilledValue2
                };
                this.Realm.Add(dateTimeFieldMock, update: false);
                fieldClone.DateTimeField = dateTimeFieldMock;
            }
            else if (this.KeywordField != null)
            {
                // The keyword child copies its constraints and select-list settings. The keywords
                // themselves are rebuilt below rather than shared.
                DialogKeywordFieldWrapper keywordFieldMock = new DialogKeywordFieldWrapper()
                {
                    Mask = this.KeywordField.Mask,
                    MaskErrorText = this.KeywordField.MaskErrorText,
                    SampleEditText = this.KeywordField.SampleEditText,
                    Length = this.KeywordField.Length,
                    AllowFiltering = this.KeywordField.AllowFiltering,
                    SelectListOnly = this.KeywordField.SelectListOnly,
                    SelectListType = this.KeywordField.SelectListType,
                    AssignedInternalSelectList = this.KeywordField.AssignedInternalSelectList
                };
                if (this.KeywordField.Keywords != null && this.KeywordField.Keywords.Count > 0)
                {
                    // Each keyword becomes a new KeywordWrapper holding only the text, so the two
                    // fields never share list entries.
                    foreach (var keyword in this.KeywordField.Keywords)
                    {
                        KeywordWrapper keywordForSelectListmMock = new KeywordWrapper()
                        {
                            Keyword = keyword.Keyword
                        };
                        this.Realm.Add(keywordForSelectListmMock, update: false);
                        keywordFieldMock.Keywords.Add(keywordForSelectListmMock);
                    }
                }
                if (this.KeywordField.PrefilledValue != null && this.KeywordField.PrefilledValue.Count > 0)
                {
                    // Prefilled keywords are duplicated the same way, as new KeywordWrapper
                    // objects holding only the text.
                    foreach (var entry in this.KeywordField.PrefilledValue)
                    {
                        KeywordWrapper prefilledKeyword = new KeywordWrapper()
                        {
                            Keyword = entry.Keyword
                        };
                        this.Realm.Add(prefilledKeyword, update: false);
                        keywordFieldMock.PrefilledValue.Add(prefilledKeyword);
                    }
                }
                this.Realm.Add(keywordFieldMock, update: false);
                fieldClone.KeywordField = keywordFieldMock;
            }
            // The clone is added last, after all the children it links to are already managed.
            this.Realm.Add(fieldClone, update: false);
            return fieldClone;
        }

        /// <summary>
        /// Checks that T suits the field type, finds the owning stamp and the platform field,
        /// adjusts the filter expression to the list type, and asks the server for the list. The
        /// result is then converted entry by entry to T.
        /// </summary>
        public async Task<List<T>> GetSelectListEntriesAsync<T>(SelectListExpression expression, CancellationToken token)
        {
            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn)
                throw new DisconnectedException("Called StampFormFieldWrapper.GetSelectListEntriesAsync while not logged in.");

            bool allowFiltering = false;
            SelectListType selectListType = SelectListType.Internal;
            DialogFieldTypeEnum type = (DialogFieldTypeEnum)this.DialogFieldType;
            switch (type)
            {
                case DialogFieldTypeEnum.Date:
                    // Each field type allows one T: DateTime for Date, double for Numeric and
                    // Decimal, and string for Text and Keyword. A DateTime field falls through to
                    // the default and throws.
                    if (typeof(T) != typeof(DateTime))
                        throw new InvalidOperationException("Date field supports only select lists of type DateTime.");
                    allowFiltering = this.DateField.AllowFiltering;
                    selectListType = (SelectListType)this.DateField.SelectListType;
                    break;
                case DialogFieldTypeEnum.Numeric:
                case DialogFieldTypeEnum.Decimal:
                    if (typeof(T) != typeof(double))
                        throw new InvalidOperationException("Numeric or Decimal fields support only select lists of type double.");
                    allowFiltering = this.NumericField.AllowFiltering;
                    selectListType = (SelectListType)this.NumericField.SelectListType;
                    break;
                case DialogFieldTypeEnum.Text:
                    if (typeof(T) != typeof(string))
                        throw new InvalidOperationException("Text field supports only select lists of type string.");
                    allowFiltering = this.TextField.AllowFiltering;
                    selectListType = (SelectListType)this.TextField.SelectListType;
                    break;
                case DialogFieldTypeEnum.Keyword:
                    if (typeof(T) != typeof(string))
                        throw new InvalidOperationException("Keyword field supports only select lists of type string.");
                    allowFiltering = this.KeywordField.AllowFiltering;
                    selectListType = (SelectListType)this.KeywordField.SelectListType;
                    break;
                default:
                    throw new InvalidOperationException("This field does not support select lists of any type.");
            }

            //Find the stamp to which this form field belongs (should always find)
            //Also find the IStampFormFieldWrapper that corresponds to this object in the list
            StampWrapper stampOfThisField = this.Realm.All<StampWrapper>().ToList()
                .FirstOrDefault(s => s.IsValid && s.FormFields != null && s.FormFields.FirstOrDefault(f => f.Equals(this)) != null);
            // All stamps in the Realm are loaded, and the first valid one whose FormFields
            // contains this object is taken. If none qualifies, this throws before any server
            // call.
            if (stampOfThisField == null)
                throw new InvalidOperationException("Called StampFormFieldWrapper.GetSelectListEntriesAsync for a StampFormFieldWrapper that doesn't belong to any stamp or the stamp is not valid.");
            string stampId = stampOfThisField.Id;
            // The cache key joins the stamp Id and the field name with an underscore. Stamp "S1"
            // and field "AMOUNT" give the key "S1_AMOUNT".
            dynamic cachedField = conn.GetCachedObject(stampId + "_" + this.Name, Platform_ClassName);
            StampFormField platformField = cachedField as StampFormField;
            if (platformField == null)
            {
                // Get the relation link from the stamp
                Stamp platformStamp = conn.GetCachedObject(stampId, Mobile4.PlatformWrappers.StampWrapper.Platform_ClassName) as Stamp;
                // If the stamp is not cached, it is restored once and looked up again. A second
                // miss means the stamp is gone on the server.
                if (platformStamp == null)
                {
                    await stampOfThisField.RestorePlatformObjectsAsync(token);
                    platformStamp = conn.GetCachedObject(stampId, Mobile4.PlatformWrappers.StampWrapper.Platform_ClassName) as Stamp;
                    if (platformStamp == null)
                    {
                        throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Stamp, "Called StampFormFieldWrapper.GetSelectListEntriesAsync for a stamp that was deleted on the server.");
                    }
                }
                // Every form field of the stamp is cached under the same key scheme, so later
                // calls for sibling fields find their platform field directly. This field is then
                // read from the cache again.
                platformStamp.FormField.ForEach(field => conn.CacheObject(field, platformStamp.Id + "_" + field.Name));
                platformField = conn.GetCachedObject(stampId + "_" + this.Name, StampFormFieldWrapper.Platform_ClassName) as StampFormField;
            }
            // When filtering is not allowed and the list is not external, the dialog expression is
            // dropped so the server returns the unfiltered list. External lists keep their
            // expression.
            if (expression != null && !allowFiltering && selectListType != SelectListType.External)
                expression.DialogExpression = null;
            // Typed is set so the server can return typed values, which the conversion loop
            // prefers over strings.
            if (expression != null)
                expression.Typed = true;
            // When a dialog filter remains on a non-external list, external entries are excluded
            // from the result.
            if (expression != null && expression.DialogExpression != null && selectListType != SelectListType.External)
                expression.ExcludeExternal = true;
            // The request runs through the platform task queue. If the POST returns 404, the code
            // falls back to a plain GET, which sends no expression, so any filter is lost in that
            // case.
            DeserializedHttpResponse<SelectListResult> response = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformField.PostToSimpleSelectListRelationForSelectListResultAsync(t, expression), token);
            if (response.Exception != null && response.Exception is HttpClientRequestException && (int)(response.Exception as HttpClientRequestException).StatusCode == 404)
                response = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformField.GetSelectListResultFromSimpleSelectListRelationAsync(t), token);
            if (response.Exception != null)
                throw response.Exception;
            var list = response.Content;
            List<T> result = new List<T>();
            // The typed values are used when the server returned any. Otherwise the string values
            // are used. For example, no typed entries and three strings gives a count of 3, and
            // all three strings are parsed.
            int count = list.TypedValue.Count > 0 ? list.TypedValue.Count : list.Value.Count;
            for (int index = 0; index < count; index++)
            {
                // A typed entry is used only if its runtime type fits the field. Otherwise the
                // string at the same index is parsed instead.
                bool useTyped = false;
                if (list.TypedValue.Count > 0)
                {
                    switch (type)
                    {
                        case DialogFieldTypeEnum.Date:
                            useTyped = list.TypedValue[index].Item is DateTime;
                            break;
                        case DialogFieldTypeEnum.Numeric:
                        case DialogFieldTypeEnum.Decimal:
                            useTyped = list.TypedValue[index].Item is long || list.TypedValue[index].Item is decimal;
                            break;
                        case DialogFieldTypeEnum.Text:
                        case DialogFieldTypeEnum.Keyword:
                            useTyped = list.TypedValue[index].Item is string;
                            break;
                    }
                }
                if (useTyped)
                {
                    // Numeric typed items arrive as long or decimal and are converted to double,
                    // so a long 5 becomes 5.0. Other typed items already match T and are cast
                    // directly.
                    if (type == DialogFieldTypeEnum.Numeric || type == DialogFieldTypeEnum.Decimal)
                        result.Add((T)Convert.ChangeType(list.TypedValue[index].Item, typeof(T)));
                    else
                        result.Add((T)(list.TypedValue[index].Item));
                }
                else
                {
                    try
                    {
                        // The string is first parsed with the current culture. On failure, and
                        // only under en-GB, it is parsed again with en-US. For example, a
                        // month-first date with a day above 12 fails under en-GB and succeeds
                        // under en-US.
                        result.Add((T)Convert.ChangeType(list.Value[index], typeof(T), CultureInfo.CurrentCulture));
                    }
                    catch
                    {
                        if (CultureInfo.CurrentCulture.Name.Equals("en-GB")) //The server always uses en-US formatting
                        {
                            try
                            {
                                result.Add((T)Convert.ChangeType(list.Value[index], typeof(T), new CultureInfo("en-US")));
                                // continue skips the throw below once the en-US retry succeeds.
                                continue;
                            }
                            catch
                            {
                            }
                        }
                        // Reached when parsing failed under every culture tried. The message names
                        // the raw value and the target type.
                        throw new InvalidOperationException("Error converting " + list.Value[index] + " to " + typeof(T).Name);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Stamp fields never allow multiple selection, and assignments are discarded.
        /// </summary>
        public bool IsMultiSelect
        {
            get => false;
            set { }
        }
        /// <summary>
        /// Not mapped by Realm, and always reads null.
        /// </summary>
        [Ignored]
        public DecisionMultiSelectFieldWrapper DecisionMultiSelectField { get => null; set { } }

        /// <summary>
        /// Not mapped by Realm. It always reads 0, and assignments are discarded.
        /// </summary>
        [Ignored]
        public int Confidence
        {
            get => 0;
            set { }
        }
        /// <summary>
        /// Not mapped by Realm, and always returns null.
        /// </summary>
        [Ignored]
        public IList<DocumentIndexFieldValueWrapper> Suggestions => null;

        #endregion

        /// <summary>
        /// The persisted int form of the server field type. Init, Update and Clone write it, and
        /// FieldType, GetFormFieldValue and GetSelectListEntriesAsync read it through a cast.
        /// </summary>
        public int DialogFieldType { get; set; }

        #endregion
    }
}
