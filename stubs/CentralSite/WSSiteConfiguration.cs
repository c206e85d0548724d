// Stand-in for the Central site's configuration service (WSSiteConfiguration.asmx): the site's settings,
// read from the site's "Server Runner Configuration" list as the SharePoint client object model stand-in
// holds it (one item a product: ProductID 1001 transactions, 1003 queries, and SERVERRUNNERURL).
using System;
using System.Data;
using System.Linq;
using System.Web.Services;
using Microsoft.SharePoint.Client;

namespace CentralSite
{
    [WebService(Namespace = "http://tempuri.org/")]
    public class WSSiteConfiguration : WebService
    {
        public const string ServerRunnerList = "Server Runner Configuration";

        /// <summary>The product's BrineRio server rows; no table when none is configured.</summary>
        static DataSet ServerRunnerConfiguration(string siteUrl, int productId)
        {
            var result = new DataSet("ServerRunnerConfiguration");
            using (var ctx = new ClientContext(siteUrl))
            {
                ListCollection lists = ctx.Web.Lists;
                ctx.Load(lists, all => all.Where(list => list.Title == ServerRunnerList));
                ctx.ExecuteQuery();
                if (lists.Count == 0)
                    return result;
                ListItemCollection items = lists[0].GetItems(CamlQuery.CreateAllItemsQuery());
                ctx.Load(items);
                ctx.ExecuteQuery();
                DataTable table = null;
                foreach (ListItem item in items.Where(i => Convert.ToString(i["ProductID"]) == productId.ToString()))
                {
                    if (table == null)
                    {
                        table = result.Tables.Add("ServerRunner");
                        table.Columns.Add("SERVERRUNNERURL");
                    }
                    table.Rows.Add(Convert.ToString(item["SERVERRUNNERURL"]));
                }
            }
            return result;
        }

        [WebMethod]
        public DataSet GetServerRunnerConfiguration(string siteUrl)
        {
            return ServerRunnerConfiguration(siteUrl, 1001);
        }

        [WebMethod]
        public DataSet GetServerRunnerConfigurationForQuery(string siteUrl)
        {
            return ServerRunnerConfiguration(siteUrl, 1003);
        }
    }
}
