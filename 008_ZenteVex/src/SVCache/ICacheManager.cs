namespace ZenteVex.SVCache
{
	using ZenteVex.WorkFlow;

	/// <summary>
	/// Summary description for ICacheManager.
	/// </summary>
	public interface ICacheManager
	{
		/// <summary>
		/// Returns the node cache scoped to one list, login and web URL.
		/// </summary>
		INodeCache GetNodeCache(
			WFContext theContext,
			string theListGuid, 
			string theLoginName,
			string theWebUrl);
	}
}
