/*
 * Internal factory that returns the cache for a configuration context.
 */
using ZenteVex.SVCore;

namespace ZenteVex.GenericCache
{
	internal interface IGenericCacheFactory
	{
		// Methods
		IGenericCache GetCache(SVConfigurationContext theConfigurationContext);
	}
}
