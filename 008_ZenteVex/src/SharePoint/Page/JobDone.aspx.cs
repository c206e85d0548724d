/*
 * Marks an external event as completed. Page_Load sets CompletedDate to the current local time on
 * SVExternalEvent rows whose ExternalID equals apid and whose ServiceID equals wfid, using the
 * workflow context's database connection.
 */
namespace ZenteVex.SharePoint.Page
{
	using System;
	using System.Reflection;

	using System.Web;
	using System.Web.SessionState;

	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Administration;
	using Microsoft.SharePoint.WebControls;

	using ZenteVex.Core;
	using ZenteVex.Model;
	using ZenteVex.SharePoint.Impl;
	using ZenteVex.View;
	using ZenteVex.WorkFlow;

	using System.Data.SqlClient;

    using ZenteVex.SVCore;

	public class JobDone : WorkflowPageBase
	{
        static private SVLogger logger = SVLogManager.GetLogger(
            MethodBase.GetCurrentMethod().DeclaringType.ToString()
            );
        static private SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        static private SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		private void Page_Load(object sender, System.EventArgs ev)
		{
			int eid = 0;
			long wfid = 0;
			try
			{
				// A non-numeric apid or wfid is ignored and leaves 0. A missing one also converts
				// to 0, so the update then matches ID 0.
				eid = Convert.ToInt32(Request["apid"]);
			}
			catch
			{
			}
			try
			{
				wfid = Convert.ToInt64(Request["wfid"]);
			}
			catch
			{
			}
			string blobEntryIdStr = Request["BlobEntryId"];

			// BlobEntryId is parsed outside a try, so non-numeric text here throws out of
			// Page_Load.
			long blobEntryId = Convert.ToInt64(blobEntryIdStr);
			SPWeb web = SPControl.GetContextWeb(Context);
			SVConfigurationContext context = new SVConfigurationContext(web.Url);
            using (ContextWrapper ctxw = SVUtility.GetContextWrapper(context))
            {
                WFContext ctx = ctxw.GetContext();

                string sql = "UPDATE SVExternalEvent SET";
                sql += " CompletedDate=@CompletedDate";
                sql += " WHERE ExternalID=@ExternalID";
                sql += " AND ServiceID=@ServiceID";
                // The values are passed as SQL parameters rather than written into the command
                // text.
                SqlCommand cmd = new SqlCommand(sql, ctx.getConn());
                cmd.Parameters.AddWithValue("@CompletedDate", DateTime.Now);
                cmd.Parameters.AddWithValue("@ExternalID", eid);
                cmd.Parameters.AddWithValue("@ServiceID", wfid);
                SqlDataReader reader = cmd.ExecuteReader();
                reader.Close();
            }
		}
	}
}
