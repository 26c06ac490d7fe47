using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DocuWare.Platform.ServerClient;
using DocuWare.Services.Http.Client;
using Mobile4.Connect;
using Mobile4.ErrorHandling;
using Realms;
using Realms.Sync;

namespace Mobile4.PlatformWrappers
{
    /// <summary>
    /// Realm-based dialog-field with its wrapped DocuWare platform-object counterpart.
    /// </summary>
    public class DialogFieldWrapper : RealmObject, Wrappable, IDialogField
    {
        #region Wrappable

        /// <summary>
        /// DocuWare platform class name for this component.
        /// </summary>
        public static readonly string Platform_ClassName = "DialogField";

        /// <summary>
        /// Creates and initializes a DialogFieldWrapper to match the given platform-object.
        /// </summary>
        /// <param name="platformObj">DocuWare.Platform.ServerClient.DialogField instance to wrap and initialize.</param>
        /// <exception cref="ArgumentException">Throws ArgumentException when platformObj is not a DocuWare.Platform.ServerClient.DialogField instance.</exception>
        void Wrappable.Init(Object platformObj)
        {
            if (platformObj is DialogField dialogField)
            {
                Name = dialogField.DBFieldName;
                DialogFieldType = (int)dialogField.DWFieldType;
                SequenceId = dialogField.SequenceId;
                Label = dialogField.DlgLabel;
                Locked = dialogField.Locked;
                ReadOnly = dialogField.ReadOnly;
                NotEmpty = dialogField.NotEmpty;
                Visible = dialogField.Visible;
                // At creation a select list counts only when one is assigned and a simple
                // select-list relation link exists.
                HasSelectList = dialogField.SelectListsAssigned && dialogField.SimpleSelectListRelationLink != null;
                // DialogFieldType must be set before this call, because later updates compare the
                // incoming type with it.
                CreateTypedField(dialogField);
            }
            else
            {
                // Only DocuWare DialogField instances can be wrapped.
                throw new ArgumentException("Called WrappableFactory.Create<DialogFieldWrapper> with object that is not a DialogField.");
            }
        }

