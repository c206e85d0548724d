/*
 * Launches a workflow process for a stored form item on behalf of a configured owner. Execute
 * calls ProcessExpiredForm, which opens the site and web named by SiteId and WebId, checks that
 * Owner may launch forms there, finds the item by ReferenceId and passes it to LaunchProcess with
 * the owner's user. LaunchProcess first has CopyForm add a fresh copy of the item with regenerated
 * form markup. It then instantiates the named process definition for that copy inside a workflow
 * transaction and registers performers before starting it. Every value it needs comes from the six
 * string settings.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading;
using System.Xml;
using System.Security.Principal;
using System.Reflection;
using System.Resources;
using Microsoft.SharePoint;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.PluginHelper;
using ZenteVex.Form;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;

namespace ZenteVex.Service
{
	[Serializable]
	public class FormMonitorExecutor : ExecutorCommon, IServiceExecutor
	{
		#region Log4Net Block
		/// <summary>
		/// The three loggers are named after the declaring type, and the trace and timer loggers
		/// add a "Trace." or "Timer." prefix so their output is kept under separate names.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		#endregion

		/// <summary>
		/// Shared lookup for the exception and comment texts, read from the "ZenteVex.ZenteVex"
		/// resources in this assembly.
		/// </summary>
		private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

		private string siteId;
		private string webId;
		private string referenceId;
		private string processName;
		private string owner;
		private string gatekeeperSwimlane;

		public FormMonitorExecutor()
		{
		}

		public FormMonitorExecutor(string theSiteId, string theWebId, string theReferenceId, string theProcessName, string theOwner, string theSwimlane)
			: base()
		{
			siteId = theSiteId;
			webId = theWebId;
			referenceId = theReferenceId;
			processName = theProcessName;
			owner = theOwner;
			gatekeeperSwimlane = theSwimlane;
		}

		/// <summary>
		/// Extends the base description with all six settings, listing the swimlane under its own
		/// label.
		/// </summary>
		public override String ToString()
		{
			return base.ToString() + ", " + "Site ID: " + SiteId + ", " + "Web ID: " + WebId + ", " + "Reference ID: " + ReferenceId + ", " + "Swimlane: " + SwimLane + ", " + "Process Name: " + ProcessName + ", " + "Owner: " + Owner;
		}

		#region Properties Region
		public string SiteId
		{
			get
			{
				return siteId;
			}
			set
			{
				siteId = value;
			}
		}
		public string WebId
		{
			get
			{
				return webId;
			}
			set
			{
				webId = value;
			}
		}
		public string ReferenceId
		{
			get
			{
				return referenceId;
			}
			set
			{
				referenceId = value;
			}
		}
		public string SwimLane
		{
			get
			{
				return gatekeeperSwimlane;
			}
			set
			{
				gatekeeperSwimlane = value;
			}
		}
		public string ProcessName
		{
			get
			{
				return processName;
			}
			set
			{
				processName = value;
			}
		}
		public string Owner
		{
			get
			{
				return owner;
			}
			set
			{
				owner = value;
			}
		}
		#endregion

		/// <summary>
		/// Creates a new item in the same list as theItem, then saves and returns it. The copy is
		/// filled with form markup regenerated for the pre-process view plus the source item's
		/// editable column values. The source item itself is not modified.
		/// </summary>
		private SPListItem CopyForm(SPListItem theItem)
		{
			trace_logger.Entering();

			string originalRefId = SVUtility.GetReferenceId(theItem);
			string listName = theItem.ParentList.Title;

			string formRef = FormUtility.GetFormReference(theItem, true);

			SPWeb web = theItem.ParentList.ParentWeb;

			SPList list = theItem.ParentList;

			// Get form source
			IFormSourceFactory formSourceFact = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
			IFormSource formSource = formSourceFact.GetFormSource(web.Url);

			// Get form
			SVConfigurationContext configCtx = new SVConfigurationContext(web.Url);

			IForm form = formSource.GetForm(configCtx, listName);
			string viewName = form.GetViewCollection().GetView("ZenteVexPreProcessView", true).Viewname;

			// Get Markup
			IConfigurationFactory configFact = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
			IConfiguration config = configFact.GetConfiguration(configCtx);

			// Each setting is looked up by key with a fallback default, scoped by the site, web
			// and list IDs of the item's list.
			string updateType = config.GetValue("FormUpdateType", "always", web.Site.ID.ToString(), web.ID.ToString(), list.ID.ToString());
			string msxmlType = config.GetValue("FormMsxmlType", "auto", web.Site.ID.ToString(), web.ID.ToString(), list.ID.ToString());
			string internalDateFormat = config.GetValue("FormInternalDateFormat", "yyyy-MM-dd", web.Site.ID.ToString(), web.ID.ToString(), list.ID.ToString());

			// The markup is produced from the source item's form reference and reference id. Its
			// Xml becomes the new item's FormXml and is also used to derive the title.
			FormGetMarkupReturn formGetMarkupReturn = form.GetMarkup(formRef, originalRefId, listName, null, web.Url, viewName, 0L, updateType, msxmlType, internalDateFormat, true, true, false, configCtx);

			// Extract sourceVersion from reference id: with the newly proposed reference id format, 
			// last tag is the sourceVersion.
			int lastSemiColon = formRef.LastIndexOf(";");
			// Takes the text after the last semicolon, so "x;y;7" gives "7". With no semicolon,
			// LastIndexOf returns -1 and Substring(0) yields the whole reference.
			string sourceVersion = formRef.Substring(lastSemiColon + 1);

			SPListItem newItem = list.Items.Add();
			newItem["FormXml"] = formGetMarkupReturn.Xml;
			newItem["SVVersion"] = sourceVersion;

			// Get form name
			string formName = form.GetFormName(formGetMarkupReturn.Xml, viewName);
			// An empty or missing form name falls back to the list title followed by the current
			// local time in the general date/time pattern.
			if (formName == null || formName.Length == 0)
			{
				formName = String.Format("{0} {1}", listName, DateTime.Now.ToString("G"));
			}
			newItem["Title"] = formName;

			if (logger.IsDebugEnabled)
			{
				logger.Debug("FormXml: {0}", formGetMarkupReturn.Xml);
				logger.Debug("SVVersion: {0}", sourceVersion);
				logger.Debug("Title: {0}", formName);
			}

			logger.Info("About to copy columns.");

			// Copy columns
			foreach (SPField field in theItem.ParentList.Fields)
			{
				// Only editable, non-base, visible fields are copied, each addressed by its
				// display title. A field titled FormXml, SVVersion or Title that passes this
				// filter overwrites the value set above.
				if ((!field.ReadOnlyField) && (!field.FromBaseType) && (!field.Hidden))
				{
					if (logger.IsDebugEnabled)
					{
						// Any exception while reading or formatting the value for the debug
						// message is swallowed, so logging alone cannot stop the copy.
						try
						{
							logger.Debug("Setting field '{0}' to value '{1}'.", field.Title, theItem[field.Title]);
						}
						catch
						{
						}
					}
					newItem[field.Title] = theItem[field.Title];
				}
			}

			logger.Info("Copied columns.");

			// Nothing is stored until this call, and the returned item is the saved copy.
			newItem.Update();

			trace_logger.Exiting();

			return newItem;
		}

		/// <summary>
		/// Runs under a workflow context scoped to the item's site, web and list. The gatekeeper
		/// user fills the Originator role and the swimlane role when the process defines it. It
		/// also fills the ProcessOwner role unless configuration names a user that is found.
		/// </summary>
		private void LaunchProcess(SPUser theGateKeeper, SPSite theSite, SPWeb theWeb, SPListItem theItem)
		{
			trace_logger.Entering();

			SPList list = theItem.ParentList;

			SVDateTime svDateTime = new SVDateTime(theWeb);

			using (ContextWrapper wrapper = SVUtility.GetContextWrapper(theWeb.Site.ID, theWeb.ID, list.ID))
			{
				WFContext context = wrapper.GetContext();
				context.setContainer(theWeb.ID.ToString());

				try
				{
					// From here on theItem is the new copy, so the reference id, title and
					// signature all refer to it rather than to the item passed in.
					theItem = CopyForm(theItem);
					string referenceId = SVUtility.GetReferenceId(theItem);

					Object[] procDefs = null;
					// Single quotes in the name are doubled so it stays one quoted literal, and a
					// null name becomes an empty one. Only definitions with status 3 are matched,
					// and the first result is used. No match raises the MissingProcessDefinition
					// resource message.
					procDefs = WFProcessDef.query(context, "name = '" + (ProcessName ?? "").Replace("'", "''") + "' and " + "status = " + 3, svDateTime);
					if (procDefs == null || procDefs.Length == 0)
					{
						String msg = String.Format(rm.GetString("Service.FormMonitorExecutor.MissingProcessDefinition"), ProcessName);
						throw new Exception(msg);
					}
					WFProcessDef theProcDef = (WFProcessDef)procDefs[0];

					// Verify swimlane name
					WFPerformerDef swimlaneDef = null;
					IList swimLaneDefs = theProcDef.getPerformerDefs();
					// The swimlane is matched by exact, case-sensitive name against the
					// definition's performer definitions. With no match, swimlaneDef stays null
					// and no gatekeeper performer is stored.
					foreach (WFPerformerDef def in swimLaneDefs)
					{
						if (def.getName() == SwimLane)
						{
							swimlaneDef = def;
							break;
						}
					}

					string title = "";

					title = SVUtility.SafeToString(theItem["Title"]);

					// Process creation, performer storage and the start all follow this point, so
					// the catch below rolls them back together.
					context.beginTransaction();

					ListItemInfo itemInfo = new ListItemInfo(0, SVUtility.GetVirtualServerGuid(theWeb.Site).ToString(), theWeb.Site.ID.ToString(), theWeb.ID.ToString());
					string _processVariablesData = SVUtility.Serialize(typeof(ListItemInfo), itemInfo);

					string signature = null;
					byte[] salt = null;
					// Only signature-enabled definitions get a random salt of Constants.SALT_SIZE
					// bytes. The calculator is chosen by the list's base template, and if none is
					// returned, the salt is still passed along with a null signature.
					if (theProcDef.isSignatureEnabled())
					{
						salt = new byte[Constants.SALT_SIZE];
						SVUtility.GetRandomBytes(salt);
						ZenteVex.Crypto.ISignatureCalculatorFactory _sigFactory = (ZenteVex.Crypto.ISignatureCalculatorFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Crypto.ISignatureCalculatorFactory));
						SPList splist = list;
						ZenteVex.Crypto.ISignatureCalculator signCalc = _sigFactory.GetSignatureCalculator((int)splist.BaseTemplate);
						if (signCalc != null)
						{
							signature = signCalc.GetSignature(theWeb.Url, new ReferenceId(referenceId), salt);
						}
					}

					ILicenseHook _licenseHook = (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));

					theProcDef.setLicenseHook(_licenseHook);

					SVUtility.AddDefaultContextImplementations(context);

					WFProcess process = theProcDef.createInstance(context, title, theGateKeeper.LoginName, referenceId, "", _processVariablesData, signature, salt, 0, null);

					VariablesSPImpl newVariables = new VariablesSPImpl(theSite.ID, theWeb.ID, list.ID, context);
					process.setVariableImpl(newVariables);

					process.setDispositionInterface(new DispositionSPImpl(2));

					// Create originator
					WFPerformer performer = new WFPerformer(process.getId(), "Originator", theGateKeeper.LoginName, theGateKeeper.Email, theGateKeeper.Name, theGateKeeper.LoginName);
					performer.store(context);

					// Create gatekeeper
					if (swimlaneDef != null)
					{
						performer = new WFPerformer(process.getId(), SwimLane, theGateKeeper.LoginName, theGateKeeper.Email, theGateKeeper.Name, theGateKeeper.LoginName);
						performer.store(context);
					}

					// Create owner
					IConfigurationFactory configFact = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
          SVConfigurationContext configCtx = new SVConfigurationContext(theWeb.Url);
					IConfiguration config = configFact.GetConfiguration(configCtx);

					// An empty setting (the default) or a login for which the indexer yields null
					// leaves isValidProcessOwner false. In that case the gatekeeper becomes
					// ProcessOwner instead.
					string launchingUserLoginName = config.GetValue("ProcessOwner", "", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), theItem.ParentList.ID.ToString());
					bool isValidProcessOwner = false;
					if (launchingUserLoginName != null && launchingUserLoginName.Length > 0)
					{
						SPUser launchingUser = theWeb.AllUsers[launchingUserLoginName];
						if (launchingUser != null)
						{
							// This user is authorized to launch the process.
							performer = new WFPerformer(process.getId(), "ProcessOwner", launchingUser.LoginName, launchingUser.Email, launchingUser.Name, launchingUser.LoginName);
							performer.store(context);
							isValidProcessOwner = true;
						}
					}
					if (!isValidProcessOwner)
					{
						performer = new WFPerformer(process.getId(), "ProcessOwner", theGateKeeper.LoginName, theGateKeeper.Email, theGateKeeper.Name, theGateKeeper.LoginName);
						performer.store(context);
					}

					// The start comment embeds the current local time in the resource Comment
					// format, and the commit happens only after a successful start.
					process.start(context, String.Format(rm.GetString("Service.FormMonitorExecutor.Comment"), DateTime.Now.ToString()));

					logger.Info("Started the process.");
					context.commitTransaction();
				}
				catch (Exception ex)
				{
					// Any failure in the block, including a missing definition, rolls back the
					// transaction and rethrows to the caller of ProcessExpiredForm.
					context.rollBackTransaction();
					throw ex;
				}
			}
		}

		private void ProcessExpiredForm()
		{
			trace_logger.Entering();

			// SiteId and WebId must be GUID strings, since new Guid throws on null or malformed
			// input before anything is opened. The pair is disposed when the using block ends.
			using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(new Guid(SiteId), new Guid(WebId)))
			{
				SPSite site = pair.Site;
				SPWeb web = pair.Web;

				// Check if the user is allowed to launch this form.
				if (!SVUtility.IsUserAllowedToLaunchForm(web, Owner))
				{
					// Reached when Owner lacks launch permission on this web. The exception
					// carries the LaunchFormPermissionDenied resource text and nothing is
					// launched.
					logger.Error("This is a forms type list and user doesn't have permission to launch a process over here. So leaving the scope.");
					throw new Exception(rm.GetString("RouterPage.LaunchFormPermissionDenied"));
				}

				// The item is located on this web from the stored ReferenceId, and it is the
				// source that LaunchProcess copies.
				SPListItem item = SVUtility.GetListItem(ReferenceId, web);

				// Cache gatekeeper.        
				SPUser gateKeeper = web.AllUsers[Owner];

				// The owner's user object is passed as gatekeeper, so the Owner login is what ends
				// up in the process's performer roles.
				LaunchProcess(gateKeeper, site, web, item);

			}

			trace_logger.Info("Exit");
		}

		#region IServiceExecutor Members

		/// <summary>
		/// Returns OK whenever ProcessExpiredForm completes. Any exception from it propagates to
		/// the caller instead of becoming a result.
		/// </summary>
		public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
		{
			trace_logger.Entering();

			ProcessExpiredForm();

			trace_logger.Info("Exit");
			return new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
		}
		#endregion
	}
}
