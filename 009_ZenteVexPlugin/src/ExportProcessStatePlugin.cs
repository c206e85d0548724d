/*
 * Evaluates an XPath over the workflow XML passed in and writes the result into a column of the
 * current SharePoint list item. A first pass with the caller's own rights reads the target field's
 * type and builds the value, joining multiple nodes with commas for text fields or taking the
 * first node otherwise. A second pass reopens the site under elevated privileges, sets the field
 * and updates the item. When the list forces checkout, it checks the item out and back in, or
 * undoes the checkout on failure. Arguments: xpath, column, multinodebehavior, autocheckout.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using ZenteVex.SVCore;
using ZenteVex.PluginHelper;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

using System.Xml;

using System.Reflection;


namespace ZenteVex.Plugin
{
	///////////////////////////////////////////////////////////////////////////////////////////////
	public class ExportProcessStatePlugin : PluginCommon, ZenteVex.PluginHelper.IWFPluginAction
	{
		/////////////////////////////////////////////////////////////////////////////
		// local logger object variable
		// The "logger" below is also defined in PluginCommon.
		// However, HAL.OnWorkFlowEvent(String) does not have any access to the "logger"
		// defined in PluginCommon.
		// Therefore, we have logger of its own.
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		///////////////////////////////////////////////////////////////////////////////
		public ExportProcessStatePlugin()
		{

		}

		public bool OnWorkFlowEvent()
		{
			// Does nothing and reports false; the work is in the overload that takes the XML.
			return false;
		}

		public override bool OnWorkFlowEvent(String theXml)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("XML: {0}", theXml);
			}

			Hashtable argHash = ParseArguments(arguments);

			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;

			// The document is later queried without a namespace manager.
			xmlDoc.LoadXml(theXml);

			String xpath = (String)argHash["xpath"];
			String theColumn = (String)argHash["column"];
			String multiNodeBehavior = (String)argHash["multinodebehavior"];
			String autoCheckout = (String)argHash["autocheckout"];

			if (logger.IsDebugEnabled)
			{
				logger.Debug("XPath: {0}", xpath);
				logger.Debug("Column: {0}", theColumn);
				logger.Debug("Multi-node behavior: {0}", multiNodeBehavior);
				logger.Debug("Auto checkout: {0}", autoCheckout);
			}

			// Joins by default and when the value is "commaseparated" in any letter case; any
			// other value keeps only the first node.
			bool bConcat = ((multiNodeBehavior == null) || multiNodeBehavior.ToLower() == "commaseparated") ? true : false;
			bool isAutoCheckout = false;
			if (!String.IsNullOrEmpty(autoCheckout))
			{
				isAutoCheckout = SVCoreUtility.IsAffirmative(autoCheckout);
			}

			XmlNodeList nodeList = xmlDoc.SelectNodes(xpath);

			Object resolvedValue = null;

			logger.Info("About to open the site.");
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Site: {0}", (hostName + relativeURL));
			}

			using (SiteWebPair sitePair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
			{
				SPSite spSite = sitePair.Site;

				SPWeb spWeb = sitePair.Web;

				String joinStr = "";

				logger.Info("About to get the list.");
				if (logger.IsDebugEnabled)
				{
					logger.Debug("List Name: {0}", listName);
				}

				SPList theList = spWeb.Lists[listName];

				logger.Info("Got the list.");

				logger.Info("About to get the SPField.");
				// Enclosing brackets are removed, so "[Status]" becomes "Status".
				theColumn = theColumn.Trim();
				if (theColumn.StartsWith("["))
				{
					theColumn = theColumn.Substring("[".Length - 1 + 1);
				}

				if (theColumn.EndsWith("]"))
				{
					theColumn = theColumn.Substring(0, (theColumn.Length - 1) - 0);
				}

				if (logger.IsDebugEnabled)
				{
					logger.Debug("Field Name: {0}", theColumn);
				}

				SPField theField = theList.Fields[theColumn];

				logger.Info("Got the SPField.");

				logger.Info("About to get the SPField data type.");
				String fieldType = theField.TypeAsString; // V2010

				if (logger.IsDebugEnabled)
				{
					logger.Debug("Field type: {0}", fieldType);
				}

				logger.Info("Got the SPField data type.");

				// Only Text and Note fields take joined values; for other types only the first
				// node is used, so the conversion below gets a single value.
				if (fieldType != "Text" && fieldType != "Note")
				{
					bConcat = false;
				}

				bool bOnce = false;
				// For example, nodes "a" and "b" give "a,b" for a Text field, but only "a" for any
				// other field type.
				foreach (XmlNode curNode in nodeList)
				{
					if (bOnce)
					{
						joinStr = joinStr + ",";
					}

					// Attribute nodes give their value; elements give their combined inner text.
					if (curNode.NodeType == XmlNodeType.Attribute)
					{
						joinStr = joinStr + curNode.Value;
					}
					else
					{
						joinStr = joinStr + curNode.InnerText;
					}

					if (!bConcat)
					{
						break;
					}

					bOnce = true;
				}

				resolvedValue = joinStr;

				if (fieldType == "Numeric")
				{
					resolvedValue = Convert.ToDouble(joinStr);
				}
				else if (fieldType == "Date" || fieldType == "DateTime")
				{
					resolvedValue = DateTime.Parse(joinStr);
				}

			}// using

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Queried value: {0}", resolvedValue);     // For debug only!
			}

			logger.Info("About to update the column.");

			SVCoreUtility.RunWithElevatedPrivileges(delegate()
			{
				using (SiteWebPair sitePair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
				{
					SPSite spSite = sitePair.Site;
					SPWeb spWeb = sitePair.Web;

					// Lets the item update go through without form-digest validation in this
					// request.
					spWeb.AllowUnsafeUpdates = true;

					SPList originatingList = spWeb.Lists[listName];
					SPListItem originatingListItem = originatingList.GetItemById(this.itemId);

					originatingListItem[theColumn] = resolvedValue;

					String changeDesc = "";
					changeDesc = changeDesc + theColumn + "=" + ((resolvedValue == null) ? "null" : resolvedValue.ToString());

					// The flag is true when the list forces checkout and the file is not already
					// checked out. From here on it means this code holds a checkout that it must
					// release.
					bool isManiputable = (originatingList.ForceCheckout && !originatingListItem.File.Level.Equals(SPFileLevel.Checkout));
					if (isManiputable)
					{
						logger.Info("The list item must be checked out for updating");
						if (isAutoCheckout)
						{
							logger.Info("About to CheckOut");
							originatingListItem.File.CheckOut();
						}
						else
						{
							logger.Info("Parameter 'AutoCheckout' is not true");
							// Without autocheckout, the update is still attempted, but no checkout
							// is taken or released.
							isManiputable = false;
						}
					}

					try
					{
						originatingListItem.Update();
						if (isManiputable)
						{
							logger.Info("About to CheckIn");
							changeDesc = (changeDesc.Length.Equals(0)) ? "nothing" : changeDesc;
							// The check-in comment records the change, e.g. "Set Status=Done".
							// Clearing the flag afterwards keeps the finally block from undoing a
							// completed check-in.
							originatingListItem.File.CheckIn("Set " + changeDesc);
							isManiputable = false;
						}
					}
					finally
					{
						// Reached with the flag still set only if Update or CheckIn threw; the
						// checkout this code took is then discarded.
						if (isManiputable)
						{
							logger.Info("About to UndoCheckOut");
							originatingListItem.File.UndoCheckOut();
						}
					}

				}// using
			});

			logger.Info("Updated the column.");

			trace_logger.Exiting();

			return true;
		}
	} // end class ExportProcessStatePlugin


} //end namespace
