/*
 * Resolves workflow performers through a custom participant class named by "assembly" and
 * "classname" arguments. Whenever that path fails, it falls back to the select-from-role
 * implementation. GetMarkup and Process each parse the arguments, load the type by reflection,
 * build the process state XML, and invoke the class's same-named method with the performer name,
 * that XML and the constructor's argument string. Only a result whose directive is Continue is
 * used; any exception is logged and swallowed so the fallback runs. Process turns returned login
 * names into stored performers through InsertUser, which looks them up in a per-instance cache of
 * users from the web's groups.
 */
using System;
using System.Collections;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using ZenteVex.Core;
using ZenteVex.Dev;
using ZenteVex.Model;
using ZenteVex.View;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Impl
{
	public class PerformerResolutionManagerCustomImpl : IPerformerResolutionManager
	{
		// Note: standard per-class initialization of the logger(s) we're using.
		// {
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString ());
		private static SVLogger trace_logger = SVLogManager.GetLogger ("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString ());
		private static SVLogger timer_logger = SVLogManager.GetLogger ("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString ());
		// }

		private string arguments;
		/// <summary>
		/// Cache from upper-cased login name to SPUser, filled on the first InsertUser call and
		/// reused by later calls on the same instance.
		/// </summary>
		private Hashtable usersList;
 
		/// <summary>
		/// The argument string is kept as given; GetMarkup parses it, and both GetMarkup and
		/// Process pass it unchanged to the custom class.
		/// </summary>
		public PerformerResolutionManagerCustomImpl(string theArguments)
		{
			arguments = theArguments;
			usersList = new Hashtable();
		}

		public string GetMarkup(PerformerResolutionManagerGetMarkupContext theContext)
		{
			trace_logger.Entering ();

			String returnval = "";

			String performerArguments = arguments;
			// Tokens are expected as name=value pairs; a later token with the same name overrides
			// an earlier one, and a value containing '=' keeps only the text before its second
			// '='.
			String[] performerArgumentsArray = SVUtility.SplitQuoted(performerArguments);
			String assembly = null;
			String classname = null;
			for (int i = 0; i < performerArgumentsArray.Length; i ++)
			{
				String nameValuePair = performerArgumentsArray[i];
				String[] nameValue = nameValuePair.Split(new char[]{'='});
				if (nameValue[0] == "assembly")
				{
					assembly = nameValue[1];
				}
				if (nameValue[0] == "classname")
				{
					classname = nameValue[1];
				}
			}

			bool customPerformerResolutionProcessed = false;
			// Both names must be non-empty, otherwise reflection is skipped and the
			// select-from-role markup is returned.
			if (assembly != null && classname != null && assembly.Length > 0 && classname.Length > 0)
			{
				try
				{
					logger.Info("About to get the custom workflow participant assembly.");
					// LoadWithPartialName, GetType and GetMethod return null when nothing matches,
					// so a wrong name surfaces as a NullReferenceException in the next step and is
					// caught below.
					Assembly assemblyInstance = Assembly.LoadWithPartialName(assembly);
					logger.Info("Got the custom workflow participant assembly.");
					logger.Info("About to get the type for the custom workflow participant.");
					Type typeInstance = assemblyInstance.GetType(classname);
					logger.Info("Got the type for the custom workflow participant.");
					logger.Info("About to get the GetMarkup method.");
					MethodInfo methodInstance = typeInstance.GetMethod("GetMarkup");
					logger.Info("Got the GetMarkup method.");
					logger.Info("About to create an instance.");
					// The false argument restricts creation to a public parameterless constructor.
					Object creaturePerformerResolution = Activator.CreateInstance(typeInstance, false);
					logger.Info("Created an instance.");

					SVConfigurationContext configurationContext = new SVConfigurationContext(theContext.SiteId, theContext.WebId);
					// The wrapper owns the workflow context used below and is disposed in the
					// finally block even when the invocation throws.
					ContextWrapper wrapper = SVUtility.GetContextWrapper (configurationContext);
					try
					{
						WFContext context = wrapper.GetContext();
						IWorkflowXmlDataSource workflowSource = (IWorkflowXmlDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowXmlDataSource));
						WFProcess process = null;
						if (theContext.ReferenceId != null && theContext.ReferenceId.Length > 0)
						{
							// Single quotes in the reference id are doubled so it stays inside the
							// quoted literal; with several matches only the first is used, and
							// with no reference id the state XML is built with a null process.
							String wfsql = "ReferenceId = '" + theContext.ReferenceId.Replace("'", "''") + "' and p.Status = 2";
							Object[] processArray = WFProcess.QueryAll(context, wfsql, theContext.svDT);
							if (processArray != null && processArray.Length > 0)
							{
								process = (WFProcess)processArray[0];
							}
						}
						String processStateXml = workflowSource.GetProcessStateXml(context, theContext.ProcessDef, process, null, null);
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Got the XML process state: {0}", processStateXml);
						}
						logger.Info("About to invoke the method on the instance.");
						object[] parameterArray = new object[]{theContext.PerformerDef.getName(), processStateXml, arguments};
						// An exception from the invoked method arrives wrapped in
						// TargetInvocationException, and a return of another type fails the cast;
						// both end in the catch below.
						CustomWorkflowParticipantGetMarkupReturn cwpgmr = (CustomWorkflowParticipantGetMarkupReturn)methodInstance.Invoke(creaturePerformerResolution, parameterArray);
						logger.Info("Invoked the method on the instance.");
						if (logger.IsDebugEnabled)
						{
							logger.Debug("GetMarkup() returned: {0}", cwpgmr);
						}
						// Any directive other than Continue leaves the flag false, so the
						// select-from-role markup replaces the custom result.
						if (cwpgmr.Directive == CustomWorkflowParticipantDirective.Continue)
						{
							returnval = cwpgmr.Markup;
							customPerformerResolutionProcessed = true;
						}
					}
					finally
					{
						if (wrapper != null)
						{
							wrapper.Dispose ();
						}
					}
				}
				catch (Exception e)
				{
					logger.Error("Exception thrown (continuing): {0}", e.ToString());
				}
			}
			if (!customPerformerResolutionProcessed)
			{
				PerformerResolutionManagerSelectFromRoleImpl selectFromRole = new PerformerResolutionManagerSelectFromRoleImpl();
				returnval = selectFromRole.GetMarkup(theContext);
			}

			trace_logger.Exiting ();
			return returnval;
		}

		/// <summary>
		/// Returns false without storing anything when the login name is not found in the cache;
		/// otherwise stores one WFPerformer for the process and performer definition.
		/// </summary>
		private bool InsertUser(PerformerResolutionManagerProcessContext theContext, String theLoginName)
		{
			using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theContext.SiteGuid, theContext.WebGuid))
			{
				SPSite site = pair.Site;
				SPWeb web = pair.Web;
				WFContext context = theContext.Context;

				// The cache is built once from every group of the web; a user in several groups is
				// added only for the first, and users outside all groups can never be found.
				// Example: "Dom\Ann" in two groups yields the single key "DOM\ANN".
				if (usersList == null || usersList.Count == 0)
				{
					usersList = new Hashtable();
					foreach (SPGroup everyGroup in web.Groups)
					{
						foreach (SPUser everyUser in everyGroup.Users)
						{
							if (!usersList.ContainsKey (everyUser.LoginName.ToUpper ()))
							{
								usersList.Add (everyUser.LoginName.ToUpper (), everyUser);
							}
						}
					}
				}

				{
					SPUser user = null;
					{
						// Lookup ignores case because keys and the requested name are both
						// upper-cased; a missing key yields null.
						user = (SPUser)usersList[theLoginName.ToUpper ()];
					}

					if (user == null)
					{
						logger.Error("Participant is not a member of any site group (skipping): {0}", theLoginName);
						return false;
					}

					{
						WFPerformer performerObj = new WFPerformer(theContext.Process.getId(), theContext.PerformerDef.getName(), 
							user.LoginName, user.Email, user.Name, user.LoginName);
						performerObj.store(context);
					}
				}
			}
			return true;
		}

		public bool Process(PerformerResolutionManagerProcessContext theContext)
		{
			trace_logger.Entering ();

			bool returnval = true;

			// Unlike GetMarkup, the assembly and class names come from the performer definition's
			// role resolution arguments, while the constructor's argument string is still what the
			// custom method receives.
			String performerArguments = theContext.PerformerDef.getRoleResolutionArguments();
			String[] performerArgumentsArray = SVUtility.SplitQuoted(performerArguments);
			String assembly = null;
			String classname = null;
			for (int i = 0; i < performerArgumentsArray.Length; i ++)
			{
				String nameValuePair = performerArgumentsArray[i];
				String[] nameValue = nameValuePair.Split(new char[]{'='});
				if (nameValue[0] == "assembly")
				{
					assembly = nameValue[1];
				}
				if (nameValue[0] == "classname")
				{
					classname = nameValue[1];
				}
			}

			bool customPerformerResolutionProcessed = false;
			if (assembly != null && classname != null && assembly.Length > 0 && classname.Length > 0)
			{
				try
				{
					logger.Info("About to get the custom workflow participant assembly.");
					Assembly assemblyInstance = Assembly.LoadWithPartialName(assembly);
					logger.Info("Got the custom workflow participant assembly.");
					logger.Info("About to get the type for the custom workflow participant.");
					Type typeInstance = assemblyInstance.GetType(classname);
					logger.Info("Got the type for the custom workflow participant.");
					logger.Info("About to get the GetMarkup method.");
					MethodInfo methodInstance = typeInstance.GetMethod("Process");
					logger.Info("Got the GetMarkup method.");
					logger.Info("About to create an instance.");
					Object creaturePerformerResolution = Activator.CreateInstance(typeInstance, false);
					logger.Info("Created an instance.");

					WFContext context = theContext.Context;
					IWorkflowXmlDataSource workflowSource = (IWorkflowXmlDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowXmlDataSource));
					WFProcess process = theContext.Process;
					// The definition is fetched by the process's definition id because the process
					// context carries no process definition.
					WFProcessDef processDef = WFProcessDef.fetch (context, process.getDefinitionId (), theContext.svDT);
					string processStateXml = workflowSource.GetProcessStateXml(context, processDef, process, null, null);
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Got the XML process state: {0}", processStateXml);
					}
					logger.Info("About to invoke the method on the instance.");
					object[] parameterArray = new object[]{theContext.PerformerDef.getName(), processStateXml, arguments};
					CustomWorkflowParticipantProcessReturn cwppr = (CustomWorkflowParticipantProcessReturn)methodInstance.Invoke(creaturePerformerResolution, parameterArray);
					logger.Info("Invoked the method on the instance.");
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Process() returned: {0}", cwppr);
					}
					if (cwppr.Directive == CustomWorkflowParticipantDirective.Continue)
					{
						String[] participants = cwppr.Participants;
						// With no participant found in the site groups, the select-from-role fallback still runs.
						bool inserted = true;
						// A null or empty participant array keeps inserted true, so the custom
						// path counts as processed and no performer is stored.
						if (participants != null && participants.Length > 0)
						{
							// A Person performer takes only the first login name; performer types
							// other than Person and TeamFromRole store nothing and keep inserted
							// true.
							if (theContext.PerformerDef.getType() == WFPerformerType.Person)
							{
								inserted = InsertUser(theContext, participants[0]);
							}
							else if (theContext.PerformerDef.getType() == WFPerformerType.TeamFromRole)
							{
								inserted = false;
								for (int j = 0; j < participants.Length; j ++)
								{
									// The non-short-circuit |= calls InsertUser for every name and
									// ends true if any one was stored. Example: ["a", "b"] with
									// only "b" in a group gives false | false | true = true.
									inserted |= InsertUser(theContext, participants[j]);
								}
							}
						}
						customPerformerResolutionProcessed = inserted;
					}
				}
				catch (Exception e)
				{
					logger.Error("Exception thrown (continuing): {0}", e.ToString());
				}
			}
			// The fallback's result becomes this method's return value; a successful custom path
			// returns true.
			if (!customPerformerResolutionProcessed)
			{
				PerformerResolutionManagerSelectFromRoleImpl selectFromRole = new PerformerResolutionManagerSelectFromRoleImpl();
				returnval = selectFromRole.Process(theContext);
			}

			trace_logger.Exiting ();
			return returnval;
		}

		public IList GetPool(PerformerResolutionManagerGetPoolContext theContext)
		{
			// No pool is offered by this resolution method.
			return null;
		}
	}
}
