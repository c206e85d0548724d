/*
 * Writes values into nodes of the XML form stored in a list item's FormXml column, as a workflow
 * action. OnWorkFlowEvent parses the options and continues only when an xpath, xpath0 or xpath1
 * option is present. It then runs a delegate with elevated privileges that loads the originating
 * item's form, replaces placeholders in the options and applies each xpath/value pair through
 * SelectSingleNode, after stripEscape removes the bracket wrapping from the XPath. If any node
 * changed, the serialized document is stored on the instance and written back to FormXml through
 * the remote loader.
 */
using System;
using System.Xml;
using System.Collections;
using System.Resources;
using System.Reflection;

using Microsoft.SharePoint;
using ZenteVex.PluginHelper;
using ZenteVex.SVCore;


namespace ZenteVex.Plugin
{
	public class SetFormDataPlugin: PluginCommon, IWFPluginAction
	{
		private static SVLogger logger       = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		#region IWFPluginAction interface

		public bool OnWorkFlowEvent()
		{
			SPSecurity.CodeToRunElevated securityCode = null;

			trace_logger.Entering();
			Hashtable args = ParseArguments(arguments);

            // Only these three keys start the update, so an option set that begins at xpath2 does
            // nothing.
            if (args["xpath"] != null || args["xpath0"] != null || args["xpath1"] != null)
            {
                if (securityCode == null)
                {
                    securityCode = delegate()
                    {
                        if (logger.IsDebugEnabled) { logger.Debug("About to open site: {0}", hostName + relativeURL); }
                        // Open the current site and list
                        using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
                        {
                            SPSite site = siteWebPair.Site;
                            SPWeb web = siteWebPair.Web;
                            bool bFlag = false;

                            logger.Info("About to open list.");
                            logger.Debug("List Name: {0}", listName);
                            SPList list = web.Lists[listName];

                            logger.Info("Opened list.");
                            logger.Info("About to get list item.");
                            logger.Debug("List Item: {0}", itemId);
                            SPListItem item = list.GetItemById(itemId);
                            logger.Info("Got list item.");

                            // The item must hold form XML; a null FormXml value throws here.
                            string strForm = ((string)item["FormXml"]).ToString();
                            // Process Arguments and Assign to the innertext of each option.
                            ProcessArgumentSubstitutions(args, strForm);

                            XmlDocument doc = new XmlDocument();
                            // With no resolver, LoadXml fetches no external DTDs or entities that
                            // the form refers to.
                            doc.XmlResolver = null;
                            doc.LoadXml(strForm);
                            // Prefixes used in the XPath options are resolved through this
                            // namespace manager.
                            XmlNamespaceManager nsMgr = this.LoadXmlNamespace(doc);

                            // A pair is applied only when both xpath and value are present; a pair
                            // missing its value is skipped without a log entry.
                            if (args["xpath"] != null && args["value"] != null)
                            {
                                logger.Info("BRANCH: xpath and value were non-null.");

                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("XPath argument: {0}", args["xpath"]);
                                    logger.Debug("Value argument: {0}", args["value"]);
                                }

                                String strNewExp = stripEscape((String)(args["xpath"]));
                                XmlNode node = doc.SelectSingleNode(strNewExp, nsMgr);
                                if (node != null)
                                {
                                    logger.Info("BRANCH: Selected path was non-null.");
                                    // InnerText replaces all of the node's content with the value
                                    // as escaped text, so markup in the value does not become
                                    // child nodes.
                                    node.InnerText = (string)args["value"];
                                    bFlag = true;
                                }
                                else
                                {
                                    logger.Info("BRANCH: Selected path was null.");
                                    logger.Warn("Query with XPath '{0}' did not result in a node.", strNewExp);
                                }
                            }

                            if (args["xpath0"] != null && args["value0"] != null)
                            {
                                logger.Info("BRANCH: xpath0 and value0 were non-null.");

                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("XPath0 argument: {0}", args["xpath0"]);
                                    logger.Debug("Value0 argument: {0}", args["value0"]);
                                }

                                String strNewExp = stripEscape((String)(args["xpath0"]));
                                XmlNode node = doc.SelectSingleNode(strNewExp, nsMgr);
                                if (node != null)
                                {
                                    logger.Info("BRANCH: Selected path was non-null.");
                                    node.InnerText = (string)args["value0"];
                                    bFlag = true;
                                }
                                else
                                {
                                    logger.Info("BRANCH: Selected path was null.");
                                    logger.Warn("Query with XPath '{0}' did not result in a node.", strNewExp);
                                }
                            }

                            int intIndex = 1;
                            logger.Info("About to iterate over xpaths and values.");
                            // Numbered pairs are read from 1 upward and stop at the first index
                            // that lacks either part. With xpath1, xpath2 and xpath4 given, only 1
                            // and 2 are applied.
                            while (args["xpath" + intIndex.ToString()] != null && args["value" + intIndex.ToString()] != null)
                            {
                                string strNewExp = stripEscape((String)(args["xpath" + intIndex.ToString()]));
                                logger.Debug("XPath: {0}", strNewExp);

                                XmlNode node = doc.SelectSingleNode(strNewExp, nsMgr);
                                if (node != null)
                                {
                                    logger.Info("BRANCH: Selected path was non-null.");
                                    node.InnerText = (string)args["value" + intIndex.ToString()];
                                    bFlag = true;
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("Value: {0}", node.InnerText);
                                    }
                                }
                                else
                                {
                                    logger.Info("BRANCH: Selected path was null.");
                                    logger.Warn("Query with XPath '{0}' did not result in a node.", strNewExp);
                                }
                                intIndex = intIndex + 1;
                            }
                            logger.Info("Iterated over xpaths and values.");

                            // If no XPath matched, nothing is written back.
                            if (bFlag == true)
                            {
                                logger.Info("BRANCH: Item was updated.");
                                // The document is serialized once after all pairs, so every change
                                // goes out in a single FormXml write.
                                strForm = GetString(doc);
                                Hashtable formFieldsToUpdate = new Hashtable();
                                formFieldsToUpdate["FormXml"] = strForm;
                                this.FormXml = strForm;

                                using (RemoteInterfaceFactory remoteFactory = new RemoteInterfaceFactory())
                                {
                                    // The item is addressed as "listId;itemId" along with the site
                                    // and web GUIDs; the factory is disposed after the call.
                                    remoteFactory.Loader.UpdateFieldsSimple(formFieldsToUpdate, listId + ";" + itemId, site.ID, web.ID);
                                }
                            }
                        }
                    };
                }
                SVCoreUtility.RunWithElevatedPrivileges(securityCode);
            }
  
			trace_logger.Exiting();
			return true;
		}
		#endregion

		/// <summary>
		/// Removes one leading "[" and one trailing "]", each on its own, so "[/a/b]" becomes
		/// "/a/b" and "[/a" becomes "/a". The input must be non-empty, and a lone "[" becomes empty
		/// before the last-character check.
		/// </summary>
		private string stripEscape(string inStr)
		{
			trace_logger.Entering();

			logger.Debug( "String: {0}", inStr );
			if( inStr[0] == '[' )
			{
				inStr = inStr.Substring(1);
			}
			if( inStr[inStr.Length-1] == ']' )
			{
				inStr = inStr.Substring(0, inStr.Length - 1);
			}

			logger.Debug( "Return: {0}", inStr );
			trace_logger.Exiting();
			return inStr;
		}
	}
}
