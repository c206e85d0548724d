/*
 * Queues deletion of a SharePoint site by writing a DeleteSharePointSiteExecutor document and
 * passing it to WFPluginUtil.InsertServiceEntry under "deletesharepointsite", so nothing is
 * deleted here. OnWorkFlowEvent() reads the url argument first. Then, under elevated privileges,
 * it opens the site and web at hostName + relativeURL only to record their IDs alongside the
 * current process, list and item context.
 */
using System;
using ZenteVex;
using ZenteVex.PluginHelper;
using ZenteVex.SVCore;
using System.Collections;
using System.Xml;
using Microsoft.SharePoint;
using System.Resources;
using System.Reflection;
using System.Threading;
using System.Web.Services;
using System.IO;

namespace ZenteVex.Plugin
{
    public class DeleteSharePointSitePlugin : PluginCommon, IWFPluginAction
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// This overload does nothing and returns true; the parameterless overload does the work.
        /// </summary>
        public override bool OnWorkFlowEvent(string theXml)
        {
            return true;
        }

        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();
            Hashtable theArguments = ParseArguments(arguments, true);

            // This is the target of the deletion and can differ from hostName + relativeURL, which
            // identifies the workflow's own site. A missing url argument gives null here, which
            // the writer emits as an empty Url element.
            string theUrl = (string)theArguments["url"];

            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
                {
                    SPSite theSite = theSiteWebPair.Site;
                    SPWeb theWeb = theSiteWebPair.Web;
                    // The entry time is taken inside the elevated block, after the site and web
                    // have been opened.
                    DateTime theTime = DateTime.Now;

                    StringWriter theStringWriter = new StringWriter();
                    XmlTextWriter theWriter = new XmlTextWriter(theStringWriter);
                    theWriter.WriteStartDocument();
                    theWriter.WriteStartElement("DeleteSharePointSiteExecutor");
                    theWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                    theWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                    theWriter.WriteElementString("Url", theUrl);
                    theWriter.WriteElementString("Tag", internalTag.ToString());
                    theWriter.WriteElementString("ProcessId", processId.ToString());
                    // Each ID is written under two element names with identical values: SiteGuid
                    // and SiteId, WebGuid and WebId, and ListId and ListGuid. Any change to one
                    // should be kept in step with its twin.
                    theWriter.WriteElementString("SiteGuid", theSite.ID.ToString());
                    theWriter.WriteElementString("SiteId", theSite.ID.ToString());
                    theWriter.WriteElementString("WebGuid", theWeb.ID.ToString());
                    theWriter.WriteElementString("WebId", theWeb.ID.ToString());
                    theWriter.WriteElementString("ListId", listId);
                    theWriter.WriteElementString("ListGuid", listId.ToString());
                    theWriter.WriteElementString("ItemId", itemId.ToString());
                    theWriter.WriteElementString("HostName", hostName.ToString());
                    theWriter.WriteElementString("RelativeUrl", relativeURL.ToString());

                    // WriteEndDocument also closes the open root element before Close flushes the
                    // writer.
                    theWriter.WriteEndDocument();
                    theWriter.Close();
                    string theXml = theStringWriter.ToString();

                    // The last argument ties the entry to the workflow's own site, not to the site
                    // named by url.
                    WFPluginUtil.InsertServiceEntry(theTime, "deletesharepointsite", theXml, SVCoreUtility.ZenteVexAssemblyName,
                        "ZenteVex.Service.DeleteSharePointSiteExecutor", hostName + relativeURL);
                }
            });

            trace_logger.Exiting();
            return true;
        }
    }
}