        /// <summary>
        /// Updates DialogFieldWrapper to match incoming platform-object.
        /// </summary>
        /// <param name="platformObj">DocuWare.Platform.ServerClient.DialogField instance to update from.</param> 
        /// <exception cref="ArgumentException">Throws ArgumentException when platformObj is not a DocuWare.Platform.ServerClient.DialogField instance.</exception>
        void Wrappable.Update(Object platformObj)
        {
            if (platformObj is DialogField platformField)
            {
                DWFieldType incomingFieldType;

                // Update non-inner field properties.

                Name = platformField.DBFieldName;
                SequenceId = platformField.SequenceId;
                Label = platformField.DlgLabel;
                Locked = platformField.Locked;
                ReadOnly = platformField.ReadOnly;
                NotEmpty = platformField.NotEmpty;
                Visible = platformField.Visible;
                HasSelectList = platformField.SelectListsAssigned;

                incomingFieldType = platformField.DWFieldType;

                // Same type: the existing inner field is updated in place. A changed type replaces
                // the inner field entirely, in the else branch.
                if ((int)incomingFieldType == DialogFieldType)
                {
                    // Update inner-field from wrapped platform-object.
                    switch (incomingFieldType)
                    {
                        case DWFieldType.Date:
                            if (platformField.PrefillValue != null && platformField.PrefillValue.Count > 0)
                            {
                                if (platformField.PrefillValue[0].Item != null)
                                {
                                    // Assumes the server boxes Date prefill items as DateTime. Any
                                    // other boxed type throws InvalidCastException.
                                    DateTime from = (DateTime)platformField.PrefillValue[0].Item;
                                    DateField.PrefilledValue = from;
                                }
                                else
                                {
                                    DateField.PrefilledValue = null;
                                }
                                // The second prefill value is optional. It is read only when a
                                // second entry exists and is not null, otherwise it is reset.
                                if (platformField.PrefillValue.Count > 1 && platformField.PrefillValue[1].Item != null)
                                {
                                    DateTime to = (DateTime)platformField.PrefillValue[1].Item;
                                    DateField.PrefilledValue2 = to;
                                }
                                else
                                {
                                    DateField.PrefilledValue2 = null;
                                }
                            }
                            else
                            {
                                // No prefill from the server clears both stored values, so stale
                                // defaults do not survive an update.
                                DateField.PrefilledValue = null;
                                DateField.PrefilledValue2 = null;
                            }
                            // Only the first dynamic prefill entry is checked for the current-date
                            // marker.
                            if (platformField.DynamicPrefillValue != null && platformField.DynamicPrefillValue.Count > 0 && platformField.DynamicPrefillValue[0] == DynamicValueType.DATE_CURRENT)
                            {
                                DateField.IsCurrentDate = true;
                            }
                            else
                            {
                                DateField.IsCurrentDate = false;
                            }
                            DateField.UsedAsDocumentName = platformField.UsedAsDocumentName;
                            // Servers reporting DocuWareVersion of 608 or lower are always treated
                            // as allowing filtering, whatever the field says. The same rule is
                            // repeated for every typed field.
                            DateField.AllowFiltering = platformField.AllowFiltering || (Connector.Instance.DocuWareVersion <= 608);
                            DateField.SelectListOnly = platformField.SelectListOnly;
                            DateField.SelectListType = (int)platformField.SelectListType;
                            DateField.AssignedInternalSelectList = platformField.AssignedInternalSelectList;
                            break;
                        case DWFieldType.DateTime:
                            if (platformField.PrefillValue != null && platformField.PrefillValue.Count > 0)
                            {
                                if (platformField.PrefillValue[0].Item != null)
                                {
                                    DateTime from = (DateTime)platformField.PrefillValue[0].Item;
                                    DateTimeField.PrefilledValue = from;
                                }
                                else
                                {
                                    DateTimeField.PrefilledValue = null;
                                }
                                if (platformField.PrefillValue.Count > 1 && platformField.PrefillValue[1].Item != null)
                                {
                                    DateTime to = (DateTime)platformField.PrefillValue[1].Item;
                                    DateTimeField.PrefilledValue2 = to;
                                }
                                else
                                {
                                    DateTimeField.PrefilledValue2 = null;
                                }
                            }
                            else
                            {
                                DateTimeField.PrefilledValue = null;
                                DateTimeField.PrefilledValue2 = null;
                            }
                            DateTimeField.UsedAsDocumentName = platformField.UsedAsDocumentName;
                            if (platformField.DynamicPrefillValue != null && platformField.DynamicPrefillValue.Count > 0 && platformField.DynamicPrefillValue[0] == DynamicValueType.DATETIME_CURRENT)
                            {
                                DateTimeField.IsCurrentDateTime = true;
                            }
                            else
                            {
                                DateTimeField.IsCurrentDateTime = false;
                            }
                            break;
                        case DWFieldType.Numeric:
                        case DWFieldType.Decimal:
                            if (platformField.PrefillValue != null && platformField.PrefillValue.Count > 0)
                            {
                                if (platformField.PrefillValue[0].Item != null)
                                {
                                    double from = double.Parse(platformField.PrefillValue[0].Item.ToString());
                                    NumericField.PrefilledValue = from;
                                }
                                else
                                {
                                    NumericField.PrefilledValue = null;
                                }
                                if (platformField.PrefillValue.Count > 1 && platformField.PrefillValue[1].Item != null)
                                {
                                    double to = double.Parse(platformField.PrefillValue[1].Item.ToString());
                                    NumericField.PrefilledValue2 = to;
                                }
                                else
                                {
                                    NumericField.PrefilledValue2 = null;
                                }
                            }
                            else
                            {
                                NumericField.PrefilledValue = null;
                                NumericField.PrefilledValue2 = null;
                            }
                            NumericField.Precision = platformField.Precision;
                            NumericField.UsedAsDocumentName = platformField.UsedAsDocumentName;
                            NumericField.AllowFiltering = platformField.AllowFiltering || (Connector.Instance.DocuWareVersion <= 608);
                            NumericField.SelectListOnly = platformField.SelectListOnly;
                            NumericField.SelectListType = (int)platformField.SelectListType;
                            NumericField.AssignedInternalSelectList = platformField.AssignedInternalSelectList;
                            break;
                        case DWFieldType.Text:
                            // Text keeps only the first prefill value. Any further values are
                            // ignored.
                            if (platformField.PrefillValue != null && platformField.PrefillValue.Count > 0 && platformField.PrefillValue[0].Item != null)
                            {
                                TextField.PrefilledValue = (string)platformField.PrefillValue[0].Item.ToString();
                            }
                            else
                            {
                                TextField.PrefilledValue = null;
                            }
                            TextField.Mask = platformField.Mask;
                            TextField.MaskErrorText = platformField.MaskErrorText;
                            TextField.SampleEditText = platformField.SampleEditText;
                            if (platformField.DynamicPrefillValue != null && platformField.DynamicPrefillValue.Count > 0 && platformField.DynamicPrefillValue[0] == DynamicValueType.AUTONUMBER)
                            {
                                TextField.IsAutoNumber = true;
                            }
                            else
                            {
                                TextField.IsAutoNumber = false;
                            }
                            TextField.Length = platformField.Length;
                            TextField.UsedAsDocumentName = platformField.UsedAsDocumentName;
                            TextField.AllowFiltering = platformField.AllowFiltering || (Connector.Instance.DocuWareVersion <= 608);
                            TextField.SelectListOnly = platformField.SelectListOnly;
                            TextField.SelectListType = (int)platformField.SelectListType;
                            TextField.AssignedInternalSelectList = platformField.AssignedInternalSelectList;
                            break;
                        case DWFieldType.Memo:
                            if (platformField.PrefillValue != null && platformField.PrefillValue.Count > 0 && platformField.PrefillValue[0].Item != null)
                            {
                                MemoField.PrefilledValue = (string)platformField.PrefillValue[0].Item.ToString();
                            }
                            else
                            {
                                MemoField.PrefilledValue = null;
                            }
                            break;
                        case DWFieldType.Keyword:
                            // Old prefill keywords are copied into a separate list before
                            // clearing. Removing Realm objects while iterating the live list would
                            // change it mid-loop.
                            if (KeywordField.PrefilledValue != null && KeywordField.PrefilledValue.Count > 0)
                            {
                                List<KeywordWrapper> existingPrefilled = new List<KeywordWrapper>(KeywordField.PrefilledValue.Count);
                                existingPrefilled.AddRange(KeywordField.PrefilledValue);
                                KeywordField.PrefilledValue.Clear();
                                foreach (KeywordWrapper keyword in existingPrefilled)
                                {
                                    // Keyword wrappers are separate Realm objects. Clearing the
                                    // list alone would leave them orphaned in the database.
                                    Realm.Remove(keyword);
                                }
                            }
                            if (platformField.PrefillValue != null && platformField.PrefillValue.Count > 0)
                            {
                                foreach (DocumentIndexFieldValue item in platformField.PrefillValue)
                                {
                                    // Every prefill value that carries keywords contributes all
                                    // its keywords. Entries without a keyword list are skipped.
                                    if (item.Item is DocumentIndexFieldKeywords keywordItem && keywordItem.Keyword != null && keywordItem.Keyword.Count > 0)
                                    {
                                        foreach (string keyword in keywordItem.Keyword)
                                        {
                                            KeywordWrapper wrappedKeyword = new KeywordWrapper { Keyword = keyword };
                                            Realm.Add(wrappedKeyword);
                                            KeywordField.PrefilledValue.Add(wrappedKeyword);
                                        }
                                    }
                                }
                            }
                            KeywordField.Mask = platformField.Mask;
                            KeywordField.MaskErrorText = platformField.MaskErrorText;
                            KeywordField.SampleEditText = platformField.SampleEditText;
                            KeywordField.Length = platformField.Length;
                            KeywordField.AllowFiltering = platformField.AllowFiltering || (Connector.Instance.DocuWareVersion <= 608);
                            KeywordField.SelectListOnly = platformField.SelectListOnly;
                            KeywordField.SelectListType = (int)platformField.SelectListType;
                            KeywordField.AssignedInternalSelectList = platformField.AssignedInternalSelectList;
                            break;
                    }
                }
                else
                {
                    // The old inner field is removed before DialogFieldType changes.
                    // RemoveTypedField finds it through whichever typed property is set, not
                    // through the type number.
                    RemoveTypedField();
                    DialogFieldType = (int)platformField.DWFieldType;
                    // An Unknown incoming type leaves every typed property null, because
                    // CreateTypedField adds nothing for it.
                    CreateTypedField(platformField);
                }
            }
            else
            {
                throw new ArgumentException("Called DialogFieldWrapper.Update with an object that is not a DialogField.");
            }
        }

