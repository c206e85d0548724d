/*
 * Serves one step of an AJAX exchange whose handler object lives serialized in a blob cache.
 * Page_Load loads the entry named by BlobEntryId, deserializes the handler, lets it handle the
 * request and writes its output to the response. The handler's directive then decides whether its
 * updated state is serialized back into the entry for the next request or the entry is deleted.
 */
namespace ZenteVex.SharePoint.Page
{
	using System;
	using System.Reflection;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;

	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Administration;
	using Microsoft.SharePoint.WebControls;

	using ZenteVex.Core;
	using ZenteVex.Model;
	using ZenteVex.SharePoint.Impl;
	using ZenteVex.View;
	using ZenteVex.WorkFlow;

    using ZenteVex.SVCore;

	public class GetAjaxChunkPage : WorkflowPageBase
	{
        static private SVLogger logger = SVLogManager.GetLogger(
            MethodBase.GetCurrentMethod().DeclaringType.ToString()
            );
        static private SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        static private SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private void Page_Load(object sender, System.EventArgs ev)
		{
			string blobEntryIdStr = Request["BlobEntryId"];
			// Convert.ToInt64 returns 0 for a missing value and throws for non-numeric text.
			long blobEntryId = Convert.ToInt64(blobEntryIdStr);
			SPWeb web = SPControl.GetContextWeb(Context);
			SVConfigurationContext context = new SVConfigurationContext(web.Url);
            using (ContextWrapper ctxw = SVUtility.GetContextWrapper(context))
            {
                WFContext ctx = ctxw.GetContext();
                BlobCacheEntry cacheEntry = BlobCacheManager.GetInstance().GetEntry(ctx, blobEntryId);
                IAjaxChunkHandler ajaxChunkHandler = (IAjaxChunkHandler)SVCoreUtility.Deserialize(cacheEntry.Entry);
                AjaxChunkHandlerContextSPImpl ajaxChunkHandlerContext = new AjaxChunkHandlerContextSPImpl(web, blobEntryIdStr);
                AjaxChunkHandlerResults results = ajaxChunkHandler.Handle(ajaxChunkHandlerContext);
                Response.Output.Write(results.Output);
                // SaveState keeps the handler, including any changes Handle made, and stamps the
                // entry with a UTC modification time. Any other directive ends the exchange by
                // deleting the entry.
                if (results.Directive == DirectiveType.SaveState)
                {
                    byte[] entry = SVCoreUtility.Serialize(ajaxChunkHandler);
                    cacheEntry.Entry = entry;
                    cacheEntry.ModifiedDate = DateTime.UtcNow;
                    BlobCacheManager.GetInstance().UpdateEntry(ctx, cacheEntry);
                }
                else
                {
                    BlobCacheManager.GetInstance().DeleteEntry(ctx, cacheEntry);
                }
            }
		}

		#region Web Form Designer generated code
		/// <summary>
		/// Page_Load is attached to the Load event here, during initialization, so it runs when the
		/// page loads.
		/// </summary>
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
