namespace ZenteVex.View
{
	/// <summary>
	/// Description of IAjaxChunkHandlerContext.
	/// </summary>
	public interface IAjaxChunkHandlerContext
	{
		/// <summary>
		/// Request details needed by a chunk handler.
		/// </summary>
		string GetCurrentUserLoginName();
		string GetCurrentUserName();
		string GetUrl();
		string BlobEntryId();
	}
}