        /// <summary>
        /// Verifies that the connector is logged in; no server request is made for dialog fields.
        /// </summary>
        /// <returns>The asynchronous task to complete this method.</returns>
        Task Wrappable.UpdatePlatformPropertiesAsync(CancellationToken token)
        {
            // Fails fast when offline, even though nothing is fetched here.
            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException("Called DialogFieldWrapper.UpdatePlatformPropertiesAsync while not logged in.");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Removes this instance from the database.
        /// </summary>
        void Wrappable.Remove()
        {
            // The inner field and its keyword wrappers must go first. Once this object is removed,
            // its typed properties can no longer be read.
            RemoveTypedField();
            Realm.Remove(this);
        }

        /// <summary>
        /// Builds the inner field matching the DWFieldType, adds it to the Realm and links it. This
        /// must run inside a write transaction, since it calls Realm.Add.
        /// </summary>
        private void CreateTypedField(DialogField dialogField)
        {
            switch (dialogField.DWFieldType)
            {
                case DWFieldType.Date:
                    DialogDateFieldWrapper dateField = new DialogDateFieldWrapper();
                    if (dialogField.PrefillValue != null && dialogField.PrefillValue.Count > 0)
                    {
                        if (dialogField.PrefillValue[0].Item != null)
                        {
                            DateTime from = (DateTime)dialogField.PrefillValue[0].Item;
                            dateField.PrefilledValue = from;
                        }
                        if (dialogField.PrefillValue.Count > 1 && dialogField.PrefillValue[1].Item != null)
                        {
                            DateTime to = (DateTime)dialogField.PrefillValue[1].Item;
                            dateField.PrefilledValue2 = to;
                        }
                    }
                    // A current-date default is taken from the first dynamic prefill entry only.
                    // An empty or null list means false.
                    dateField.IsCurrentDate = (dialogField.DynamicPrefillValue != null && dialogField.DynamicPrefillValue.Count > 0 && dialogField.DynamicPrefillValue[0] == DynamicValueType.DATE_CURRENT);
                    dateField.UsedAsDocumentName = dialogField.UsedAsDocumentName;
                    dateField.AllowFiltering = dialogField.AllowFiltering || (Connector.Instance.DocuWareVersion <= 608);
                    dateField.SelectListOnly = dialogField.SelectListOnly;
                    dateField.SelectListType = (int)dialogField.SelectListType;
                    dateField.AssignedInternalSelectList = dialogField.AssignedInternalSelectList;
                    Realm.Add(dateField);
                    DateField = dateField;
                    break;
                case DWFieldType.DateTime:
                    DialogDateTimeFieldWrapper dateTimeField = new DialogDateTimeFieldWrapper();
                    if (dialogField.PrefillValue != null && dialogField.PrefillValue.Count > 0)
                    {
                        if (dialogField.PrefillValue[0].Item != null)
                        {
                            DateTime from = (DateTime)dialogField.PrefillValue[0].Item;
                            dateTimeField.PrefilledValue = from;
                        }
                        if (dialogField.PrefillValue.Count > 1 && dialogField.PrefillValue[1].Item != null)
                        {
                            DateTime to = (DateTime)dialogField.PrefillValue[1].Item;
                            dateTimeField.PrefilledValue2 = to;
                        }
                    }
                    dateTimeField.UsedAsDocumentName = dialogField.UsedAsDocumentName;
                    dateTimeField.IsCurrentDateTime = (dialogField.DynamicPrefillValue != null && dialogField.DynamicPrefillValue.Count > 0 && dialogField.DynamicPrefillValue[0] == DynamicValueType.DATETIME_CURRENT);
                    Realm.Add(dateTimeField);
                    DateTimeField = dateTimeField;
                    break;
                case DWFieldType.Numeric:
                case DWFieldType.Decimal:
                    DialogNumericFieldWrapper numericField = new DialogNumericFieldWrapper();
                    if (dialogField.PrefillValue != null && dialogField.PrefillValue.Count > 0)
                    {
                        if (dialogField.PrefillValue[0].Item != null)
                        {
                            double from = Convert.ToDouble(dialogField.PrefillValue[0].Item);
                            numericField.PrefilledValue = from;
                        }
                        if (dialogField.PrefillValue.Count > 1 && dialogField.PrefillValue[1].Item != null)
                        {
                            double to = Convert.ToDouble(dialogField.PrefillValue[1].Item);
                            numericField.PrefilledValue2 = to;
                        }
                    }
                    numericField.Precision = dialogField.Precision;
                    numericField.UsedAsDocumentName = dialogField.UsedAsDocumentName;
                    numericField.AllowFiltering = dialogField.AllowFiltering || (Connector.Instance.DocuWareVersion <= 608);
                    numericField.SelectListOnly = dialogField.SelectListOnly;
                    numericField.SelectListType = (int)dialogField.SelectListType;
                    numericField.AssignedInternalSelectList = dialogField.AssignedInternalSelectList;
                    Realm.Add(numericField);
                    NumericField = numericField;
                    break;
                case DWFieldType.Text:
                    DialogTextFieldWrapper textField = new DialogTextFieldWrapper
                    {
                        Mask = dialogField.Mask,
                        MaskErrorText = dialogField.MaskErrorText,
                        SampleEditText = dialogField.SampleEditText,
                        IsAutoNumber = dialogField.DynamicPrefillValue != null && dialogField.DynamicPrefillValue.Count > 0 && dialogField.DynamicPrefillValue[0] == DynamicValueType.AUTONUMBER,
                        Length = dialogField.Length,
                        UsedAsDocumentName = dialogField.UsedAsDocumentName,
                        AllowFiltering = dialogField.AllowFiltering || (Connector.Instance.DocuWareVersion <= 608),
                        SelectListOnly = dialogField.SelectListOnly,
                        SelectListType = (int)dialogField.SelectListType,
                        AssignedInternalSelectList = dialogField.AssignedInternalSelectList
                    };
                    if (dialogField.PrefillValue != null && dialogField.PrefillValue.Count > 0 && dialogField.PrefillValue[0].Item != null)
                    {
                        textField.PrefilledValue = dialogField.PrefillValue[0].Item.ToString();
                    }
                    Realm.Add(textField);
                    TextField = textField;
                    break;
                case DWFieldType.Memo:
                    DialogMemoFieldWrapper memoField = new DialogMemoFieldWrapper();
                    if (dialogField.PrefillValue != null && dialogField.PrefillValue.Count > 0 && dialogField.PrefillValue[0].Item != null)
                    {
                        memoField.PrefilledValue = dialogField.PrefillValue[0].Item.ToString();
                    }
                    Realm.Add(memoField);
                    MemoField = memoField;
                    break;
                case DWFieldType.Keyword:
                    DialogKeywordFieldWrapper keywordField = new DialogKeywordFieldWrapper();
                    if (dialogField.PrefillValue != null && dialogField.PrefillValue.Count > 0)
                    {
                        foreach (var item in dialogField.PrefillValue)
                        {
                            // Each keyword string becomes its own KeywordWrapper, added to the
                            // Realm before it is linked to the list.
                            if (item.Item is DocumentIndexFieldKeywords keywordItem && keywordItem.Keyword != null && keywordItem.Keyword.Count > 0)
                            {
                                foreach (string keyword in keywordItem.Keyword)
                                {
                                    KeywordWrapper wrappedKeyword = new KeywordWrapper { Keyword = keyword };
                                    Realm.Add(wrappedKeyword);
                                    keywordField.PrefilledValue.Add(wrappedKeyword);
                                }
                            }
                        }
                    }
                    keywordField.Mask = dialogField.Mask;
                    keywordField.MaskErrorText = dialogField.MaskErrorText;
                    keywordField.SampleEditText = dialogField.SampleEditText;
                    keywordField.Length = dialogField.Length;
                    keywordField.AllowFiltering = dialogField.AllowFiltering || (Connector.Instance.DocuWareVersion <= 608);
                    keywordField.SelectListOnly = dialogField.SelectListOnly;
                    keywordField.SelectListType = (int)dialogField.SelectListType;
                    keywordField.AssignedInternalSelectList = dialogField.AssignedInternalSelectList;
                    Realm.Add(keywordField);
                    KeywordField = keywordField;
                    break;
                // Unknown creates no inner field, so all typed properties stay null.
                case DWFieldType.Unknown: // DWFieldType is Unknown when dialog is a document relation.
                    break;
                default:
                    // Group and any other unlisted type are rejected, so an unsupported field is
                    // never stored.
                    throw new ArgumentException("Called DialogFieldWrapper.CreateTypedField with DialogField.DWFieldType which is neither Date, DateTime, Numeric, Decimal, Text, Memo, Keyword.");
            }
        }

        /// <summary>
        /// Only the first non-null typed property is removed. The checks go in the order Text,
        /// Numeric, Memo, Date, DateTime, Keyword.
        /// </summary>
        private void RemoveTypedField()
        {
            RealmObject innerField = null;
            if (TextField != null)
            {
                innerField = TextField;
            }
            else if (NumericField != null)
            {
                innerField = NumericField;
            }
            else if (MemoField != null)
            {
                innerField = MemoField;
            }
            else if (DateField != null)
            {
                innerField = DateField;
            }
            else if (DateTimeField != null)
            {
                innerField = DateTimeField;
                
            }
            else if (KeywordField != null)
            {
                innerField = KeywordField;
                // Both keyword lists are emptied and their wrappers removed before the keyword
                // field itself. Removing the field alone would leave the wrappers orphaned.
                if (KeywordField.PrefilledValue != null && KeywordField.PrefilledValue.Count > 0)
                {
                    // Copied to a list first, because Clear empties the live list that the loop
                    // would otherwise read.
                    List<KeywordWrapper> toRemove = KeywordField.PrefilledValue.ToList();
                    KeywordField.PrefilledValue.Clear();
                    foreach (KeywordWrapper keyword in toRemove)
                    {
                        Realm.Remove(keyword);
                    }
                }
                if (KeywordField.Keywords != null && KeywordField.Keywords.Count > 0)
                {
                    List<KeywordWrapper> toRemove = KeywordField.Keywords.ToList();
                    KeywordField.Keywords.Clear();
                    foreach (KeywordWrapper keyword in toRemove)
                    {
                        Realm.Remove(keyword);
                    }
                }
            }
            // Null when no typed field is set, for example for an Unknown field. In that case
            // nothing is removed.
            if (innerField != null)
            {
                Realm.Remove(innerField);
            }
        }

        #endregion // Wrappable

        #region Realm Properties

        /// <summary>
        /// Field label in DBFieldName form.
        /// The first part is the DropDownList id and the second part the name/description of the field. Both parts are separated by a Tilde (~). 
        /// SharePoint specific DBFieldNames: 
        /// TL - When specifying a column for a SharePoint task list, for instance the title column, we use the DBFieldName: DDL_ID~TL_Title. 
        /// DL - Similar to tasklists, for document libraries we can use the following DBFieldName: DDL_ID~DL_Name. 
        /// DocuWare Server specific DBFieldNames: 
        /// DBColumn  - Regular database column: DDL_ID~Fieldname_1. 
        /// Note: Special DBColumns is always 16 bytes long. 
        /// Special DBColumns: 
        /// MapPageCount - Page number in the database - only for internal use - do not use! 
        /// Example - User field: DDL_ID~DBColumn_I1VMH4PV77I07PS0 
        /// Example - Source field: ADDL_ID~DBColumn_I1VMH4PV77I07PS0 
        /// MapSerialNumber - Serial number field in database - only for internal use - do not use! 
        /// DBRecordDate       - Database column with date and time of storage – only for internal use – do not use! 
        /// MapVolumeName     – Database column with the volume name – only for internal use - do not use! 
        /// MapDocType         – Column showing by which document type the stored document was created 
        /// MapRetentionDate - The date on which a document must be erased automatically from the archive for legal reasons. 
        /// Example - User field: DDL_ID~MapRetentionDate 
        /// Example - Source field: ADDL_ID~MapRetentionDate 
        /// MapPagesCount         – field accessing the page count of a document 
        /// IndexCurrentVersion  – field accessing the number of the current version of a document 
        /// JournalChanges           – field accessing whether document changes in the history 
        /// Special field types that only support validation and guidance: 
        /// ListCount                  – Number of entries in the select list 
        /// CheckFieldContent   – Query result determining the value of the field 
        /// KeywordCount          – count of keywords 
        /// CountSourceKeyword– the hash value of the document’s content 
        /// SignatureProperties    – special internal field – do not use! 
        /// ContentHash            – the hash value of the document’s content 
        /// ErrorDescription        – corresponds to varchar column named ERROR_DESCRIPTION in database 
        /// ExtCurrentIndex          – corresponds to ext_current_index column in cabinet table in database  
        /// DWHostProcessState  - corresponds to dwhost_process_state column in cabinet table in database 
        /// DWIndexProcessState – not in use  - corresponds to dwindex_process_state column in cabinet table in database  
        /// CountSourcePages      - corresponds to count in instances table for the cabinet id specified before with “SourceDoc”.  
        /// {F94B3072-0000-490E-8F80-A849E604E527}–DocuWare File Security: A SecuritySpecial DocumentField in DocuWare needs to be explicitly disabled with the database Tool.  
        /// Set it as follow on {F94B3072-0000-490E-8F80-A849E604E527}  to zero.    
        /// Subsequent File Security can no longer be used. Please bear in mind that this must be set separately for each cabinet.  
        /// </summary>
        [Preserve]
        public string Id { get; set; }

        /// <summary>
        /// Access to the DialogFieldType in surrogate integer form.
        /// </summary>
        [Preserve]
        public int DialogFieldType { get; set; }

        /// <summary>
        /// Field label in DBFieldName form.
        /// The first part is the DropDownList id and the second part the name/description of the field. Both parts are separated by a Tilde (~). 
        /// SharePoint specific DBFieldNames: 
        /// TL - When specifying a column for a SharePoint task list, for instance the title column, we use the DBFieldName: DDL_ID~TL_Title. 
        /// DL - Similar to tasklists, for document libraries we can use the following DBFieldName: DDL_ID~DL_Name. 
        /// DocuWare Server specific DBFieldNames: 
        /// DBColumn  - Regular database column: DDL_ID~Fieldname_1. 
        /// Note: Special DBColumns is always 16 bytes long. 
        /// Special DBColumns: 
        /// MapPageCount - Page number in the database - only for internal use - do not use! 
        /// Example - User field: DDL_ID~DBColumn_I1VMH4PV77I07PS0 
        /// Example - Source field: ADDL_ID~DBColumn_I1VMH4PV77I07PS0 
        /// MapSerialNumber - Serial number field in database - only for internal use - do not use! 
        /// DBRecordDate       - Database column with date and time of storage – only for internal use – do not use! 
        /// MapVolumeName     – Database column with the volume name – only for internal use - do not use! 
        /// MapDocType         – Column showing by which document type the stored document was created 
        /// MapRetentionDate - The date on which a document must be erased automatically from the archive for legal reasons. 
        /// Example - User field: DDL_ID~MapRetentionDate 
        /// Example - Source field: ADDL_ID~MapRetentionDate 
        /// MapPagesCount         – field accessing the page count of a document 
        /// IndexCurrentVersion  – field accessing the number of the current version of a document 
        /// JournalChanges           – field accessing whether document changes in the history 
        /// Special field types that only support validation and guidance: 
        /// ListCount                  – Number of entries in the select list 
        /// CheckFieldContent   – Query result determining the value of the field 
        /// KeywordCount          – count of keywords 
        /// CountSourceKeyword– the hash value of the document’s content 
        /// SignatureProperties    – special internal field – do not use! 
        /// ContentHash            – the hash value of the document’s content 
        /// ErrorDescription        – corresponds to varchar column named ERROR_DESCRIPTION in database 
        /// ExtCurrentIndex          – corresponds to ext_current_index column in cabinet table in database  
        /// DWHostProcessState  - corresponds to dwhost_process_state column in cabinet table in database 
        /// DWIndexProcessState – not in use  - corresponds to dwindex_process_state column in cabinet table in database  
        /// CountSourcePages      - corresponds to count in instances table for the cabinet id specified before with “SourceDoc”.  
        /// {F94B3072-0000-490E-8F80-A849E604E527}–DocuWare File Security: A SecuritySpecial DocumentField in DocuWare needs to be explicitly disabled with the database Tool.  
        /// Set it as follow on {F94B3072-0000-490E-8F80-A849E604E527}  to zero.    
        /// Subsequent File Security can no longer be used. Please bear in mind that this must be set separately for each cabinet.  
        /// </summary>
        public string Name
        {
            // Name is stored in Id, so renaming a field changes its Realm key value.
            get
            {
                return Id;
            }
            set
            {
                Id = value;
            }
        }

        /// <summary>
        /// Data type of the field in its platform enumerated form.
        /// </summary>
        public DialogFieldTypeEnum FieldType
        {
            get
            {
                // A direct cast of the stored integer. It relies on DialogFieldTypeEnum sharing
                // the numbering of DWFieldType.
                return (DialogFieldTypeEnum)DialogFieldType;
            }
        }

        /// <summary>
        /// Used to make a fields order for displaying them in case you query many of them.
        /// </summary>
        [Preserve]
        public string SequenceId { get; set; }

        /// <summary>
        /// The name of the field that has been displayed in the documents dialog description or an automatic description in case of non-existing alias.
        /// </summary>
        [Preserve]
        public string Label { get; set; }

        /// <summary>
        /// Traces whether the field’s value in the repository database has been locked by another process.
        /// </summary>
        [Preserve]
        public bool Locked { get; set; }

        /// <summary>
        /// Describes the field as a read-only field. 
        /// In other words, the field is never editable, even if the dialog’s field is editable. 
        /// </summary>
        [Preserve]
        public bool ReadOnly { get; set; }

        /// <summary>
        /// Access to whether the entry of this field is mandatory (True) or not (False). 
        /// If the NotEmpty flag is set, this field may not be empty when you send the document to DocuWare.
        /// </summary>
        [Preserve]
        public bool NotEmpty { get; set; }

        /// <summary>
        /// Access to whether the field is hidden (False) or shown (True). 
        /// If this flag is set to False and the field is marked as NotEmpty, you have to put a value into this field in advance of importing a document to a file cabinet.
        /// </summary>
        [Preserve]
        public bool Visible { get; set; }

        /// <summary>
        /// Entitlement of whether the field is able to deliver a select list or not.
        /// </summary>
        [Preserve]
        public bool HasSelectList { get; set; }

        /// <summary>
        /// TextField if DialogFieldType matches Metadata.DialogFieldTypeEnum.Text, otherwise null.
        /// </summary>
        [Preserve]
        public DialogTextFieldWrapper TextField { get; set; }

        /// <summary>
        /// NumericField if DialogFieldType matches Metadata.DialogFieldTypeEnum.Numeric or Metadata.DialogFieldTypeEnum.Decimal, otherwise null.
        /// </summary>
        [Preserve]
        public DialogNumericFieldWrapper NumericField { get; set; }

        /// <summary>
        /// MemoField if DialogFieldType matches Metadata.DialogFieldTypeEnum.Memo, otherwise null.
        /// </summary>
        [Preserve]
        public DialogMemoFieldWrapper MemoField { get; set; }

        /// <summary>
        /// DateField if DialogFieldType matches Metadata.DialogFieldTypeEnum.Date, otherwise null.
        /// </summary>
        [Preserve]
        public DialogDateFieldWrapper DateField { get; set; }

        /// <summary>
        /// DateTimeField if DialogFieldType matches Metadata.DialogFieldTypeEnum.DateTime, otherwise null.
        /// </summary>
        [Preserve]
        public DialogDateTimeFieldWrapper DateTimeField { get; set; }

        /// <summary>
        /// KeywordField if DialogFieldType matches Metadata.DialogFieldTypeEnum.Keyword, otherwise null.
        /// </summary>
        [Preserve]
        public DialogKeywordFieldWrapper KeywordField { get; set; }

        #endregion // Realm Properties

        #region IDialogField

        /// <summary>
        /// Makes a copy of this instance.
        /// </summary>
        /// <returns>A new copy of this instance.</returns>
        public IDialogField Clone()
        {

            // The copy gets fresh Realm objects for the outer and inner fields and for every
            // keyword. Removing the copy therefore never touches this instance's data. This must
            // run inside a write transaction.
            DialogFieldWrapper copy = new DialogFieldWrapper
            {
                Name = Name,
                DialogFieldType = DialogFieldType,
                SequenceId = SequenceId,
                Label = Label,
                Locked = Locked,
                ReadOnly = ReadOnly,
                NotEmpty = NotEmpty,
                Visible = Visible,
                HasSelectList = HasSelectList
            };

            // Only one typed field is copied, picked in the same order as RemoveTypedField.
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
                Realm.Add(textField);
                copy.TextField = textField;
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
                Realm.Add(numericField);
                copy.NumericField = numericField;
            }
            else if (MemoField != null)
            {
                DialogMemoFieldWrapper memoField = new DialogMemoFieldWrapper
                {
                    Memo = MemoField.Memo,
                    PrefilledValue = MemoField.PrefilledValue
                };
                Realm.Add(memoField);
                copy.MemoField = memoField;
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
                Realm.Add(dateField);
                copy.DateField = dateField;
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
                Realm.Add(dateTimeField);
                copy.DateTimeField = dateTimeField;
            }
            else if (KeywordField != null)
            {
                DialogKeywordFieldWrapper keywordField = new DialogKeywordFieldWrapper();
                if (KeywordField.Keywords != null && KeywordField.Keywords.Count > 0)
                {
                    // Keyword wrappers are duplicated rather than shared, so each field owns its
                    // own wrappers.
                    foreach (KeywordWrapper item in KeywordField.Keywords)
                    {
                        KeywordWrapper keyword = new KeywordWrapper
                        {
                            Keyword = item.Keyword
                        };
                        Realm.Add(keyword);
                        keywordField.Keywords.Add(keyword);
                    }
                }
                if (KeywordField.PrefilledValue != null && KeywordField.PrefilledValue.Count > 0)
                {
                    foreach (KeywordWrapper item in KeywordField.PrefilledValue)
                    {
                        KeywordWrapper keyword = new KeywordWrapper
                        {
                            Keyword = item.Keyword
                        };
                        Realm.Add(keyword);
                        keywordField.PrefilledValue.Add(keyword);
                    }
                }
                keywordField.Mask = KeywordField.Mask;
                keywordField.MaskErrorText = KeywordField.MaskErrorText;
                keywordField.SampleEditText = KeywordField.SampleEditText;
                keywordField.Length = KeywordField.Length;
                keywordField.AllowFiltering = KeywordField.AllowFiltering;
                keywordField.SelectListOnly = KeywordField.SelectListOnly;
                keywordField.SelectListType = KeywordField.SelectListType;
                keywordField.AssignedInternalSelectList = KeywordField.AssignedInternalSelectList;
                Realm.Add(keywordField);
                copy.KeywordField = keywordField;
            }
            // The copy is added last, after its inner field is already managed by the Realm.
            Realm.Add(copy);
            return copy;
        }

