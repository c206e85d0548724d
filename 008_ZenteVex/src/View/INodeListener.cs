namespace ZenteVex.View
{
	/// <summary>
	/// Summary description for INodeListener.
	/// </summary>
	public interface INodeListener
	{
		/// <summary>
		/// Called when a node finishes building.
		/// </summary>
		void Initialized( string theReferenceId, INode theNode, long theTicks );
	}
}
