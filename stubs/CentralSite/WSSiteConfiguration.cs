// Stand-in for the Central site's configuration service (WSSiteConfiguration.asmx): the site's settings,
// read from the site's "Server Runner Configuration" list as the SharePoint client object model stand-in
// holds it (one item a product: ProductID 1001 transactions, 1003 queries, and SERVERRUNNERURL), and the
// users' default paths, items of its "User Defaults" list.
using System;
using System.Collections.Generic;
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
                DataTable table = null;
                foreach (ListItem item in WSServer.Items(ctx, lists[0]).Where(i => Convert.ToString(i["ProductID"]) == productId.ToString()))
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

        public const string DefaultsList = "User Defaults";

        static IEnumerable<ListItem> Defaults(ClientContext ctx, string userName, int productId)
        {
            return WSServer.Items(ctx, ctx.Web.Lists.GetByTitle(DefaultsList)).Where(i => string.Equals(Convert.ToString(i["UserName"]), userName, StringComparison.OrdinalIgnoreCase)
                && Convert.ToString(i["ProductId"]) == productId.ToString()).ToList();
        }

        /// <summary>The user's default path for each file type, with the document library that holds it.</summary>
        [WebMethod]
        public DataSet GetUserDefaults(string userName, string siteUrl, int productId)
        {
            var result = new DataSet("UserDefaults");
            DataTable table = result.Tables.Add("UserDefaultsInfo");
            foreach (string column in new[] { "Type", "Url", "ParentLibId", "ParentLibTitle" })
                table.Columns.Add(column);
            using (var ctx = new ClientContext(siteUrl))
            {
                ListCollection lists = ctx.Web.Lists;
                ctx.Load(lists, all => all.Where(list => list.BaseType == BaseType.DocumentLibrary));
                ctx.ExecuteQuery();
                foreach (ListItem item in Defaults(ctx, userName, productId))
                {
                    string url = Convert.ToString(item["Url"]);
                    string path = WSFiles.ServerRelative(url).TrimEnd('/');
                    List library = lists.FirstOrDefault(list => (path + "/").StartsWith(list.RootFolder.ServerRelativeUrl + "/", StringComparison.OrdinalIgnoreCase));
                    table.Rows.Add(item["Type"], url, library == null ? string.Empty : library.Id.ToString(), library == null ? string.Empty : library.Title);
                }
            }
            return result;
        }

        /// <summary>Replaces the user's default paths (FileType, Path rows) for the product.</summary>
        [WebMethod]
        public void SaveUserDefaults(string userName, string siteUrl, DataSet usersDefaultPaths, int productId)
        {
            using (var ctx = new ClientContext(siteUrl))
            {
                foreach (ListItem old in Defaults(ctx, userName, productId))
                    old.DeleteObject();
                List list = ctx.Web.Lists.GetByTitle(DefaultsList);
                foreach (DataRow row in usersDefaultPaths.Tables[0].Rows)
                {
                    ListItem item = list.AddItem(new ListItemCreationInformation());
                    item["UserName"] = userName;
                    item["ProductId"] = productId.ToString();
                    item["Type"] = Convert.ToString(row["FileType"]);
                    item["Url"] = Convert.ToString(row["Path"]);
                    item.Update();
                }
                ctx.ExecuteQuery();
            }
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
