using System;
using System.Collections;

namespace ZenteVex.SVCache
{
	/// <summary>
	/// One process-wide cache of objects, each kept for the time span it was added with
	/// (see ObjectCacheManagerEntry). A lookup of an expired entry drops it and finds nothing.
	/// </summary>
	public class ObjectCacheManager
	{
		private static ObjectCacheManager instance = new ObjectCacheManager();

		private Hashtable entries = Hashtable.Synchronized(new Hashtable());

		private ObjectCacheManager()
		{
		}

		public static ObjectCacheManager GetInstance()
		{
			return instance;
		}

		public object GetObject(string theKey)
		{
			ObjectCacheManagerEntry entry = (ObjectCacheManagerEntry)entries[theKey];
			if (entry == null)
			{
				return null;
			}
			if (!entry.IsValid())
			{
				entries.Remove(theKey);
				return null;
			}
			return entry.Value;
		}

		public void AddObject(string theKey, object theValue, TimeSpan theTimeSpan)
		{
			entries[theKey] = new ObjectCacheManagerEntry(theTimeSpan, theValue);
		}
	}
}
