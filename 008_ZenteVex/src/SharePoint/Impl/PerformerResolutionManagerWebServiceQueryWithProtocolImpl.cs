/*
 * Resolves workflow performers by calling a web service method through a proxy generated from a
 * WSDL address, then normalising the reply into per-user lists ordered id, name, login, email. The
 * constructor reads the wsdl, method, pool method and credential pairs, and swaps each credential
 * for a configured value when one exists. DoQuery fills current-user and form placeholders into
 * comma-separated call arguments and invokes the service via InvokeWebServiceCall. It then
 * dispatches on the runtime type of the reply (string, string array, jagged array or XML node) to
 * a matching ProcessResult overload, which uses GetUserInfo and the inherited GetUser to fill
 * names and emails from SharePoint.
 */
using System;
using System.Collections;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Web;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Thinktecture.Tools.Web.Services.DynamicProxy;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SVCore;
using ZenteVex.View;
using ZenteVex.WorkFlow;


namespace ZenteVex.SharePoint.Impl
{
	public class PerformerResolutionManagerWebServiceQueryWithProtocolImpl
		: PerformerResolutionManagerQueryCommon, IPerformerResolutionManager
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger
			("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger
			("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Message texts for the exceptions raised below are looked up here by key and formatted
		/// with the WSDL and the method name.
		/// </summary>
		private static ResourceManager rm
			= new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

		/// <summary>
		/// Address given to the proxy as its WSDL source, and also inserted into every error
		/// message this class raises.
		/// </summary>
		private string wsdl;
		private string listId;
		/// <summary>
		/// The three credential fields start as the raw argument values and may be replaced in the
		/// constructor. They are used only together, when username and domain are non-empty and
		/// password is not null; otherwise default network credentials apply.
		/// </summary>
		private string username;
		private string password;
		private string domain;
		private int itemId;
		
		public PerformerResolutionManagerWebServiceQueryWithProtocolImpl
			(string theArguments, SVCore.SVConfigurationContext theConfigurationContext)
			: base(theArguments)
		{
			trace_logger.Entering();

			// Reads the pairs the base class has already parsed. "method" becomes the base Query
			// and "poolmethod" the base PoolQuery.
			Hashtable nameValuePairs = this.ParsedArguments;
			wsdl = (string) nameValuePairs["wsdl"];
			base.Query = (string) nameValuePairs["method"];
			base.PoolQuery = (string) nameValuePairs["poolmethod"];
			username = (string) nameValuePairs["username"];
			password = (string) nameValuePairs["password"];
			domain = (string) nameValuePairs["domain"];

			IGlobalConfiguration globalConfiguration
				= GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(theConfigurationContext);

			// Each non-empty credential argument is first treated as a configuration key. If
			// GetPValue on it returns a non-empty value, that value replaces the argument;
			// otherwise the argument stays as the literal credential. The shared val is reassigned
			// before each test, so one lookup's result cannot leak into the next.
			string val = null;
			if (username != null && username.Length > 0)
			{
				logger.Info("Username is non-null.");

				logger.Info("About to attempt to get the username from the config.");
				val = globalConfiguration.GetPValue(username);

				if (val != null && val.Length > 0)
				{
					logger.Info("Got the username from the config.");
					username = val;

					if (logger.IsDebugEnabled)
						logger.Debug("Username from config: {0}", username);
				}
			}

			if (password != null && password.Length > 0)
			{
				logger.Info("Password is non-null.");

				logger.Info("About to attempt to get the password from the config.");
				val = globalConfiguration.GetPValue(password);

				if (val != null && val.Length > 0)
				{
					logger.Info("Got the password from the config.");
					password = val;
				}
			}

			if (domain != null && domain.Length > 0)
			{
				logger.Info("Domain is non-null.");

				logger.Info("About to attempt to get the domain from the config.");
				val = globalConfiguration.GetPValue(domain);

				if (val != null && val.Length > 0)
				{
					logger.Info("Got the domain from the config.");
					domain = val;

					if (logger.IsDebugEnabled)
						logger.Debug("Domain from config: {0}", domain);
				}
			}

			trace_logger.Exiting();
		}

		/// <summary>
		/// Builds a proxy from the WSDL, sets the method name and positional parameters, and
		/// returns whatever the call returns. Loading the WSDL and invoking the method each get one
		/// retry with the impersonation account from global configuration after a first failure. A
		/// second failure, or any other error, is logged and rethrown to DoQuery.
		/// </summary>
		private object InvokeWebServiceCall
			(string theMethod, ArrayList theArguments)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
				logger.Debug("Method: {0}", theMethod);

			try
			{
				IGlobalConfiguration globalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
				// Generated proxy assemblies go into a "ws" subfolder of the configured
				// TempDirectory, which is created on first use. A trailing backslash is appended
				// before the path is handed to the proxy.
				string assemblyTemporaryPath = globalConfiguration.GetValue("TempDirectory");
				assemblyTemporaryPath = Path.Combine(assemblyTemporaryPath, "ws");

				if (!Directory.Exists(assemblyTemporaryPath))
					Directory.CreateDirectory(assemblyTemporaryPath);

				assemblyTemporaryPath = assemblyTemporaryPath + @"\";

				DynamicWebServiceProxy dynamicWebServiceProxy = new DynamicWebServiceProxy();


				dynamicWebServiceProxy.AssemblyTemporaryPath = assemblyTemporaryPath;

				if (username != null && username.Length > 0
				&& password != null && domain != null && domain.Length > 0)
				{
					logger.Info("About to set credentials for WSDL retrieval.");

					if (logger.IsDebugEnabled)
					{
						logger.Debug("Username: {0}", username);
						logger.Debug("Domain: {0}", domain);
					}

					NetworkCredential networkCredential
						= new NetworkCredential(username, password, domain);
					dynamicWebServiceProxy.WsdlCredentials = networkCredential;
				}
				else
				{
					logger.Info("About to set DEFAULT WSDL credentials.");

					dynamicWebServiceProxy.WsdlCredentials = (NetworkCredential) CredentialCache.DefaultNetworkCredentials;
				}

				try
				{
					// If assigning Wsdl throws, the impersonation username, password (read through
					// GetPValue) and domain from global configuration replace the WSDL credentials
					// and the assignment is tried once more. A second failure goes to the outer
					// catch.
					dynamicWebServiceProxy.Wsdl = wsdl;
				}
				catch (Exception ex)
				{
					logger.Warn("Exception was thrown (continuing): {0}", ex.ToString());

					logger.Info("About to set the credentials to ZenteVex Admin before retrieving the WSDL.");
					string sharePointUsername = globalConfiguration.GetValue("SharePointImpersonationUsername");
					string sharePointPassword = globalConfiguration.GetPValue("SharePointImpersonationPassword");
					string sharePointDomain = globalConfiguration.GetValue("SharePointImpersonationDomain");
					NetworkCredential sharePointNetworkCredential
						= new NetworkCredential(sharePointUsername, sharePointPassword, sharePointDomain);
					dynamicWebServiceProxy.WsdlCredentials = sharePointNetworkCredential;

					dynamicWebServiceProxy.Wsdl = wsdl;

					logger.Info("Retrieved the WSDL.");
				}

			   dynamicWebServiceProxy.MethodName = theMethod;

				// Arguments are added in list order, so their positions must match the web
				// method's parameter order.
				for (int i = 0; i < theArguments.Count; i++)
					dynamicWebServiceProxy.AddParameter(theArguments[i]);

				// Call credentials are chosen again with the same test. An impersonation fallback
				// used for the WSDL therefore does not carry over to the call itself.
				if (username != null && username.Length > 0
				&& password != null && domain != null && domain.Length > 0)
				{
					logger.Info("About to set credentials.");

					if (logger.IsDebugEnabled)
					{
						logger.Debug("Username: {0}", username);
						logger.Debug("Domain: {0}", domain);
					}

					NetworkCredential networkCredential
						= new NetworkCredential(username, password, domain);
					dynamicWebServiceProxy.Credentials = networkCredential;

					logger.Info("Set credentials.");
				}
				else
				{
					logger.Info("About to set DEFAULT credentials.");

					dynamicWebServiceProxy.Credentials = CredentialCache.DefaultNetworkCredentials;

					logger.Info("Set DEFAULT credentials.");
				}

				object returnValue;

				// Same single retry as for the WSDL: on failure the call credentials switch to the
				// impersonation account and InvokeCall runs again. An exception from that second
				// call propagates to the outer catch.
				try
				{
					logger.Info("About to invoke the Web Service.");
					returnValue = dynamicWebServiceProxy.InvokeCall();
					logger.Info("Invoked the Web Service.");
				}
				catch (Exception ex)
				{
					logger.Warn("Exception was thrown (continuing): {0}", ex.ToString());

					logger.Info("About to set the credentials to ZenteVex Admin before invoking the method.");
					string sharePointUsername = globalConfiguration.GetValue("SharePointImpersonationUsername");
					string sharePointPassword = globalConfiguration.GetPValue("SharePointImpersonationPassword");
					string sharePointDomain = globalConfiguration.GetValue("SharePointImpersonationDomain");
					NetworkCredential sharePointNetworkCredential
						= new NetworkCredential(sharePointUsername, sharePointPassword, sharePointDomain);
					dynamicWebServiceProxy.Credentials = sharePointNetworkCredential;

					logger.Info("About to invoke the Web Service.");
					returnValue = dynamicWebServiceProxy.InvokeCall();
					logger.Info("Invoked the Web Service.");
				}

				if (logger.IsDebugEnabled)
					logger.Debug("Return: {0}", returnValue);

				trace_logger.Exiting();
				return returnValue;
			}
			catch (Exception ex)
			{
				logger.Error("Exception thrown: {0}", ex.ToString());
				throw ex;
			}
		}

		/// <summary>
		/// Builds one user entry from a single DOMAIN\login value. A login without a backslash
		/// raises the UnrecognizedFormat message, which names the WSDL, the query and the login. If
		/// GetUser finds the user, its list is copied as is, with index 1 read as the name and
		/// index 3 as the email for logging. Otherwise a placeholder of 0, an empty name, the login
		/// and an empty email is returned.
		/// </summary>
		private ArrayList GetUserInfo
			(string theLoginName, Guid theSiteGuid, Guid theWebGuid)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Login Name: {0}", theLoginName);
				logger.Debug("Site GUID: {0}", theSiteGuid);
				logger.Debug("Web GUID: {0}", theWebGuid);
			}

