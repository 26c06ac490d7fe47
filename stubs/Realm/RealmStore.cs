// Part of a small working replacement of the object database: the one store per database file in
// the process. It keeps the managed objects (the live instances, so every Realm instance on every
// thread sees the same objects), takes one write transaction at a time, and on each commit writes
// all objects with their property values, links and lists (by object id) as JSON to the database
// file; the first GetInstance for that file in a new process reads them back. A write that is not
// committed is undone from the last committed state.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;

namespace Realms
{
    internal sealed class RealmStore
    {
        private static readonly Dictionary<string, RealmStore> stores = new Dictionary<string, RealmStore>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Type> typesByName = new Dictionary<string, Type>(StringComparer.Ordinal);
        private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

        private readonly object sync = new object();
        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        private readonly string path;
        private readonly Dictionary<long, RealmObject> objects = new Dictionary<long, RealmObject>();
        private readonly Dictionary<Type, SortedDictionary<long, RealmObject>> byType = new Dictionary<Type, SortedDictionary<long, RealmObject>>();
        private readonly List<RealmObject> removedSinceCommit = new List<RealmObject>();
        private readonly List<Subscription> subscriptions = new List<Subscription>();
        private Dictionary<long, JsonObject> committed = new Dictionary<long, JsonObject>();
        private ulong schemaVersion;
        private long nextId;
        private int writerThread;
        private long removalCount;
        private long version;