        /// <summary>
        /// Retrieves the list of select list entries for this dialog field, and converts these to objects of the specified type.
        /// </summary>
        /// <typeparam name="T">Expected type for the select list entries, based on the field's data type:
        /// DateTime for ApiDialogFieldType.Date,
        /// double for ApiDialogFieldType.Numeric and ApiDialogFieldType.Decimal,
        /// and string for ApiDialogFieldType.Text and ApiDialogFieldType.Keyword.</typeparam>
        /// <returns>The asynchronous task that returns the list of select list entries as T.</returns>
        /// <param name="expression">Expression as SelectListExpression or null.</param>
        /// <param name="token">A token for stopping the task prematurely.</param>
        /// <exception cref="Mobile4.ErrorHandling.DisconnectedException">Thrown when the Connector is not logged in.</exception>
        public async Task<List<T>> GetSelectListEntriesAsync<T>(SelectListExpression expression, CancellationToken token)
        {
            // Fails before any Realm lookup or network call when the connector is not logged in.
            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException("Called DialogFieldWrapper.GetSelectListEntriesAsync while not logged in.");
            }

            // These defaults are never used, because every case that does not throw assigns both
            // values.
            bool allowFiltering = false;
            SelectListType selectListType = SelectListType.DWSELLIST_BOTH;
            DialogFieldTypeEnum type = (DialogFieldTypeEnum)DialogFieldType;

