/*
 * Pairs a document with the dialog that shows or stores its index values, delegates the dialog and
 * wrapper members to that dialog, and moves values between document and dialog. A constructor
 * resolves the inner dialog from a dialog chain or a workflow, and throws if none is found.
 * UpdatePlatformPropertiesAsync refreshes the dialog and then fills its fields from the document
 * in one Realm write transaction; AssignDocumentValuesToDialogFieldsAsync throws if the fields
 * were never loaded. SaveIndexDataAsync and TransferDocumentAsync read the field values back
 * through GetDocumentIndexField and send them to the server through the queued platform client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DocuWare.Platform.ServerClient;
using DocuWare.Services.Http;
using Mobile4.Connect;
using Mobile4.ErrorHandling;
using Realms;
using Models = Mobile4.PlatformWrappers;

namespace Mobile4.PlatformWrappers
{
    /// <summary>
    /// Wraps one resolved dialog and forwards the IDialog and Wrappable members to it, adding
    /// document-specific loading, saving and transfer on top.
    /// </summary>
    public class DocumentDialogProxy : Wrappable, IDialog
    {
        /// <summary>
        /// Dialog that every forwarded member works on. Both constructors throw before returning if
        /// it could not be resolved, so it is set on any constructed instance.
        /// </summary>
        private IDialog iDialog;
        /// <summary>
        /// Document whose index values fill the dialog fields and whose id and title are used when
        /// saving or transferring.
        /// </summary>
        private DocumentWrapper document;
        /// <summary>
        /// Set only by the dialog-based constructor, for store dialogs that are their file
        /// cabinet's Intellix dialog; when true, field filling also copies confidence and
        /// suggestions.
        /// </summary>
        private bool isIntellixDialog = false;

        /// <summary>
        /// init with a DialogWrapper of the type InfoDialog/Store (IntellisenseDialog or StoreDialog) or ResultList/TaskList or Search
        /// </summary>
        /// <param name="dialogWrapper"></param>
        /// <param name="document"></param>
        public DocumentDialogProxy(DialogWrapper dialogWrapper, DocumentWrapper document)
        {
            // Both arguments are needed: the dialog to resolve the inner dialog, and the document
            // for its realm and file cabinet lookup.
            if (dialogWrapper == null || document == null)
            {
                throw new ArgumentException("Called DocumentDialogProxy with at least one null parameter.");
            }

            this.document = document;

            /*
             * info dialog is
             * - Intellisense 
             * - Store dialog
             * - TL -> lastchild (child)
             * - Search -> child -> lastchild (child)
             */
            switch ((Models.ExtendedDialogTypes)dialogWrapper.Type)
            {
                // For result and task lists, the inner dialog is the assigned dialog, and only
                // when its Type is 5. Any other case leaves iDialog null and the check below
                // throws.
                case Models.ExtendedDialogTypes.ResultList:
                case Models.ExtendedDialogTypes.TaskList:
                     if (dialogWrapper.AssignedDialog != null && dialogWrapper.AssignedDialog.Type == 5)
                     {
                        iDialog = dialogWrapper.AssignedDialog;
                     }
                     break;
                // For a search dialog the chain is two levels deep: an assigned dialog of Type 3,
                // whose own assigned dialog has Type 5. A break anywhere in the chain leaves
                // iDialog null.
                case Models.ExtendedDialogTypes.Search:
                    if (dialogWrapper.AssignedDialog != null && dialogWrapper.AssignedDialog.Type == 3)
                    {
                        if (dialogWrapper.AssignedDialog.AssignedDialog != null && dialogWrapper.AssignedDialog.AssignedDialog.Type == 5)
                        {
                            iDialog = dialogWrapper.AssignedDialog.AssignedDialog;
                        }
                    }
                    break;
                case Models.ExtendedDialogTypes.Store: //store dialog has Intellisense or Manual dialog as info dialog
                case Models.ExtendedDialogTypes.InfoDialog: //Intellisense dialog is always an info dialog, no need to look for an assigned one
                    // These types already are the dialog to use, so the passed wrapper is taken as
                    // it is.
                    iDialog = dialogWrapper;
                    break;
            }

            // Reached by unhandled dialog types and by broken chains. Failing here keeps every
            // forwarding member free of null checks.
            if (iDialog == null)
            {
                throw new MissingDialogException($"Called DocumentDialogProxy and it is neither store dialog nor info dialog could be found for the given dialog.");
            }

            // Only store dialogs need the Intellix flag, which depends on the document's file
            // cabinet. All cabinets in the document's realm are loaded into a list and scanned in
            // memory for one whose Documents contain this document.
            if (iDialog.DialogType == Models.ExtendedDialogTypes.Store)
            {
                var fileCabinet = document.Realm.All<FileCabinetWrapper>().ToList().FirstOrDefault(f =>
                {
                    return f.IsValid && f.Documents != null && f.Documents.FirstOrDefault(d => d.Equals(document)) != null;
                });

                if (fileCabinet == null)
                {
                    throw new InvalidOperationException("This document does not belong to any file cabinet.");
                }

                // The flag holds only when the cabinet has an Intellix dialog and it equals the
                // resolved dialog; otherwise suggestions and confidence are left empty when the
                // fields are filled.
                this.isIntellixDialog = fileCabinet.IntellixDialog != null && fileCabinet.IntellixDialog.Equals(iDialog as DialogWrapper);
            }
        }

        /// <summary>
        /// init with a workflow (for the task dialog)
        /// </summary>
        /// <param name="workflowWrapper"></param>
        /// <param name="task"></param>
        public DocumentDialogProxy(WorkflowWrapper workflowWrapper, WorkflowTaskWrapper task)
        {
            // Both are required: the task supplies the document and possibly the file cabinet, and
            // the workflow supplies the file cabinet otherwise.
            if (workflowWrapper == null || task == null)
            {
                throw new ArgumentException("Called DocumentDialogProxy with at least one null parameter.");
            }
            document = task.Document;
            
            // The request task's file cabinet takes precedence. The workflow's cabinet is used
            // only when the task has no request task.
            var fileCabinet = task.RequestTask != null ? task.RequestTask.FileCabinet : workflowWrapper.FileCabinet;
            if (fileCabinet == null)
            {
                throw new InconsistentObjectStateException("Called DocumentDialogProxy and a file cabinet could not be found for the given workflow.");
            }

            // Finds the stored account that matches the connector's current account, because the
            // dialogs are looked up through its organization.
            var account = RealmHelper.Instance.Realm.All<RealmAccount>().ToList().FirstOrDefault(a => a.IsEqualToAccount(Mobile4.Connect.Connector.Instance.CurrentAccount));
            if (account == null)
            {
                throw new InconsistentObjectStateException("Called DocumentDialogProxy and the current account could not be found in Realm.");
            }

            // Takes the first dialog of Type 1 that is marked default and belongs to the same file
            // cabinet id.
            var searchDialog = account.Organization.Dialogs.FirstOrDefault(d => d.Type == 1 && d.IsDefault && d.FileCabinet.Id == fileCabinet.Id);
            if (searchDialog == null)
            {
                throw new MissingDialogException($"Called DocumentDialogProxy and default search dialog could not be found for the file cabinet of the given workflow.");
            }

            // Same two-level chain as the search case in the other constructor: Type 3, then Type
            // 5. This constructor never sets isIntellixDialog, so it stays false.
            if (searchDialog.AssignedDialog != null && searchDialog.AssignedDialog.Type == 3)
            {
                if (searchDialog.AssignedDialog.AssignedDialog != null && searchDialog.AssignedDialog.AssignedDialog.Type == 5)
                {
                    this.iDialog = searchDialog.AssignedDialog.AssignedDialog;
                }
            }

            // Keeps the same rule as the dialog-based constructor: no instance exists without an
            // inner dialog.
            if (iDialog == null)
            {
                throw new MissingDialogException($"Called DocumentDialogProxy and info dialog could not be found for the given workflow.");
            }
        }

        /// <summary>
        /// Reads and writes the id of the inner dialog through its Wrappable side.
        /// </summary>
        public string Id { get => (iDialog as Wrappable).Id; set => (iDialog as Wrappable).Id = value; }

        public void Init(object platformObj)
        {
            (iDialog as Wrappable).Init(platformObj);
        }

        public void Update(object platformObj)
        {
            (iDialog as Wrappable).Update(platformObj);
        }

        /// <summary>
        /// Refreshes the inner dialog first, so that its fields exist before they are filled. With
        /// zero fields the fill step is skipped, because AssignDocumentValuesToDialogFieldsAsync
        /// would throw.
        /// </summary>
        public async Task UpdatePlatformPropertiesAsync(CancellationToken token)
        {
            await (iDialog as Wrappable).UpdatePlatformPropertiesAsync(token);

            if (iDialog.Fields.Count > 0)
            {
                await AssignDocumentValuesToDialogFieldsAsync(token);
            }
        }

        public void Remove()
        {
            (iDialog as Wrappable).Remove();
        }

        /// <summary>
        /// These members pass straight through to the inner dialog.
        /// </summary>
        public string DisplayName { get => iDialog.DisplayName; set => iDialog.DisplayName = value; }
        public IList<IDialogField> Fields => iDialog.Fields;
        public Models.ExtendedDialogTypes DialogType => iDialog.DialogType;
        public RealmObject RealmObject { get => iDialog.RealmObject; }


        /// <summary>
        /// Puts the index field values of the document into the fields of the dialog.
        /// Attention: The dialog fields should have been restored with the corresponding cloud objects (UpdatePlatformPropertiesAsync()) before calling this method.
        /// </summary>
        public async Task AssignDocumentValuesToDialogFieldsAsync(CancellationToken token)
        {
            // An empty field list means the dialog fields were never restored, so there is nothing
            // to fill.
            if (iDialog.Fields.Count == 0)
            {
                throw new InconsistentObjectStateException("Called DocumentDialogProxy.AssignDocumentValuesToDialogFieldsAsync for a dialog whose platform properties were not updated.");
            }
            // Realm objects are bound to the realm instance they were read from, so thread-safe
            // references are created here and resolved inside the realm passed to the callback.
            var dialogReference = ThreadSafeReference.Create<DialogWrapper>(iDialog as DialogWrapper);
            var documentReference = ThreadSafeReference.Create<DocumentWrapper>(document);
            await DB.Instance.PerformAsync((realm) =>
            {
                var dialogWrapper = realm.ResolveReference<DialogWrapper>(dialogReference);
                var documentWrapper = realm.ResolveReference<DocumentWrapper>(documentReference);
                // All field writes share one transaction, committed after the loop. If an
                // exception escapes first, the transaction is disposed uncommitted and its writes
                // are discarded.
                using (Transaction transaction = realm.BeginWrite())
                {
                    // Iterates the resolved wrapper's DialogFields, not iDialog.Fields, so that
                    // changes are made on objects from the writing realm.
                    foreach (var field in dialogWrapper.DialogFields)
                    {
                        // Clears values from an earlier fill, so dialogs that are not Intellix end
                        // up with no confidence and no suggestions.
                        field.Confidence = 0;
                        field.Suggestions.Clear();
                        // Document values and suggestions are matched to the dialog field by the
                        // same Id.
                        var documentField = documentWrapper.Fields.FirstOrDefault(f => f.Id == field.Id);
                        var suggestionField = documentWrapper.Suggestions.FirstOrDefault(f => f.Id == field.Id);
                        // Picks the source of the value. For example, a document value "A" with
                        // suggestion "B" gives documentField; "A" with no suggestion gives
                        // documentField; no document value gives suggestionField, which may itself
                        // be null or empty.
                        var indexField = documentField != null && documentField.Values.Count > 0 && (suggestionField == null || suggestionField.Values.Count == 0
                            || !documentField.Values[0].IsEqual(suggestionField.Values[0])) ? documentField : suggestionField; //if we have both fields and they are the same, use suggestionField
                        // Only the first value of the chosen field is used by the cases below.
                        bool indexFieldContainsData = indexField != null && indexField.Values.Count > 0;

                        switch ((Models.DialogFieldTypeEnum)field.DialogFieldType)
                        {
                            // Takes the first string value, or null. Store dialogs then fill an
                            // empty text with the prefilled value, or else with the document title
                            // when the field is used as the document name.
                            case Models.DialogFieldTypeEnum.Text:
                                field.TextField.Text = indexFieldContainsData ? indexField.Values[0].String : null;
                                if (dialogWrapper.DialogType == Models.ExtendedDialogTypes.Store && string.IsNullOrEmpty(field.TextField.Text))
                                {
                                    if (!string.IsNullOrEmpty(field.TextField.PrefilledValue))
                                    {
                                        field.TextField.Text = field.TextField.PrefilledValue;
                                    }
                                    else if (field.TextField.UsedAsDocumentName && !string.IsNullOrEmpty(documentWrapper.Title))
                                    {
                                        field.TextField.Text = documentWrapper.Title;
                                    }
                                }
                                break;
                            // Same as text but without the document-title fallback; only the
                            // prefilled value can fill an empty memo in store dialogs.
                            case Models.DialogFieldTypeEnum.Memo:
                                field.MemoField.Memo = indexFieldContainsData ? indexField.Values[0].String : null;
                                if (dialogWrapper.DialogType == Models.ExtendedDialogTypes.Store &&
                                    string.IsNullOrEmpty(field.MemoField.Memo) &&
                                    !string.IsNullOrEmpty(field.MemoField.PrefilledValue))
                                {
                                    field.MemoField.Memo = field.MemoField.PrefilledValue;
                                }
                                break;
                            // Numeric and decimal fields share one slot. In store dialogs an empty
                            // value takes the prefilled value, or else the title if it parses as a
                            // double in the current culture; a title of "42" gives 42.
                            case Models.DialogFieldTypeEnum.Numeric:
                            case Models.DialogFieldTypeEnum.Decimal:
                                field.NumericField.Value = indexFieldContainsData ? indexField.Values[0].Numeric : null;
                                if (dialogWrapper.DialogType == Models.ExtendedDialogTypes.Store)
                                {
                                    if (field.NumericField.Value == null)
                                    {
                                        if (field.NumericField.PrefilledValue != null)
                                        {
                                            field.NumericField.Value = (double)field.NumericField.PrefilledValue;
                                        }
                                        else if (field.NumericField.UsedAsDocumentName && double.TryParse(documentWrapper.Title, out double docTitleNum))
                                        {
                                            field.NumericField.Value = docTitleNum;
                                        }
                                    }
                                }
                                break;
                            // Same fallback order as numeric: index value, then the prefilled
                            // date, then the title if DateTimeOffset.TryParse accepts it.
                            case Models.DialogFieldTypeEnum.Date:
                                field.DateField.Date = indexFieldContainsData ? indexField.Values[0].DateTime : null;
                                if (dialogWrapper.DialogType == Models.ExtendedDialogTypes.Store)
                                {
                                    if (field.DateField.Date == null)
                                    {
                                        if (field.DateField.PrefilledValue != null)
                                        {
                                            field.DateField.Date = (DateTimeOffset)field.DateField.PrefilledValue;
                                        }
                                        else if (field.DateField.UsedAsDocumentName && DateTimeOffset.TryParse(documentWrapper.Title, out DateTimeOffset docTitleDate))
                                        {
                                            field.DateField.Date = docTitleDate;
                                        }
                                    }
                                }
                                break;
                            // Mirrors the date case for the date-time slot.
                            case Models.DialogFieldTypeEnum.DateTime:
                                field.DateTimeField.DateTime = indexFieldContainsData ? indexField.Values[0].DateTime : null;
                                if (dialogWrapper.DialogType == Models.ExtendedDialogTypes.Store)
                                {
                                    if (field.DateTimeField.DateTime == null)
                                    {
                                        if (field.DateTimeField.PrefilledValue != null)
                                        {
                                            field.DateTimeField.DateTime = (DateTimeOffset)field.DateTimeField.PrefilledValue;
                                        }
                                        else if (field.DateTimeField.UsedAsDocumentName && DateTimeOffset.TryParse(documentWrapper.Title, out DateTimeOffset docTitleDateTime))
                                        {
                                            field.DateTimeField.DateTime = docTitleDateTime;
                                        }
                                    }
                                }
                                break;
                            // Old keyword objects are removed from the realm as well as from the
                            // list, so none are left behind. The list is copied first because it
                            // is cleared before the removals.
                            case Models.DialogFieldTypeEnum.Keyword:
                                if (field.KeywordField.Keywords != null && field.KeywordField.Keywords.Count > 0)
                                {
                                    var toDelete = field.KeywordField.Keywords.ToList();
                                    field.KeywordField.Keywords.Clear();
                                    foreach (KeywordWrapper keyword in toDelete)
                                    {
                                        realm.Remove(keyword);
                                    }
                                }
                                // New KeywordWrapper copies are added, not the document's own
                                // objects, so the field owns keywords it may delete on the next
                                // fill.
                                if (indexFieldContainsData)
                                {
                                    foreach (KeywordWrapper keyword in indexField.Values[0].Keywords)
                                    {
                                        KeywordWrapper k = new KeywordWrapper() { Keyword = keyword.Keyword };
                                        realm.Add(k, false);
                                        field.KeywordField.Keywords.Add(k);
                                    }
                                }
                                // In store dialogs, prefilled keywords are copied in the same way,
                                // but only when the index value supplied no keyword.
                                if (dialogWrapper.DialogType == Models.ExtendedDialogTypes.Store)
                                {
                                    if (field.KeywordField.Keywords.Count == 0 && field.KeywordField.PrefilledValue.Count > 0)
                                    {
                                        foreach (KeywordWrapper keyword in field.KeywordField.PrefilledValue)
                                        {
                                            KeywordWrapper k = new KeywordWrapper() { Keyword = keyword.Keyword };
                                            realm.Add(k, false);
                                            field.KeywordField.Keywords.Add(k);
                                        }
                                    }
                                }
                                break;
                        }
                        // For Intellix dialogs, confidence comes from the suggestion field, or 0
                        // without one, and all of its values become suggestions even when that
                        // field was also the value source.
                        if (isIntellixDialog)
                        {
                            field.Confidence = suggestionField != null ? suggestionField.Confidence : 0;
                            suggestionField?.Values.ToList().ForEach(v => field.Suggestions.Add(v));
                        }
                    }

                    transaction.Commit(); 
                }
            });
            // Cancellation is checked only after the commit, so a cancelled call still leaves the
            // fields written.
            token.ThrowIfCancellationRequested();
        }

        public string DocumentTitle { get => document.Title; }

        /// <summary>
        /// Saves all index field values of this document to the server. Precondition: DialogType == InfoDialog.
        /// </summary>
        public async Task SaveIndexDataAsync(CancellationToken token)
        {
            // Index data can be saved only through an info dialog; other types are rejected before
            // any network call.
            if (iDialog.DialogType != Models.ExtendedDialogTypes.InfoDialog)
            {
                throw new InvalidOperationException($"Called DocumentDialogProxy.SaveIndexDataAsync for a dialog not of type InfoDialog");
            }

            var conn = Connector.Instance;
            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException($"Called DocumentDialogProxy.SaveIndexDataAsync while not logged in.");
            }
            
            // The cached platform document is keyed by file cabinet id, an underscore and the
            // document id; cabinet "fc1" and document "17" give "fc1_17".
            string fileCabinetId = (iDialog as DialogWrapper).FileCabinet.Id;
            string documentId = fileCabinetId + "_" + document.Id;
            Document platformDocument = conn.GetCachedObject(documentId, DocumentWrapper.Platform_ClassName) as DocuWare.Platform.ServerClient.Document;
            // On a cache miss the document's platform objects are restored and the cache is read
            // once more; a second miss is taken to mean the document is gone on the server.
            if (platformDocument == null)
            {
                await document.RestorePlatformObjectsAsync(token);
                platformDocument = conn.GetCachedObject(documentId, DocumentWrapper.Platform_ClassName) as DocuWare.Platform.ServerClient.Document;
                if (platformDocument == null)
                {
                    throw new ObjectGoneException(Mobile4.ErrorHandling.ObjectGoneExceptionCode.Missing_Document, $"Called DocumentDialogProxy.SaveIndexDataAsync for a document that has been deleted on the server.");
                }
            }
            // Empty fields are included as well, so a value cleared in the dialog is also cleared
            // on the server.
            UpdateIndexFieldsInfo postBody = new UpdateIndexFieldsInfo()
            {
                DialogId = Id,
                Field = GetDocumentIndexField(true)
            };
            
            // The update goes through the platform task queue with the caller's token.
            DeserializedHttpResponse<DocumentIndexFields> dirInfo = await PlatformTaskQueue.Instance.QueueTaskAsync((t) =>
            {
                return platformDocument.PutToFieldsRelationForDocumentIndexFieldsAsync(t, postBody);
            }, token);

            // Convert.ToInt32 throws if the document id is not numeric.
            int documentIdInt = Convert.ToInt32(document.Id);
            // Fetches the whole document again after the update, so the local wrapper can be
            // refreshed from the server state.
            var platformDocumentResponse = await PlatformTaskQueue.Instance.QueueTaskAsync((t) =>
            {
                return conn.ServiceConnection.GetFromDocumentForDocumentAsync(documentIdInt, fileCabinetId);
            }, token);
            platformDocument = platformDocumentResponse.Content;

            var documentReference = ThreadSafeReference.Create<DocumentWrapper>(document);
            // The refreshed platform document is written into the local wrapper inside its own
            // transaction, through a thread-safe reference as in the fill method.
            await DB.Instance.PerformAsync((realm) =>
            {
                var documentWrapper = realm.ResolveReference<DocumentWrapper>(documentReference);
                using (Transaction transaction = realm.BeginWrite())
                {
                    documentWrapper.Update(platformDocument);
                    transaction.Commit();
                }
            });
            token.ThrowIfCancellationRequested();
        }
        

        /// <summary>
        /// Transfers the document into the file cabinet configured in the default search dialog.
        /// </summary>
        /// <param name="keepSource">If set to true transfer the document to the default file cabinet - keep the document in the current file cabinet</param>
        public async Task TransferDocumentAsync(bool keepSource, CancellationToken token)
        {
            // An exact type comparison: only a DialogWrapper instance passes, and a subclass of it
            // does not.
            if (iDialog.GetType() != typeof(DialogWrapper))
            {
                throw new InvalidOperationException($"Called DocumentDialogProxy.TransferDocumentAsync for an invalid destination.");
            }

            var conn = Connector.Instance;
            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException($"Called DocumentDialogProxy.TransferDocumentAsync while not logged in.");
            }

            // The source file cabinet is found by the same in-memory scan the dialog-based
            // constructor uses.
            var fileCabinetSource = document.Realm.All<FileCabinetWrapper>().ToList().FirstOrDefault(f =>
            {
                return f.IsValid && f.Documents != null && f.Documents.FirstOrDefault(d => d.Equals(document)) != null;
            });
            if (fileCabinetSource == null)
            {
                throw new InvalidOperationException("This document does not belong to any file cabinet.");
            }

            string dialogId = (iDialog as DialogWrapper).Id;
            // Same cache-then-restore pattern as the document lookup in SaveIndexDataAsync,
            // applied here to the destination dialog.
            Dialog dialog = conn.GetCachedObject(dialogId, DialogWrapper.Dialog_Platform_ClassName) as Dialog;
            if (dialog == null)
            {
                await (iDialog as DialogWrapper).RestorePlatformObjectsAsync(token);
                dialog = conn.GetCachedObject(dialogId, DialogWrapper.Dialog_Platform_ClassName) as Dialog;
                if (dialog == null)
                {
                    throw new ObjectGoneException(Mobile4.ErrorHandling.ObjectGoneExceptionCode.Missing_Dialog, $"Called DocumentDialogProxy.TransferDocumentAsync for a dialog that was removed on the server.");
                }
            }

            // Int32.Parse throws on a non-numeric id. Only filled fields are sent, because
            // provideEmptyFields keeps its default of false.
            var sourceDocument = new Document()
            {
                Id = Int32.Parse(document.Id),
                Fields = GetDocumentIndexField()
            };

            // Transfers exactly one document from the source cabinet through the destination
            // dialog.
            global::DocuWare.Platform.ServerClient.DocumentsTransferInfo documentTransferInfo = new global::DocuWare.Platform.ServerClient.DocumentsTransferInfo()
            {
                Documents = new List<global::DocuWare.Platform.ServerClient.Document>() { sourceDocument },
                KeepSource = keepSource,
                SourceFileCabinetId = fileCabinetSource.Id
            };

            // The transfer result is awaited but not used further.
            DeserializedHttpResponse<global::DocuWare.Platform.ServerClient.DocumentsQueryResult> resultTransfer = await PlatformTaskQueue.Instance.QueueTaskAsync((t) =>
            {
                return dialog.PostToTransferRelationForDocumentsQueryResultAsync(documentTransferInfo);
            }, token);

            // When the source copy is not kept, the source cabinet's documents are queried again
            // so the local list matches the server.
            if (!keepSource)
            {
                await fileCabinetSource.QueryForDocumentsAsync(token);
            }
        }
        
        /// <summary>
        /// Reads the index field values from the dialog fields used for the current dialog. <br></br>
        /// </summary>
        /// <param name="provideEmptyFields">
        /// By default, only filled fields will appear in the result.
        /// Set to true to retrieve all dialog fields, even if the field value is empty.</param>
        /// <returns></returns>
        private List<global::DocuWare.Platform.ServerClient.DocumentIndexField> GetDocumentIndexField(bool provideEmptyFields = false)
        {
            // The result keeps the order of the dialog fields. Fields with no value are left out
            // unless provideEmptyFields is true.
            List<global::DocuWare.Platform.ServerClient.DocumentIndexField> indexFields = new List<global::DocuWare.Platform.ServerClient.DocumentIndexField>();
            foreach (var field in iDialog.Fields)
            {
                global::DocuWare.Platform.ServerClient.DocumentIndexField indexField = null;
                switch (field.FieldType)
                {
                    // A null text becomes an empty string when empty fields are wanted, and is
                    // omitted otherwise.
                    case Models.DialogFieldTypeEnum.Text:
                        indexField = field.TextField.Text != null ? global::DocuWare.Platform.ServerClient.DocumentIndexField.Create(field.Name, field.TextField.Text) :
                            (provideEmptyFields ? global::DocuWare.Platform.ServerClient.DocumentIndexField.Create(field.Name, string.Empty) : null);
                        break;
                    case Models.DialogFieldTypeEnum.Memo:
                        indexField = field.MemoField.Memo != null ? global::DocuWare.Platform.ServerClient.DocumentIndexField.Create(field.Name, field.MemoField.Memo) :
                            (provideEmptyFields ? global::DocuWare.Platform.ServerClient.DocumentIndexField.Create(field.Name, string.Empty) : null);
                        break;
                    case Models.DialogFieldTypeEnum.Numeric:
                    case Models.DialogFieldTypeEnum.Decimal:
                        // Precision decides the wire type: 0 sends Int, anything else sends
                        // Decimal.
                        if (provideEmptyFields || field.NumericField.Value != null)
                        {
                            global::DocuWare.Platform.ServerClient.DocumentIndexFieldValue indexFieldValue = new global::DocuWare.Platform.ServerClient.DocumentIndexFieldValue()
                            {
                                ItemElementName = field.NumericField.Precision == 0 ? global::DocuWare.Platform.ServerClient.ItemChoiceType.Int : global::DocuWare.Platform.ServerClient.ItemChoiceType.Decimal
                            };

                            if (field.NumericField.Value != null)
                            {
                                if (field.NumericField.Precision == 0)
                                {
                                    // Convert.ToInt64 rounds a double to the nearest integer, with
                                    // halves going to the even neighbour: 2.5 gives 2 and 3.5
                                    // gives 4.
                                    indexFieldValue.Item = Convert.ToInt64(field.NumericField.Value.Value, System.Globalization.CultureInfo.InvariantCulture);
                                }
                                else
                                {
                                    indexFieldValue.Item = (decimal)Convert.ToDouble(field.NumericField.Value.Value, System.Globalization.CultureInfo.InvariantCulture);
                                }
                            }
                            else
                            {
                                // An empty numeric field requested with provideEmptyFields is sent
                                // with a null item, but still with its wire type.
                                indexFieldValue.Item = null;
                            }
                            // Built directly instead of through Create, so the element name chosen
                            // from the precision is kept.
                            indexField = new global::DocuWare.Platform.ServerClient.DocumentIndexField()
                            {
                                FieldName = field.Name,
                                Item = indexFieldValue.Item,
                                ItemElementName = indexFieldValue.ItemElementName
                            };
                        }
                        break;
                    case Models.DialogFieldTypeEnum.Date:
                        // A date value is converted to local time before its DateTime part is
                        // taken. An empty date, when requested, is sent as an explicit null with
                        // IsNull set and the Date type.
                        indexField = field.DateField.Date != null ? global::DocuWare.Platform.ServerClient.DocumentIndexField.Create(field.Name, field.DateField.Date.Value.ToLocalTime().DateTime) :
                            (provideEmptyFields ? new global::DocuWare.Platform.ServerClient.DocumentIndexField() { FieldName = field.Name, Item = null, IsNull = true, ItemElementName = global::DocuWare.Platform.ServerClient.ItemChoiceType.Date } : null);
                        break;
                    case Models.DialogFieldTypeEnum.DateTime:
                        // Date-time values go to UTC instead of local time. Empty ones are sent
                        // like empty dates, but with the DateTime type.
                        indexField = field.DateTimeField.DateTime != null ? global::DocuWare.Platform.ServerClient.DocumentIndexField.Create(field.Name, field.DateTimeField.DateTime.Value.ToUniversalTime().DateTime) :
                            (provideEmptyFields ? new global::DocuWare.Platform.ServerClient.DocumentIndexField() { FieldName = field.Name, Item = null, IsNull = true, ItemElementName = global::DocuWare.Platform.ServerClient.ItemChoiceType.DateTime } : null);
                        break;
                    case Models.DialogFieldTypeEnum.Keyword:
                        // Sends the keyword strings; an empty field, when requested, is sent with
                        // an empty keyword list.
                        if (provideEmptyFields || field.KeywordField.Keywords.Count > 0)
                        {
                            global::DocuWare.Platform.ServerClient.DocumentIndexFieldKeywords keywords = new global::DocuWare.Platform.ServerClient.DocumentIndexFieldKeywords() { Keyword = new List<string>() };
                            if (field.KeywordField.Keywords.Count > 0)
                            {
                                field.KeywordField.Keywords.ToList().ForEach(k => keywords.Keyword.Add(k.Keyword) );
                            }
                            indexField = global::DocuWare.Platform.ServerClient.DocumentIndexField.Create(field.Name, keywords);
                        }
                        break;
                }
                // Cases that produced nothing, and field types with no case, add no entry.
                if (indexField != null)
                {
                    indexFields.Add(indexField);
                }
            }
            return indexFields;
        }
    }
}
