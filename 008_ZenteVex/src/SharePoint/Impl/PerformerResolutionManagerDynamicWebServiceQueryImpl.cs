/*
 * Resolves workflow performers by calling a web service whose WSDL address, method name and
 * comma-separated arguments come from a parsed argument string. The constructor stores those
 * settings. Where GetPValue returns a non-empty configuration value for the username, password or
 * domain, that value replaces the argument. GetUsers fills field values into the method name and
 * into each argument, then runs InvokeWebServiceCall with elevated privileges.
 * InvokeWebServiceCall builds a dynamic proxy and, on failure, retries the WSDL retrieval and the
 * call once each with the impersonation account from configuration. The ProcessResult and
 * GetUserInfo overloads turn results given as a string, a string array, a nested array or
 * ActorInfo XML into lists of login name, email and full name.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Web;
using System.Data;
using System.Security;
using System.Security.Principal;
using System.ServiceModel;

using Thinktecture.Tools.Web.Services.DynamicProxy;

using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using System.Security.Cryptography;
using System.Net;
using StructureMap;

using ZenteVex.SVCore;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.View;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// Summary description for PerformerResolutionManagerDynamicWebServiceQueryImpl.
	/// </summary>
	public class PerformerResolutionManagerDynamicWebServiceQueryImpl : PerformerResolutionManagerDynamicCommon, IPerformerResolutionManager
	{
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
                private static System.Resources.ResourceManager rm  = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());
		/// <summary>
		/// Settings taken from the argument string. The constructor may swap username, password and
		/// domain for configuration values.
		/// </summary>
		private string wsdl;
		private string method;
		private string arguments;
		private string username;
		private string password;
		private string domain;

		public PerformerResolutionManagerDynamicWebServiceQueryImpl(string theArguments, SVConfigurationContext theConfigurationContext)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Arguments: {0}", theArguments);
			}
			// Reads the keys wsdl, method, arguments, changefields, username, password and domain.
			// A missing key leaves its field null.
			Hashtable arguments = SVUtility.ParseArguments(theArguments);
			wsdl = (string) arguments["wsdl"];
			method = (string) arguments["method"];
			this.arguments = (string) arguments["arguments"];
			changeFields = (string) arguments["changefields"];
			username = (string) arguments["username"];
			password = (string) arguments["password"];
			domain = (string) arguments["domain"];

			// Before we can use it, we need to decrypt it.
			IGlobalConfiguration globalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(theConfigurationContext);
			string pvalue = null;

			// When GetPValue gives null or empty, the raw argument is kept. The argument can
			// therefore be either a configuration key or the literal value. Password and domain
			// follow the same rule below.
			if (username != null && username.Length > 0)
			{
				logger.Info("Username is non-null.");
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Username: {0}", username);
				}

				logger.Info("About to attempt to get the encrypted username from the config.");
				pvalue = globalConfiguration.GetPValue(username);

				if (pvalue != null && pvalue.Length > 0)
				{
					logger.Info("Found the username in the config.");
					username = pvalue;
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Username from config: {0}", username);
					}
				}
			}

			if (password != null && password.Length > 0)
			{
				logger.Info("Password is non-null.");
				logger.Info("About to attempt to get the encrypted password from the config.");
				pvalue = globalConfiguration.GetPValue(password);

				if (pvalue != null && pvalue.Length > 0)
				{
					logger.Info("Found the password in the config.");
					password = pvalue;
				}
			}

			if (domain != null && domain.Length > 0)
			{
				logger.Info("Domain is non-null.");
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Domain: {0}", domain);
				}

				logger.Info("About to attempt to get the encrypted domain from the config.");
				pvalue = globalConfiguration.GetPValue(domain);

				if (pvalue != null && pvalue.Length > 0)
				{
					logger.Info("Found the domain in the config.");
					domain = pvalue;
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Domain from config: {0}", domain);
					}
				}
			}

			trace_logger.Exiting();
		}

		public override System.Xml.XmlDocument GetUsers(IKeyValuePairCollection theFieldValues)
		{
			trace_logger.Entering();
                	string aMethod = SVUtility.ProcessArgumentSubstitutions(method, theFieldValues, false);

			// Splits on every comma, so an argument value cannot itself contain a comma. For
			// example, "a,b" becomes two parameters, "a" then "b", and each piece gets its own
			// substitution.
			string[] args = arguments.Split(',');
			for (int i = 0; i < args.Length; i++)
			{
				args[i] = SVUtility.ProcessArgumentSubstitutions(args[i], theFieldValues, false);
			}

			ArrayList argList = new ArrayList(args);

			System.Xml.XmlDocument aReturn = null;

			// An impersonation using the token is the method to use.  All invocations of the Web Service
			// need to be inside the SPSecurity.RunWithElevatedPrivileges() method.
			SVCoreUtility.RunWithElevatedPrivileges(delegate
			{
				// The service result must be an XmlNode, or this cast throws.
				XmlNode aNode = (XmlNode) InvokeWebServiceCall(aMethod, argList);

				string theXml = SVUtility.GetString(aNode, true);
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Xml Node: {0}", theXml);
				}

				// The returned element may carry an empty "xmlns" attribute,
				// which is causing problems below.
				theXml = theXml.Replace("xmlns=\"\"", "");
				aReturn = new XmlDocument();
				aReturn.LoadXml(theXml);
			});
			trace_logger.Exiting();
			return aReturn;
		}

		private object InvokeWebServiceCall(string theMethod, ArrayList theArguments)
		{
			trace_logger.Entering();
			try
			{
				IGlobalConfiguration globalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();

				// Generated proxy assemblies go into a "ws" subfolder of the configured
				// TempDirectory, which is created on first use.
				string tempDirectory = globalConfiguration.GetValue("TempDirectory");
				tempDirectory = Path.Combine(tempDirectory, "ws");

				if (!Directory.Exists(tempDirectory))
				{
					Directory.CreateDirectory(tempDirectory);
				}

				// Adds a trailing backslash after Path.Combine so that AssemblyTemporaryPath ends
				// with a separator.
				tempDirectory += @"\";

				DynamicWebServiceProxy proxy = new DynamicWebServiceProxy();
				proxy.AssemblyTemporaryPath = tempDirectory;

				NetworkCredential aCredential;
				
				// Explicit credentials need a non-empty username and domain, but only a non-null
				// password, so an empty password is accepted. In every other case the default
				// network credentials fetch the WSDL.
				if (username != null && username.Length > 0 && 
					password != null && domain != null && domain.Length > 0)
				{
					// Use the credentials we were given.						
					logger.Info("About to set credentials for WSDL retrieval.");
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Username: {0}", username);
						logger.Debug("Domain: {0}", domain);
					}
					aCredential = new NetworkCredential(username, password, domain);						
					proxy.WsdlCredentials = aCredential;
				}
				else
				{
					// Use the default credentials.
					logger.Info("About to set DEFAULT WSDL credentials.");
					proxy.WsdlCredentials = CredentialCache.DefaultNetworkCredentials;
				}

				// If fetching the WSDL fails, it is retried once with the impersonation account. A
				// second failure falls through to the outer catch.
				try
				{
					proxy.Wsdl = wsdl;
				}
				catch (System.Exception e)
				{
					logger.Warn("Exception was thrown (continuing): {0}", e.ToString());


					// Retry with the credentials of the admin account.
					logger.Info("About to set the credentials to ZenteVex Admin before retrieving the WSDL.");
					// The impersonation username and domain are read with GetValue, and the
					// password with GetPValue.
					string svImpersonationUsername = globalConfiguration.GetValue("SharePointImpersonationUsername");
					string svImpersonationPassword = globalConfiguration.GetPValue("SharePointImpersonationPassword");
					string svImpersonationDomain = globalConfiguration.GetValue("SharePointImpersonationDomain");
					NetworkCredential svImpersonationCredential = new NetworkCredential(svImpersonationUsername, svImpersonationPassword, svImpersonationDomain);
					proxy.WsdlCredentials = svImpersonationCredential;

					proxy.Wsdl = wsdl;
					logger.Info("Retrieved the WSDL.");
				}

				// The method name and parameters are set after the WSDL has loaded. Parameters are
				// added in list order.
				proxy.MethodName = theMethod;

				for (int i = 0; i < theArguments.Count; i++)
				{
					proxy.AddParameter(theArguments[i]);
				}

				// The same test chooses the credentials for the call itself. The fallback here is
				// CredentialCache.DefaultCredentials, not DefaultNetworkCredentials.
				if (username != null && username.Length > 0 && 
					password != null && domain != null && domain.Length > 0)
				{
					logger.Info("About to set credentials.");
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Username: {0}", username);
						logger.Debug("Domain: {0}", domain);
					}
					aCredential = new NetworkCredential(username, password, domain);
					proxy.Credentials = aCredential;
				}
				else
				{
					logger.Info("About to set DEFAULT credentials.");
					proxy.Credentials = CredentialCache.DefaultCredentials;
				}

				object theReturn;

				// The invocation follows the same pattern: one retry with the impersonation
				// account after any exception.
				try
				{
					logger.Info("About to invoke the Web Service.");
					theReturn = proxy.InvokeCall();
					logger.Info("Invoked the Web Service.");
				}
				catch (System.Exception e)
				{
					logger.Warn("Exception was thrown (continuing): {0}", e.ToString());

					// Retry with the credentials of the admin account.
					logger.Info("About to set the credentials to ZenteVex Admin before invoking the method.");
					string svImpersonationUsername = globalConfiguration.GetValue("SharePointImpersonationUsername");
					string svImpersonationPassword = globalConfiguration.GetPValue("SharePointImpersonationPassword");
					string svImpersonationDomain = globalConfiguration.GetValue("SharePointImpersonationDomain");
					NetworkCredential svImpersonationCredential = new NetworkCredential(svImpersonationUsername, svImpersonationPassword, svImpersonationDomain);
					proxy.Credentials = svImpersonationCredential;

					logger.Info("About to invoke the Web Service.");
					theReturn = proxy.InvokeCall();
					logger.Info("Invoked the Web Service.");
				}

				if (logger.IsDebugEnabled)
				{
					logger.Debug("Return: {0}", theReturn);
				}
				trace_logger.Exiting();
				return theReturn;
			}
			catch (System.Exception e)
			{
				// Any failure, including a failed retry, is logged and then thrown again to the
				// caller.
				logger.Error("Exception thrown: {0}", e.ToString());
				throw e;
			}
		}

		/* GetUserInfo() when theArray is an array of three (one for each type, but maybe none).
 * 
 */
		private ArrayList GetUserInfo(string[] theArray, Guid theSiteGuid, Guid theWebGuid)
		{
			// Treats theArray as one user's fields in any order. An entry containing "@" is taken
			// as the email, one containing a backslash as the login, and anything else as the full
			// name. A later entry of the same kind overwrites an earlier one. For example,
			// {"DOMAIN\\name", "Full Name"} sets the login and full name and leaves the email
			// null.
			trace_logger.Entering();
			ArrayList returnValue = null;
			string loginName = null;
			string emailAddress = null;
			string fullName = null;
			for (int i = 0; i < theArray.Length; i++)
			{
				string temp = theArray[i];
				// I'm assuming if it has an "@" in it, that
				// it is an email address.
				if (temp.IndexOf("@") != -1)
				{
					emailAddress = temp;
				}
				else if (temp.IndexOf(@"\") != -1)
				{
					loginName = temp;
				}
				else
				{
					fullName = temp;
				}
			}
			if (loginName != null)
			{
				// SharePoint is queried only when a login was found and the email or full name is
				// missing. Only the missing ones are filled, from positions 1 and 3 of the
				// returned user.
				if (fullName == null || emailAddress == null)
				{
					// Look back to SharePoint to get the FullName or EmailAddress if it wasn't
					// returned from the call.
					IList aUser = GetUser(loginName, theSiteGuid, theWebGuid);
					if (aUser != null)
					{
						logger.Info("Found the user from SharePoint.");

						if (fullName == null)
						{
							fullName = (string) aUser[1];
						}
						if (emailAddress == null)
						{
							emailAddress = (string) aUser[3];
						}
					}
					else
					{
						logger.Info("DID NOT find the user in SharePoint.");
					}
				}
			}

			// We don't want to include users without a login name.
			if (loginName != null) 
			{
				returnValue = new ArrayList();
				if (logger.IsDebugEnabled)
				{
					logger.Debug("About to insert the following:");
					logger.Debug("Login Name: {0}", loginName);
					logger.Debug("Email: {0}", SVUtility.SafeToString(emailAddress));
					logger.Debug("Full Name: {0}", SVUtility.SafeToString(fullName));
				}
				// Entries are ordered login, email, full name, the same order that
				// ProcessResult(XmlNode) produces.
				returnValue.Add(loginName);
				returnValue.Add(SVUtility.SafeToString(emailAddress));
				returnValue.Add(SVUtility.SafeToString(fullName));
			}

			trace_logger.Exiting();
			return returnValue;
		}

		/* ProcessResult(string) when it is theUser.
		 * 
		 */
		private ArrayList ProcessResult(string theLoginName, Guid theSiteGuid, Guid theWebGuid)
		{
			// Always returns a list with exactly one entry. It holds base.GetUserInfo's result, or
			// a login-only entry with blank email and full name when that lookup returns null.
			trace_logger.Entering();

			ArrayList returnArray = new ArrayList();

			ArrayList info = base.GetUserInfo(theLoginName, theSiteGuid, theWebGuid);
			if (info != null)
			{
				logger.Info("GetUserInfo() returned a non-null value.  Adding to the result list.");
				returnArray.Add(info);
			}
			else
			{
logger.Info("GetUserInfo() returned a NULL value.  Adding just the login name to the result list.  This user will not get an email notification.");
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Login Name: {0}", theLoginName);
				}
				info = new ArrayList();
				info.Add(theLoginName);

				// Empty email address.
				info.Add("");

				// Empty Fullname.
				info.Add("");
				returnArray.Add(info);
			}

			trace_logger.Exiting();
			return returnArray;
		}

		/* ProcessResult(string[]) when it is theUser or theAllMembers.
		 * 
		 */
		private ArrayList ProcessResult(string[] theArray, Guid theSiteGuid, Guid theWebGuid, bool isTeam)
		{
			// When isTeam is true, each element is a login resolved through the base overload, and
			// logins that fail to resolve are dropped. Otherwise the whole array is one user's
			// fields, parsed by GetUserInfo above. The result is an empty list when no login is
			// found.
			trace_logger.Entering();

			ArrayList returnArray = new ArrayList();

			// We're dealing with theAllMembers.
			if (isTeam)
			{
				for (int i = 0; i < theArray.Length; i++)
				{
					ArrayList info = base.GetUserInfo(theArray[i], theSiteGuid, theWebGuid);
					if (info != null)
					{
						returnArray.Add(info);
					}
				}
			}
			// We're dealing with theUser.
			else
			{
				ArrayList info = GetUserInfo(theArray, theSiteGuid, theWebGuid);
				if (info != null)
				{
					returnArray.Add(info);
				}
			}

			trace_logger.Exiting();
			return returnArray;
		}

		/* ProcessResult(string[][]) when it is theAllMembers or theUsers.
		 * 
		 */
		private ArrayList ProcessResult(string[][] theArray, Guid theSiteGuid, Guid theWebGuid)
		{
			// Each inner array is one user's fields. A null outer array gives an empty list, and
			// users without a login are dropped.
			trace_logger.Entering();
			ArrayList returnArray = new ArrayList();
			if (theArray != null)
			{
				for (int i = 0; i < theArray.Length; i++)
				{
					string[] temp = theArray[i];
					ArrayList info = GetUserInfo(temp, theSiteGuid, theWebGuid);
					if (info != null)
					{
						returnArray.Add(info);
					}
				}
			}
			trace_logger.Exiting();
			return returnArray;
		}

		/// <summary>
		/// Parses ActorInfo XML into one [login, email, name] list per actor, with "" for any
		/// missing child. For example, an ActorInfo holding only UserLoginName gives [login, "",
		/// ""]. Unlike GetUserInfo, entries with no login are kept.
		/// </summary>
		private ArrayList ProcessResult(XmlNode theXmlNode)
		{
			trace_logger.Entering();

			string theXml = SVUtility.GetString(theXmlNode, true);
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Xml Node: {0}", theXml);
			}

			// The returned element may carry an empty "xmlns" attribute,
			// which is causing problems below.
			theXml = theXml.Replace("xmlns=\"\"", "");
			XmlDocument xmldoc = new XmlDocument();
			xmldoc.LoadXml(theXml);
			
			ArrayList returnArray = new ArrayList();

			// Only ActorInfo children of a root ArrayOfActorInfo are read. XML of any other shape
			// gives an empty list.
			XmlNodeList actorInfos = xmldoc.SelectNodes("/ArrayOfActorInfo/ActorInfo");
			foreach (XmlNode anActorInfo in actorInfos)
			{
				ArrayList tempArray = new ArrayList();
				XmlNode aNode = anActorInfo.SelectSingleNode("UserLoginName");
				if (aNode != null)
				{
					tempArray.Add(aNode.InnerText);
				}
				else
				{
					tempArray.Add("");
				}

				aNode = anActorInfo.SelectSingleNode("UserEmail");
				if (aNode != null)
				{
					tempArray.Add(aNode.InnerText);
				}
				else
				{
					tempArray.Add("");
				}

				aNode = anActorInfo.SelectSingleNode("UserName");
				if (aNode != null)
				{
					tempArray.Add(aNode.InnerText);
				}
				else
				{
					tempArray.Add("");
				}
				returnArray.Add(tempArray);
			}

			trace_logger.Exiting();
			return returnArray;
		}

		public IList GetPool(PerformerResolutionManagerGetPoolContext theContext)
		{
			IList returnValue = null;

			return returnValue;
		}
	}
}
