namespace ZenteVex.SVCache
{
	using StructureMap;
	using ZenteVex.WorkFlow;

	/// <summary>
	/// Hands out node caches kept in the database (see NodeCacheDatabaseImpl).
	/// </summary>
	[Pluggable("ZenteVex.SVCache.CacheManagerDatabaseImpl", "")]
	public class CacheManagerDatabaseImpl : ICacheManager
	{
		public INodeCache GetNodeCache(WFContext theContext, string theListGuid, string theLoginName, string theWebUrl)
		{
			return new NodeCacheDatabaseImpl(theContext, theListGuid, theLoginName, theWebUrl);
		}
	}
}
