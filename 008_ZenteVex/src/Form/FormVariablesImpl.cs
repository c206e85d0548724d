/*
 * Answers variable lookups for a form from two sources, a SharePoint list item and an XML
 * document, and throws for every other IWFVariables member. Each lookup tries the list item's
 * field indexer first. It uses the name as an XPath over the document only when the field lookup
 * gives no value. Either source may be null and is then skipped. getVariables also records, per
 * name, the absolute XPath of each node it matched, and callers read that table through FullXPaths
 * after the call.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.Xml.XPath;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

namespace ZenteVex.Form
{
	/// <summary>
	/// Read-only: the setters and every vote, role and swimlane query throw, so callers can use an
	/// instance only to read values by name.
	/// </summary>
	public class FormVariablesImpl : IWFVariables
	{
		/// <summary>
		/// This class is the implementation of IWFVariables internally used in ZenteVex.
		/// </summary>
		///
		
		private static readonly SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Separate logger category, prefixed "Trace.", that receives the Entering and Exiting
		/// calls around each lookup.
		/// </summary>
		private static readonly SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static readonly SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		// Published properties
		private SPListItem listItem = null;
		/// <summary>
		/// Form XML searched with XPath when the list item gives no value. Namespaces come from
		/// FormUtility.LoadXmlNamespace on each lookup, so any prefix used in a name must be one
		/// that call registers, or the XPath cannot resolve it.
		/// </summary>
		private XmlDocument xmlDocument = null;

		/// <summary>
		/// Maps each name passed to getVariables to an ArrayList of the full XPaths of the nodes it
		/// matched. Entries are appended on every call, so asking for the same name twice lists
		/// each node twice.
		/// </summary>
		private Hashtable fullXPaths = new Hashtable();

		/// <summary>
		/// Either argument may be null. Lookups then use only the other source. With both null,
		/// getVariables returns an empty array and getVariable returns null.
		/// </summary>
		public FormVariablesImpl(SPListItem theListItem, XmlDocument theXmlDocument)
		{
			
			listItem = theListItem;
			xmlDocument = theXmlDocument;
		}
		/// <summary>
		/// This and the other members that throw are backed by neither source; calling any of them
		/// fails with a plain Exception.
		/// </summary>
		public void setVariable(string referenceID, string varName, object val)
		{
			
			throw new Exception("Unsupported in this implementation.");
		}
		public void setVariable(string varName, object val)
		{
			
			throw new Exception("Unsupported in this implementation.");
		}
		public bool isRejected(string activityName)
		{
			
			throw new Exception("Unsupported in this implementation.");
		}
		public bool inRole(long procId, string swimLane, string roleName)
		{
			
			throw new Exception("Unsupported in this implementation.");
		}
		public int getRejectedVotes(string activityName)
		{
			
			throw new Exception("Unsupported in this implementation.");
		}
		public int getApprovedVotes(string activityName)
		{
			
			throw new Exception("Unsupported in this implementation.");
		}
        public object getVariable(string referenceID, string varName)
        {
            
            throw new Exception("Unsupported in this implementation.");
        }


        public Object GetNativeVariable(string referenceID, string varName)
        {
            throw new Exception("Unsupported in this implementation.");
        }

		/// <summary>
		/// Returns all matching values as an array: either one element from the list item field, or
		/// the InnerText of every node the name selects in the document.
		/// </summary>
		public object[] getVariables(string varName)
		{
            trace_logger.Entering();
            if (logger.IsDebugEnabled) logger.Debug("Variable name: {0}", varName);

			bool shouldTreatAsSPVariable = false;

			object[] returnArray = new object[0];

			if (listItem != null)
			{
				// Success here means only that the indexer did not throw. A field that exists but
				// holds null still yields a one-element array containing null, and the XPath
				// search is skipped.
				try
				{
					// Try the variable name as an SPItem first.
					returnArray = new object[1];
					returnArray[0] = listItem[varName];
					shouldTreatAsSPVariable = true;
				}
				catch(Exception ex)
				{
					// A failed field lookup is logged as a warning, and the document is tried
					// instead.
					logger.Warn("Exception thrown (continuing): {0}",ex.ToString());
				}
			}
			
			if (shouldTreatAsSPVariable == false)
			{
				// Try the variable name as an XPath
				if (xmlDocument != null)
				{
					XmlNamespaceManager nsmgr = FormUtility.LoadXmlNamespace(xmlDocument);
					// A name that matches no node gives an empty node list, so the result is an
					// empty array, not null.
					XmlNodeList nodes = xmlDocument.SelectNodes(varName,nsmgr);
                    ArrayList list = new ArrayList();
					foreach (XmlNode node in nodes)
					{
						logger.Info("About to process a node.");
						if (logger.IsDebugEnabled) logger.Debug("Node XPath: {0}",FormUtility.GetXPath(node,true));
                        list.Add(node.InnerText);

                        // Creates the path list for this name on its first matched node, so a name
                        // that matches nothing gets no entry in fullXPaths.
                        ArrayList paths = (ArrayList) fullXPaths[varName];
                        if (paths == null)
                        {
                            paths = new ArrayList();
                            fullXPaths[varName] = paths;
                        }
                        paths.Add(FormUtility.GetXPath(node, true));
					}

                    returnArray = list.ToArray();
				}
			}

			if (logger.IsDebugEnabled) logger.Debug("Return: {0}", LogUtility.GetString(returnArray));
            trace_logger.Exiting();
			return returnArray;
		}

        /// <summary>
        /// Returns the live table rather than a copy, so it reflects every getVariables call made
        /// so far on this instance.
        /// </summary>
        public Hashtable FullXPaths
        {
            get
            {
                return fullXPaths;
            }
        }

		/// <summary>
		/// The single-argument form delegates to getVariable and returns exactly what that returns;
		/// the two-argument form throws.
		/// </summary>
		public object GetNativeVariable(string theVarName)
		{
			return getVariable(theVarName);
		}

		/// <summary>
		/// Returns one value: the field value, or, when that is null or the field lookup throws,
		/// the InnerText of the first node the name selects. Unlike getVariables, a null field
		/// value also triggers the XPath fallback.
		/// </summary>
		public object getVariable(string varName)
		{
            trace_logger.Entering();
            if (logger.IsDebugEnabled) logger.Debug("Variable name: {0}", varName);

			object ret = null;

			if (listItem != null)
			{
				logger.Info("BRANCH: List item is not null.");
				try
				{
					// Try the variable name as an SPItem first.
					logger.Info("About to get the value.");
					ret = listItem[varName];
					logger.Info("Got the value.");

				}
				catch(Exception ex)
				{
					logger.Warn("Exception thrown (continuing): {0}",ex.ToString());
				}
			}

			if (ret == null)
			{
				if (xmlDocument != null)
				{
					logger.Info("BRANCH: Return is null, but Xml document is non-null.");
					logger.Info("About to get the node.");
					XmlNamespaceManager nsmgr = FormUtility.LoadXmlNamespace(xmlDocument);
					// SelectSingleNode returns the first match in document order or null, so the
					// result stays null when nothing matches.
					XmlNode node = xmlDocument.SelectSingleNode(varName,nsmgr);
					logger.Info("Got the node.");

					logger.Info("About to get the inner text.");
					if (node != null) ret = node.InnerText;
					logger.Info("Got the inner text.");
				}
			}

			if (logger.IsDebugEnabled) logger.Debug("Return: {0}",ret);
            trace_logger.Exiting();
			return ret;
		}
		public IWFVariables getSubVariableInt()
		{
			
			throw new Exception("Unsupported in this implementation.");}
		public bool IsAssignmentValid(long theProcessId, string theSwimLane)
		{
			
			throw new Exception("Unsupported in this implementation.");
		}
		public string SwimlaneParticipants(long theProcessId, string theSwimLane)
		{
			
			throw new Exception("Unsupported in this implementation.");
		}
		public bool isApproved(string activityname)
		{
			throw new Exception("Unsupported in this implementation.");
		}
		public bool isAutoApproved(string activityname)
		{
			throw new Exception("Unsupported in this implementation.");
		}
		public bool isExplicitlyApproved(string activityname)
		{
			throw new Exception("Unsupported in this implementation.");
		}
	}
}
