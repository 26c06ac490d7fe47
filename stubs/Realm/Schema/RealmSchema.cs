// Stands in for the schema registry of the object database, part of a small working replacement of
// the object database: the registered classes are the first place the store looks up a class name
// read back from its file.
using System;
using System.Collections.Generic;

namespace Realms.Schema
{
    public static class RealmSchema
    {
        private static readonly List<Type> defaultTypes = new List<Type>();

        public static void AddDefaultTypes(IEnumerable<Type> types)
        {
            lock (defaultTypes)
            {
                foreach (var type in types)
                {
                    if (!defaultTypes.Contains(type))
                    {
                        defaultTypes.Add(type);
                    }
                }
            }
        }

        internal static Type FindDefaultType(string className)
        {
            lock (defaultTypes)
            {
                return defaultTypes.Find(t => t.Name == className);
            }
        }
    }
}
