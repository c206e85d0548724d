/*
 * Fetches workflow database statistics for one web application: the data size of each table with
 * its category, and counts of inactive processes and obsolete solutions. Each method resolves the
 * web application from a URL, builds a WFServerConfiguration keyed by its Id and hands the query
 * to it.
 */
using System;
using System.Reflection;
using System.Web.Mvc;
using System.Data;
using ZenteVex.SVConfig;
using ZenteVex.SVCore;
using RaltaFen.DataAccessLayer;

namespace WFAdminWeb.Models
{
    public class DatabaseUsage
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Same name with a "Trace." prefix; each method writes entry and exit through this logger.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        public DataTable GetDataUsageforTables(String webappUrl)
        {
            trace_logger.Entering();
            DataTable returnObj = null;
            var webApp = SharePointClient.GetWebApplication(webappUrl);
           
            // An unknown URL skips the query, so callers get null and must handle it.
            if (webApp != null)
            {
                
                WFServerConfiguration configuration = new WFServerConfiguration(webApp.Id.ToString());
                logger.Info("About to retrieve the  Data size for each WF DB tables with the category from DB.");
                returnObj = configuration.GetDataUsageforTables();
            }
            trace_logger.Exiting();
            return returnObj;
        }

        public DataSet GetInactiveAndObsoleteSolutionsCount(String webappUrl)
        {
            trace_logger.Entering();
            DataSet returnObj = null;
            var webApp = SharePointClient.GetWebApplication(webappUrl);

            if (webApp != null)
            {

                WFServerConfiguration configuration = new WFServerConfiguration(webApp.Id.ToString());
                logger.Info("About to retrieve the  Count of Inactive processes and Obsolete Solution from DB.");
                // As above, null comes back when no web application matches the URL.
                returnObj = configuration.GetInactiveAndObsoleteSolutionsCount();
            }
            trace_logger.Exiting();
            return returnObj;
        }

    }
}
