namespace ZenteVex.View
{
	/// <summary>
	/// Description of IAjaxChunkHandler.
	/// </summary>
	interface IAjaxChunkHandler
	{
		/// <summary>
		/// Handles one partial page request and returns its result.
		/// </summary>
		AjaxChunkHandlerResults Handle( IAjaxChunkHandlerContext theContext );
	}
}