            // Checks that T matches the stored field type before any network work. It also reads
            // the filtering and list-type settings from the typed inner field, which must exist
            // for that type.
            switch (type)
            {
                case DialogFieldTypeEnum.Date:
                    if (typeof(T) != typeof(DateTime))
                    {
                        throw new InvalidOperationException("Date field supports only select lists of type DateTime.");
                    }
                    allowFiltering = DateField.AllowFiltering;
                    selectListType = (SelectListType)DateField.SelectListType;
                    break;
                case DialogFieldTypeEnum.Numeric:
                case DialogFieldTypeEnum.Decimal:
                    if (typeof(T) != typeof(double))
                    {
                        throw new InvalidOperationException("Numeric or Decimal fields support only select lists of type double.");
                    }
                    allowFiltering = NumericField.AllowFiltering;
                    selectListType = (SelectListType)NumericField.SelectListType;
                    break;
                case DialogFieldTypeEnum.Text:
                    if (typeof(T) != typeof(string))
                    {
                        throw new InvalidOperationException("Text field supports only select lists of type string.");
                    }
                    allowFiltering = TextField.AllowFiltering;
                    selectListType = (SelectListType)TextField.SelectListType;
                    break;
                case DialogFieldTypeEnum.Keyword:
                    if (typeof(T) != typeof(string))
                    {
                        throw new InvalidOperationException("Keyword field supports only select lists of type string.");
                    }
                    allowFiltering = KeywordField.AllowFiltering;
                    selectListType = (SelectListType)KeywordField.SelectListType;
                    break;
                case DialogFieldTypeEnum.Group:
                case DialogFieldTypeEnum.Unknown:
                default:
                    throw new InvalidOperationException("This field does not support select lists of any type.");
            }

