// Stands in for the helper interface of already rewritten (woven) stored classes, part of a small
// working replacement of the object database: Realm.Add calls CopyToRealm of the class's helper.
namespace Realms.Weaving
{
    public interface IRealmObjectHelper
    {
        RealmObject CreateInstance();

        void CopyToRealm(RealmObject instance, bool update, bool skipDefaults);

        bool TryGetPrimaryKeyValue(RealmObject instance, out object value);
    }
}
