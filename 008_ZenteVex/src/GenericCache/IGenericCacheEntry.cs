/*
 * Cache entry with a settable string value and a validity check; it is IDisposable, so callers
 * dispose it.
 */
using System;

namespace ZenteVex.GenericCache
{
	internal interface IGenericCacheEntry : IDisposable
	{
		// Properties
        string Value
		{
			// Methods
			get ;
			set ;
		}
		

		// Methods
        bool IsValid();
	}
}
