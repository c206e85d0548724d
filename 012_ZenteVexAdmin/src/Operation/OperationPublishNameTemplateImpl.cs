/*
 * Creates a name template through the workflow web service unless one with the same name already
 * exists. Credentials are explicit only when user, password and domain are all non-empty;
 * otherwise the default credentials are used. With overwrite set, the existence check is skipped
 * and updateNameTemplate is called directly. Errors are printed and not rethrown.
 */
namespace ZenteVex.Admin.Operation
{
	using System;
    using System.Resources;
	using System.Data;
	using System.Net;
	using System.Security.Principal;
	using Microsoft.SharePoint;
	using System.Xml.XPath;


	/// <summary>
	/// Summary description for OperationPublishNameTemplateImpl.
	/// </summary>
	public class OperationPublishNameTemplateImpl :OperationPublishCommon, IOperation
	{
		private String url;
		private String name;
		private String template;
		private String seedValue;
		private String user;
		private String password;
		private String domain;
		private String worlflowServer;
		private bool overwrite;


		public OperationPublishNameTemplateImpl(String theUrl, String theName, String theTemplate, String theSeedValue, String theUser, String thePassword, String theDomain, bool theOverwrite)
		{
			url = theUrl;
			name = theName;
			template = theTemplate;
			seedValue = theSeedValue;
			user = theUser;
			password = thePassword;
			domain = theDomain;
			overwrite = theOverwrite;
		}

		public void SetWorlflowServer(string wfServer)
		{
			this.worlflowServer = wfServer;
		}

		public void Execute()
		{
			try
			{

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
				ws.Credentials = credentials;
				ws.Url = ServicesUrl(url);

				if (overwrite)
				{
					ws.updateNameTemplate(-1, name, template, seedValue);
				}
				else
				{
					// Only the first table of the returned set is scanned. Names are compared with
					// ==, so the match is exact and case-sensitive.
					DataSet ds = ws.retrieveNameTemplates();
					DataTable dt = ds.Tables[0];
					bool doWork = true;
					for (int n = 0; n < dt.Rows.Count; n++)
					{
						String tbName = (String)dt.Rows[n]["Name"];
						if (tbName == name)
						{
							doWork = false;
							break;
						}
					}
					// When a match was found, the method ends without any call or message.
					if (doWork)
					{
						ws.updateNameTemplate(-1, name, template, seedValue);
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
			}
		}
	}
}
