// Stand-in for the Central site's SAP server service (WSServer.asmx): the SAP servers configured on the site,
// kept as items of the site's "SAP Servers" list as the SharePoint client object model stand-in holds it.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Services;
using Microsoft.SharePoint.Client;

namespace CentralSite
{
    [WebService(Namespace = "http://tempuri.org/")]
    public class WSServer : WebService
    {
        public const string ServerList = "SAP Servers";

        static List ServersList(ClientContext ctx)
        {
            return ctx.Web.Lists.GetByTitle(ServerList);
        }

        static ListItemCollection Servers(ClientContext ctx)
        {
            return Items(ctx, ServersList(ctx));
        }

        /// <summary>All items of the list, loaded.</summary>
        internal static ListItemCollection Items(ClientContext ctx, List list)
        {
            ListItemCollection items = list.GetItems(CamlQuery.CreateAllItemsQuery());
            ctx.Load(items);
            ctx.ExecuteQuery();
            return items;
        }

        /// <summary>Adds each row as a server; its columns become the server's values.</summary>
        [WebMethod]
        public bool AddSAPServer(string siteUrl, DataTable servers)
        {
            using (var ctx = new ClientContext(siteUrl))
            {
                List list = ServersList(ctx);
                foreach (DataRow row in servers.Rows)
                {
                    ListItem item = list.AddItem(new ListItemCreationInformation());
                    foreach (DataColumn column in servers.Columns)
                    {
                        if (column.ColumnName != "SapServerConfigurationId")
                            item[column.ColumnName] = Convert.ToString(row[column]);
                    }
                    item.Update();
                }
                ctx.ExecuteQuery();
            }
            return true;
        }

        /// <summary>All servers, one row each, with the item id as ID.</summary>
        [WebMethod]
        public DataSet GetSapServers(string siteUrl)
        {
            var result = new DataSet("SapServers");
            DataTable table = result.Tables.Add("SapServer");
            table.Columns.Add("ID");
            using (var ctx = new ClientContext(siteUrl))
            {
                foreach (ListItem item in Servers(ctx))
                {
                    DataRow row = table.NewRow();
                    foreach (KeyValuePair<string, object> value in item.FieldValues)
                    {
                        if (!table.Columns.Contains(value.Key)) table.Columns.Add(value.Key);
                        row[value.Key] = Convert.ToString(value.Value);
                    }
                    table.Rows.Add(row);
                }
            }
            return result;
        }

        [WebMethod]
        public bool DeleteSAPServer(int sapServerConfigId)
        {
            using (var ctx = new ClientContext(WSLicense.SiteUrl(Context.Request)))
            {
                ListItem server = Servers(ctx).FirstOrDefault(item => item.Id == sapServerConfigId);
                if (server == null) return false;
                server.DeleteObject();
                ctx.ExecuteQuery();
            }
            return true;
        }

        /// <summary>Whether the system and client are configured, and the server's type.</summary>
        [WebMethod]
        public DataSet CheckServerType(string siteUrl, string sapSystemId, string client)
        {
            var result = new DataSet("ServerType");
            DataTable table = result.Tables.Add("ServerType");
            table.Columns.Add("IsServerExist");
            table.Columns.Add("SapServerType");
            using (var ctx = new ClientContext(siteUrl))
            {
                ListItem server = Servers(ctx).FirstOrDefault(item =>
                    string.Equals(Convert.ToString(item["SystemId"]), sapSystemId, StringComparison.OrdinalIgnoreCase)
                    && Convert.ToString(item["Client"]) == client);
                table.Rows.Add(server != null, server == null ? string.Empty : Convert.ToString(server["SapServerType"]));
            }
            return result;
        }
    }
}
