/*
 * Uploads a process definition file to a list through the workflow web service of the given web.
 * The file's text is first adjusted to the target web, list and process name. Replacement strings
 * are then applied when a replacement file exists, and the text is parsed into an XmlDocument for
 * upload. The site and web IDs are sent as GUID strings, and the service's reply is printed. Any
 * exception is printed and not rethrown.
 */
namespace ZenteVex.Admin.Operation
{
	using System;
	using System.IO;
	using System.Resources;
	using System.Reflection;
	using System.Collections;
	using System.Net;
	using System.Security.Principal;
	using Microsoft.SharePoint;
	using System.Xml.XPath;
	using System.Xml;

	/// <summary>
	/// Summary description for OperationPublishProcessImpl.
	/// </summary>
	public class OperationPublishProcessImpl : OperationPublishCommon, IOperation
	{
		private String url;
		private String list;
		private String process;
		private String processName;
		private String user;
		private String password;
		private String domain;
		private String replacementFile;
		private String worlflowServer;
		private int listType;

		private static ResourceManager rm = new ResourceManager("SVAdmin.SVAdm",Assembly.GetExecutingAssembly());


		public OperationPublishProcessImpl(String theUrl, String theList, String theProcess, String theProcessName, String theUser, String thePassword, String theDomain, int theListType, string theReplacementFile)
		{
			url = theUrl;
			list = theList;
			process = theProcess;
			processName = theProcessName;
			user = theUser;
			password = thePassword;
			domain = theDomain;
			listType = theListType;
			replacementFile = theReplacementFile;
		}

		public void SetWorlflowServer(string wfServer)
		{
			this.worlflowServer = wfServer;
		}

		public void Execute()
		{
			try
			{

				String contents = "";
				using (System.IO.StreamReader reader = new System.IO.StreamReader(process))
				{
					contents = reader.ReadToEnd();
				}

				String output = ZenteVex.SharePoint.Impl.SVUtility.AdjustProcessToWeb(contents,url,list, processName);

				if (replacementFile != null && replacementFile.Length>0 && System.IO.File.Exists(replacementFile))
				{
					Hashtable replacementValues = GetReplacementValues(replacementFile);
					output = ReplaceStrings(output, replacementValues);
				}

				
				// The site and web pair is disposed when this block ends, after the upload has
				// returned.
				using (ZenteVex.SVCore.SiteWebPair siteWebPair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(url))
				{
					SPSite site = siteWebPair.Site;
					SPWeb web = siteWebPair.Web;
									
					ICredentials credentials = null;
					
					if (user != null && user.Length > 0 && password != null && password.Length > 0 && domain != null && domain.Length > 0)
					{
						credentials = new NetworkCredential(user, password, domain);
					}
					else
					{
						credentials = CredentialCache.DefaultCredentials;
					}
					ZenteVex.WFServices.WFServices ws = new ZenteVex.WFServices.WFServices();
					// The service address is built from web.Url, the web the pair resolved, rather
					// than from the raw url argument.
					ws.Url = ServicesUrl(web.Url);
					ws.Credentials = credentials;

					XmlDocument theDoc = new XmlDocument();
					// With no resolver, external DTDs and entities are not fetched. Whitespace is
					// kept exactly as written.
					theDoc.XmlResolver = null;
					theDoc.PreserveWhitespace = true;
					theDoc.LoadXml(output);

					Console.WriteLine(ws.uploadProcessDefinition(site.ID.ToString(),web.ID.ToString(), list, processName, theDoc, null));
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
			}
		}
	}
}