			if (theLoginName.IndexOf(@"\") == -1)
			{
				throw new Exception
					(string.Format(rm.GetString("SharePoint.Impl.PerformerResolutionManagerWebServiceQueryImpl.UnrecognizedFormat"),
						wsdl, Query, theLoginName));
			}

			ArrayList list = null;
			if (theLoginName != null)
			{
				IList result = GetUser(theLoginName, theSiteGuid, theWebGuid);

				if (result != null)
				{
					logger.Info("Found the user from SharePoint.");

					if (logger.IsDebugEnabled)
					{
						logger.Debug("About to insert the following:");
						logger.Debug("Login Name: {0}", theLoginName);
						logger.Debug("Email: {0}", SVUtility.SafeToString((string) result[3]));
						logger.Debug("Full Name: {0}", SVUtility.SafeToString((string) result[1]));
					}

					list = new ArrayList();
					list.AddRange(result);
				}
				else
				{
					logger.Info("DID NOT find the user in SharePoint. " +
						"Adding just the login name to the result list.  This user will not get an email notification.");

					if (logger.IsDebugEnabled)
						logger.Debug("Login Name: {0}", theLoginName);

					list = new ArrayList();
					list.Add(0);
					list.Add(@"");
					list.Add(theLoginName);
					list.Add(@"");
				}
			}

			trace_logger.Exiting();
			return list;
		}

		/// <summary>
		/// Treats the array as the fields of one user, classifying each element by content. Any "@"
		/// makes it the email; otherwise a backslash makes it the login; anything else is the real
		/// name. A later element of the same kind overwrites an earlier one, and a value with both
		/// "@" and a backslash counts as the email. Without a login element the method returns
		/// null, and callers drop that result.
		/// </summary>
		private ArrayList GetUserInfo
			(string[] theArray, Guid theSiteGuid, Guid theWebGuid)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Array: {0}", LogUtility.GetString(theArray));
				logger.Debug("Site GUID: {0}", theSiteGuid);
				logger.Debug("Web GUID: {0}", theWebGuid);
			}

