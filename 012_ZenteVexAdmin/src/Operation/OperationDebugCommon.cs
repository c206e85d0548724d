/*
 * Gives debug operations a way to rewrite four settings in a SharePoint web application's
 * web.config. ModifyWebConfig resolves the application's directory under a SharePoint
 * impersonator, loads web.config into an XmlDocument, replaces the attributes and saves the
 * document through GetString. GetString renders any XML node as indented text. The static
 * ResourceManager supplies the message thrown when no directory is found.
 */
using System;
using System.Reflection;
using System.Resources;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Xml;

using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
	/// <summary>
	/// Summary description for OperationDebugCommon.
	/// </summary>
	public class OperationDebugCommon : OperationCommon
    {
        static ResourceManager rm = new ResourceManager("SVAdmin.SVAdm", Assembly.GetExecutingAssembly());

		public OperationDebugCommon()
		{
		}

        /// <summary>
        /// Flushes the XmlTextWriter so all buffered output reaches the StringWriter before its
        /// text is returned.
        /// </summary>
        protected string GetString(XmlNode theNode)
        {
            System.IO.StringWriter sw = new System.IO.StringWriter();
            System.Xml.XmlTextWriter xw = new System.Xml.XmlTextWriter(sw);
            xw.Formatting = Formatting.Indented;
            theNode.WriteTo(xw);
            xw.Flush();
            return sw.ToString();
        }

        /// <summary>
        /// Each string is written verbatim as an attribute value, for example "true", "Off",
        /// "true", "Full". The parameter order (call stack, custom errors, debug, level) differs
        /// from the order the elements are edited below. An empty theWebAppUrl selects the default
        /// web application.
        /// </summary>
        protected void ModifyWebConfig(string theCallStack, string theCustomErrors, string theDebug, string theLevel, string theWebAppUrl)
		{
			// get the web.config path for the web application
			string webConfigPath = string.Empty;
			using (ISVCoreImpersonator impersonator = SVCoreUtility.GetSharePointImpersonator())
			{
				// given an empty web app url, use the default web app
				if (string.IsNullOrEmpty(theWebAppUrl))
				{
                        // Takes the Default zone response URI of the default web application, so
                        // the lookup by URL below finds that same application.
                        theWebAppUrl = SVCoreUtility.GetWebAppByGuid(SVCoreUtility.GetDefaultWebAppGuid()).GetResponseUri(SPUrlZone.Default).AbsoluteUri;
				}
				// Get the configuration directory of the web app
				SPWebApplication webApp = SVCoreUtility.GetWebAppByUrl(theWebAppUrl);
				webConfigPath = SVCoreUtility.GetWebAppDirectory(webApp.Id.ToString());
			}
			if (String.IsNullOrEmpty(webConfigPath))
            {
                throw new Exception(OperationDebugCommon.rm.GetString("svadm.OperationDebugCommon.ConfigurationDirectoryError"));
			}
			// open the web.config for update
            System.IO.FileStream fs = new System.IO.FileStream(webConfigPath + "\\web.config", System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
			XmlDocument configXml = new XmlDocument();
			configXml.Load(fs);
			fs.Close();
			XmlNode configElement;

			configElement = configXml.SelectSingleNode("/configuration/SharePoint/SafeMode");
			// Each of the four blocks edits only an element that already exists; a missing element
			// is skipped and not created.
			if (configElement != null)
			{
				// Removing before appending replaces any existing value and moves the attribute to
				// the end of the element's attribute list.
				configElement.Attributes.RemoveNamedItem("CallStack");
				XmlAttribute callStackAttr = configXml.CreateAttribute("CallStack");
				callStackAttr.Value = theCallStack;
				configElement.Attributes.Append(callStackAttr);
			}

			configElement = configXml.SelectSingleNode("/configuration/system.web/customErrors");
			if (configElement != null)
			{
				configElement.Attributes.RemoveNamedItem("mode");
				XmlAttribute modeAttr = configXml.CreateAttribute("mode");
				modeAttr.Value = theCustomErrors;
				configElement.Attributes.Append(modeAttr);
			}

			configElement = configXml.SelectSingleNode("/configuration/system.web/trust");
			if (configElement != null)
			{
				configElement.Attributes.RemoveNamedItem("level");
				XmlAttribute levelAttr = configXml.CreateAttribute("level");
				levelAttr.Value = theLevel;
				configElement.Attributes.Append(levelAttr);
			}

			configElement = configXml.SelectSingleNode("/configuration/system.web/compilation");
			if (configElement != null)
			{
				configElement.Attributes.RemoveNamedItem("debug");
				XmlAttribute debugAttr = configXml.CreateAttribute("debug");
				debugAttr.Value = theDebug;
				configElement.Attributes.Append(debugAttr);
			}

			// save the modified config file
            string updatedConfig = GetString(configXml);
            // The StreamWriter overwrites the whole web.config with the indented rendering, so the
            // file's original layout is not kept.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(webConfigPath + "\\web.config"))
            {
                sw.Write(updatedConfig);
            }
		}
	}
}
