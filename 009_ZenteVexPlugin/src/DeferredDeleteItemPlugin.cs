/*
 * Prepares a delete to be carried out later. It reads the site, list, itemid and query arguments,
 * checks that the item id is an integer, and inside an elevated block turns the query into CAML
 * with GetCAML for the named list. It then writes a DeleteItemExecutor XML document with the
 * target names, the resolved site and web ids, the workflow's own list id and item id and the
 * CAML, and passes it to WFPluginUtil.InsertServiceEntry under the "deleteitem" kind. The overload
 * that takes an XML string returns true without doing anything.
 */
using ZenteVex.Service;
using ZenteVex.SVCore;
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;
using System.Web;
using ZenteVex.PluginHelper;
using System.Resources;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;


namespace ZenteVex.Plugin
{
    public class DeferredDeleteItemPlugin : PluginCommon, IWFPluginAction
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        
        /// <summary>
        /// This override does no work and reports success; the parameterless overload below does
        /// the work.
        /// </summary>
        public override bool OnWorkFlowEvent(string theXml)
        {
            return true;
        }

        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();
            Hashtable args = ParseArguments(arguments, true);

            String theSiteUrl = SafeToString((string)args["site"]);
            String theListName = SafeToString((string)args["list"]);
            String theItemIdString = SafeToString((string)args["itemid"]);
            String theQuery = SafeToString((string)args["query"]);


            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site: {0}", theSiteUrl);
                logger.Debug("List Name: {0}", theListName);
                logger.Debug("Item ID: {0}", theItemIdString);
                logger.Debug("Query: {0}", theQuery);
            }


            // A missing item id becomes "0", so the integer check below passes and OverrideItemId
            // is written as "0".
            if (string.IsNullOrEmpty(theItemIdString))
            {
                theItemIdString = "0";
            }

            try
            {
                // The parsed number only serves as a check: text such as "12a" or an out-of-range
                // value throws, is logged and rethrown as a plain Exception, while the original
                // string is what goes into the XML.
                int theItemInteger = Convert.ToInt32(theItemIdString);
            }
            catch
            {
                String theMessage = "Item ID (" + theItemIdString + ") in Delete Item Plugin is not a valid integer.";
                logger.Error(theMessage, theItemIdString);
                throw new Exception(theMessage);
            }


            // SVDateTime is built from the workflow's own web URL even when a different site
            // argument is given, and is handed to GetCAML.
            SVDateTime svDT = new SVDateTime(this.hostName + this.relativeURL);


            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                String strSiteUrl = theSiteUrl;
                // An empty site argument falls back to the workflow's web, but the Site element
                // below still records the raw, possibly empty, argument.
                if (string.IsNullOrEmpty(strSiteUrl))
                {
                    strSiteUrl = this.hostName + this.relativeURL;
                }

                using (SiteWebPair sw = SVCoreUtility.GetSiteWebPair(strSiteUrl))
                {
                    SPSite theSite = sw.Site;
                    SPWeb theWeb = sw.Web;

                    // The list argument is looked up by name in the resolved web, so it must name
                    // a list there.
                    SPList theList = theWeb.Lists[theListName];


                    String strCAMLQry = GetCAML(theQuery, theList, svDT);

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("CAML: {0}", strCAMLQry);
                    }




                    DateTime theNow = DateTime.Now;

                        // assemble the XML
                        StringWriter strWriter = new StringWriter();

                        XmlTextWriter xtrWriter = new XmlTextWriter(strWriter);
    
                        xtrWriter.WriteStartDocument();
                        xtrWriter.WriteStartElement("DeleteItemExecutor");
                        xtrWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                        xtrWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");

                        xtrWriter.WriteElementString("Site", theSiteUrl);
                        xtrWriter.WriteElementString("List", theListName);

                        // By this point theItemIdString is at least "0", so this element is
                        // written in every entry.
                        if (theItemIdString.Length > 0)
                        {
                            xtrWriter.WriteElementString("OverrideItemId", theItemIdString);
                        }

                        // SiteGuid and WebGuid come from the resolved target site, while ListGuid
                        // and ItemId describe the workflow's own item rather than the target list.
                        xtrWriter.WriteElementString("SiteGuid", theSite.ID.ToString());
                        xtrWriter.WriteElementString("WebGuid", theWeb.ID.ToString());
                        xtrWriter.WriteElementString("ListGuid", this.listId.ToString());
                        xtrWriter.WriteElementString("ItemId", this.itemId.ToString());
                        xtrWriter.WriteElementString("CAML", strCAMLQry.ToString());
                        xtrWriter.WriteElementString("HostName", this.hostName.ToString());
                        xtrWriter.WriteElementString("RelativeUrl", this.relativeURL.ToString());
	
	
	
                        // WriteEndDocument closes the still-open DeleteItemExecutor root, so no
                        // separate WriteEndElement is needed.
                        xtrWriter.WriteEndDocument();
                        xtrWriter.Close();

                        string theXml = strWriter.ToString();

    WFPluginUtil.InsertServiceEntry(theNow, "deleteitem", theXml, SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.DeleteItemExecutor", this.hostName + this.relativeURL);
                }
            });
            
            trace_logger.Exiting();
            return true;
        }
    }
}
