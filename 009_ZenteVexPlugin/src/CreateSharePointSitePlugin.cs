/*
 * Turns a workflow step's arguments into an XML request for site creation and hands it to
 * WFPluginUtil.InsertServiceEntry under the key "createsharepointsite" with the executor type
 * ZenteVex.Service.CreateSharePointSiteExecutor, so no site is created in this class.
 * OnWorkFlowEvent() parses the argument string and splits the comma-separated login names and
 * permissions. Then, under elevated privileges, it opens the current site and web only to read
 * their IDs. Those IDs, the parsed arguments and the inherited context fields (host, relative URL,
 * process, list, item, tag) are written into one document whose root name matches the executor
 * type.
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
    public class CreateSharePointSitePlugin : PluginCommon, IWFPluginAction
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// The XML overload does nothing and reports success; the parameterless overload does the
        /// work.
        /// </summary>
        public override bool OnWorkFlowEvent(string theXml)
        {
            return true;
        }

        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();
            Hashtable theArguments = ParseArguments(arguments, true);

            // Empty arrays are the defaults, so a missing or empty loginnames or permissions
            // argument yields an empty LoginNames or Permissions element rather than a null.
            string[] theLoginNames = new string[0];
            string[] thePermissions = new string[0];

            if (theArguments["loginnames"] != null &&
                ((string)theArguments["loginnames"]).Length > 0)
            {
                // Split keeps spaces and empty entries, so "a, b" gives "a" and " b", and each is
                // written as its own string element.
                theLoginNames = ((string)theArguments["loginnames"]).Split(',');
            }
            if (theArguments["permissions"] != null &&
                ((string)theArguments["permissions"]).Length > 0)
            {
                thePermissions = ((string)theArguments["permissions"]).Split(',');
            }
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
                {
                    SPSite theSize = theSiteWebPair.Site;
                    SPWeb theWeb = theSiteWebPair.Web;
                    string theSiteCollectionUrl = (string)theArguments["sitecollectionurl"];
                    string thePath = (string)theArguments["path"];
                    string theTemplate = (string)theArguments["template"];
                    string theTitle = (string)theArguments["title"];
                    string theDescription = (string)theArguments["description"];
                    // Inheritance defaults to true, and only a non-empty inherit argument is
                    // passed to IsAffirmative to decide otherwise.
                    bool theInherit = true;
                    if (theArguments["inherit"] != null &&
                        ((string)theArguments["inherit"]).Length > 0)
                    {
                        theInherit = IsAffirmative((string)theArguments["inherit"]);
                    }

                    // The timestamp is taken before the XML is built and is passed to
                    // InsertServiceEntry as the entry time.
                    DateTime theTime = DateTime.Now;

                    StringWriter theStringWriter = new StringWriter();
                    XmlTextWriter theWriter = new XmlTextWriter(theStringWriter);
                    theWriter.WriteStartDocument();
                    theWriter.WriteStartElement("CreateSharePointSiteExecutor");
                    theWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                    theWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                    theWriter.WriteStartElement("LoginNames");
                    for (int index = 0; index < theLoginNames.Length; index++)
                    {
                        theWriter.WriteElementString("string", theLoginNames[index]);
                    }
                    theWriter.WriteEndElement();
                    theWriter.WriteStartElement("Permissions");
                    for (int index = 0; index < thePermissions.Length; index++)
                    {
                        theWriter.WriteElementString("string", thePermissions[index]);
                    }
                    theWriter.WriteEndElement();
                    theWriter.WriteElementString("SiteCollectionUrl", theSiteCollectionUrl);
                    theWriter.WriteElementString("Path", thePath);
                    theWriter.WriteElementString("Template", theTemplate);
                    theWriter.WriteElementString("Title", theTitle);
                    theWriter.WriteElementString("Description", theDescription);
                    // This is lowercased because bool.ToString gives "True" or "False", while the
                    // xsd boolean form is "true" or "false".
                    theWriter.WriteElementString("Inherit", theInherit.ToString().ToLower());
                    theWriter.WriteElementString("Tag", internalTag.ToString());
                    theWriter.WriteElementString("ProcessId", processId.ToString());
                    theWriter.WriteElementString("ListId", listId);
                    // The site and web IDs come from the SPSite and SPWeb opened for hostName +
                    // relativeURL, which is why the whole document is built inside the elevated
                    // using block.
                    theWriter.WriteElementString("SiteGuid", theSize.ID.ToString());
                    theWriter.WriteElementString("WebGuid", theWeb.ID.ToString());
                    theWriter.WriteElementString("ListGuid", listId.ToString());
                    theWriter.WriteElementString("ItemId", itemId.ToString());
                    theWriter.WriteElementString("HostName", hostName);
                    theWriter.WriteElementString("RelativeUrl", relativeURL);

                    // WriteEndDocument closes the still-open root element, so no explicit
                    // WriteEndElement is needed for it.
                    theWriter.WriteEndDocument();
                    theWriter.Close();
                    // Closing the XmlTextWriter flushes it, so the StringWriter holds the complete
                    // document only after the previous line.
                    string theXml = theStringWriter.ToString();

                    WFPluginUtil.InsertServiceEntry(theTime, "createsharepointsite", theXml, SVCoreUtility.ZenteVexAssemblyName,
                        "ZenteVex.Service.CreateSharePointSiteExecutor", hostName + relativeURL);
                }

            });
            trace_logger.Exiting();
            return true;
        }
    }
}
