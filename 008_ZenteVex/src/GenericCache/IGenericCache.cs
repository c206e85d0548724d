/*
 * Internal cache lookup that returns an entry for a GenericCacheKey.
 */
using ZenteVex.SVCore;

namespace ZenteVex.GenericCache
{
	internal interface IGenericCache
	{
        IGenericCacheEntry GetEntry(GenericCacheKey theKey);
	}
}
