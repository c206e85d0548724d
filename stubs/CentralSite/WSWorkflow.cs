// Stand-in for the Central site's workflow service (WSWorkflow.asmx): an item's workflows and tasks, read from
// the site's web as the SharePoint client object model stand-in holds it. That web runs no workflows, so an
// item may have one started (its start query string) and has no history and no tasks.
using System.Data;
using System.Web.Services;
using Microsoft.SharePoint.Client;

namespace CentralSite
{
    [WebService(Namespace = "http://tempuri.org/")]
    public class WSWorkflow : WebService
    {
        /// <summary>The file's workflow (table WorkFlow: WorkFlowStart, WorkFlowHistory) and its tasks (table Tasks).</summary>
        [WebMethod]
        public DataSet GetItemWorkFLowAndTask(string siteUrl, string fileUrl, string documentLibraryPath, string userName)
        {
            var result = new DataSet("ItemWorkflow");
            DataTable workflow = result.Tables.Add("WorkFlow");
            workflow.Columns.Add("WorkFlowStart");
            workflow.Columns.Add("WorkFlowHistory");
            result.Tables.Add("Tasks");
            using (var ctx = new ClientContext(siteUrl))
            {
                File file = ctx.Web.GetFileByServerRelativeUrl(WSFiles.ServerRelative(fileUrl));
                ctx.Load(file);
                ctx.ExecuteQuery();
                if (file.Exists)
                {
                    ListItem item = file.ListItemAllFields;
                    workflow.Rows.Add("List=" + item.ParentList.Id.ToString("B") + "&ID=" + item.Id, string.Empty);
                }
            }
            return result;
        }
    }
}