			ArrayList list = null;

			string loginName = null;
			string email = null;
			string realName = null;

			for (int i = 0; i < theArray.Length; i++)
			{
				string val = theArray[i];
				if (val.IndexOf("@") != -1)
				{
					email = val;
				}
				else if (val.IndexOf(@"\") != -1)
				{
					loginName = val;
				}
				else
				{
					realName = val;
				}
			}

			if (loginName != null)
			{
				// SharePoint is consulted only while the name or email is still missing, and only
				// the missing field is filled, from GetUser's index 1 or index 3. An array holding
				// just a DOMAIN\login therefore takes both fields from SharePoint when the user is
				// found.
				if (realName == null || email == null)
				{
					IList result = GetUser(loginName, theSiteGuid, theWebGuid);

					if (result != null)
					{
						logger.Info("Found the user from SharePoint.");

						if (realName == null)
							realName = (string) result[1];

						if (email == null)
							email = (string) result[3];
					}
					else
					{
						logger.Info("DID NOT find the user in SharePoint.");
					}
				}
			}

			if (loginName != null)
			{
				list = new ArrayList();

				if (logger.IsDebugEnabled)
				{
					logger.Debug("About to insert the following:");
					logger.Debug("Login Name: {0}", loginName);
					logger.Debug("Email: {0}", SVUtility.SafeToString(email));
					logger.Debug("Full Name: {0}", SVUtility.SafeToString(realName));
				}

				// The field order is id, name, login, email, as the other builders use.
				list.Add(0);
				list.Add(SVUtility.SafeToString(realName));
				list.Add(loginName);
				list.Add(SVUtility.SafeToString(email));
			}

			trace_logger.Exiting();
			return list;
		}

		/// <summary>
		/// Wraps the entry GetUserInfo builds for one login into a one-element result list. A login
		/// without a backslash makes GetUserInfo throw, and that exception reaches DoQuery's catch.
		/// </summary>
		private ArrayList ProcessResult
			(string theLoginName, Guid theSiteGuid, Guid theWebGuid)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Login Name: {0}", theLoginName);
				logger.Debug("Site GUID: {0}", theSiteGuid);
				logger.Debug("Web GUID: {0}", theWebGuid);
			}

