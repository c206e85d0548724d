/*
 * Scans one SharePoint list for items whose expiration date has passed and starts a named workflow
 * process on each, with the item's owner as gatekeeper. Execute calls ProcessExpiredDocuments and
 * asks to run again at the coming midnight. ProcessExpiredDocuments opens SiteName and checks that
 * OwnerField is a user field. It then queries items whose ExpirationField is at or before now,
 * resolves each owner to an SPUser and hands it to LaunchProcess. LaunchProcess skips items that
 * already have a running process and builds the new instance and its performers inside one
 * workflow transaction, rolling back and rethrowing on failure. The scan logs that failure and
 * moves on to the next item.
 */
using System;
using System.IO;
using System.Resources;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Reflection;

using System.Management.Automation;
using System.Management.Automation.Runspaces;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Plugin;
using ZenteVex.WorkFlow;
using ZenteVex.View;
using ZenteVex.Crypto;

namespace ZenteVex.Service
{
	public class DocumentMonitorExecutor : ExecutorCommon, IServiceExecutor
	{
		#region Static Variables

		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer."+MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

		#endregion

		#region Protected Variables

        private string siteName = null;
        private string listName = null;
        private string processName = null;
        private string ownerField = null;
        private string expirationField = null;
        /// <summary>
        /// Performer name in the process definition that the owner fills. LaunchProcess throws if
        /// the definition has no performer with exactly this name.
        /// </summary>
        private string gatekeeperSwimlane = null;

		#endregion

		#region Many-To-Many Variables

		#endregion

		public DocumentMonitorExecutor()
		{
		}

		public DocumentMonitorExecutor(string theSite, string theList, string theProcess, string theOwnerField, string theExpirationField, string theSwimlane)
		{
			this.siteName = theSite;
			this.listName = theList;
			this.processName = theProcess;
			this.ownerField = theOwnerField;
			this.expirationField = theExpirationField;
			this.gatekeeperSwimlane = theSwimlane;
		}

		#region Accessors

		public override string ToString()
		{
			return base.ToString() + ", Swimlane: "+SwimLane+", Site Name: "+SiteName+", List Name: "+ListName+", Process Name: "+ProcessName+", Owner Field: "+OwnerField+", Expiration Field: "+ExpirationField;
		}

		public string SwimLane
		{
			get { return gatekeeperSwimlane; }
			set { gatekeeperSwimlane = value; }
		}

		public string SiteName
		{
			get { return siteName; }
			set { siteName = value; }
		}

		public string ListName
		{
			get { return listName; }
			set { listName = value; }
		}

		public string ProcessName
		{
			get { return processName; }
			set { processName = value; }
		}

		public string OwnerField
		{
			get { return ownerField; }
			set { ownerField = value; }
		}

		public string ExpirationField
		{
			get { return expirationField; }
			set { expirationField = value; }
		}

		#endregion

		#region Many To Many Collections

		#endregion

		#region Data Members

		#endregion