            // Loads every dialog into a list and scans each one's Fields for this instance, so the
            // cost grows with the number of cached dialogs. Dialogs with IsValid false are
            // skipped.
            DialogWrapper ownerDialog = Realm.All<DialogWrapper>().ToList().FirstOrDefault(d => d.IsValid && d.Fields != null && d.Fields.FirstOrDefault(f => f.Equals(this)) != null);
            if (ownerDialog == null)
            {
                throw new InvalidOperationException("This field does not belong to any dialog.");
            }
            string dialogId = ownerDialog.Id;

            // Retrieve cached platform objects for dialog and the field,
            // or if these are not available (for example if cache has been refreshed from database);
            // create a new platform object for dialog and retrieve the field object from it.
            DialogField platformField = conn.GetCachedObject(dialogId + "_" + Name, Platform_ClassName) as DialogField;
            if (platformField == null)
            {
                // Falls back to the cached dialog, and restores it from the server only if that is
                // missing too.
                Dialog platformDialog = conn.GetCachedObject(dialogId, DialogWrapper.Dialog_Platform_ClassName) as Dialog;
                if (platformDialog == null)
                {
                    // Get regular dialog, complete with fields, from repository, caching the platform objects.
                    await ownerDialog.RestorePlatformObjectsAsync(token);
                    platformDialog = conn.GetCachedObject(dialogId, DialogWrapper.Dialog_Platform_ClassName) as Dialog;
                    if (platformDialog == null)
                    {
                        // Still missing after the restore means the dialog no longer exists on the
                        // server.
                        throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Dialog, "Called DialogFieldWrapper.GetSelectListEntriesAsync for a dialog that was removed on the server.");
                    }
                }

