/*
 * Gives upload chunk handling the current user's login name, display name and web URL from the
 * SPWeb passed in, plus a fixed blob entry id; user details are read from the web on each call.
 */
using Microsoft.SharePoint;
using ZenteVex.View;

namespace ZenteVex.View
{
	/// <summary>
	/// Summary description for AjaxChunkHandlerContextSPImpl.
	/// </summary>
	public class AjaxChunkHandlerContextSPImpl : IAjaxChunkHandlerContext
	{
		private SPWeb web;
		private string blobEntryId;

		public AjaxChunkHandlerContextSPImpl(SPWeb theWeb, string theBlobEntryId)
		{
			web = theWeb;
			blobEntryId = theBlobEntryId;
		}

		public string GetCurrentUserLoginName()
		{
			return web.CurrentUser.LoginName;
		}

		public string GetCurrentUserName()
		{
			return web.CurrentUser.Name;
		}

		public string GetUrl()
		{
			return web.Url;
		}

		public string BlobEntryId()
		{
			return blobEntryId;
		}
	}
}