        /// <summary>
        /// Starts one process instance for theItem. theGateKeeper becomes originator and swimlane
        /// performer, and also process owner unless configuration names someone else. The workflow
        /// writes happen between beginTransaction and commitTransaction, and any exception in the
        /// try block is followed by a rollback and rethrown to ProcessExpiredDocuments.
        /// </summary>
        private void LaunchProcess(SPUser theGateKeeper, SPSite theSite, SPWeb theWeb, SPList theList, SPListItem theItem)
        {
            trace_logger.Entering();

            SVDateTime svDT = new SVDateTime(theWeb);

            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theWeb.Site.ID, theWeb.ID, theList.ID))
            {
                WFContext context = contextWrapper.GetContext();
                context.setContainer(theWeb.ID.ToString());

                try
                {
                    string refId = SVUtility.GetReferenceId(theItem);

                    // An item with a process still running is only logged and skipped. Returning
                    // here triggers no rollback, because no transaction has begun yet.
                    if (SVUtility.IsProcessRunning(context, refId))
                    {
                        logger.Error("Item '" + theItem.ID + "' already has a running process.");
                        return;
                    }

                    // Pull the process definition spec.
                    object[] primeObjects = WFProcessDef.query(context, "name = '" + (this.ProcessName ?? "").Replace("'", "''") + "' and status = " + 3, svDT);
                    if (primeObjects == null || primeObjects.Length == 0)
                    {
                        string ex = string.Format(rm.GetString("Service.DocumentMonitorExecutor.MissingProcessDefinition"), this.ProcessName);
                        throw new Exception(ex);
                    }

                    WFProcessDef processDef = (WFProcessDef)primeObjects[0];

                    // Find the gatekeeper role definition
                    WFPerformerDef gatekeeperPerformer = null;
                    foreach (WFPerformerDef perf in processDef.getPerformerDefs())
                    {
                        // Names are compared with ==, so the match is exact and case-sensitive,
                        // and the first matching performer wins.
                        if (perf.getName() == this.SwimLane)
                        {
                            gatekeeperPerformer = perf;
                            break;
                        }
                    }

                    if (gatekeeperPerformer == null)
                    {
                        string ex = string.Format(rm.GetString("Service.DocumentMonitorExecutor.MissingSwimLane"), SwimLane, this.ProcessName);
                        throw new Exception(ex);
                    }

                    // Create the context information instance
                    ListItemInfo info = new ListItemInfo(0, SVUtility.GetVirtualServerGuid(theWeb.Site).ToString(), theWeb.Site.ID.ToString(), theWeb.ID.ToString());
                    // The serialized ListItemInfo is passed to createInstance as the process's
                    // context information.
                    string contextInformation = SVUtility.Serialize(typeof(ListItemInfo), info);

                    // Find the workitem title
                    string subject = "";
                    string url = theItem.File.Url;
                    // With a file URL, the subject is the definition name, " - ", and element 2 of
                    // the parsed URL. Otherwise the subject is taken from the column that the
                    // list-template display-name map returns.
                    if (url != null && url.Length > 0)
                    {
                        string[] fields = SVUtility.ParseDocumentLibraryFile(url);
                        subject = processDef.getName() + " - " + fields[2];
                    }
                    else
                    {
                        try
                        {
                            // Check to see if it's a list that we understand
                            IListDisplayNameMap map = (IListDisplayNameMap)InstanceFactory.GetInstance().GetClassInstance(typeof(IListDisplayNameMap));
                            string displayName = map.GetDisplayName((int)theItem.ParentList.BaseTemplate);

                            // A null column value throws on ToString, which lands in the catch and
                            // yields the fixed fallback subject; so does a missing mapping or
                            // column.
                            subject = theItem[displayName].ToString();
                        }
                        catch (Exception)
                        {
                            subject = "Generic Item Process";
                        }
                    }

                    // Create a signature
                    string signature = null;
                    byte[] bytes = null;
                    // When signing is enabled, a fresh random salt of Constants.SALT_SIZE bytes is
                    // made. The same bytes go to the signature calculator and to createInstance.
                    // If no calculator exists for the list template, the salt is still passed but
                    // signature stays null.
                    if (processDef.isSignatureEnabled())
                    {
                        bytes = new byte[Constants.SALT_SIZE];
                        SVUtility.GetRandomBytes(bytes);

                        ISignatureCalculatorFactory factory = (ISignatureCalculatorFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(ISignatureCalculatorFactory));
                        ISignatureCalculator calc = factory.GetSignatureCalculator((int)theItem.ParentList.BaseTemplate);
                        if (calc != null)
                        {
                            ReferenceId refId1 = new ReferenceId(refId);
                            signature = calc.GetSignature(theWeb.Url, refId1, bytes);
                        }
                    }

                    // From here the workflow writes share one transaction, committed at the end or
                    // rolled back in the catch.
                    context.beginTransaction();

                    // Set the license hook if we can
                    ILicenseHook licenseHook = (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));
                    processDef.setLicenseHook(licenseHook);

                    // Set the implementations on the context
                    SVUtility.AddDefaultContextImplementations(context);

                    // Passes the gatekeeper's login name, the item's reference id, the serialized
                    // context information, the signature and the salt.
                    WFProcess process = processDef.createInstance(
                        context,
                        subject,
                        theGateKeeper.LoginName,
                        refId,
                        "",
                        contextInformation,
                        signature,
                        bytes,
                        0,
                        null);

                    // Set the variable impl
                    VariablesSPImpl vars = new VariablesSPImpl(theSite.ID, theWeb.ID, theList.ID, context);
                    process.setVariableImpl(vars);

                    // Set the disposition impl
                    process.setDispositionInterface(new DispositionSPImpl(2));

                    WFPerformer wfPerformer;

                    // The gatekeeper is stored twice, as "Originator" and under the configured
                    // swimlane, so both roles resolve to the same user.
                    wfPerformer = new WFPerformer(process.getId(), "Originator", theGateKeeper.LoginName, theGateKeeper.Email, theGateKeeper.Name, theGateKeeper.LoginName);
                    wfPerformer.store(context);

                    wfPerformer = new WFPerformer(process.getId(), this.SwimLane, theGateKeeper.LoginName, theGateKeeper.Email, theGateKeeper.Name, theGateKeeper.LoginName);
                    wfPerformer.store(context);

                    IConfigurationFactory configFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                    SVConfigurationContext svDefaultUrlConfigContext = new SVConfigurationContext(theWeb.Url);
                    IConfiguration defaultUrlConfig = configFactory.GetConfiguration(svDefaultUrlConfigContext);
                    // The "ProcessOwner" setting is looked up for this site, web and list and
                    // names a user of this web. If it is blank, or the user lookup yields null,
                    // the gatekeeper fills that role too.
                    string processOwner = defaultUrlConfig.GetValue("ProcessOwner", "", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), theItem.ParentList.ID.ToString());