                // Only visible fields are cached.
                List<DialogField> visibleFields = platformDialog.Fields.Where(f => f.Visible).ToList();

                // Cache these fields so that we don't have to retrieve from the server anymore for each field.
                visibleFields.ForEach(field =>
                {
                    conn.CacheObject(field, dialogId + "_" + field.DBFieldName);
                });

                // Looked up again after caching. This is null if the field was not among the
                // visible fields of the dialog.
                platformField = conn.GetCachedObject(dialogId + "_" + Name, Platform_ClassName) as DialogField;
            }

            // Unfiltered internal or mixed lists drop only DialogExpression. The expression object
            // itself is still sent, with Typed set below.
            if (expression != null && !allowFiltering && selectListType != SelectListType.DWSELLIST_EXTERNAL)
            {
                // Remove expression, since server will not accept it, and will return all available values.
                expression.DialogExpression = null;
            }
            if (expression != null)
            {
                // Asks the server for typed values, so the fast path in the conversion loop below
                // can be used.
                expression.Typed = true; // Make sure we have convenient access to the typed data.
            }
            // Runs after the filtering check above. When that check has cleared DialogExpression,
            // ExcludeExternal is not set.
            if (expression != null && expression.DialogExpression != null && selectListType != SelectListType.DWSELLIST_EXTERNAL)
            {
                // Server will not accept filtering on external select lists.
                expression.ExcludeExternal = true;
            }
            DocuWare.Services.Http.DeserializedHttpResponse<SelectListResult> selectListResponse;
            // The request goes through the shared platform task queue, with the caller's
            // cancellation token.
            selectListResponse = await PlatformTaskQueue.Instance.QueueTaskAsync(
                async(t) =>
                {
                    return await platformField.PostToSimpleSelectListRelationForSelectListResultAsync(t, expression);
                }, token, true);
            // A 404 on the POST relation triggers one retry using the GET relation without an
            // expression. Any filter is lost on that path. Other failures are not retried here.
            if (selectListResponse.Exception is HttpClientRequestException requestException && requestException.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                selectListResponse = await PlatformTaskQueue.Instance.QueueTaskAsync(
                    async (t) =>
                    {
                        return await platformField.GetSelectListResultFromSimpleSelectListRelationAsync(t);
                    }, token, true);
            }
            // Any remaining failure is passed on to the caller before Content is read.
            if (selectListResponse.Exception != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(selectListResponse.Exception).Throw();
            }
            SelectListResult platformList = selectListResponse.Content;
            List<T> result = new List<T>();
            // When the server returns typed values, the loop runs over them; otherwise it runs
            // over the plain string values. Every index below is read from whichever list sets
            // this count.
            int count = (platformList.TypedValue.Count > 0) ? platformList.TypedValue.Count : platformList.Value.Count;
            for (int i = 0; i < count; i++)
            {
                bool isCorrectType = false;
                if (platformList.TypedValue.Count > 0)
                {
                    switch (type)
                    {
                        case DialogFieldTypeEnum.Date:
                            isCorrectType = platformList.TypedValue[i].Item is DateTime;
                            break;
                        case DialogFieldTypeEnum.Numeric:
                        case DialogFieldTypeEnum.Decimal:
                            // Numeric typed values are accepted only when boxed as long or
                            // decimal. Any other boxed type falls back to converting the string
                            // value.
                            isCorrectType = platformList.TypedValue[i].Item is long || platformList.TypedValue[i].Item is decimal;
                            break;
                        case DialogFieldTypeEnum.Text:
                        case DialogFieldTypeEnum.Keyword:
                            isCorrectType = platformList.TypedValue[i].Item is string;
                            break;
                    }
                }
                if (isCorrectType)
                {
                    // Typed numeric items come as long or decimal, so they must be converted to
                    // double. A direct cast from the boxed object to T would throw here.
                    if (type == DialogFieldTypeEnum.Numeric || type == DialogFieldTypeEnum.Decimal)
                    {
                        result.Add((T)Convert.ChangeType(platformList.TypedValue[i].Item, typeof(T)));
                    }
                    else
                    {
                        result.Add((T)platformList.TypedValue[i].Item);
                    }
                }
                else
                {
                    // Reached for every untyped entry and for any typed entry whose item is not
                    // the expected type. The matching string in Value is then converted using the
                    // device's current culture.
                    try
                    {
                        result.Add((T)Convert.ChangeType(platformList.Value[i], typeof(T), System.Globalization.CultureInfo.CurrentCulture));
                    }
                    catch
                    {
                        // Only en-GB gets a second attempt, using en-US parsing. Any other culture
                        // goes straight to the exception below.
                        if (System.Globalization.CultureInfo.CurrentCulture.Name.Equals("en-GB"))
                        {
                            // Workaround for DW-81286: GB culture in server 6 fails to parse dates in "d/M/yyyy H:mm:ss" part of "d/M/yyyy H:mm:ss +00:00" format. "en-US" parses these correctly.
                            try
                            {
                                result.Add((T)Convert.ChangeType(platformList.Value[i], typeof(T), new System.Globalization.CultureInfo("en-US")));
                                // Skips the rethrow below once the en-US conversion has succeeded.
                                continue;
                            }
                            catch
                            {
                                throw new InvalidOperationException("Error converting " + platformList.Value[i] + " to " + typeof(T).Name);
                            }
                        }
                        throw new InvalidOperationException("Error converting " + platformList.Value[i] + " to " + typeof(T).Name);
                    }
                }
            }