			ArrayList resultList = new ArrayList();

			ArrayList entry = GetUserInfo(theLoginName, theSiteGuid, theWebGuid);
			if (entry != null)
			{
				logger.Info("GetUserInfo() returned a non-null value.  Adding to the result list.");

				resultList.Add(entry);
			}
			else
			{
				logger.Info("GetUserInfo() returned a NULL value.  Adding just the login name to the result list.  This user will not get an email notification.");

				if (logger.IsDebugEnabled)
					logger.Debug("Login Name: {0}", theLoginName);

				entry = new ArrayList();
				entry.Add(0);
				entry.Add(theLoginName);
				entry.Add(@"");
				entry.Add(@"");

				resultList.Add(entry);
			}

			trace_logger.Exiting();
			return resultList;
		}

		/// <summary>
		/// Decides whether the array lists several users' logins or holds one user's fields. Only
		/// arrays of up to three elements are inspected. If every element contains a backslash,
		/// each is a separate user; otherwise the whole array is one user. Arrays longer than three
		/// are always taken as login lists, so four values where one lacks a backslash make
		/// GetUserInfo throw. An empty array yields an empty list, which DoQuery rejects.
		/// </summary>
		private ArrayList ProcessResult
			(string[] theArray, Guid theSiteGuid, Guid theWebGuid)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Array: {0}", LogUtility.GetString(theArray));
				logger.Debug("Site GUID: {0}", theSiteGuid);
				logger.Debug("Web GUID: {0}", theWebGuid);
			}

			ArrayList resultList = new ArrayList();

			bool allAreLoginNames = true;
			// Just that we can tell the difference from something like an ID (string[] of 3)
			if (theArray.Length <= 3)
			{
				for (int i = 0; i < theArray.Length; i++)
				{
					if (theArray[i].IndexOf(@"\") == -1)
					{
						allAreLoginNames = false;
						break;
					}
				}
			}

			// For example, two DOMAIN\login values yield two entries, while a name, a login and an
			// "@" value yield one entry built by field classification.
			if (allAreLoginNames)
			{
				// Each element represents a new user
				for (int i = 0; i < theArray.Length; i++)
				{
					ArrayList entry = GetUserInfo(theArray[i], theSiteGuid, theWebGuid);
					if (entry != null)
						resultList.Add(entry);
				}
			}
			else
			{
				ArrayList entry = GetUserInfo(theArray, theSiteGuid, theWebGuid);
				if (entry != null)
					resultList.Add(entry);
			}

			trace_logger.Exiting();
			return resultList;
		}

		/// <summary>
		/// Each inner array is one user's fields, resolved through the field-classifying
		/// GetUserInfo. Users with no login element are skipped, and a null outer array gives an
		/// empty list.
		/// </summary>
		private ArrayList ProcessResult
			(string[][] theArray, Guid theSiteGuid, Guid theWebGuid)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Array: {0}", LogUtility.GetString(theArray));
				logger.Debug("Site Guid: {0}", theSiteGuid);
				logger.Debug("Web Guid: {0}", theWebGuid);
			}

			// Each element represents a new user
			ArrayList resultList = new ArrayList();

			if (theArray != null)
			{
				for (int i = 0; i < theArray.Length; i++)
				{
					string[] element = (string[]) theArray[i];

					ArrayList entry = GetUserInfo(element, theSiteGuid, theWebGuid);
					if (entry != null)
						resultList.Add(entry);
				}
			}

			trace_logger.Exiting();
			return resultList;
		}

		/// <summary>
		/// Turns an XML reply of ActorInfo records into entries ordered id, name, login, email. The
		/// node is serialized to text and reloaded into a new document with external resolution
		/// disabled. A missing UserId becomes the integer 0, while a present one stays as text;
		/// other missing children become empty strings. If the root is not ArrayOfActorInfo, the
		/// list comes back empty and DoQuery reports insufficient results.
		/// </summary>
		private ArrayList ProcessResult
			(XmlNode theXmlNode)
		{
			trace_logger.Entering();

			string xml = SVUtility.GetString(theXmlNode, true);
			if (logger.IsDebugEnabled)
				logger.Debug("Xml Node: {0}", xml);

			// Literal xmlns="" declarations are stripped from the text before reloading. The
			// unprefixed XPath below matches only elements that end up in no namespace.
			xml = xml.Replace(@"xmlns=""""", "");

			XmlDocument document = new XmlDocument();
			document.XmlResolver = null;
			document.LoadXml(xml);

			ArrayList resultList = new ArrayList();

			XmlNodeList actorNodes = document.SelectNodes("/ArrayOfActorInfo/ActorInfo");
			foreach (XmlNode actorNode in actorNodes)
			{
				ArrayList actorInfo = new ArrayList();

				XmlNode idNode = actorNode.SelectSingleNode("UserId");
				if (idNode != null)
					actorInfo.Add(idNode.InnerText);
				else
					actorInfo.Add(0);

				XmlNode nameNode = actorNode.SelectSingleNode("UserName");
				if (nameNode != null)
					actorInfo.Add(nameNode.InnerText);
				else
					actorInfo.Add("");

				XmlNode loginNode = actorNode.SelectSingleNode("UserLoginName");
				if (loginNode != null)
					actorInfo.Add(loginNode.InnerText);
				else
					actorInfo.Add("");

				XmlNode emailNode = actorNode.SelectSingleNode("UserEmail");
				if (emailNode != null)
					actorInfo.Add(emailNode.InnerText);
				else
					actorInfo.Add("");

				resultList.Add(actorInfo);
			}

			trace_logger.Exiting();
			return resultList;
		}

		/// <summary>
		/// When the resolver is not displayed, appends a script statement to the base markup that
		/// adds a hidden input to the html variable. The input's id and name are RecipientId_
		/// followed by the performer's unique identifier and the process definition id, so
		/// identifier abc and id 7 give RecipientId_abc_7, with the value unknown. Quotes are
		/// escaped twice: once for C# and once inside the script's string literal.
		/// </summary>
		public override string GetMarkup
			(PerformerResolutionManagerGetMarkupContext theContext)
		{
			trace_logger.Entering();

			string buffer = base.GetMarkup(theContext);

			if (!this.Display)
			{
				IWFPerformerDef performerDef = theContext.PerformerDef;
				string guid = performerDef.getUniqueIdentifier();

				WFProcessDef def = theContext.ProcessDef;

				string currentUserName = theContext.CurrentUserName;

				string recipientFieldId = "RecipientId_" + guid.ToString() + "_" + def.getId();
				buffer += "html += \"<input type=\\\"hidden\\\" id=\\\"" + recipientFieldId
					+ "\\\" name=\\\"" + recipientFieldId + "\\\" value=\\\"unknown\\\">\";";
			}

			if (logger.IsDebugEnabled)
				logger.Debug("Return: {0}", buffer);

			trace_logger.Exiting();
			return buffer;
		}

		/// <summary>
		/// Returns null when no query is given or the service returns null. Otherwise it returns a
		/// non-empty list of entries or throws.
		/// </summary>
		public override IList DoQuery
			(SVTransactionContext theTransactionContext, Guid theSiteGuid, Guid theWebGuid,
				string theLoginName, string theReferenceId, string theQuery, string theArguments,
				string theFormXml)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("AppDomain.BaseDirectory: '{0}'", AppDomain.CurrentDomain.BaseDirectory);
				logger.Debug("Site GUID: {0}", theSiteGuid);
				logger.Debug("Web GUID: {0}", theWebGuid);
				logger.Debug("Login Name: {0}", theLoginName);
				logger.Debug("Reference ID: {0}", theReferenceId);
				logger.Debug("Query: {0}", theQuery);
				logger.Debug("Arguments: {0}", theArguments);
				logger.Debug("Form XML: {0}", theFormXml);
			}

			IList resultList = null;

			if (theQuery != null && theQuery.Length > 0)
			{
				try
				{
					ArrayList argumentArrayList = new ArrayList();

					// Without an arguments attribute, the web method is called with no parameters.
					if (theArguments != null)
					{
						logger.Info("BRANCH: The 'arguments' attribute is non-null.");

						if (logger.IsDebugEnabled)
							logger.Debug("Arguments: {0}", theArguments);

						ISVUser theCurrentUser = null;
						// The delegate resolves the site, web and current user through the
						// elevation helper, and fills the captured theCurrentUser and
						// argumentArrayList.
						SVCore.SVCoreUtility.RunWithElevatedPrivileges(
							delegate()
							{
								using (SiteWebPair siteWebPair = SVCore.SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
								{
									SPSite site = siteWebPair.Site;
									SPWeb web = siteWebPair.Web;

									logger.Info("About to look up the current user.");
									theCurrentUser = GetCurrentUser(web, theLoginName);
									logger.Info("Looked up the current user.");

									string theFormDataXml = theFormXml;

									logger.Info("About to process the arguments.");

									theArguments = theArguments.Replace("[$CurrentUser.LoginName]", theLoginName);
									if (theLoginName != null && theLoginName.Length > 0 && theLoginName.IndexOf(@"\") != -1)
									{
										theArguments = theArguments.Replace("[$CurrentUser.UserName]", theLoginName.Substring(theLoginName.IndexOf(@"\") + 1));
										theArguments = theArguments.Replace("[$CurrentUser.UserDomain]", theLoginName.Substring(0, theLoginName.IndexOf(@"\")));
									}

									string[] arguments = theArguments.Split(',');
									for (int i = 0; i < arguments.Length; i++)
									{
										arguments[i] = ProcessArgumentSubstitutions(arguments[i], web,
											theCurrentUser, theReferenceId, theFormDataXml,
											false, false);
									}

									logger.Info("Processed the arguments.");

									if (logger.IsDebugEnabled)
									{
										for (int i = 0; i < arguments.Length; i++)
											logger.Debug("Argument {0}: {1}", i, arguments[i]);
									}

									argumentArrayList.AddRange(arguments);
								}
							}
						);
					}

					object result = InvokeWebServiceCall(theQuery, argumentArrayList);

					if (logger.IsDebugEnabled)
						logger.Debug("Result: {0}", result);

					if (result != null)
					{
						ArrayList resultList2 = null;

						// The reply's runtime type picks the ProcessResult overload. Any other
						// type leaves resultList2 null and raises UnrecognizedReturn, while an
						// empty list raises InsufficientResults; both messages are formatted with
						// the WSDL and the method.
						if (result is string)
						{
							resultList2 = ProcessResult((string) result, theSiteGuid, theWebGuid);
						}
						else if (result is string[])
						{
							resultList2 = ProcessResult((string[]) result, theSiteGuid, theWebGuid);
						}
						else if (result is string[][])
						{
							resultList2 = ProcessResult((string[][]) result, theSiteGuid, theWebGuid);
						}
						else if (result is XmlNode)
						{
							resultList2 = ProcessResult((XmlNode) result);
						}

						if (resultList2 == null)
						{
							throw new Exception(string.Format(
								rm.GetString("SharePoint.Impl.PerformerResolutionManagerWebServiceQueryImpl.UnrecognizedReturn"),
								wsdl, theQuery));
						}
						else if (resultList2.Count == 0)
						{
							throw new Exception(string.Format(
								rm.GetString("SharePoint.Impl.PerformerResolutionManagerWebServiceQueryImpl.InsufficientResults"),
								wsdl, theQuery));
						}

						resultList = resultList2;
					}
				}
				catch (Exception ex)
				{
					// Errors are logged and rethrown, so a failed lookup reaches the caller
					// instead of yielding an empty result.
					logger.Error("Exception thrown: {0}", ex.ToString());
					throw ex;
				}
			}

			trace_logger.Exiting();
			return resultList;
		}
	}
}
