// Stands in for the synchronization part of the object database (namespace Realms.Sync), part of a
// small working replacement of the object database. The app imports the namespace but calls
// nothing in it; this empty class only lets the namespace exist.
namespace Realms.Sync
{
    internal static class SyncNamespace
    {
    }
}