            return result;
        }

        #region Never helpful

        /// <summary>
        /// Flags this field as multi-selectable.
        /// For dialog fields this always returns false.
        /// </summary>
        public bool IsMultiSelect
        {
            // Setting this has no effect. It always reads false.
            get { return false; }
            set { }
        }

        /// <summary>
        /// Multiselect field containing this field and its assigned select list if this field is a multiselect field,
        /// or null if this field is not a multiselect field.
        /// For dialog fields this is always null.
        /// </summary>
        [Ignored]
        public DecisionMultiSelectFieldWrapper DecisionMultiSelectField
        {
            // Setting this has no effect. It always reads null.
            get { return null; }
            set { }
        }

        #endregion // Never helpful
        #region DecisionField suggestion field compatibility

        /// <summary>
        /// Confidence value of the field. Domain 0-100.
        /// ONLY PRESENT FOR #INDEXING_FIELD_CHANGED EVENTS GRANTED THAT DocType IN URL IS DECISION DOCUMENT TYPE AND USE OF CALLBACKS#KEYWORDSUGGESTIONLIST OR CALLBACKS#TEXTSUGGESTIONLIST. 
        /// Otherwise it will be 0/null.
        /// </summary>
        [Preserve]
        public int Confidence { get; set; }

        /// <summary>
        /// Contains the information of a validation via the L1 library. 
        /// ONLY PRESENT FOR #INDEXING_FIELD_CHANGED EVENTS GRANTED THAT DocType IN URL IS DECISION DOCUMENT TYPE AND USE OF CALLBACKS#KEYWORDSUGGESTIONLIST OR CALLBACKS#TEXTSUGGESTIONLIST. 
        /// Otherwise it will be empty.
        /// </summary>
        [Preserve]
        public IList<DocumentIndexFieldValueWrapper> Suggestions { get; }

        #endregion // Decision
        #endregion // IDialogField
    }
}
