/*
 * Sets up the app's local Realm database at the path in DatabaseFolder with schema version 10,
 * plus a migration callback that upgrades older files. The callback runs its steps in order of the
 * old version number, copying or reshaping data between the old schema (read dynamically by type
 * name) and the new typed schema. Instance creates one shared helper on first use, and the Realm
 * property opens a Realm from its stored configuration on each access. DatabaseFolder must be
 * assigned before the first Instance call, since the constructor reads it.
 */
using System;
using System.Linq;
using Realms;

namespace Mobile4.PlatformWrappers
{
    public class RealmHelper
    {
        // Path of the Realm database file
        public static string DatabaseFolder;

        /// <summary>
        /// Built once in the constructor and reused by every Realm access, so all instances share
        /// the same path, schema version and migration.
        /// </summary>
        private readonly RealmConfiguration config;

        private static RealmHelper singleton;

        /// <summary>
        /// Realm runs MigrationCallback when an existing file carries a lower schema version than
        /// this, so a schema change needs this number raised.
        /// </summary>
        private const ulong CurrentSchemaVersion = 10uL;


        private RealmHelper() {
                this.config = new RealmConfiguration(DatabaseFolder) {
                SchemaVersion = CurrentSchemaVersion,
                MigrationCallback = (migration, oldSchemaVersion) =>
                {
                        // Each block tests "older than n" rather than an exact version, so the
                        // steps add up: a file at version 0 runs every block in order, while a
                        // file at version 3 runs only the version-4 block.
                        if (oldSchemaVersion<1) {
                                // migrate sort order
                                var newSOW = migration.NewRealm.All<WorkflowColumnsDefinitionWrapper>();
                                var oldSOW = migration.OldRealm.All("WorkflowColumnsDefinitionWrapper");

                                // Old and new records are paired by position, so the i-th old
                                // record's sort entries go onto the i-th new record.
                                for (int i = 0; i < newSOW.Count(); i++) {
                                        var oldSW = oldSOW.ElementAt(i);
                                        var newSW = newSOW.ElementAt(i);
                                        if (oldSW.SortOrder != null && oldSW.SortOrder.Count > 0) {
                                                foreach (var so in oldSW.SortOrder) {
                                                        var sortOrder = new SortOrderWrapper() {
                                                                Field = (string)so.ColumnId,
                                                                SortDirection = (int)so.Direction
                                                        };
                                                        // Each new SortOrderWrapper is added to the new
                                                        // realm before being linked. An old record with two
                                                        // sort entries yields two new objects in its list.
                                                        migration.
                                                        NewRealm.
                                                        Add<SortOrderWrapper>(sortOrder, update: false);
                                                        newSW.SortOrder.Add(sortOrder);
                                                }
                                        }
                                };
                        }
                        // Covers files at versions 0 to 2. For files below version 2, CreateDate
                        // becomes Started and Owner becomes AssignedBy. At exactly version 2, the
                        // old Subject moves to Description. In every case, Subject is then
                        // overwritten with WorkflowName.
                        if (oldSchemaVersion<3) {
                                var newSOW = migration.NewRealm.All<WorkflowRequestTaskWrapper>();
                                var oldSOW = migration.OldRealm.All("WorkflowRequestTaskWrapper");

                                for (int i = 0; i < newSOW.Count(); i++) {
                                        var oldSW = oldSOW.ElementAt(i);
                                        var newSW = newSOW.ElementAt(i);
                                        if (oldSchemaVersion<2) {
                                                newSW.Started = oldSW.CreateDate;
                                                newSW.AssignedBy = oldSW.Owner;
                                        } else {
                                                newSW.Description = oldSW.Subject;
                                        }
                                        newSW.Subject = oldSW.WorkflowName;
                                }
                        }
                        if (oldSchemaVersion<4) {
                                // remove decisions in WorkflowTaskWrapper
                                var newSOW = migration.NewRealm.All<WorkflowTaskWrapper>();
                                foreach (var item in newSOW) {
                                        if (item.Decisions != null && item.Decisions.Count > 0) {
                                                // The list is copied before Clear empties the live
                                                // collection, so the unlinked decision objects can
                                                // still be removed one by one afterwards.
                                                var list = item.Decisions.ToList();
                                                item.Decisions.Clear();
                                                foreach (var d in list) {
                                                        d.Remove();
                                                }
                                        }
                                }
                                // index field values - create a new value
                                var newDI = migration.NewRealm.All<DocumentIndexFieldWrapper>();
                                var oldDI = migration.OldRealm.All("DocumentIndexFieldWrapper");
                                for (int i = 0; i < newDI.Count(); i++) {
                                        var oldDiv = oldDI.ElementAt(i);
                                        var newDiv = newDI.ElementAt(i);
                                        // Only the first filled kind is carried over, checked as
                                        // String, then Numeric, then DateTime, then Keywords. An
                                        // old field with an empty String and Numeric 5 gets a
                                        // value holding 5. A field with none of these gets an
                                        // empty value object.
                                        var newValue = new DocumentIndexFieldValueWrapper();
                                        if (!string.IsNullOrEmpty(oldDiv.String)) {
                                                newValue.String = oldDiv.String;
                                        } else if (oldDiv.Numeric.HasValue) {
                                                newValue.Numeric = oldDiv.Numeric;
                                        } else if (oldDiv.DateTime.HasValue) {
                                                newValue.DateTime = oldDiv.DateTime;
                                        } else if (oldDiv.Keywords.Count>0) {
                                                foreach (var item in oldDiv.Keywords) {
                                                        newValue.Keywords.Add(item);
                                                }
                                        }
                                        migration.
                                        NewRealm.
                                        Add<DocumentIndexFieldValueWrapper>(newValue, update: false);
                                        newDiv.Values.Add(newValue);
                                };
                        }

                }

                };
                
        }

        #region Singleton

        /// <summary>
        /// Obtain an instance of local database
        /// </summary>
        public static RealmHelper Instance {
                // Builds the helper on first use. If the existing helper's open Realm reports a
                // schema version below the current one, that Realm is disposed and the helper is
                // rebuilt with the current configuration.
                get {
                        if (singleton == null) {
                                singleton = new RealmHelper();
                        } else if (singleton.Realm.Config.SchemaVersion < CurrentSchemaVersion) {
                                singleton.Realm.Dispose();
                                singleton = new RealmHelper();
                        }
                        return singleton;
                }
        }

        #endregion

        /// <summary>
        /// Obtain the database object of physical uri (existing database on device file system or in memory)
        /// </summary>
        public Realm Realm => Realm.GetInstance(config);
    }
}
