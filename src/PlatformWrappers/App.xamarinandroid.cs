/*
 * Keeps a dialog (search, store, info, result list or task list) as a Realm object that mirrors a
 * platform DialogInfo and its full Dialog, both cached in Connector under the dialog's Id. Init
 * and Update copy header data from a DialogInfo. UpdatePlatformPropertiesAsync,
 * QueryForDocumentsAsync and UpdateCountResultAsync first make sure the full Dialog is cached,
 * calling RestorePlatformObjectsAsync to refetch it on a miss, then call the server through
 * PlatformTaskQueue and write the results back. Each write goes through DB.Instance.PerformAsync
 * with a ThreadSafeReference to this object, which is resolved in the callback's realm and changed
 * inside one write transaction. Sort preferences live in SortOrder, and search dialogs read and
 * change them through their AssignedDialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DocuWare.Platform.ServerClient;
using Mobile4.Connect;
using Mobile4.Droid.Localization;
using Realms;

namespace Mobile4.PlatformWrappers
{
    /// <summary>
    /// Realm object without a primary key (see RealmHelper.TryGetPrimaryKeyValue) that also
    /// implements the dialog and result-list interfaces, so one instance describes a dialog and
    /// also holds its cached query results. Each property reads from the realm when IsManaged and
    /// from its private backing field otherwise.
    /// </summary>
    [global::Realms.Preserve(AllMembers = true)]
    [global::Realms.Woven(typeof(DialogWrapper.RealmHelper))]
    public class DialogWrapper : global::Realms.RealmObject,
    global::Mobile4.PlatformWrappers.WrappableWithAssigned, global::Mobile4.PlatformWrappers.Wrappable,
    global::Mobile4.PlatformWrappers.IDialog, global::Mobile4.PlatformWrappers.IResultList
    {
        /// <summary>
        /// Backing fields hold values only while the object is unmanaged; RealmHelper.CopyToRealm
        /// reads them when the object is added to a realm, and from then on the properties go to
        /// the realm instead.
        /// </summary>
        private string IDb;
        private string DisplayNameDb;
        private int PresentationTypeDb;
        private bool IsVisibleDb;
        private DialogWrapper AssignedDialogDb;
        private FileCabinetWrapper FileCabinetDb;
        private string ColorDb;
        private bool IsDefaultDb;
        private bool IsForMobileDb;
        private int TypeDb;
        private global::System.Collections.Generic.IList<global::Mobile4.PlatformWrappers.DialogFieldWrapper> DialogFieldsDb;
        private int ListsCountDb;
        private DocumentsQueryResultWrapper CachedDocumentsDb;
        private global::System.DateTimeOffset AccessDateTimeDb;
        private global::System.Collections.Generic.IList<global::Mobile4.PlatformWrappers.SortOrderWrapper> SortOrderDb;

        /// <summary>
        /// Fills a new wrapper from a platform DialogInfo, storing the enum Type as an int and
        /// marking the dialog visible. Any other argument type throws ArgumentException, so callers
        /// must pass a DialogInfo.
        /// </summary>
        void global::Mobile4.PlatformWrappers.Wrappable.Init(object platformObj)
        {
            if (platformObj is DocuWare.Platform.ServerClient.DialogInfo)
            {
                var dialogInfo = platformObj as DocuWare.Platform.ServerClient.DialogInfo;
                Id = dialogInfo.Id;
                DisplayName = dialogInfo.DisplayName;
                Color = dialogInfo.Color;
                IsDefault = dialogInfo.IsDefault;
                IsForMobile = dialogInfo.IsForMobile;
                Type = (int)dialogInfo.Type;
                // Only Init sets IsVisible, so a later Update keeps whatever visibility the
                // wrapper has by then.
                IsVisible = true;
            }
            else
                throw (new ArgumentException("Called WrappableFactory.Create<DialogWrapper> with an argument that is not a DialogInfo."));
        }

            /// <summary>
            /// Server id of the dialog; it is also the key for the cached DialogInfo and Dialog in
            /// Connector and the prefix of the cache keys for its fields. It is not a realm primary
            /// key.
            /// </summary>
            [global::Realms.Preserve]
            [global::Realms.WovenProperty]
            public string Id
            {
                // Managed objects read and write the realm; unmanaged ones use the backing field,
                // and only in that case does the setter raise PropertyChanged itself. The other
                // stored properties follow the same pattern.
                get { if (IsManaged) { { return (global::System.String)this.GetStringValue("Id"); } } else { return (global::System.String)IDb; } }
                set { if (!IsManaged) { IDb = (global::System.String)value; RaisePropertyChanged("Id"); } else { this.SetStringValue("Id", value); } }
            }


        /// <summary>
        /// Refreshes header data from a newer DialogInfo without touching Id, IsVisible, fields or
        /// sort orders; like Init it rejects any argument that is not a DialogInfo. On a managed
        /// object the setters need an open write transaction.
        /// </summary>
        void global::Mobile4.PlatformWrappers.Wrappable.Update(object platformObj)
        {
            if (platformObj is DocuWare.Platform.ServerClient.DialogInfo)
            {
                var dialogInfo = platformObj as DocuWare.Platform.ServerClient.DialogInfo;
                DisplayName = dialogInfo.DisplayName;
                Color = dialogInfo.Color;
                IsDefault = dialogInfo.IsDefault;
                IsForMobile = dialogInfo.IsForMobile;
                Type = (int)dialogInfo.Type;
            }
            else
                throw (new ArgumentException("Called DialogWrappe.Update with an argument that is not a DialogInfo."));
        }

        /// <summary>
        /// Loads the full platform Dialog and brings DialogFields in line with it, then, depending
        /// on type, fills autonumber values, sets fields read-only, replaces sort orders or
        /// refreshes the count. Throws DisconnectedException when not logged in and
        /// ObjectGoneException when the Dialog is still missing after RestorePlatformObjectsAsync.
        /// </summary>
        public async Task
        UpdatePlatformPropertiesAsync(System.Threading.CancellationToken token)
        {
            var conn = Connector.Instance;
            if (!conn.IsLoggedIn)
                throw (new global::Mobile4.ErrorHandling.DisconnectedException(
                    $"Called {nameof(DialogWrapper)}.{nameof(Wrappable.UpdatePlatformPropertiesAsync)} while not logged in."));

            var dialogId = this.Id;
            // Read as ExtendedDialogTypes, which has an InfoDialog case; QueryForDocumentsAsync
            // and UpdateCountResultAsync read the same stored number as the platform DialogTypes.
            var type = (ExtendedDialogTypes)this.Type;
            // The cache is tried first; only on a miss is the server asked, and the lookup is
            // repeated once afterwards.
            var dialog = conn.GetCachedObject(dialogId, Dialog_Platform_ClassName) as Dialog;
            if (dialog is null)
            {
                await this.RestorePlatformObjectsAsync(token);

                dialog = conn.GetCachedObject(dialogId, Dialog_Platform_ClassName) as Dialog;
                if (dialog is null)
                    throw (new global::Mobile4.ErrorHandling.ObjectGoneException(
                        global::Mobile4.ErrorHandling.ObjectGoneExceptionCode.Missing_Dialog,
                        $"Called {nameof(DialogWrapper)}.{nameof(Wrappable.UpdatePlatformPropertiesAsync)} for a dialog that was removed on the server."));
            }

            // Realm objects are bound to their realm's thread, so the wrapper reaches the
            // PerformAsync callback as a ThreadSafeReference and is resolved there.
            var dialogReference = ThreadSafeReference.Create(this);
            List<DialogField> visibleDialogFields = null;
            // Dialog types not listed below fall through without any change.
            switch (type)
            {
                case ExtendedDialogTypes.Search:
                case ExtendedDialogTypes.Store:
                case ExtendedDialogTypes.InfoDialog:
                {
                    // Keeps visible fields; a search dialog also keeps the store-date field when
                    // it is hidden. e.g. fields A (visible), B (hidden) and DWSTOREDATETIME
                    // (hidden) give A and DWSTOREDATETIME for a search dialog, but only A for a
                    // store dialog.
                    visibleDialogFields = dialog.Fields.Where(f => f.Visible || (f.DBFieldName == Store_Date_Field && type == ExtendedDialogTypes.Search)).ToList();
                    // Each platform field is cached under dialogId + "_" + DBFieldName, the same
                    // key scheme the result-list branch uses.
                    visibleDialogFields.ForEach(field => conn.CacheObject(field, dialogId + "_" + field.DBFieldName));

                    // Update Autonumber Fields with Sequence IDs for this dialog here, while still operating inside this Task. Then do the Realm update.
                    var autoNumberSequenceMap = default(Dictionary<string, string>);
                    await DB.Instance.PerformAsync(realm =>
                    {
                        var wrapper = realm.ResolveReference(dialogReference);
                        using (var transaction = realm.BeginWrite())
                        {
                            // UpdateList gets DBFieldName as the key of each remote field and
                            // WrappableFactory.Create<DialogFieldWrapper> to build wrappers for
                            // it, all within this transaction.
                            wrapper.DialogFields.UpdateList(visibleDialogFields, remoteItem => remoteItem.DBFieldName, realm, WrappableFactory.Create<DialogFieldWrapper>);

                            // AccessDateTime records in UTC when this dialog was last refreshed.
                            wrapper.AccessDateTime = DateTimeOffset.UtcNow;
                            transaction.Commit();
                        }
                        // Built after the commit from the updated fields: field Id mapped to its
                        // SequenceId, only for text fields flagged as autonumber. The values are
                        // later replaced by the next sequence elements; ToDictionary throws if two
                        // fields share an Id.
                        autoNumberSequenceMap = wrapper.DialogFields
                            .Where(f => f.TextField is not null && f.TextField.IsAutoNumber)
                            .Select(x => new KeyValuePair<string, string>(x.Id, x.SequenceId))
                            .ToDictionary(x => x.Key, x => x.Value);
                        // A ThreadSafeReference can be resolved only once, so a fresh one is made
                        // from the resolved wrapper for a later PerformAsync.
                        dialogReference = ThreadSafeReference.Create(wrapper);
                    });
                    // Cancellation is checked only after the write, so a cancelled call still
                    // leaves the committed field changes in place.
                    token.ThrowIfCancellationRequested();

                    if (autoNumberSequenceMap is not null && autoNumberSequenceMap.Count > 0)
                    {
                        // First, get the FileCabinet
                        var fileCabinet = (DocuWare.Platform.ServerClient.FileCabinet)Connector.Instance.GetCachedObject(((DialogInfo)dialog).FileCabinetId, FileCabinetWrapper.Platform_ClassName);
                        var sequenceRequest = new SequenceRequest();
                        // ... then, update all sequences for all fields on this dialog
                        var fieldIdsWithSequences = autoNumberSequenceMap.Keys.ToList();
                        // The keys are copied into a list first, so the loop enumerates that list
                        // rather than the dictionary it writes to. Each call is awaited before the
                        // next, so the shared SequenceRequest gets a new SequenceId only after the
                        // previous request has finished.
                        foreach (var fieldId in fieldIdsWithSequences)
                        {
                            sequenceRequest.SequenceId = autoNumberSequenceMap[fieldId];
                            var dictionary = autoNumberSequenceMap;
                            var key = fieldId;
                            // Asks the server for the next element of this field's sequence; e.g.
                            // a map {F1: S1} becomes {F1: next element of S1}.
                            var sequenceResult = await PlatformTaskQueue.Instance.QueueTaskAsync(t => fileCabinet.PostToNextSequenceElementRelationForSequenceResultAsync(t, sequenceRequest), token);
                            dictionary[key] = sequenceResult.Content.NextElement;
                        }
                        // A second transaction writes the new elements into the matching text
                        // fields.
                        await DB.Instance.PerformAsync(realm =>
                        {
                            var wrapper = realm.ResolveReference(dialogReference);
                            using (var transaction = realm.BeginWrite())
                            {
                                foreach (var id in autoNumberSequenceMap.Keys)
                                {
                                    // First throws if a field with this Id vanished between the
                                    // two transactions.
                                    var field = wrapper.DialogFields.First(f => f.Id == id);
                                    field.TextField.Text = autoNumberSequenceMap[id];
                                }
                                transaction.Commit();
                            }
                        });
                        token.ThrowIfCancellationRequested();
                    }

                    // Info dialogs get an extra check that can make every field read-only.
                    if (type == ExtendedDialogTypes.InfoDialog)
                    {
                        var rights = FileCabinet.Rights;
                        // Whether the file cabinet's Rights contain the value 8 decides if the
                        // organization's license is checked; without it, infoDialogNeedsUpdate
                        // stays false and all fields are made read-only.
                        bool infoDialogNeedsUpdate = rights.Contains(8);
                        if (infoDialogNeedsUpdate)
                        {
                            // First throws when no stored account matches the current one. The
                            // organization is the one whose Dialogs list holds this dialog; if
                            // none does, or it is not the account's organization,
                            // InvalidOperationException is thrown.
                            var account = Realm.All<RealmAccount>().ToList().First(a => a.IsEqualToAccount(conn.CurrentAccount));
                            var organization = Realm.All<OrganizationWrapper>().ToList().FirstOrDefault(o => o.Dialogs is not null && o.Dialogs.FirstOrDefault(d => d.IsValid && d.Equals(this)) is not null);
                            if (organization is null || !organization.Equals(account.Organization))
                                throw (new InvalidOperationException("This dialog does not belong to the organization of the currently connected account."));

                            // e.g. Rights contain 8 and BookedLicense is 2: the flag becomes false
                            // and all fields turn read-only; with any other license value the
                            // fields keep their ReadOnly state.
                            infoDialogNeedsUpdate = organization.BookedLicense != 2;
                        }
                        if (!infoDialogNeedsUpdate)
                        {
                            // Marks every field of the resolved wrapper read-only in one
                            // transaction.
                            await DB.Instance.PerformAsync(realm =>
                            {
                                var wrapper = realm.ResolveReference(dialogReference);
                                using (var transaction = realm.BeginWrite())
                                {
                                    foreach (var field in wrapper.DialogFields)
                                    {
                                        field.ReadOnly = true;
                                    }
                                    transaction.Commit();
                                }
                            });
                            token.ThrowIfCancellationRequested();
                        }
                    }

                    break;
                }

                case ExtendedDialogTypes.ResultList:
                case ExtendedDialogTypes.TaskList:
                {
                    // Only visible fields count here; the store-date exception applies to search
                    // dialogs alone.
                    visibleDialogFields = dialog.Fields.Where(f => f.Visible).ToList();
                    visibleDialogFields.ForEach(field => conn.CacheObject(field, dialogId + "_" + field.DBFieldName));

                    await DB.Instance.PerformAsync(realm =>
                    {
                        var wrapper = realm.ResolveReference(dialogReference);
                        using (var transaction = realm.BeginWrite())
                        {
                            wrapper.DialogFields.UpdateList(visibleDialogFields, remoteItem => remoteItem.DBFieldName, realm, WrappableFactory.Create<DialogFieldWrapper>);

                            // The order(s) for this dialog need(s) to be updated
                            wrapper.AccessDateTime = DateTimeOffset.UtcNow;
                            // UpdateSortOrderAsync always appends an entry with a null Field, so
                            // that entry marks a sort order the user chose. Only while no such
                            // entry exists is the list replaced by the server's query order; e.g.
                            // [X/asc] is replaced, [X/asc, null] is kept.
                            if (!wrapper.SortOrder.Any(so => so.Field == null))
                            {
                                // The sort order must have a non-empty field or a null field to be the default
                                if (wrapper.SortOrder is not null && wrapper.SortOrder.Count > 0)
                                {
                                    // Old entries are copied, removed from the list, then deleted
                                    // from the realm, so replaced sort orders do not remain as
                                    // unlinked objects.
                                    var oldOrders = wrapper.SortOrder.ToList();
                                    wrapper.SortOrder.Clear();
                                    oldOrders.ForEach(sortOrder => realm.Remove(sortOrder));
                                }
                                // If the Dialog has no Query or no sort order, the list stays
                                // empty after the clear above.
                                dialog.Query?.SortOrder?.ToList().ForEach(sortOrder =>
                                {
                                    // The direction is stored as the int value of the platform
                                    // enum and is cast back in SortDirectionForField and
                                    // QueryForDocumentsAsync.
                                    var wrapperOrder = new SortOrderWrapper { Field = sortOrder.Field, SortDirection = (int)sortOrder.Direction };
                                    realm.Add(wrapperOrder, false);
                                    wrapper.SortOrder.Add(wrapperOrder);
                                });
                            }
                            transaction.Commit();
                        }
                    });
                    token.ThrowIfCancellationRequested();

                    // Task lists also refresh their document count; UpdateCountResultAsync creates
                    // its own reference and transaction.
                    if (type == ExtendedDialogTypes.TaskList)
                        await UpdateCountResultAsync(token);
                    break;
                }
            }
        }

        /// <summary>
        /// Deletes this dialog and the objects it owns: field wrappers through their own Remove,
        /// the cached document result, and the sort order entries. Lists are cleared before their
        /// items are removed. It runs synchronously on the object's Realm, so the object must be
        /// managed and a write transaction open. AssignedDialog and FileCabinet are left in place.
        /// </summary>
        public void
        Remove()
        {
            var fields = DialogFields?.ToList();
            if (fields is not null && fields.Count > 0)
            {
                DialogFields.Clear();
                fields.ForEach(field => ((global::Mobile4.PlatformWrappers.Wrappable)field).Remove());
            }
            var cache = CachedDocuments;
            if (cache is not null)
                ((global::Mobile4.PlatformWrappers.Wrappable)cache).Remove();
            var sortOrder = SortOrder?.ToList();
            if (sortOrder is not null && sortOrder.Count > 0)
            {
                SortOrder.Clear();
                sortOrder.ForEach(sort => Realm.Remove(sort));
            }
            Realm.Remove(this);
        }


        /*
        ** Interface: WrappableWithAssigned
        */
        string
        WrappableWithAssigned.AssignedId => ((DialogInfo)Connector.Instance.GetCachedObject(Id, Platform_ClassName))?.AssignedDialogId;

        /// <summary>
        /// Counterpart of AssignedId: links this dialog to its assigned dialog, null clears the
        /// link, and any other type throws ArgumentException. On a managed object the setter needs
        /// an open write transaction.
        /// </summary>
        void
        WrappableWithAssigned.SetAssigned(Wrappable assigned)
        {
            switch (assigned)
            {
                case null:
                    AssignedDialog = null;
                    break;

                case DialogWrapper dialogWrapper:
                    AssignedDialog = dialogWrapper;
                    break;

                default:
                    throw (new ArgumentException($"Called {nameof(DialogWrapper)}.{nameof(WrappableWithAssigned.SetAssigned)} with an argument that is not a {nameof(DialogWrapper)}."));
            }
        }


            /// <summary>
            /// Display name from the DialogInfo; also returned as Name for IResultList.
            /// </summary>
            [global::Realms.Preserve]
            [global::Realms.WovenProperty]
            public string DisplayName
            {
                get { if (IsManaged) { { return (global::System.String)this.GetStringValue("DisplayName"); } } else { return (global::System.String)DisplayNameDb; } }
                set { if (!IsManaged) { DisplayNameDb = (global::System.String)value; RaisePropertyChanged("DisplayName"); } else { this.SetStringValue("DisplayName", value); } }
            }


        /*
        ** Interface: IDialog
        */
        public IList<IDialogField> Fields => DialogFields.ToList<IDialogField>();
        /// <summary>
        /// The stored Type read back as ExtendedDialogTypes; the interface members below choose
        /// their behavior from it.
        /// </summary>
        public ExtendedDialogTypes DialogType => (ExtendedDialogTypes)Type;


        /*
        ** Interface: IResultList
        */
        public global::Realms.RealmObject RealmObject => this;

        public string Name => DisplayName;

        /// <summary>
        /// Ignored keeps the indexer out of the realm schema; it returns null when no result is
        /// cached and throws for an index outside Items.
        /// </summary>
        [global::Realms.Ignored]
        public DocumentWrapper this[int index] => CachedDocuments?.Items[index];
        /// <summary>
        /// Count is the result's own Count, which HasMoreResults compares with the loaded Items;
        /// ResultsCount counts only the loaded Items.
        /// </summary>
        public int Count => CachedDocuments?.Count ?? 0;

        /// <summary>
        /// Task lists build result items against themselves, other types against AssignedDialog,
        /// which is null when no link is set.
        /// </summary>
        public List<ResultItem> Results => CachedDocuments?.Items.Select(d => d.ResultItem(DialogType == ExtendedDialogTypes.TaskList ? this : AssignedDialog)).ToList();
        public int ResultsCount => CachedDocuments?.Items.Count ?? 0;

        /// <summary>
        /// True when the server reports more, or when the result's Count exceeds the loaded items;
        /// e.g. Count 120 with 50 items loaded gives true.
        /// </summary>
        public bool HasMoreResults => CachedDocuments.HasMore || (CachedDocuments.Count > CachedDocuments.Items.Count);

        /// <summary>
        /// Loads the next chunk only when a cached result exists and is still a valid realm object;
        /// otherwise it does nothing.
        /// </summary>
        public async Task
        FetchNextChunkAsync(System.Threading.CancellationToken token)
        {
            if (CachedDocuments?.IsValid is true)
            {
                await CachedDocuments.FetchNextChunkAsync(token);
            }
        }

        /// <summary>
        /// Result lists and task lists use their own SortOrder, a search dialog uses its
        /// AssignedDialog's, and other types get null. SortDirectionForField,
        /// UpdateSortDirectionForFieldAsync and SortFields make the same choice.
        /// </summary>
        public IList<SortOrderWrapper> ResultListSortOrder
        {
            get
            {
                var dialog = DialogType == ExtendedDialogTypes.ResultList || DialogType == ExtendedDialogTypes.TaskList ? this : DialogType == ExtendedDialogTypes.Search ? AssignedDialog : null;
                return dialog?.SortOrder;
            }
        }

        /// <summary>
        /// Returns the stored direction for a field, or default(SortDirection) when no entry
        /// matches, no dialog is chosen, or the chosen dialog is not a result or task list, as with
        /// a search dialog whose assigned dialog has another type.
        /// </summary>
        public SortDirection
        SortDirectionForField(string field)
        {
            var dialog = DialogType == ExtendedDialogTypes.ResultList || DialogType == ExtendedDialogTypes.TaskList ? this : DialogType == ExtendedDialogTypes.Search ? AssignedDialog : null;
            if (dialog is not null)
            {
                switch (dialog.DialogType)
                {
                    case ExtendedDialogTypes.ResultList:
                    case ExtendedDialogTypes.TaskList:
                    {
                        // The first entry for the field wins; the null-field marker never matches
                        // a non-null field name.
                        var sortOrder = dialog.SortOrder.FirstOrDefault(so => so.Field == field);
                        return sortOrder is null ? default(SortDirection) : (SortDirection)sortOrder.SortDirection;
                    }
                    default:
                        break;
                }
            }

            return default(SortDirection);
        }

        /// <summary>
        /// Forwards to UpdateSortOrderAsync on the dialog SortDirectionForField reads, so a change
        /// made through a search dialog lands on its assigned list; for other cases it does
        /// nothing.
        /// </summary>
        public async Task
        UpdateSortDirectionForFieldAsync(string fieldId, SortDirection direction, System.Threading.CancellationToken token)
        {
            var dialog = DialogType == ExtendedDialogTypes.ResultList || DialogType == ExtendedDialogTypes.TaskList ? this : DialogType == ExtendedDialogTypes.Search ? AssignedDialog : null;
            if (dialog is not null)
            {
                switch (dialog.DialogType)
                {
                    case ExtendedDialogTypes.ResultList:
                    case ExtendedDialogTypes.TaskList:
                    {
                        await dialog.UpdateSortOrderAsync(fieldId, direction, token);
                        break;
                    }
                    default:
                        break;
                }
            }
        }


            /// <summary>
            /// Stored as an int and written by UpdatePresentationTypeAsync from
            /// DialogPresentationTypeEnum.
            /// </summary>
            [global::Realms.Preserve]
            [global::Realms.WovenProperty]
            public int PresentationType
            {
                get { if (IsManaged) { { return (global::System.Int32)(this.GetRealmIntegerValue<global::System.Int32>("PresentationType")); } } else { return (global::System.Int32)PresentationTypeDb; } }
                set { if (!IsManaged) { PresentationTypeDb = (global::System.Int32)value; RaisePropertyChanged("PresentationType"); } else { this.SetRealmIntegerValue<global::System.Int32>("PresentationType", value); } }
            }


        /// <summary>
        /// Writes the enum as an int in its own transaction through a ThreadSafeReference; unlike
        /// the other async members it takes no token and does not check the login.
        /// </summary>
        public async Task
        UpdatePresentationTypeAsync(DialogPresentationTypeEnum presentationType)
        {
            var dialogReference = ThreadSafeReference.Create(this);
            await DB.Instance.PerformAsync(realm =>
            {
                var dialog = realm.ResolveReference(dialogReference);
                using (var transaction = realm.BeginWrite())
                {
                    dialog.PresentationType = (int)presentationType;
                    transaction.Commit();
                }
            });
        }

        /// <summary>
        /// Lists sort choices as (id, label) pairs: a type entry first, then each field's Name and
        /// Label, then the store-date entry, with labels from localized resources. e.g. fields A
        /// and B give [Type, A, B, StoreDate]. Returns null when no result or task list is chosen.
        /// </summary>
        public List<Tuple<string, string>> SortFields
        {
            get
            {
                var sortByType = StringResources.sort_by_type;
                var sortByStoreDate = StringResources.sort_by_stored_on;
                var dialog = DialogType == ExtendedDialogTypes.ResultList || DialogType == ExtendedDialogTypes.TaskList ? this : DialogType == ExtendedDialogTypes.Search ? AssignedDialog : null;
                if (dialog is not null)
                {
                    switch (dialog.DialogType)
                    {
                        case ExtendedDialogTypes.ResultList:
                        case ExtendedDialogTypes.TaskList:
                        {
                            var fieldsTuples = dialog.DialogFields.Select(f => Tuple.Create(f.Name, f.Label)).ToList();
                            fieldsTuples.Insert(0, Tuple.Create(SortOrderWrapper.Type_Id, sortByType));
                            fieldsTuples.Add(Tuple.Create(SortOrderWrapper.Store_Date_Id, sortByStoreDate));
                            return fieldsTuples;
                        }
                        default:
                            break;
                    }
                }

                return null;
            }
        }

            /// <summary>
            /// Set to true by Init and Clone; Update leaves it unchanged.
            /// </summary>
            [global::Realms.Preserve]
            [global::Realms.WovenProperty]
            public bool IsVisible
            {
                get { if (IsManaged) { { return (global::System.Boolean)this.GetBooleanValue("IsVisible"); } } else { return (global::System.Boolean)IsVisibleDb; } }
                set { if (!IsManaged) { IsVisibleDb = (global::System.Boolean)value; RaisePropertyChanged("IsVisible"); } else { this.SetBooleanValue("IsVisible", value); } }
            }


            /// <summary>
            /// Linked dialog; a search dialog takes its sort order from it, and non-task-list
            /// dialogs use it as the context for result items.
            /// </summary>
            [global::Realms.Preserve]
            [global::Realms.WovenProperty]
            public DialogWrapper AssignedDialog
            {
                get { if (IsManaged) { { return (global::Mobile4.PlatformWrappers.DialogWrapper)this.GetObjectValue<global::Mobile4.PlatformWrappers.DialogWrapper>("AssignedDialog"); } } else { return (global::Mobile4.PlatformWrappers.DialogWrapper)AssignedDialogDb; } }
                set { if (!IsManaged) { AssignedDialogDb = (global::Mobile4.PlatformWrappers.DialogWrapper)value; RaisePropertyChanged("AssignedDialog"); } else { this.SetObjectValue<global::Mobile4.PlatformWrappers.DialogWrapper>("AssignedDialog", value); } }
            }


            /// <summary>
            /// Parent file cabinet wrapper; its Rights drive the info-dialog check and it is passed
            /// to AddItems when query results are stored.
            /// </summary>
            [global::Realms.Preserve]
            [global::Realms.WovenProperty]
            public FileCabinetWrapper FileCabinet
            {
                get { if (IsManaged) { { return (global::Mobile4.PlatformWrappers.FileCabinetWrapper)this.GetObjectValue<global::Mobile4.PlatformWrappers.FileCabinetWrapper>("FileCabinet"); } } else { return (global::Mobile4.PlatformWrappers.FileCabinetWrapper)FileCabinetDb; } }
                set { if (!IsManaged) { FileCabinetDb = (global::Mobile4.PlatformWrappers.FileCabinetWrapper)value; RaisePropertyChanged("FileCabinet"); } else { this.SetObjectValue<global::Mobile4.PlatformWrappers.FileCabinetWrapper>("FileCabinet", value); } }
            }


            /// <summary>
            /// Copied from the DialogInfo by Init and Update, like IsDefault and IsForMobile below.
            /// </summary>
            [global::Realms.Preserve]
            [global::Realms.WovenProperty]
            public string Color
            {
                get { if (IsManaged) { { return (global::System.String)this.GetStringValue("Color"); } } else { return (global::System.String)ColorDb; } }
                set { if (!IsManaged) { ColorDb = (global::System.String)value; RaisePropertyChanged("Color"); } else { this.SetStringValue("Color", value); } }
            }


            [global::Realms.Preserve]
            [global::Realms.WovenProperty]
            public bool IsDefault
            {
                get { if (IsManaged) { { return (global::System.Boolean)this.GetBooleanValue("IsDefault"); } } else { return (global::System.Boolean)IsDefaultDb; } }
                set { if (!IsManaged) { IsDefaultDb = (global::System.Boolean)value; RaisePropertyChanged("IsDefault"); } else { this.SetBooleanValue("IsDefault", value); } }
            }


            [global::Realms.Preserve]
            [global::Realms.WovenProperty]
            public bool IsForMobile
            {
                get { if (IsManaged) { { return (global::System.Boolean)this.GetBooleanValue("IsForMobile"); } } else { return (global::System.Boolean)IsForMobileDb; } }
                set { if (!IsManaged) { IsForMobileDb = (global::System.Boolean)value; RaisePropertyChanged("IsForMobile"); } else { this.SetBooleanValue("IsForMobile", value); } }
            }


            /// <summary>
            /// Raw enum number: some members read it as ExtendedDialogTypes and others as the
            /// platform DialogTypes, so the same stored value is compared against both enums.
            /// </summary>
            [global::Realms.Preserve]
            [global::Realms.WovenProperty]
            public int Type
            {
                get { if (IsManaged) { { return (global::System.Int32)(this.GetRealmIntegerValue<global::System.Int32>("Type")); } } else { return (global::System.Int32)TypeDb; } }
                set { if (!IsManaged) { TypeDb = (global::System.Int32)value; RaisePropertyChanged("Type"); } else { this.SetRealmIntegerValue<global::System.Int32>("Type", value); } }
            }


            /// <summary>
            /// Created on first access and kept in DialogFieldsDb: the realm list when managed, a
            /// plain List otherwise. There is no setter, so callers change the list's contents
            /// instead.
            /// </summary>
            [global::Realms.Preserve]
            [global::Realms.WovenProperty]
            public global::System.Collections.Generic.IList<global::Mobile4.PlatformWrappers.DialogFieldWrapper> DialogFields
            {
                get { if (DialogFieldsDb is null) { if (IsManaged) { DialogFieldsDb = this.GetListValue<global::Mobile4.PlatformWrappers.DialogFieldWrapper>("DialogFields"); } else { DialogFieldsDb = new global::System.Collections.Generic.List<global::Mobile4.PlatformWrappers.DialogFieldWrapper>(); } } return DialogFieldsDb; }
            }


            /// <summary>
            /// Document count of a task list: set from the count request, -1 when that request
            /// fails with an HTTP error, or the result Count after a query.
            /// </summary>
            [global::Realms.Preserve]
            [global::Realms.WovenProperty]
            public int ListsCount
            {
                get { if (IsManaged) { { return (global::System.Int32)(this.GetRealmIntegerValue<global::System.Int32>("ListsCount")); } } else { return (global::System.Int32)ListsCountDb; } }
                set { if (!IsManaged) { ListsCountDb = (global::System.Int32)value; RaisePropertyChanged("ListsCount"); } else { this.SetRealmIntegerValue<global::System.Int32>("ListsCount", value); } }
            }


            /// <summary>
            /// Latest query result; QueryForDocumentsAsync replaces it and removes the old one.
            /// </summary>
            [global::Realms.Preserve]
            [global::Realms.WovenProperty]
            public DocumentsQueryResultWrapper CachedDocuments
            {
                get { if (IsManaged) { { return (global::Mobile4.PlatformWrappers.DocumentsQueryResultWrapper)this.GetObjectValue<global::Mobile4.PlatformWrappers.DocumentsQueryResultWrapper>("CachedDocuments"); } } else { return (global::Mobile4.PlatformWrappers.DocumentsQueryResultWrapper)CachedDocumentsDb; } }
                set { if (!IsManaged) { CachedDocumentsDb = (global::Mobile4.PlatformWrappers.DocumentsQueryResultWrapper)value; RaisePropertyChanged("CachedDocuments"); } else { this.SetObjectValue<global::Mobile4.PlatformWrappers.DocumentsQueryResultWrapper>("CachedDocuments", value); } }
            }


            /// <summary>
            /// UTC time of the last refresh or query of this dialog.
            /// </summary>
            [global::Realms.Preserve]
            [global::Realms.WovenProperty]
            public global::System.DateTimeOffset AccessDateTime
            {
                get { if (IsManaged) { { return (global::System.DateTimeOffset)this.GetDateTimeOffsetValue("AccessDateTime"); } } else { return (global::System.DateTimeOffset)AccessDateTimeDb; } }
                set { if (!IsManaged) { AccessDateTimeDb = (global::System.DateTimeOffset)value; RaisePropertyChanged("AccessDateTime"); } else { this.SetDateTimeOffsetValue("AccessDateTime", value); } }
            }


            /// <summary>
            /// Same lazy pattern as DialogFields; it may hold a null-field entry that marks a sort
            /// order chosen by the user.
            /// </summary>
            [global::Realms.Preserve]
            [global::Realms.WovenProperty]
            public global::System.Collections.Generic.IList<global::Mobile4.PlatformWrappers.SortOrderWrapper> SortOrder
            {
                get { if (SortOrderDb is null) { if (IsManaged) { SortOrderDb = this.GetListValue<global::Mobile4.PlatformWrappers.SortOrderWrapper>("SortOrder"); } else { SortOrderDb = new global::System.Collections.Generic.List<global::Mobile4.PlatformWrappers.SortOrderWrapper>(); } } return SortOrderDb; }
            }

        /// <summary>
        /// Runs the dialog's query on the server and replaces CachedDocuments with the first page.
        /// Only task lists and search dialogs are accepted, and the Dialog must expose a Query;
        /// otherwise NotImplementedException is thrown.
        /// </summary>
        public async Task
        QueryForDocumentsAsync(System.Threading.CancellationToken token)
        {
            var conn = Connector.Instance;
            if (!conn.IsLoggedIn)
                throw (new global::Mobile4.ErrorHandling.DisconnectedException(
                    $"Called {nameof(DialogWrapper)}.{nameof(DialogWrapper.QueryForDocumentsAsync)} while not logged in."));

            var type = (DialogTypes)this.Type;
            if (type != DialogTypes.TaskList && type != DialogTypes.Search)
                throw (new NotImplementedException($"Called {nameof(DialogWrapper)}.{nameof(DialogWrapper.QueryForDocumentsAsync)} for a dialog NOT of type {nameof(DialogTypes.TaskList)} and NOT of type {nameof(DialogTypes.Search)}."));

            var dialogId = this.Id;
            var platformDialog = conn.GetCachedObject(dialogId, Dialog_Platform_ClassName) as Dialog;
            if (platformDialog is null)
            {
                await this.RestorePlatformObjectsAsync(token);

                platformDialog = conn.GetCachedObject(dialogId, Dialog_Platform_ClassName) as Dialog;
                if (platformDialog is null)
                    throw (new global::Mobile4.ErrorHandling.ObjectGoneException(
                        global::Mobile4.ErrorHandling.ObjectGoneExceptionCode.Missing_Dialog,
                        $"Called {nameof(DialogWrapper)}.{nameof(DialogWrapper.QueryForDocumentsAsync)} for a dialog that was removed on the server."));
            }
            if (platformDialog.Query is null)
                throw (new NotImplementedException($"Called {nameof(DialogWrapper)}.{nameof(DialogWrapper.QueryForDocumentsAsync)} for a dialog which does not allow queries."));

            var dialogReference = ThreadSafeReference.Create(this);
            // A task list starts from the conditions in its own properties; any other dialog, or
            // one without such properties, starts from a new empty expression. The first page is
            // always 50 items from position 0.
            var query = (platformDialog.Properties as DialogPropertiesTaskList)?.Conditions ?? new DialogExpression();
            query.Count = 50;
            query.Start = 0;
            // Search dialogs sort by their assigned list's order, task lists by their own. Entries
            // with a null Field are skipped, so a list holding only the default marker sends no
            // sort order at all.
            var sortCollectSource = (type == DocuWare.Platform.ServerClient.DialogTypes.Search) ? this.AssignedDialog : this;
            var sortOrders = sortCollectSource?.SortOrder.Where(so => so.Field != null).Select(so => DocuWare.Platform.ServerClient.SortedField.Create(so.Field, (DocuWare.Platform.ServerClient.SortDirection)so.SortDirection)).ToList();
            query.SortOrder = sortOrders is not null && sortOrders.Any() ? sortOrders : null;
            // For a search, each field with a value adds conditions, all combined with And; the
            // condition list is rebuilt on every call.
            if (type == DialogTypes.Search)
            {
                query.Operation = DialogExpressionOperation.And;
                query.Condition = new List<DialogExpressionCondition>();

                foreach (var dialogField in DialogFields)
                {
                    var fieldType = (DialogFieldTypeEnum)dialogField.DialogFieldType;
                    switch (fieldType)
                    {
                        case DialogFieldTypeEnum.Text:
                        {
                            if (!string.IsNullOrEmpty(dialogField.TextField.Text))
                            {
                                // Text is escaped with EncodeForSearch, except for the full-text
                                // field, which is sent as typed.
                                query.Condition.Add(DialogExpressionCondition.Create(dialogField.Id, dialogField.Id == Full_Text_Field ? dialogField.TextField.Text : dialogField.TextField.Text.EncodeForSearch()));
                            }
                            break;
                        }
                        case DialogFieldTypeEnum.Numeric:
                        case DialogFieldTypeEnum.Decimal:
                        {
                            // A range is sent when either bound is set, with a missing bound left
                            // null. Values use the field's precision, e.g. Precision 2 and 3.5
                            // give "3.50" through the F2 format in the invariant culture.
                            if (dialogField.NumericField.Value is not null || dialogField.NumericField.Value2 is not null)
                            {
                                var from = dialogField.NumericField.Value?.ToString($"F{dialogField.NumericField.Precision:D}", global::System.Globalization.CultureInfo.InvariantCulture);
                                var to = dialogField.NumericField.Value2?.ToString($"F{dialogField.NumericField.Precision:D}", global::System.Globalization.CultureInfo.InvariantCulture);
                                query.Condition.Add(DialogExpressionCondition.Create(dialogField.Id, from, to));
                            }
                            break;
                        }
                        case DialogFieldTypeEnum.Memo:
                        {
                            if (!string.IsNullOrEmpty(dialogField.MemoField.Memo))
                            {
                                query.Condition.Add(DialogExpressionCondition.Create(dialogField.Id, dialogField.MemoField.Memo));
                            }
                             break;
                        }
                        case DialogFieldTypeEnum.Keyword:
                        {
                            // Each keyword adds its own condition for the same field.
                            if (dialogField.KeywordField.Keywords.Count > 0)
                            {
                                foreach (var keyword in dialogField.KeywordField.Keywords)
                                {
                                    query.Condition.Add(DialogExpressionCondition.Create(dialogField.Id, keyword.Keyword.EncodeForSearch()));
                                }
                            }
                            break;
                        }
                        case DialogFieldTypeEnum.Date:
                        {
                            if (dialogField.DateField.Date is not null || dialogField.DateField.Date2 is not null)
                            {
                                // Dates are converted to local time and written in the round-trip
                                // "o" format, which keeps the offset.
                                var from = dialogField.DateField.Date?.ToLocalTime().ToString("o");
                                var to = dialogField.DateField.Date2?.ToLocalTime().ToString("o");
                                query.Condition.Add(DialogExpressionCondition.Create(dialogField.Id, from, to));
                            }
                            break;
                        }
                        case DialogFieldTypeEnum.DateTime:
                        {
                            if (dialogField.DateTimeField.DateTime is not null || dialogField.DateTimeField.DateTime2 is not null)
                            {
                                var from = dialogField.DateTimeField.DateTime?.ToLocalTime().ToString("o");
                                var to = dialogField.DateTimeField.DateTime2?.ToLocalTime().ToString("o");
                                query.Condition.Add(DialogExpressionCondition.Create(dialogField.Id, from, to));
                            }
                            break;
                        }
                        default:
                            break;
                    }
                }
            }

            // The query goes through PlatformTaskQueue with the caller's token; the response
            // content holds the first page.
            var response = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformDialog.Query.PostToDialogExpressionRelationForDocumentsQueryResultAsync(t, query), token);
            var documentsQueryResult = response.Content;
            await DB.Instance.PerformAsync(realm =>
            {
                var wrapper = realm.ResolveReference(dialogReference);
                using var transaction = realm.BeginWrite();
                // In one transaction a new result wrapper is built and filled with items for the
                // dialog's FileCabinet, the previous result is dropped, and the new one is cached
                // under its own Id.
                var resultWrapper = WrappableFactory.Create<DocumentsQueryResultWrapper>(realm, documentsQueryResult);
                if (documentsQueryResult.Items is not null && documentsQueryResult.Items.Count > 0)
                    resultWrapper.AddItems(wrapper.FileCabinet, documentsQueryResult.Items);
                if (wrapper.CachedDocuments is not null)
                {
                    // The old result leaves the Connector cache before its wrapper is removed,
                    // since its Id is read from that wrapper.
                    conn.ClearFromCache(DocumentsQueryResultWrapper.Platform_ClassName, wrapper.CachedDocuments.Id);
                    (wrapper.CachedDocuments as Wrappable).Remove();
                }
                conn.CacheObject(documentsQueryResult, resultWrapper.Id);
                wrapper.CachedDocuments = resultWrapper;
                wrapper.AccessDateTime = DateTimeOffset.UtcNow;
                // Only task lists take ListsCount from the query; search dialogs keep theirs.
                if (type == DialogTypes.TaskList)
                    wrapper.ListsCount = resultWrapper.Count;
                transaction.Commit();
            });
            // The cancel check follows the commit, so a cancelled call can still have replaced the
            // cached results.
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Makes a new wrapper with the same Id and adds it to source's realm: values copied,
        /// IsVisible forced true, fields cloned through their own Clone, sort orders copied into
        /// new entries. AssignedDialog and FileCabinet are shared, not copied, and CachedDocuments
        /// is not carried over. source must be managed and a write transaction open, since Add is
        /// called on its Realm.
        /// </summary>
        public static DialogWrapper
        Clone(DialogWrapper source)
        {
            var clone = new DialogWrapper
            {
                Id = source.Id,
                DisplayName = source.DisplayName,
                Color = source.Color,
                IsDefault = source.IsDefault,
                IsForMobile = source.IsForMobile,
                Type = source.Type,
                ListsCount = source.ListsCount,
                AccessDateTime = source.AccessDateTime,
                PresentationType = source.PresentationType,
                IsVisible = true,
                AssignedDialog = source.AssignedDialog,
                FileCabinet = source.FileCabinet
            };
            if (source.DialogFields is not null && source.DialogFields.Count > 0)
            {
                foreach (var field in source.DialogFields)
                {
                    // Clone returns IDialogField; the cast throws unless the clone is a
                    // DialogFieldWrapper.
                    IDialogField fieldClone = field.Clone();
                    clone.DialogFields.Add((DialogFieldWrapper)fieldClone);
                }
            }
            source.SortOrder?.ToList().ForEach(sortOrder =>
            {
                var clonedSortOrder = new SortOrderWrapper
                {
                    Field = sortOrder.Field,
                    SortDirection = sortOrder.SortDirection
                };
                // Sort order copies are added to the realm before the clone itself; Add with
                // update false inserts them as new objects.
                source.Realm.Add(clonedSortOrder, false);
                clone.SortOrder.Add(clonedSortOrder);
            });
            source.Realm.Add(clone, false);

            return clone;
        }


        /// <summary>
        /// Refills the Connector cache with this dialog's DialogInfo and full Dialog. It first
        /// checks that the dialog belongs, through Dialogs or SavedStoreDialogs, to the current
        /// account's organization. If the DialogInfo is not cached, the organization and all its
        /// dialog infos are loaded. If the dialog is still unknown it returns without error, and
        /// callers then throw ObjectGoneException.
        /// </summary>
        internal async Task
        RestorePlatformObjectsAsync(System.Threading.CancellationToken token)
        {
            var conn = Connector.Instance;
            if (!conn.IsLoggedIn)
                throw (new global::Mobile4.ErrorHandling.DisconnectedException(
                    $"Called {nameof(DialogWrapper)}.{nameof(DialogWrapper.RestorePlatformObjectsAsync)} while not logged in."));

            // First throws when no stored account matches; FirstOrDefault below gives null when no
            // organization lists this dialog, which leads to the exception after it.
            var account = Realm.All<RealmAccount>().ToList().First(a => a.IsEqualToAccount(conn.CurrentAccount));
            var organization = Realm.All<OrganizationWrapper>().ToList().FirstOrDefault(o =>
                (o.Dialogs is not null && o.Dialogs.FirstOrDefault(d => d.IsValid && d.Equals(this)) is not null)
                || (o.SavedStoreDialogs is not null && o.SavedStoreDialogs.FirstOrDefault(d => d.IsValid && d.Equals(this)) is not null));
            if (organization is null || !organization.Equals(account.Organization))
                throw (new InvalidOperationException("This dialog does not belong to the organization of the currently connected account."));

            var dialogId = this.Id;
            var platformDialogInfo = conn.GetCachedObject(dialogId, Platform_ClassName) as DialogInfo;
            if (platformDialogInfo is null)
            {
                var platformOrganization = conn.GetCachedObject(organization.Id, OrganizationWrapper.Platform_ClassName) as Organization;
                if (platformOrganization is null)
                {
                    // The server must report exactly one organization for the account; zero or
                    // several throw UnexpectedPlatformResponseException.
                    var organizations = await PlatformTaskQueue.Instance.QueueTaskAsync(t => conn.ServiceConnection.ServiceDescription.GetOrganizationsFromOrganizationsRelationAsync(t), token);
                    var orgs = organizations.Content.Organization;
                    if (orgs.Count != 1)
                        throw (new global::Mobile4.ErrorHandling.UnexpectedPlatformResponseException("No or more than one Organisation for an account."));

                    platformOrganization = orgs[0];
                    conn.CacheObject(platformOrganization, platformOrganization.Id);
                }

                var dialogs = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformOrganization.GetDialogInfosFromDialogsRelationAsync(t), token);
                // One fixed Id is filtered out; every other dialog info of the organization is
                // cached, not just this one, so later lookups for other dialogs can hit the cache.
                var cleanDialogs = dialogs.Content.Dialog.Where(d => !d.Id.Equals("00000000-0000-0000-0000-000000000000")).ToList();
                cleanDialogs.ForEach(di => conn.CacheObject(di, di.Id, Platform_ClassName));
                platformDialogInfo = conn.GetCachedObject(dialogId, Platform_ClassName) as DialogInfo;
            }

            if (platformDialogInfo is not null)
            {
                // The full Dialog is fetched through the DialogInfo's self relation and cached
                // under its own Id.
                var dialog = (await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformDialogInfo.GetDialogFromSelfRelationAsync(t), token)).Content;
                conn.CacheObject(dialog, dialog.Id);
            }
        }


            /// <summary>
            /// Parameterless constructor used by RealmHelper.CreateInstance and object
            /// initializers; it sets nothing, so a new instance is unmanaged with default values.
            /// </summary>
            [global::Realms.Preserve]
            public DialogWrapper()
            {
            }


        /// <summary>
        /// Replaces the whole sort order with at most one chosen field plus the null-field default
        /// entry. e.g. fieldId "X" gives [X, null/-1]; a null fieldId gives [null/-1]. Either way
        /// the null entry stops UpdatePlatformPropertiesAsync from overwriting the list later.
        /// </summary>
        public async Task
        UpdateSortOrderAsync(string fieldId, SortDirection direction, System.Threading.CancellationToken token)
        {
            var dialogReference = ThreadSafeReference.Create(this);
            await DB.Instance.PerformAsync(realm =>
            {
                var wrapper = realm.ResolveReference(dialogReference);
                using (var transaction = realm.BeginWrite())
                {
                    // We will only one default sort order (order by the attribute with a null field). Then, all but the null field sortorder must be deleted.
                    if (wrapper.SortOrder is not null && wrapper.SortOrder.Count > 0)
                    {
                        var oldOrders = wrapper.SortOrder.ToList();
                        wrapper.SortOrder.Clear();
                        oldOrders.ForEach(sortOrder => realm.Remove(sortOrder));
                    }
                    if (fieldId is not null)
                    {
                        var order = new SortOrderWrapper { Field = fieldId, SortDirection = (int)direction };
                        realm.Add(order, false);
                        wrapper.SortOrder.Add(order);
                    }
                    var defaultOrder = new SortOrderWrapper { Field = null, SortDirection = -1 };
                    realm.Add(defaultOrder, false);
                    wrapper.SortOrder.Add(defaultOrder);
                    transaction.Commit();
                }
            });
            // The check follows the committed write, so a cancelled call has still changed the
            // sort order.
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Asks the server for a task list's document count and stores it in ListsCount. For other
        /// types it still checks the login and makes sure the Dialog is cached, then returns
        /// without writing.
        /// </summary>
        public async Task
        UpdateCountResultAsync(System.Threading.CancellationToken token)
        {
            var conn = Connector.Instance;
            if (!conn.IsLoggedIn)
                throw (new global::Mobile4.ErrorHandling.DisconnectedException(
                    $"Called {nameof(DialogWrapper)}.{nameof(DialogWrapper.UpdateCountResultAsync)} while not logged in."));

            var dialogId = this.Id;
            var type = (DialogTypes)this.Type;

            var dialog = conn.GetCachedObject(dialogId, Dialog_Platform_ClassName) as Dialog;
            if (dialog is null)
            {
                await this.RestorePlatformObjectsAsync(token);

                dialog = conn.GetCachedObject(dialogId, Dialog_Platform_ClassName) as Dialog;
                if (dialog is null)
                    throw (new global::Mobile4.ErrorHandling.ObjectGoneException(
                        global::Mobile4.ErrorHandling.ObjectGoneExceptionCode.Missing_Dialog,
                        $"Called {nameof(DialogWrapper)}.{nameof(DialogWrapper.UpdateCountResultAsync)} for a dialog that was removed on the server."));
            }

            var dialogReference = ThreadSafeReference.Create(this);
            if (type == DialogTypes.TaskList)
            {
                var listsCount = 0;
                try
                {
                    var response = await PlatformTaskQueue.Instance.QueueTaskAsync(t => dialog.GetCountResultFromCountRelationAsync(t), token);
                    // Only the first group's Count is used; an HTTP client failure stores -1
                    // instead of throwing, while other exception types propagate.
                    listsCount = response.Content.Group[0].Count;
                }
                catch (global::DocuWare.Services.Http.Client.HttpClientRequestException)
                {
                    listsCount = -1;
                }
                await DB.Instance.PerformAsync(realm =>
                {
                    var wrapper = realm.ResolveReference(dialogReference);
                    using var transaction = realm.BeginWrite();
                    wrapper.ListsCount = listsCount;
                    transaction.Commit();
                });
                token.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Class names used with the Connector cache, so the DialogInfo and the Dialog cached for
        /// the same Id stay apart.
        /// </summary>
        public static readonly string Platform_ClassName = "DialogInfo";
        public static readonly string Dialog_Platform_ClassName = "Dialog";
        /// <summary>
        /// The store-date field is kept for search dialogs when hidden, and the full-text field's
        /// text is sent without EncodeForSearch.
        /// </summary>
        public static readonly string Store_Date_Field = "DWSTOREDATETIME";
        public static readonly string Full_Text_Field = "DocuWareFulltext";


        /// <summary>
        /// Helper for this type that creates instances and copies the unmanaged state into the
        /// realm when an object is added.
        /// </summary>
        private class RealmHelper : global::Realms.Weaving.IRealmObjectHelper
        {
            public global::Realms.RealmObject CreateInstance()
            {
                return new DialogWrapper();
            }

            [global::Realms.Preserve]
            public void CopyToRealm(global::Realms.RealmObject instance, bool update, bool skipDefaults)
            {
                DialogWrapper typedInstance = (DialogWrapper)instance;
                
                if (!skipDefaults || typedInstance.IDb is not null)
                    typedInstance.Id = typedInstance.IDb;
                
                if (!skipDefaults || typedInstance.DisplayNameDb is not null)
                    typedInstance.DisplayName = typedInstance.DisplayNameDb;
                
                if (!skipDefaults || typedInstance.PresentationTypeDb != 0)
                    typedInstance.PresentationType = typedInstance.PresentationTypeDb;
                
                if (!skipDefaults || typedInstance.IsVisibleDb != false)
                    typedInstance.IsVisible = typedInstance.IsVisibleDb;
                
                if (typedInstance.AssignedDialogDb is not null)
                    typedInstance.Realm.Add(typedInstance.AssignedDialogDb, update);
                // The link is written even when null, so any earlier value is cleared whatever
                // skipDefaults says.
                typedInstance.AssignedDialog = typedInstance.AssignedDialogDb;
                
                if (typedInstance.FileCabinetDb is not null)
                    typedInstance.Realm.Add(typedInstance.FileCabinetDb, update);
                typedInstance.FileCabinet = typedInstance.FileCabinetDb;
                
                if (!skipDefaults || typedInstance.ColorDb is not null)
                    typedInstance.Color = typedInstance.ColorDb;
                
                if (!skipDefaults || typedInstance.IsDefaultDb != false)
                    typedInstance.IsDefault = typedInstance.IsDefaultDb;
                
                if (!skipDefaults || typedInstance.IsForMobileDb != false)
                    typedInstance.IsForMobile = typedInstance.IsForMobileDb;
                
                if (!skipDefaults || typedInstance.TypeDb != 0)
                    typedInstance.Type = typedInstance.TypeDb;
                
                if (!skipDefaults || typedInstance.DialogFieldsDb is not null)
                {
                    global::System.Collections.Generic.IList<global::Mobile4.PlatformWrappers.DialogFieldWrapper> value = typedInstance.DialogFieldsDb;
                    // The backing field is cleared first so the DialogFields getter fetches the
                    // realm list instead of returning the unmanaged one; the saved items are then
                    // added to the realm and appended in order.
                    typedInstance.DialogFieldsDb = null;
                    if (!skipDefaults)
                    {
                        // Without skipDefaults the realm list is emptied first, so it ends up
                        // equal to the unmanaged list.
                        typedInstance.DialogFields.Clear();
                    }
                    if (value is not null)
                    {
                        for (int i = 0; i < value.Count; i++)
                        {
                            typedInstance.Realm.Add(value[i], update);
                            typedInstance.DialogFields.Add(value[i]);
                        }
                    }
                }
                
                if (!skipDefaults || typedInstance.ListsCountDb != 0)
                    typedInstance.ListsCount = typedInstance.ListsCountDb;
                
                if (typedInstance.CachedDocumentsDb is not null)
                    typedInstance.Realm.Add(typedInstance.CachedDocumentsDb, update);
                typedInstance.CachedDocuments = typedInstance.CachedDocumentsDb;
                
                // AccessDateTime is written unconditionally, even when skipDefaults is set.
                typedInstance.AccessDateTime = typedInstance.AccessDateTimeDb;
                
                if (!skipDefaults || typedInstance.SortOrderDb is not null)
                {
                    global::System.Collections.Generic.IList<global::Mobile4.PlatformWrappers.SortOrderWrapper> value = typedInstance.SortOrderDb;
                    typedInstance.SortOrderDb = null;
                    if (!skipDefaults)
                    {
                        typedInstance.SortOrder.Clear();
                    }
                    if (value is not null)
                    {
                        for (int i = 0; i < value.Count; i++)
                        {
                            typedInstance.Realm.Add(value[i], update);
                            typedInstance.SortOrder.Add(value[i]);
                        }
                    }
                }
            }

            [global::Realms.Preserve]
            public bool TryGetPrimaryKeyValue(global::Realms.RealmObject instance, out object value)
        {
                // Reports that this type has no primary key value.
                value = null;
                return false;
            }

            [global::Realms.Preserve]
            public RealmHelper()
            {
            }
        }
    }
}
