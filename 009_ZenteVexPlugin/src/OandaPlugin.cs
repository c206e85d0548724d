using System;
using System.Collections;
using System.Net;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Resources;
using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using ZenteVex.SVCore;
using ZenteVex.PluginHelper;

using Thinktecture.Tools.Web.Services.DynamicProxy;
using RaltaFen.DataAccessLayer;

namespace ZenteVex.Plugin
{
	/// <summary>
	/// OandaPlugin is a ZenteVex WorkFlow Plugin for calling Oanda web services.
	/// <remarks>
	/// <p><code>
	/// This plugin will end up being used to get a currency exchange
	/// rate from the Oanda web service.  Within the WSDL, the following URL
	/// resolves to the instance of the web service that is available from the Oanda Corporation.
	/// This web service requires a username and password.
	/// http://www.oanda.com/webservices/currencyconverter/wsdl_index.shtml
	/// </code></p>
	/// </remarks>
	/// </summary>
	public class OandaPlugin : PluginCommon,IWFPluginAction
	{
		private static SVLogger logger             = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger       = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger       = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin",System.Reflection.Assembly.GetExecutingAssembly());

		// The web service url that is the WSDL
		private string wsdl;
		// Name of the method called by the web service
		private string method;
		// username to access the web service
		private string userName;
		// password to access the web service
		private string password;
		// Windows Authentication Domain for the web service
		private string domain;

		/// <summary>
		/// Default constructor
		/// </summary>
		public OandaPlugin ()
		{ }

		/// <summary>
		/// Maps each EXCH text to the ASK text of the CONVERSION nodes that follow it. Both key and
		/// value stay strings. For
		/// &lt;RESPONSE&gt;&lt;EXCH&gt;USD&lt;/EXCH&gt;&lt;CONVERSION&gt;&lt;ASK&gt;1.23&lt;/ASK&gt;&lt;/CONVERSION&gt;&lt;/RESPONSE&gt;
		/// the map holds "USD" -&gt; "1.23". A CONVERSION without ASK, or with no EXCH before it,
		/// is skipped. If the same key appears again, the later rate wins.
		/// </summary>
		private Hashtable GetCurrencyMap(XmlDocument theXmlDocument)
		{
			Hashtable currencyMap = new Hashtable();
			XmlNodeList theNodes = theXmlDocument.SelectNodes("/RESPONSE/CONVERSION");
			foreach(XmlNode fileInstanceNode in theNodes)
			{
				XmlNode askNode = fileInstanceNode.SelectSingleNode("ASK");
				if(askNode!=null)
				{
					// Get the currency type as a string from the preceding EXCH sibling
					for(XmlNode aSibling = fileInstanceNode.PreviousSibling;aSibling!=null;aSibling=aSibling.PreviousSibling)
					{
						if(aSibling.LocalName=="EXCH")
						{
							// Get the rate as a string...save this in a map
							currencyMap[aSibling.InnerText]=askNode.InnerText;
							break;
						}
					}
				}
			}
			return currencyMap;
		}

		/// <summary>
		/// getXmlDocument contacts the web service and retrieves the XmlDocument
		/// </summary>
		/// <returns>XmlDocument which represents the Oanda currency report</returns>
		private XmlDocument GetXmlDocument()
		{
			trace_logger.Entering();
			XmlDocument theXmlDocument = null;
			SVConfigurationContext svctx = new SVConfigurationContext(hostName + relativeURL);
			IGlobalConfiguration globalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(svctx);

			string tempDirectory = globalConfiguration.GetValue("TempDirectory");
			tempDirectory = Path.Combine(tempDirectory, "ws");
			if(!Directory.Exists(tempDirectory))
			{
				Directory.CreateDirectory(tempDirectory);
			}
			// Path.Combine leaves no trailing separator, so one is appended before the path goes
			// to the proxy.
			tempDirectory = tempDirectory + "\\";
			if(logger.IsDebugEnabled)
				logger.Debug("Temp Directory: {0}",tempDirectory);

			DynamicWebServiceProxy proxy = new DynamicWebServiceProxy();
			proxy.AssemblyTemporaryPath = tempDirectory;
			proxy.Wsdl = wsdl;
			proxy.MethodName = method;
	
			// If this web service requires not just Anon. authentication
			// but domain/username/password...
			if (userName != null && userName.Length > 0 && 
				password != null && domain != null && domain.Length > 0 )
			{
				logger.Info("About to set credentials.");
				if(logger.IsDebugEnabled)
				{
					logger.Debug("Username: {0}",userName);
					logger.Debug("Domain: {0}",domain);
				}
				NetworkCredential credentials = new NetworkCredential(userName, password, domain);
				proxy.Credentials = credentials;
			}
			else
			{
				logger.Info("About to set DEFAULT credentials.");
				proxy.Credentials = CredentialCache.DefaultCredentials;
			}

			// The call result must be a string; any other return type makes the cast throw.
			// LoadXml throws if the text is not well-formed XML.
			string theResult = (string)proxy.InvokeCall();
			// Parse the result as XML and return it.
			theXmlDocument = new XmlDocument();
			theXmlDocument.LoadXml(theResult);
			trace_logger.Exiting();
			return theXmlDocument;
		}

		/// <summary>
		/// The method that is called by SharePoint to execute the logic
		/// of the Plugin which calls the Oanda Web service and parses
		/// the result.
		/// </summary>
		/// <returns>Boolean indicates if the method was executed successfully or not.</returns>
		public bool OnWorkFlowEvent()
		{
			trace_logger.Entering();
			// Arguments are read by lower-case key. A missing key leaves the matching field null.
			Hashtable parameterMap = ParseArguments(arguments, true);

			string theWsdl = (string)parameterMap["wsdl"];
			string theMethod = (string)parameterMap["method"];
			this.wsdl = theWsdl;
			this.method = theMethod;
			this.userName = (string)parameterMap["username"];
			this.password = (string)parameterMap["password"];
			this.domain = (string)parameterMap["domain"];
			
			// The web service is called before SharePoint is touched, so a service failure ends
			// the event without opening the site.
			XmlDocument theXmlDocument = this.GetXmlDocument();
			// Map currency type to rate (currency conversion rate)
			Hashtable currencyMap = GetCurrencyMap(theXmlDocument);

			SVCoreUtility.RunWithElevatedPrivileges(
				delegate()
				{
					using( SiteWebPair sitewebpair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL) )
					{
						SPSite    theSite    = sitewebpair.Site;
						SPWeb     theWeb     = sitewebpair.Web;
						
						logger.Info("About to get the list.");
						SPList    theList    = theWeb.Lists[listName];
						logger.Info("Got the list.");
						logger.Info("About to get the list item.");
						SPListItem theListItem = theList.GetItemById(base.itemId);
						logger.Info("Got the list item.");
						logger.Info("About to get the FormXml.");
						String    theFormXml = (string)((SPItem)theListItem)["FormXml"];
						logger.Info("Got the FormXml.");
						XmlDocument submittedDoc = new XmlDocument();
						// An item with no FormXml value makes LoadXml throw.
						submittedDoc.LoadXml(theFormXml);

						XmlNamespaceManager namespaceMgr = LoadXmlNamespace(submittedDoc);
					}
				}
			);
			trace_logger.Exiting();
			return true;
		}
	}
}