                    bool foundNonBlankProcessOwner = false;
                    if (processOwner != null && processOwner.Length > 0)
                    {
                        SPUser user = theWeb.Users[processOwner];
                        if (user != null)
                        {
                            wfPerformer = new WFPerformer(process.getId(), "ProcessOwner", user.LoginName, user.Email, user.Name, user.LoginName);
                            wfPerformer.store(context);

                            foundNonBlankProcessOwner = true;
                        }
                    }
                    if (!foundNonBlankProcessOwner)
                    {
                        wfPerformer = new WFPerformer(process.getId(), "ProcessOwner", theGateKeeper.LoginName, theGateKeeper.Email, theGateKeeper.Name, theGateKeeper.LoginName);
                        wfPerformer.store(context);
                    }

                    // Unboxing throws if the expiration column is empty, which rolls the whole
                    // instance back. The date only goes into the start comment.
                    DateTime expirationDate = (DateTime)theItem[this.ExpirationField];

                    process.start(context, String.Format(rm.GetString("Service.DocumentMonitorExecutor.Comment"), this.ExpirationField, expirationDate.ToString()));

                    logger.Info("Started the process.");

                    logger.Info("About to invalidate the cache for the item.");
                    // The item and its list are marked dirty inside the same transaction, so the
                    // cache invalidation commits or rolls back together with the new process.
                    ZenteVex.SharePoint.Impl.SVUtility.InsertDirtyItem(context, refId, "update");
                    ZenteVex.SharePoint.Impl.SVUtility.InsertDirtyList(context, refId);
                    logger.Info("Invalidated the cache for the item.");

                    context.commitTransaction();
                }
                catch (Exception ex)
                {
                    context.rollBackTransaction();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Finds the items of ListName whose expiration is at or before the current local time and
        /// launches a process for each.
        /// </summary>
        private void ProcessExpiredDocuments()
        {
            trace_logger.Entering();
            using (SiteWebPair sitePair = SVCoreUtility.GetSiteWebPair(this.SiteName))
            {
                SPSite site = sitePair.Site;
                SPWeb web = sitePair.Web;


                SPList list = null;
                // List and field lookups by name throw when the name does not exist, ending the
                // run before any item is touched.
                list = web.Lists[ListName];

                SPField ownerField = list.Fields[OwnerField];
                SPField expirationField = list.Fields[ExpirationField];

                if (ownerField.Type != SPFieldType.User && ownerField.Type != SPFieldType.UserMulti)
                {
                    string ex = string.Format(rm.GetString("Service.DocumentMonitorExecutor.OwnerFieldDataTypeError"), OwnerField);
                    throw new Exception(ex);
                }

                // The "s" format gives a sortable yyyy-MM-ddTHH:mm:ss timestamp, which the CAML
                // Date value below compares against.
                string expirationDate = DateTime.Now.ToString("s");

                string camlQuery = "<Where><Leq><FieldRef Name=\"" + expirationField.InternalName + "\"/><Value Type=\"Date\">" + expirationDate + "</Value></Leq></Where>";

                string owner = "";
                SPQuery query = new SPQuery();
                query.Query = camlQuery;
                // One run handles at most 99999 items.
                query.RowLimit = 99999;
                SPListItemCollection itemCollection = list.GetItems(query);
                SPUser user = null;
                foreach (SPListItem item in itemCollection)
                {
                    // User column values have the form "id;#name", so the text before the first
                    // ';' is the user ID; for example "12;#Some User" gives 12. For a multi-user
                    // column only the first user is taken. An empty value makes Substring throw
                    // outside the per-item try, which stops the scan.
                    if (ownerField.Type == SPFieldType.User)
                    {
                        owner = (string)item[OwnerField];
                        user = web.Users.GetByID(Int32.Parse(owner.Substring(0, owner.IndexOf(";"))));
                        owner = user.LoginName;
                    }
                    else if (ownerField.Type == SPFieldType.UserMulti)
                    {
                        owner = (string)item[OwnerField];
                        string userId = owner.Substring(0, owner.IndexOf(";"));
                        user = web.Users.GetByID(Int32.Parse(userId));
                        owner = user.LoginName;
                    }
                    try
                    {
                        // A failure for one item is logged, and the loop continues with the next.
                        LaunchProcess(user, site, web, list, item);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Failed to launch process for item '" + item.ID + "': " + e.Message);
                    }

                }
            }
            trace_logger.Info("Exit");
        }


        /// <summary>
        /// The next run is the start of the next local day: called at 15:30 on the 3rd, nextRun
        /// becomes 00:00 on the 4th. The scan runs first and synchronously, and an exception from
        /// it propagates instead of becoming an error return.
        /// </summary>
        public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {
            DateTime nextRun = DateTime.Now;
            nextRun = nextRun.AddDays(1);
            nextRun = new DateTime(nextRun.Year, nextRun.Month, nextRun.Day);

            ProcessExpiredDocuments();

            return new ServiceExecutorReturn(nextRun);
        }
	}
}
