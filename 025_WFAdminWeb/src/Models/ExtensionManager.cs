using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Web;
using Microsoft.SharePoint.Administration;
using Resources;
using ZenteVex.WFDatabaseConfigurator;

namespace WFAdminWeb.Models
{
    /// <summary>
    /// Extends a web application with the workflow database: the database configurator creates or
    /// upgrades the database from the scripts in the DBScriptsPath folder and stores the connection
    /// on the farm.
    /// </summary>
    public static class ExtensionManager
    {
        public static HttpStatusCodeResult Extend(string url, bool isTrustedInstallation, string dbcUser, string dbcPwd,
                                                  string dbcDomain, bool isTrustedLogin, string dbUser, string dbPwd,
                                                  string dbDomain, string dbInstance, string dbName)
        {
            SPWebApplication oWebApp = SharePointClient.GetWebApplication(url);
            if (oWebApp == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, string.Format(Resource.WFAdminWeb_Models_SharepointClient_WebAppNotFound, url));
            }
            // The web application's id, as a string, is the key under which the connection string
            // is looked up and stored.
            string strWebAppGuid = oWebApp.Id.ToString();
            // A stored connection string means this web application is already extended, so the
            // database is never configured twice for it.
            if (!string.IsNullOrEmpty(RaltaFen.SQL.DBConnection.GetConnectionString(strWebAppGuid)))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, Resource.WFAdminWeb_Models_ExtensionManager_WorkflowAlreadyInstalled);
            }
            // Outside an ASP.NET host AppDomainAppPath is null, and the folder then resolves
            // against the working directory. Without the setting, the folder is "Config".
            string strScripts = Path.Combine(HttpRuntime.AppDomainAppPath ?? "", ConfigurationManager.AppSettings["DBScriptsPath"] ?? "Config");
            DatabaseConfigurator oConfigurator = new DatabaseConfigurator(strWebAppGuid, dbInstance, dbName, dbcUser, dbcPwd, dbcDomain, isTrustedInstallation);
            // The empty dictionary passes no extra values. A failure here surfaces as an
            // exception, not as a status code.
            oConfigurator.ConfigureDatabase(dbUser, dbPwd, dbDomain, strScripts, isTrustedLogin, true, new Dictionary<string, string>());
            return new HttpStatusCodeResult(HttpStatusCode.OK, Resource.WFAdminWeb_Models_ExtensionManager_WorkflowSuccessfullyInstalled);
        }
    }
}
