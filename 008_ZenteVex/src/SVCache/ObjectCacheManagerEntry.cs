/*
 * Holds a cached value with sliding expiry: it stays valid until its time span has passed since
 * creation or since the last UpdateLastGoodTime call, that instant included.
 */
using System;

namespace ZenteVex.SVCache
{
	class ObjectCacheManagerEntry
	{
		private TimeSpan timeSpan;
		private DateTime lastGoodTime;
		private object value;

		internal ObjectCacheManagerEntry(TimeSpan theTimeSpan, object theValue)
		{
			timeSpan = theTimeSpan;
			lastGoodTime = DateTime.Now.Add(theTimeSpan);
			value = theValue;
		}

		internal bool IsValid()
		{
			return lastGoodTime >= DateTime.Now;
		}

		internal Object Value
		{
			get
			{
				return value;
			}
		}

		internal void UpdateLastGoodTime()
		{
			lastGoodTime = DateTime.Now.Add(timeSpan);
		}
	}
}
