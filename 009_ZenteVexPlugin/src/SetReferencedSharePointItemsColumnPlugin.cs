/*
 * Reads the current list item's stored form XML and writes one fixed value into a named column of
 * every item that form references, possibly in other sites and webs. The whole run happens under
 * elevated privileges. XPath arguments select parallel node sets of site, web, list and item
 * GUIDs, matched up by position. These are copied into four parallel lists first. Each referenced
 * item is then opened, updated and its site/web pair disposed in turn.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Xml;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using ZenteVex.SVCore;
using ZenteVex.PluginHelper;

namespace ZenteVex.Plugin
{
    /// <summary>
    /// Workflow action whose site, web, list and item context and raw arguments come from
    /// PluginCommon fields.
    /// </summary>
    public class SetReferencedSharePointItemsColumnPlugin : PluginCommon, IWFPluginAction
    {
        /// <summary>
        /// The trace logger records method entry and exit, while this logger carries the debug
        /// dumps.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.Plugin.DalsaLin", System.Reflection.Assembly.GetExecutingAssembly());

		/// <summary>
		/// Returns true when the run completes; there is no path that returns false.
		/// </summary>
		public bool OnWorkFlowEvent()
		{
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site Url: " + this.relativeURL);
                logger.Debug("Host: " + this.hostName);
                logger.Debug("Web Guid: " + this.webId);
                logger.Debug("List Name: " + this.listName);
                logger.Debug("List Guid: " + this.listId);
                logger.Debug("Item Id: " + this.itemId);
            }
            
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {

                // The current site and web are opened from host plus relative URL and disposed
                // when the using block ends. They serve both to find the triggering item and as
                // fallback IDs for references lacking a site or web GUID.
                using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
                {
                    SPSite theSite = theSiteWebPair.Site;
                    SPWeb theWeb = theSiteWebPair.Web;

                    // Define the array lists to hold the queried field values
                    ArrayList siteGuidList = new ArrayList();
                    ArrayList webGuidList = new ArrayList();
                    ArrayList listGuidList = new ArrayList();
                    ArrayList itemGuidList = new ArrayList();
                    // itemGuidList will define the number of elements expected

                    // Get the 'this' object
                    SPList thisList = theWeb.Lists[this.listName];
                    // The triggering item is found by its integer ID, unlike the referenced items,
                    // which are found by unique GUID.
                    SPListItem currentItem = thisList.GetItemById(this.itemId);

                    // Parse the argument on the workflow action
                    WFParms parm = new WFParms();
                    // The action's argument string is parsed into named parameters.
                    parm.parse(arguments, true);
                    parm.getKeys();

                    /// get the field values
                    String siteGuidXPath = parm.getParm("siteguidxpath");
                    String webGuidXPath = parm.getParm("webguidxpath");
                    String listGuidXPath = parm.getParm("listguidxpath");
                    String itemGuidXPath = parm.getParm("itemguidxpath");
                    // The column and value parameters are used later exactly as given, as a field
                    // name and a literal value, not evaluated against the form.
                    String columnXPath = parm.getParm("column");
                    String valueXPath = parm.getParm("value");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Site Guid Field: {0}", siteGuidXPath);
                        logger.Debug("Web Guid Field: {0}", webGuidXPath);
                        logger.Debug("List Guid Field: {0}", listGuidXPath);
                        logger.Debug("Item Guid Field: {0}", itemGuidXPath);
                        logger.Debug("Columm: {0}", columnXPath);
                        logger.Debug("Value: {0}", valueXPath);
                    }

                    // get the form xml
                    String form = (String)currentItem["FormXml"];
                    XmlDocument doc = new XmlDocument();
                    // LoadXml throws if FormXml is empty, null or not well-formed, so no
                    // references are processed in that case.
                    doc.LoadXml(form);
                    XmlNamespaceManager manager = this.LoadXmlNamespace(doc);

                    /// Read in the referenced guids. This must be done because the InfoPath XML column
                    /// is not within the CAML query so it can't be asked for directly.

                    // Find the site and web guid data
                    XmlNodeList sites = null;
                    // Site and web XPaths are optional; a null or empty expression leaves the node
                    // list null so every entry falls back to the current site or web.
                    if (siteGuidXPath != null && siteGuidXPath.Length > 0)
                    {
                        sites = doc.SelectNodes(siteGuidXPath, manager);
                    }
                    XmlNodeList webs = null;
                    if (webGuidXPath != null && webGuidXPath.Length > 0)
                    {
                        webs = doc.SelectNodes(webGuidXPath, manager);
                    }

                    // list and item guid data must exist
                    XmlNodeList lists = doc.SelectNodes(listGuidXPath, manager);
                    // The item node count alone decides how many references are processed.
                    XmlNodeList items = doc.SelectNodes(itemGuidXPath, manager);

                    // I don't know the type of the field (string) so rely on item count
                    for (int i = 0; i < items.Count; i++)
                    {
                        // Fallback is decided per entry. For example, with 3 item nodes and 1 site
                        // node, entry 0 uses that node's text while entries 1 and 2 use the
                        // current site's ID.
                        bool foundSite = false;
                        // Get the site id data
                        if (sites != null && i < sites.Count && !string.IsNullOrEmpty(sites[i].InnerText))
                        {
                            siteGuidList.Add(sites[i].InnerText);
                            foundSite = true;
                        }

                        if (!foundSite)
                        {
                            siteGuidList.Add(theSite.ID.ToString());
                        }

                        // Get the web id data
                        bool foundWeb = false;
                        if (webs != null && i < webs.Count && !string.IsNullOrEmpty(webs[i].InnerText))
                        {
                            webGuidList.Add(webs[i].InnerText);
                            foundWeb = true;
                        }

                        if (!foundWeb)
                        {
                            webGuidList.Add(theWeb.ID.ToString());
                        }

                        // List and item GUIDs are taken at the same index, which keeps the four
                        // lists aligned.
                        listGuidList.Add(lists[i].InnerText);
                        itemGuidList.Add(items[i].InnerText);
                    }

                    // Now that we have the guids of the sites/lists/items,
                    // iterate through them performing the action.
                    int count = itemGuidList.Count;
                    // All four lists hold exactly one entry per item node, so a single index
                    // addresses one complete reference.
                    for (int i = 0; i < count; i++)
                    {
                        // Retrieve the destination webState
                        SiteWebPair destinationSiteWebPair = SVCoreUtility.GetSiteWebPair(new Guid((string)siteGuidList[i]), new Guid((string)webGuidList[i]));
                        try
                        {
                            SPSite destinationSite = destinationSiteWebPair.Site;
                            SPWeb destinationWeb = destinationSiteWebPair.Web;
                            // AllowUnsafeUpdates lets item.Update proceed without the request's
                            // security validation, which an elevated cross-site update may lack.
                            destinationSite.AllowUnsafeUpdates = true;
                            destinationWeb.AllowUnsafeUpdates = true;

                            // Retrieve the destination List
                            SPList destinationList = destinationWeb.Lists[new Guid((string)listGuidList[i])];

                            // Retrieve the SPListItem from the list
                            SPListItem item = destinationList.GetItemByUniqueId(new Guid((string)itemGuidList[i]));

                            // Set the value in the specified column.
                            item[columnXPath] = valueXPath;
                            // Each item is committed on its own, so an exception on a later entry
                            // leaves earlier updates in place.
                            item.Update();
                        }
                        finally
                        {
                            // The pair is disposed even when the list lookup or update throws.
                            if (destinationSiteWebPair != null) { destinationSiteWebPair.Dispose(); }
                        }
                    }
                }
            });
            
            // Reached only when no exception escaped the elevated block.
            trace_logger.Exiting();
            return true;
        }
    }
}
