// Stands in for RealmConfiguration and Migration of the object database, part of a small working
// replacement of the object database. The path names the database file; a folder (existing, or
// written with a trailing separator) gets the file "default.realm" in it; a relative path is taken
// under the user's personal folder, as in the original.
using System;
using System.IO;

namespace Realms
{
    public class RealmConfiguration
    {
        public delegate void MigrationCallbackDelegate(Migration migration, ulong oldSchemaVersion);

        public RealmConfiguration(string optionalPath = null)
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (string.IsNullOrEmpty(optionalPath))
            {
                DatabasePath = Path.GetFullPath(Path.Combine(folder, "default.realm"));
                return;
            }
            var path = Path.IsPathRooted(optionalPath) ? optionalPath : Path.Combine(folder, optionalPath);
            if (Directory.Exists(path) || optionalPath.EndsWith(Path.DirectorySeparatorChar) || optionalPath.EndsWith(Path.AltDirectorySeparatorChar))
            {
                path = Path.Combine(path, "default.realm");
            }
            DatabasePath = Path.GetFullPath(path);
        }

        internal string DatabasePath { get; }

        /// <summary>
        /// A file written with a lower version is passed through MigrationCallback when opened.
        /// </summary>
        public ulong SchemaVersion { get; set; }

        public MigrationCallbackDelegate MigrationCallback { get; set; }
    }

    /// <summary>
    /// Given to the migration callback: NewRealm holds the objects read with the current classes,
    /// OldRealm (through All(className)) the objects as the file held them.
    /// </summary>
    public sealed class Migration
    {
        internal Migration(Realm newRealm, Realm oldRealm)
        {
            NewRealm = newRealm;
            OldRealm = oldRealm;
        }

        public Realm OldRealm { get; }

        public Realm NewRealm { get; }
    }
}
