// Stand-in for the Central site's run log service (WSLogging.asmx): transaction run log rows kept as items
// of the site's "Run Logs" list as the SharePoint client object model stand-in holds it. Products 1001 and
// 1002 share one log.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Services;
using Microsoft.SharePoint.Client;

namespace CentralSite
{
    [WebService(Namespace = "http://tempuri.org/")]
    public class WSLogging : WebService
    {
        public const string LogList = "Run Logs";
        const string Product = "ProductId", User = "UserName", Table = "LogTable";

        static string LogOf(int productId)
        {
            return (productId == 1002 ? 1001 : productId == 1004 ? 1003 : productId).ToString();
        }

        static void Write(string siteUrl, DataSet logValues, int productId, string userName)
        {
            using (var ctx = new ClientContext(siteUrl))
            {
                List list = ctx.Web.Lists.GetByTitle(LogList);
                foreach (DataTable table in logValues.Tables)
                {
                    foreach (DataRow row in table.Rows)
                    {
                        ListItem item = list.AddItem(new ListItemCreationInformation());
                        foreach (DataColumn column in table.Columns)
                            item[column.ColumnName] = Convert.ToString(row[column]);
                        item[Product] = LogOf(productId);
                        item[User] = userName;
                        item[Table] = table.TableName;
                        item.Update();
                    }
                }
                ctx.ExecuteQuery();
            }
        }

        [WebMethod]
        public void WriteLogList(DataSet logValues)
        {
            Write(WSLicense.SiteUrl(Context.Request), logValues, 1001, string.Empty);
        }

        /// <summary>Writes the rows to the product's log; answers [written].</summary>
        [WebMethod]
        public object[] WriteLogList_101(DataSet logValues, string siteUrl, int productId, string userName)
        {
            Write(siteUrl, logValues, productId, userName);
            return new object[] { true };
        }

        /// <summary>The user's rows of the product's log, one table per log table written.</summary>
        [WebMethod]
        public DataSet ReadLogList(string siteUrl, string userName, int productId)
        {
            var result = new DataSet("RunLog");
            using (var ctx = new ClientContext(siteUrl))
            {
                foreach (ListItem item in WSServer.Items(ctx, ctx.Web.Lists.GetByTitle(LogList)).Where(i => Convert.ToString(i[Product]) == LogOf(productId)
                    && string.Equals(Convert.ToString(i[User]), userName, StringComparison.OrdinalIgnoreCase)))
                {
                    string name = Convert.ToString(item[Table]);
                    DataTable table = result.Tables.Contains(name) ? result.Tables[name] : result.Tables.Add(name);
                    DataRow row = table.NewRow();
                    foreach (KeyValuePair<string, object> value in item.FieldValues.Where(v => v.Key != "ID" && v.Key != Product && v.Key != User && v.Key != Table))
                    {
                        if (!table.Columns.Contains(value.Key)) table.Columns.Add(value.Key);
                        row[value.Key] = value.Value;
                    }
                    table.Rows.Add(row);
                }
            }
            return result;
        }
    }
}