        private RealmStore(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Grows each time an object is removed, so lists know to drop removed objects.
        /// </summary>
        internal long RemovalCount => Interlocked.Read(ref removalCount);

        internal long Version => Interlocked.Read(ref version);

        internal static RealmStore Open(RealmConfiguration config, Realm realm)
        {
            lock (stores)
            {
                if (!stores.TryGetValue(config.DatabasePath, out var store))
                {
                    store = new RealmStore(config.DatabasePath);
                    store.Load(config, realm);
                    stores[config.DatabasePath] = store;
                }
                return store;
            }
        }

        #region Objects and queries

        /// <summary>
        /// Neither Add nor Remove checks that the calling thread holds a write transaction. Realm
        /// throws a RealmInvalidTransactionException when an object is added or removed outside a
        /// write.
        /// </summary>
        internal T Add<T>(T obj, bool update, Realm realm) where T : RealmObject
        {
            lock (sync)
            {
                if (obj.IsManaged)
                {
                    if (obj.Store != this)
                    {
                        // Realm throws a RealmObjectManagedByAnotherRealmException in this case,
                        // not an InvalidOperationException.
                        throw new InvalidOperationException("The object already belongs to another database.");
                    }
                    return obj;
                }

                var schema = ObjectSchema.For(obj.GetType());
                if (schema.PrimaryKey is not null)
                {
                    var key = schema.PrimaryKey.Get(obj);
                    var existing = ObjectsOf(obj.GetType()).FirstOrDefault(o => Equals(schema.PrimaryKey.Get(o), key));
                    if (existing is not null)
                    {
                        if (!update)
                        {
                            // Realm throws a RealmDuplicatePrimaryKeyValueException for a
                            // duplicate primary key, not an InvalidOperationException.
                            throw new InvalidOperationException($"An object of class {schema.Type.Name} with the primary key '{key}' already exists.");
                        }
                        CopyValues(schema, obj, existing, realm);
                        return (T)existing;
                    }
                }

                Register(obj, ++nextId, realm);
                schema.Helper?.CopyToRealm(obj, update, true);
                AddLinked(schema, obj, update, realm);
                return obj;
            }
        }

        internal void Remove(RealmObject obj)
        {
            if (!obj.IsManaged || obj.Removed)
            {
                return;
            }
            if (obj.Store != this)
            {
                throw new InvalidOperationException("The object belongs to another database.");
            }
            lock (sync)
            {
                Unregister(obj);
                removedSinceCommit.Add(obj);
            }
        }

        internal List<T> Snapshot<T>() where T : RealmObject
        {
            lock (sync)
            {
                return ObjectsOf(typeof(T)).Cast<T>().ToList();
            }
        }

        internal List<object> Snapshot(string className)
        {
            lock (sync)
            {
                return objects.Values.Where(o => o.GetType().Name == className).OrderBy(o => o.ObjectId).Cast<object>().ToList();
            }
        }

        private IEnumerable<RealmObject> ObjectsOf(Type type)
        {
            return byType.TryGetValue(type, out var list) ? list.Values : Enumerable.Empty<RealmObject>();
        }

        private void Register(RealmObject obj, long id, Realm realm)
        {
            obj.Store = this;
            obj.ObjectId = id;
            obj.OwnerRealm ??= realm;
            obj.Removed = false;
            objects[id] = obj;
            if (!byType.TryGetValue(obj.GetType(), out var list))
            {
                list = new SortedDictionary<long, RealmObject>();
                byType[obj.GetType()] = list;
            }
            list[id] = obj;
        }

        private void Unregister(RealmObject obj)
        {
            objects.Remove(obj.ObjectId);
            byType[obj.GetType()].Remove(obj.ObjectId);
            obj.Removed = true;
            Interlocked.Increment(ref removalCount);
        }

        // Adding an object adds the unmanaged objects it links to or lists, as the original does.
        private void AddLinked(ObjectSchema schema, RealmObject obj, bool update, Realm realm)
        {
            foreach (var property in schema.Properties)
            {
                if (property.Kind == PropertyKind.Link)
                {
                    if (property.Get(obj) is RealmObject target && !target.IsManaged)
                    {
                        Add(target, update, realm);
                    }
                }
                else if (property.Kind == PropertyKind.List && property.ElementIsObject && property.Get(obj) is IRealmList list)
                {
                    foreach (RealmObject item in list.Items())
                    {
                        if (item is not null && !item.IsManaged)
                        {
                            Add(item, update, realm);
                        }
                    }
                }
            }
        }

        private void CopyValues(ObjectSchema schema, RealmObject source, RealmObject target, Realm realm)
        {
            foreach (var property in schema.Properties)
            {
                if (property == schema.PrimaryKey)
                {
                    continue;
                }
                if (property.Kind == PropertyKind.List)
                {
                    var items = ((IRealmList)property.Get(source)).Items();
                    foreach (var item in items.OfType<RealmObject>().Where(i => !i.IsManaged))
                    {
                        Add(item, true, realm);
                    }
                    ((IRealmList)property.Get(target)).Reset(items);
                }
                else
                {
                    var value = property.Get(source);
                    if (value is RealmObject link && !link.IsManaged)
                    {
                        Add(link, true, realm);
                    }
                    property.Set(target, value);
                }
            }
        }

        #endregion

        #region Transactions

        internal void BeginWrite()
        {
            if (Volatile.Read(ref writerThread) == Environment.CurrentManagedThreadId)
            {
                // Realm reports a nested write with a RealmInvalidTransactionException, not an
                // InvalidOperationException.
                throw new InvalidOperationException("The database is already in a write transaction on this thread.");
            }
            writeLock.Wait();
            Volatile.Write(ref writerThread, Environment.CurrentManagedThreadId);
        }

        internal void EndWrite()
        {
            Volatile.Write(ref writerThread, 0);
            writeLock.Release();
        }

        /// <summary>
        /// Writes the file and returns the notifications to deliver once the write lock is let go.
        /// </summary>
        internal List<Action> Commit()
        {
            Dictionary<long, JsonObject> before;
            Dictionary<long, JsonObject> after;
            List<Subscription> listeners;
            lock (sync)
            {
                after = BuildRecords();
                removedSinceCommit.Clear();
                WriteFile(after);
                before = committed;
                committed = after;
                Interlocked.Increment(ref version);
                listeners = subscriptions.ToList();
            }

            var deliveries = new List<Action>();
            foreach (var subscription in listeners)
            {
                var delivery = subscription.Changes(before, after);
                if (delivery is not null)
                {
                    deliveries.Add(delivery);
                }
            }
            return deliveries;
        }

        /// <summary>
        /// Puts every object back as the last commit left it: objects added since are removed,
        /// objects removed since come back, and all values are restored.
        /// </summary>
        internal void Rollback()
        {
            lock (sync)
            {
                foreach (var obj in objects.Values.Where(o => !committed.ContainsKey(o.ObjectId)).ToList())
                {
                    Unregister(obj);
                }
                foreach (var obj in removedSinceCommit.Where(o => committed.ContainsKey(o.ObjectId)))
                {
                    Register(obj, obj.ObjectId, obj.OwnerRealm);
                }
                removedSinceCommit.Clear();
                foreach (var record in committed)
                {
                    Apply(objects[record.Key], (JsonObject)record.Value["values"]);
                }
            }
        }

        #endregion

        #region Notifications

        internal IDisposable Subscribe(Subscription subscription)
        {
            lock (sync)
            {
                subscriptions.Add(subscription);
            }
            return subscription;
        }

        internal void Unsubscribe(Subscription subscription)
        {
            lock (sync)
            {
                subscriptions.Remove(subscription);
            }
        }

        internal void UnsubscribeAll(Realm realm)
        {
            lock (sync)
            {
                subscriptions.RemoveAll(s => s.Realm == realm);
            }
        }

        #endregion

        #region The file

        private void Load(RealmConfiguration config, Realm realm)
        {
            schemaVersion = config.SchemaVersion;
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                return;
            }

            // The database file is JSON text written by this class. Realm keeps its data in its
            // own binary file format, so a real Realm file cannot be read here, and this file
            // cannot be read by Realm.
            var document = JsonNode.Parse(File.ReadAllText(path), documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true });
            var fileVersion = document["schemaVersion"].GetValue<ulong>();
            nextId = document["nextId"].GetValue<long>();
            var records = document["objects"].AsArray().Select(r => r.AsObject()).ToList();

