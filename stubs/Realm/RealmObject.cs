// Stands in for RealmObject, the base class of stored objects, part of a small working replacement
// of the object database. A managed object is the live instance kept by the store of its database
// file: plain auto-properties keep their values in the instance itself, the already rewritten
// (woven) properties keep them here through the Get...Value/Set...Value accessors.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Realms
{
    public class RealmObject : INotifyPropertyChanged
    {
        private readonly Dictionary<string, object> managedValues = new Dictionary<string, object>();

        internal RealmStore Store;
        internal Realm OwnerRealm;
        internal long ObjectId;
        internal bool Removed;

        protected RealmObject()
        {
            // The get-only list properties start as empty lists, as after the build step.
            ObjectSchema.For(GetType()).InitLists(this);
        }

        public bool IsManaged => Store != null;

        /// <summary>
        /// False once the object was removed from its database; true for an unmanaged object.
        /// </summary>
        public bool IsValid => !Removed;

        public Realm Realm => OwnerRealm;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Accessors of the rewritten (woven) properties

        protected string GetStringValue(string propertyName) => (string)GetManagedValue(propertyName);

        protected void SetStringValue(string propertyName, string value) => SetManagedValue(propertyName, value);

        protected bool GetBooleanValue(string propertyName) => GetManagedValue(propertyName) is bool b && b;

        protected void SetBooleanValue(string propertyName, bool value) => SetManagedValue(propertyName, value);

        protected T GetRealmIntegerValue<T>(string propertyName) where T : struct
        {
            return GetManagedValue(propertyName) is T value ? value : default(T);
        }

        protected void SetRealmIntegerValue<T>(string propertyName, T value) where T : struct => SetManagedValue(propertyName, value);

        protected DateTimeOffset GetDateTimeOffsetValue(string propertyName)
        {
            return GetManagedValue(propertyName) is DateTimeOffset value ? value : default(DateTimeOffset);
        }

        protected void SetDateTimeOffsetValue(string propertyName, DateTimeOffset value) => SetManagedValue(propertyName, value);

        protected DateTimeOffset? GetNullableDateTimeOffsetValue(string propertyName) => (DateTimeOffset?)GetManagedValue(propertyName);

        protected void SetNullableDateTimeOffsetValue(string propertyName, DateTimeOffset? value) => SetManagedValue(propertyName, value);

        protected double? GetNullableDoubleValue(string propertyName) => (double?)GetManagedValue(propertyName);

        protected void SetNullableDoubleValue(string propertyName, double? value) => SetManagedValue(propertyName, value);

        protected T GetObjectValue<T>(string propertyName) where T : RealmObject
        {
            // A link to a removed object reads as null.
            var value = (T)GetManagedValue(propertyName);
            return value is not null && value.Removed ? null : value;
        }

        protected void SetObjectValue<T>(string propertyName, T value) where T : RealmObject
        {
            // Linking an unmanaged object adds it to this object's database.
            if (value is not null && !value.IsManaged && IsManaged)
            {
                OwnerRealm.Add(value);
            }
            SetManagedValue(propertyName, value);
        }

        protected IList<T> GetListValue<T>(string propertyName)
        {
            lock (managedValues)
            {
                if (!managedValues.TryGetValue(propertyName, out var list))
                {
                    list = new RealmList<T>(this);
                    managedValues[propertyName] = list;
                }
                return (IList<T>)list;
            }
        }

        private object GetManagedValue(string propertyName)
        {
            lock (managedValues)
            {
                return managedValues.TryGetValue(propertyName, out var value) ? value : null;
            }
        }

        private void SetManagedValue(string propertyName, object value)
        {
            lock (managedValues)
            {
                managedValues[propertyName] = value;
            }
            RaisePropertyChanged(propertyName);
        }

        #endregion
    }
}
