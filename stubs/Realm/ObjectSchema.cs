// Part of a small working replacement of the object database: what the store keeps of a stored
// class, read by reflection. Stored are the public properties that are either marked as rewritten
// (WovenProperty) or automatic, with a setter or of type IList<T>, and not marked Ignored.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Realms.Weaving;

namespace Realms
{
    internal enum PropertyKind
    {
        Value,
        Link,
        List,
    }

    internal sealed class StoredProperty
    {
        internal string Name;
        internal PropertyInfo Info;
        internal PropertyKind Kind;
        internal Type ElementType;

        internal bool ElementIsObject => typeof(RealmObject).IsAssignableFrom(ElementType);

        internal object Get(RealmObject obj) => Info.GetValue(obj);

        internal void Set(RealmObject obj, object value) => Info.SetValue(obj, value);
    }

    internal sealed class ObjectSchema
    {
        private static readonly ConcurrentDictionary<Type, ObjectSchema> schemas = new ConcurrentDictionary<Type, ObjectSchema>();

        private readonly List<(FieldInfo Field, Func<RealmObject, object> Create)> listFields = new List<(FieldInfo, Func<RealmObject, object>)>();

        private ObjectSchema(Type type)
        {
            Type = type;
            var woven = type.GetCustomAttribute<WovenAttribute>();
            if (woven is not null)
            {
                Helper = (IRealmObjectHelper)Activator.CreateInstance(woven.HelperType, true);
            }

            var properties = new List<StoredProperty>();
            for (var t = type; t is not null && t != typeof(RealmObject); t = t.BaseType)
            {
                foreach (var info in t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (info.GetIndexParameters().Length > 0 || info.GetMethod is null || info.IsDefined(typeof(IgnoredAttribute)))
                    {
                        continue;
                    }
                    var backingField = t.GetField("<" + info.Name + ">k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (backingField is null && !info.IsDefined(typeof(WovenPropertyAttribute)))
                    {
                        continue;
                    }
                    // Only IList<T> properties count as lists here. Realm also keeps ISet<T> and
                    // IDictionary<string, T> properties as collections, but this stub skips such
                    // properties when they are get-only and stores them as plain JSON values when
                    // they have a setter.
                    var listElement = ListElementType(info.PropertyType);
                    if (info.SetMethod is null && listElement is null)
                    {
                        continue;
                    }
                    var stored = new StoredProperty { Name = info.Name, Info = info };
                    if (listElement is not null)
                    {
                        stored.Kind = PropertyKind.List;
                        stored.ElementType = listElement;
                        if (backingField is not null)
                        {
                            var create = typeof(ObjectSchema).GetMethod(nameof(CreateList), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(listElement);
                            listFields.Add((backingField, (Func<RealmObject, object>)create.CreateDelegate(typeof(Func<RealmObject, object>))));
                        }
                    }
                    else if (typeof(RealmObject).IsAssignableFrom(info.PropertyType))
                    {
                        stored.Kind = PropertyKind.Link;
                    }
                    else
                    {
                        stored.Kind = PropertyKind.Value;
                    }
                    if (info.IsDefined(typeof(PrimaryKeyAttribute)))
                    {
                        PrimaryKey = stored;
                    }
                    properties.Add(stored);
                }
            }
            Properties = properties;
        }

        internal Type Type { get; }

        internal IRealmObjectHelper Helper { get; }

        internal IReadOnlyList<StoredProperty> Properties { get; }

        internal StoredProperty PrimaryKey { get; }

        internal static ObjectSchema For(Type type) => schemas.GetOrAdd(type, t => new ObjectSchema(t));

        /// <summary>
        /// Puts a store list into each automatic get-only list property, keeping what an
        /// initializer may have put there.
        /// </summary>
        internal void InitLists(RealmObject obj)
        {
            foreach (var (field, create) in listFields)
            {
                var current = field.GetValue(obj);
                if (current is IRealmList)
                {
                    continue;
                }
                var list = (IRealmList)create(obj);
                if (current is System.Collections.IEnumerable items)
                {
                    list.Reset(items.Cast<object>());
                }
                field.SetValue(obj, list);
            }
        }

        private static object CreateList<T>(RealmObject owner) => new RealmList<T>(owner);

        private static Type ListElementType(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>) ? type.GetGenericArguments()[0] : null;
        }
    }
}
