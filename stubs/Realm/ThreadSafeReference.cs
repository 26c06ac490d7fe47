// Stands in for ThreadSafeReference of the object database, part of a small working replacement
// of the object database. The store shares its objects among all threads, so a reference holds
// the object itself; Realm.ResolveReference gives it back while it is not removed.
namespace Realms
{
    public abstract class ThreadSafeReference
    {
        private protected ThreadSafeReference()
        {
        }

        public static Object<T> Create<T>(T value) where T : RealmObject
        {
            return new Object<T>(value);
        }

        public sealed class Object<T> : ThreadSafeReference where T : RealmObject
        {
            internal Object(T value)
            {
                Value = value;
            }

            internal T Value { get; }
        }
    }
}
