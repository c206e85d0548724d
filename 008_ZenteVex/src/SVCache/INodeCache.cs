/*
 * Keeps INode objects per reference id together with a tick value and returns them by reference
 * id. Entries can be deleted or invalidated, in some calls within a WFContext.
 */
namespace ZenteVex.SVCache
{
	using WorkFlow;
	using ZenteVex.View;
	
	/// <summary>
	/// Summary description for INodeCache.
	/// </summary>
	public interface INodeCache
	{
		void AddNode(string theReferenceId, INode theNode, long theTicks);
		INode GetNode(string theReferenceId);
		void DeleteNodes(string theReferenceId);
		void DeleteNodes(WFContext theContext, string theReferenceId);
		void Invalidate( WFContext theContext, string theReferenceId );
	}
}
