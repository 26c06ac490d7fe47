/*
 * Creates a realm-managed wrapper for a platform object: it adds a new instance, then initializes
 * it, and removes it again if Init throws so no half-initialized record remains.
 */
using System;
using System.Collections.Generic;
using Realms;

namespace Mobile4.PlatformWrappers
{
    internal static class WrappableFactory
    {
		public static T Create<T>(Realm realm, object platformObject) where T : RealmObject, Wrappable, new()
		{
			if (realm == null || platformObject == null)
			{
				throw new ArgumentException("Called WrappableFactory.Create with a null argument.");
			}

			var result = new T();
			// Added before Init, so Init runs on the managed object; a write transaction must be
			// open.
			realm.Add(result);
			try
			{
				result.Init(platformObject);
			}
			catch (Exception e)
			{
				realm.Remove(result);
				throw e;
			}
			return result;
		}
    }
}