            var loaded = new List<(RealmObject Object, JsonObject Values)>();
            foreach (var record in records)
            {
                var type = FindType(record["type"].GetValue<string>());
                if (type is null)
                {
                    continue;
                }
                var obj = (RealmObject)Activator.CreateInstance(type, true);
                Register(obj, record["id"].GetValue<long>(), realm);
                loaded.Add((obj, (JsonObject)record["values"]));
            }
            foreach (var (obj, values) in loaded)
            {
                Apply(obj, values);
            }

            // The callback runs only when the file's version is lower than the configured one. A
            // higher file version passes silently, and the file is then rewritten with the lower
            // version, whereas Realm throws when the configured schema version is lower than the
            // file's. Stored classes are also never compared with the file, while Realm throws a
            // RealmMigrationNeededException when the schema changed without a higher version.
            if (fileVersion < config.SchemaVersion && config.MigrationCallback is not null)
            {
                var migration = new Migration(new Realm(config, this, null), new Realm(config, this, OldObjects(records)));
                config.MigrationCallback(migration, fileVersion);
            }

            committed = BuildRecords();
            if (fileVersion != config.SchemaVersion)
            {
                WriteFile(committed);
            }
        }

        private void WriteFile(Dictionary<long, JsonObject> records)
        {
            var temporary = path + ".tmp";
            using (var stream = File.Create(temporary))
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteNumber("schemaVersion", schemaVersion);
                writer.WriteNumber("nextId", nextId);
                writer.WriteStartArray("objects");
                foreach (var record in records.OrderBy(r => r.Key))
                {
                    record.Value.WriteTo(writer, jsonOptions);
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            File.Move(temporary, path, true);
        }

        /// <summary>
        /// One record per object: { "id", "type" (the class name), "values" }. A link is
        /// { "$ref": id }, a list an array. Unmanaged objects reachable from managed ones are added
        /// first; links to removed objects become null.
        /// </summary>
        private Dictionary<long, JsonObject> BuildRecords()
        {
            var records = new Dictionary<long, JsonObject>();
            while (true)
            {
                var pending = objects.Values.Where(o => !records.ContainsKey(o.ObjectId)).ToList();
                if (pending.Count == 0)
                {
                    return records;
                }
                foreach (var obj in pending)
                {
                    if (!obj.Removed)
                    {
                        records[obj.ObjectId] = Serialize(obj);
                    }
                }
            }
        }

        private JsonObject Serialize(RealmObject obj)
        {
            var values = new JsonObject();
            foreach (var property in ObjectSchema.For(obj.GetType()).Properties)
            {
                switch (property.Kind)
                {
                    case PropertyKind.Value:
                        values[property.Name] = ToJson(property.Get(obj), property.Info.PropertyType);
                        break;

                    case PropertyKind.Link:
                    {
                        var target = (RealmObject)property.Get(obj);
                        if (target is not null && target.Removed)
                        {
                            property.Set(obj, null);
                            target = null;
                        }
                        values[property.Name] = target is null ? null : Reference(Managed(target, obj));
                        break;
                    }

                    case PropertyKind.List:
                    {
                        var array = new JsonArray();
                        if (property.Get(obj) is IRealmList list)
                        {
                            foreach (var item in list.Items())
                            {
                                array.Add(property.ElementIsObject ? Reference(Managed((RealmObject)item, obj)) : ToJson(item, property.ElementType));
                            }
                        }
                        values[property.Name] = array;
                        break;
                    }
                }
            }
            return new JsonObject { ["id"] = obj.ObjectId, ["type"] = obj.GetType().Name, ["values"] = values };
        }

        private RealmObject Managed(RealmObject target, RealmObject owner)
        {
            if (!target.IsManaged)
            {
                Add(target, false, owner.OwnerRealm);
            }
            return target;
        }

        private static JsonObject Reference(RealmObject target) => new JsonObject { ["$ref"] = target.ObjectId };

        private void Apply(RealmObject obj, JsonObject values)
        {
            foreach (var property in ObjectSchema.For(obj.GetType()).Properties)
            {
                if (!values.TryGetPropertyValue(property.Name, out var node))
                {
                    continue;
                }
                switch (property.Kind)
                {
                    case PropertyKind.Value:
                        property.Set(obj, FromJson(node, property.Info.PropertyType));
                        break;

                    case PropertyKind.Link:
                        property.Set(obj, Lookup(node));
                        break;

                    case PropertyKind.List:
                        if (property.Get(obj) is IRealmList list && node is JsonArray array)
                        {
                            var items = property.ElementIsObject
                                ? array.Select(Lookup).Where(o => o is not null).Cast<object>()
                                : array.Select(n => FromJson(n, property.ElementType));
                            list.Reset(items.ToList());
                        }
                        break;
                }
            }
        }

        private RealmObject Lookup(JsonNode reference)
        {
            return reference is not null && objects.TryGetValue(reference["$ref"].GetValue<long>(), out var obj) ? obj : null;
        }

        private static JsonNode ToJson(object value, Type type)
        {
            switch (value)
            {
                case null:
                    return null;
                case string text:
                    return JsonValue.Create(text);
                case bool flag:
                    return JsonValue.Create(flag);
                case int number:
                    return JsonValue.Create(number);
                case long number:
                    return JsonValue.Create(number);
                case double number when double.IsFinite(number):
                    return JsonValue.Create(number);
                case DateTimeOffset time:
                    return JsonValue.Create(time);
                default:
                    return JsonSerializer.SerializeToNode(value, type, jsonOptions);
            }
        }

        private static object FromJson(JsonNode node, Type type)
        {
            if (node is null)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            return node.Deserialize(type, jsonOptions);
        }

        /// <summary>
        /// Finds a stored class by its name: the registered default classes first, then the
        /// RealmObject classes of the loaded assemblies.
        /// </summary>
        private static Type FindType(string className)
        {
            lock (typesByName)
            {
                if (typesByName.TryGetValue(className, out var known))
                {
                    return known;
                }
                var type = Schema.RealmSchema.FindDefaultType(className);
                if (type is null)
                {
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type[] types;
                        try
                        {
                            types = assembly.GetTypes();
                        }
                        catch (ReflectionTypeLoadException e)
                        {
                            types = e.Types.Where(t => t is not null).ToArray();
                        }
                        type = types.FirstOrDefault(t => t.Name == className && typeof(RealmObject).IsAssignableFrom(t) && !t.IsAbstract);
                        if (type is not null)
                        {
                            break;
                        }
                    }
                }
                if (type is not null)
                {
                    typesByName[className] = type;
                }
                return type;
            }
        }

