/*
 * Builds the performer-resolution manager for a workflow step from a type name and an argument
 * string. First it loads the configuration for the given context and rewrites the arguments with
 * configured search/replace pairs: one unnumbered pair, then numbered pairs counting up from 0.
 * Then it maps the type name to an implementation, passing the rewritten arguments and, for some
 * types, the configuration context. Arguments are only logged after HidePassword has masked their
 * credentials.
 */
using System;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using StructureMap;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.WorkFlow;
using ZenteVex.View;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// Registers this class with StructureMap under its full type name.
	/// </summary>
	[PluggableAttribute("ZenteVex.SharePoint.Impl.PerformerResolutionManagerFactorySPImpl", "")]
	public class PerformerResolutionManagerFactorySPImpl : IPerformerResolutionManagerFactory
	{
		// Note: standard per-class initialization of the logger(s) we're using.
		// {
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString ());
		/// <summary>
		/// Separate logger names let entering/exiting trace and timing output be configured apart
		/// from the class logger.
		/// </summary>
		private static SVLogger trace_logger = SVLogManager.GetLogger ("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString ());
		private static SVLogger timer_logger = SVLogManager.GetLogger ("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString ());
		// }
 
		public IPerformerResolutionManager GetPerformerResolutionManager(String theType, String theArguments, SVConfigurationContext theConfigurationContext)
		{
			trace_logger.Entering ();

			logger.Info("About to apply the WorkflowSearch/WorkflowReplace to the arguments.");
			IConfigurationFactory configurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
			IConfiguration configuration = configurationFactory.GetConfiguration(theConfigurationContext);

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Argument before replace: {0}", HidePassword (theArguments));
			}

			// Settings are looked up for the context's site and web, with Guid.Empty for the third
			// scope; an empty search value skips the unnumbered pair entirely.
			String search = configuration.GetValue("WorkflowSearch", "", theConfigurationContext.SiteGuid, theConfigurationContext.WebGuid, Guid.Empty);
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Search: {0}", search);
			}
			if (!String.IsNullOrEmpty(search))
			{
				String replace = configuration.GetValue("WorkflowReplace", "", theConfigurationContext.SiteGuid, theConfigurationContext.WebGuid, Guid.Empty);
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Replace: {0}", replace);
				}
				// Unlike the numbered pairs below, an empty replace value is still applied here,
				// deleting every occurrence of the search text.
				if (replace != null)
				{
					theArguments = theArguments.Replace(search, replace);
				}
			}

			// Numbered pairs are read as WorkflowSearch0/WorkflowReplace0,
			// WorkflowSearch1/WorkflowReplace1 and so on, until the first empty search value. If 0
			// and 2 are set but 1 is empty, pair 2 is never read. Each pair works on the previous
			// pair's output, so order matters.
			int numSearches = 0;
			search = configuration.GetValue("WorkflowSearch" + numSearches, "", theConfigurationContext.SiteGuid, theConfigurationContext.WebGuid, Guid.Empty);
			while (!String.IsNullOrEmpty(search))
			{
				String replace = configuration.GetValue("WorkflowReplace" + numSearches, "", theConfigurationContext.SiteGuid, theConfigurationContext.WebGuid, Guid.Empty);
				// An empty replace value skips only this pair; the scan still moves on to the next
				// index.
				if (!String.IsNullOrEmpty(replace))
				{
					theArguments = theArguments.Replace(search, replace);
				}
				++ numSearches;
				search = configuration.GetValue("WorkflowSearch" + numSearches, "", theConfigurationContext.SiteGuid, theConfigurationContext.WebGuid, Guid.Empty);
			}

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Argument after replace: {0}", HidePassword (theArguments));
			}
			logger.Info("Applied the WorkflowSearch/WorkflowReplace to the arguments.");

			IPerformerResolutionManager returnval = null;
			// Names are compared exactly and case-sensitively. theType must not be null: the
			// equality tests would all fail and StartsWith would throw.
			if(theType == "RandomFromRole")
			{
				returnval = new PerformerResolutionManagerSelectRandomImpl();
			}
			else if (theType == "SelectFromRole")
			{
				returnval = new PerformerResolutionManagerSelectFromRoleImpl();
			}
			else if (theType.StartsWith ("Custom"))
			{
				returnval = new PerformerResolutionManagerCustomImpl(theArguments);
			}
			else if (theType == "GetFromUserProfile")
			{
				returnval = new PerformerResolutionManagerGetFromUserProfileImpl(theArguments);
			}
			else if (theType == "AdoNetQuery")
			{
				returnval = new PerformerResolutionManagerAdoNetQueryImpl(theArguments);
			}
			else if (theType == "OdbcQuery")
			{
				returnval = new PerformerResolutionManagerOdbcQueryImpl(theArguments);
			}
			else if (theType == "SiteGroupDriven")
			{
				returnval = new PerformerResolutionManagerSiteGroupImpl(theArguments);
			}
			else if (theType == "WebService")
			{
				returnval = new PerformerResolutionManagerWebServiceQueryImpl(theArguments, theConfigurationContext);
			}
			else if (theType == "WebServiceQueryProtocol")
			{
				returnval = new PerformerResolutionManagerWebServiceQueryWithProtocolImpl(theArguments, theConfigurationContext);
			}
			else if (theType == "LdapQuery")
			{
				returnval = new PerformerResolutionManagerLdapQueryImpl(theArguments, theConfigurationContext);
			}
			else if (theType == "SharePointColumn")
			{
				returnval = new PerformerResolutionManagerSharePointColumnImpl(theArguments);
			}
			else if (theType == "SharePointListQuery")
			{
				returnval = new PerformerResolutionManagerSharePointListQueryImpl(theArguments);
			}
			else if (theType == "DynamicWebService")
			{
				returnval = new PerformerResolutionManagerDynamicWebServiceQueryImpl(theArguments, theConfigurationContext);
			}
			else if (theType == "DynamicSharePointList")
			{
				returnval = new PerformerResolutionManagerDynamicSharePointListQueryImpl(theArguments, theConfigurationContext);
			}
			else if (theType == "ADGroup")
			{
				returnval = new PerformerResolutionManagerADGroupImpl(theArguments, theConfigurationContext);
			} 
			// Any unrecognised type name falls back to selecting from the role, which ignores the
			// arguments.
			if (returnval == null)
			{
				returnval = new PerformerResolutionManagerSelectFromRoleImpl();
			}

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Return: {0}", returnval);
			}
			trace_logger.Exiting ();
			return returnval;
		}

		/// <summary>
		/// Hides password information in a string.
		/// </summary>
		/// <param name="hidePWInMe">
		/// A <see cref="System.String"/>
		/// </param>
		/// <returns>
		/// A <see cref="System.String"/>
		/// </returns>
		private String HidePassword(String hidePWInMe)
		{
			// Four masking passes run in turn, each fed by the previous result, so one string can
			// have credentials hidden for several connection styles.
			String s = hidePWInMe;
			s = SVLogUtility.SearchAndHidePasswords(s, "\",\"domain=", "password=", "Password=XXXXXX");	// ADGroup
			s = SVLogUtility.SearchAndHidePasswords(s, "\",\"domain=\"","Pwd=",     "Pwd=XXXXXX");		// ADO.NET
			s = SVLogUtility.SearchAndHidePasswords(s, "\",\"domain=", "Password=", "Password=XXXXXX");		// LDAP
			s = SVLogUtility.SearchAndHidePasswords(s, "\",\"query=",  "Pwd=",      "Password=XXXXXX");		// ODBC
			return s;
		}
	}
}
