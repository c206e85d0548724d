/*
 * Schedules a form-monitor service entry for the current list item and can record the new entry's
 * id back on that item. OnWorkFlowEvent reads the process name, swim lane, owner and start date
 * from the workflow arguments. It packs them, together with the site, web, list and item identity,
 * into an XML document and inserts that as a service entry naming the executor type and the start
 * date. When the insert returns an id and a 'serviceidcolumn' argument is given, the id is written
 * into that column of the source item under elevated privileges.
 */
using System;
using System.Collections;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Thinktecture.Tools.Web.Services.DynamicProxy;
using ZenteVex.PluginHelper;
using System.Reflection;
using System.Resources;
using System.Web;
using ZenteVex.Service;
using System.Web.Services;
using ZenteVex.SVCore;

namespace ZenteVex.Plugin
{
    public class FormMonitorPlugin : PluginCommon, IWFPluginAction
    {
        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("AppDomain.BaseDirectory: '{0}'", AppDomain.CurrentDomain.BaseDirectory);

                logger.Debug("Site Url: " + relativeURL);
                logger.Debug("Host: " + hostName);
                logger.Debug("Web Guid: " + webId);
                logger.Debug("List Name: " + listName);
                logger.Debug("List Guid: " + listId);
                logger.Debug("Item Id: " + itemId);
            }

            // Arguments become a Hashtable in which missing names read as null. The start date
            // must be present and parseable, because DateTime.Parse throws on null or bad text
            // before anything is written.
            Hashtable htParams = ParseArguments(arguments, true);
            // The site and web ids come from the request's context web, so a current HTTP context
            // is required.
            SPWeb web = SPControl.GetContextWeb(HttpContext.Current);

            string processname = (string) htParams["processname"];
            string swimlane = (string)htParams["swimlane"];
            string owner = (string)htParams["owner"];
            string startdate = (string)htParams["startdate"];

            DateTime _startdate = DateTime.Parse(startdate);

            // The XML is written into a StringWriter, so the declaration it emits names utf-16.
            StringWriter sw = new StringWriter();
            XmlTextWriter tw = new XmlTextWriter(sw);

            tw.WriteStartDocument();
            tw.WriteStartElement("FormMonitorExecutor");
            tw.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            tw.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            tw.WriteElementString("SiteId", web.Site.ID.ToString());
            tw.WriteElementString("WebId", web.ID.ToString());
            // ReferenceId joins the list id and item id with ';'.
            tw.WriteElementString("ReferenceId", listId + ";" + itemId);
            tw.WriteElementString("ProcessName", processname);
            tw.WriteElementString("Owner", owner);
            tw.WriteElementString("SwimLane", swimlane);
            tw.WriteElementString("HostName", hostName);
            tw.WriteElementString("RelativeUrl", relativeURL);
            tw.WriteEndElement();
            tw.WriteEndDocument();
            tw.Close();

            string svArgs = sw.ToString();

            // Returns the id of the new entry; only a value above zero is treated as success.
            long theId = WFPluginUtil.InsertServiceEntry(
                _startdate, "formmonitor", svArgs, SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.FormMonitorExecutor", hostName + relativeURL);

            if (theId > 0)
            {
                logger.Info("FormMonitor database insertion was successful.");

                // The id is written back only when the column argument is present and non-empty.
                if (htParams["serviceidcolumn"] != null && ((string)htParams["serviceidcolumn"]).Length > 0)
                {
                    logger.Info("serviceidcolumn argument is NON-NULL.");
                    logger.Info("About to impersonate.");
                    // The write reopens the site from hostName + relativeURL inside the elevated
                    // delegate instead of reusing the context web, and sets AllowUnsafeUpdates
                    // before updating the item.
                    SPSecurity.CodeToRunElevated WorkOnSite = delegate()
                    {
                        using (SiteWebPair sitewebpair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
                        {
                            SPSite elevatedSite = sitewebpair.Site;
                            SPWeb elevatedWeb = sitewebpair.Web;
                            elevatedWeb.AllowUnsafeUpdates = true;
                            string columnName = StripBrackets((string)htParams["serviceidcolumn"]);

                            SPList list = elevatedWeb.Lists[listName];
                            SPListItem item = list.GetItemById(itemId);

                            item[columnName] = theId;

                            item.Update();
                        }
                    };
                    SVCoreUtility.RunWithElevatedPrivileges(WorkOnSite);
                }
            }
            else
            {
                // A failed insert is only logged, and the method still returns true.
                logger.Warn("The FormMonitor entry could not be inserted into the database.");
            }

            trace_logger.Exiting();
            return true;
        }

        /// <summary>
        /// The loggers are named after this class, with trace entries under the 'Trace.' prefix and
        /// timer entries under 'Timer.'.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
    }
}