        /// <summary>
        /// The objects as the file held them before a migration, by class name, as dynamic objects
        /// whose links are the other old objects and whose lists are lists.
        /// </summary>
        private static Dictionary<string, List<object>> OldObjects(List<JsonObject> records)
        {
            var byId = new Dictionary<long, ExpandoObject>();
            foreach (var record in records)
            {
                byId[record["id"].GetValue<long>()] = new ExpandoObject();
            }
            var byClass = new Dictionary<string, List<object>>();
            foreach (var record in records)
            {
                var old = (IDictionary<string, object>)byId[record["id"].GetValue<long>()];
                foreach (var value in (JsonObject)record["values"])
                {
                    old[value.Key] = OldValue(value.Value, byId);
                }
                var className = record["type"].GetValue<string>();
                if (!byClass.TryGetValue(className, out var list))
                {
                    list = new List<object>();
                    byClass[className] = list;
                }
                list.Add(old);
            }
            return byClass;
        }

        private static object OldValue(JsonNode node, Dictionary<long, ExpandoObject> byId)
        {
            switch (node)
            {
                case null:
                    return null;
                case JsonArray array:
                    return array.Select(n => OldValue(n, byId)).ToList();
                case JsonObject reference:
                    return byId.TryGetValue(reference["$ref"].GetValue<long>(), out var target) ? target : null;
                default:
                {
                    var element = node.GetValue<JsonElement>();
                    switch (element.ValueKind)
                    {
                        case JsonValueKind.True:
                        case JsonValueKind.False:
                            return element.GetBoolean();
                        case JsonValueKind.Number:
                            return element.TryGetInt64(out var integer) ? integer : element.GetDouble();
                        default:
                            return element.GetString();
                    }
                }
            }
        }

        #endregion
    }
}
