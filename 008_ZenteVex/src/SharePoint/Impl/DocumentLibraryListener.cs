/*
 * Handles SharePoint document library item events, and the older list events, by turning a newly
 * added document into a started workflow process or by recording which version of a document was
 * approved. Most handlers call a private Initialize overload that fills the instance fields (file
 * URL, web, web URL, web and list GUIDs) from the event, then run OnInsert, OnUpdate or OnDelete,
 * and finally call Uninitialize to dispose the web they opened. The public Initialize overloads
 * and DoStart run the same insert path without an event, so Uninitialize must be called
 * afterwards. OnInsert and OnUpdate take a machine-wide named mutex before touching data. OnInsert
 * reads the pre-upload entry for the file to decide between four outcomes: launch a process,
 * approve the file, defer by enabling the entry, or, when no entry exists, store an
 * approved-version property and queue edge synchronization jobs.
 */
using System;
using System.Security.Principal;
using System.Collections;
using System.Xml;
using System.Reflection;
using System.IO;
using System.Web;
using System.Net;
using System.DirectoryServices.AccountManagement;

using System.Threading;

using Microsoft.SharePoint;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.Crypto;
using ZenteVex.Model;
using ZenteVex.WorkFlow;
using ZenteVex.Service;

namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    /// Each event callback works on instance fields that Initialize fills and Uninitialize clears.
    /// An instance therefore holds the state of one event at a time, and each handler follows the
    /// same order: Initialize, then work, then Uninitialize.
    /// </summary>
    public class DocumentLibraryListener : SPItemEventReceiver, IListEventSink
    {
        // Static data members.
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString()); // logger instance
        /// <summary>
        /// Writes only the Entering/Exiting trace calls. The "Trace." prefix lets these calls be
        /// switched on apart from the main logger.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString()); // trace logger instance
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString()); // timer logger instance

        // Connection data members.
        private SiteWebPair pair = null;
        /// <summary>
        /// Assigned only by the public Initialize from the pair. Uninitialize does not clear it,
        /// because disposing the pair covers it.
        /// </summary>
        private SPSite site = null;
        /// <summary>
        /// Every On* method reads this web. It comes from the pair in the public Initialize, or
        /// from properties.OpenWeb or listEvent.Site.OpenWeb in the private overloads, and
        /// Uninitialize disposes it through whichever route opened it.
        /// </summary>
        private SPWeb web = null;

        // Input/output data members.
        private string filename = null; // The file name

        // Document library data members.
        private string webGuid = null;
        /// <summary>
        /// Builds the configuration context in OnInsert, serves as one of the three keys of the
        /// pre-upload entry, and is the first URL OnInsert tries when resolving the web for the
        /// process context.
        /// </summary>
        private string webUrl = null;
        /// <summary>
        /// Filled only by the two private Initialize overloads from the event's list ID. The public
        /// Initialize leaves it as it was.
        /// </summary>
        private string listGuid = null;
        /// <summary>
        /// Filled only from SPItemEventProperties. OnInsert does not read this field; it re-reads
        /// the item through web.GetFile(filename).
        /// </summary>
        private SPListItem listItem = null;

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        public DocumentLibraryListener()
        {
            trace_logger.Entering();
            trace_logger.Exiting();
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        public static void AddPreUploadEntry(ProcessRouteInfo theProcessRouteInfo)
        {
            trace_logger.Entering();
            // Stores the route description that OnInsert later looks up by web URL, web GUID and
            // filename. The entry must be added before the document arrives, or OnInsert takes the
            // branch for a missing entry.
            DataSource.AddPreUploadEntry(theProcessRouteInfo);
            trace_logger.Exiting();
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        public static ProcessRouteInfo GetPreUploadEntry(string theWebUrl, string theWebGuid, string theFilename)
        {
            trace_logger.Entering();
            // Returns null when no entry matches. OnInsert treats null as "no workflow requested"
            // and records an approved-version property instead.
            ProcessRouteInfo ret = DataSource.GetPreUploadEntry(theWebUrl, theWebGuid, theFilename);
            trace_logger.Exiting();

            return ret;
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        public static void RemovePreUploadEntry(string theWebGuid, string theFilename, string theWebUrl)
        {
            trace_logger.Entering();
            // The parameter order here is GUID, filename, URL, which differs from
            // GetPreUploadEntry's URL, GUID, filename. Callers must follow each signature exactly.
            DataSource.RemovePreUploadEntry(theWebGuid, theFilename, theWebUrl);
            trace_logger.Exiting();
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        public void Initialize(String theFilename, String theWebUrl, bool isFullWebUrl)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled) {
                logger.Debug("File Name: {0}", theFilename);
                logger.Debug("Web URL: {0}", theWebUrl);
                logger.Debug("Is Full Web URL: {0}", isFullWebUrl);
            }
            // The file and URL are stored before the elevated block, so both fields hold the
            // caller's values even if opening the site fails.
            filename = theFilename;
            webUrl = theWebUrl;
            try {
                // The site and web are opened under elevated privileges. The pair therefore keeps
                // the elevated identity for all later calls in OnInsert, until Uninitialize
                // disposes it.
                SVCoreUtility.RunWithElevatedPrivileges(() => {
                    string url = theWebUrl;
                    // A relative web URL is turned into an absolute one by putting the current
                    // request's host name in front of it. This path needs HttpContext.Current, so
                    // the short overload only works inside a web request.
                    if (!isFullWebUrl) {
                        url = SVUtility.GetHostName(HttpContext.Current.Request) + webUrl;
                    }
                    if (logger.IsDebugEnabled) {
                        logger.Debug("About to open the site: " + url);
                    }
                    // The pair is kept in a field rather than disposed here, because OnInsert uses
                    // its web afterwards. Uninitialize disposes it.
                    pair = SVCoreUtility.GetSiteWebPair(url);
                    site = pair.Site;
                    web = pair.Web;
                    // Only the web GUID is derived on this path. listGuid and listItem keep
                    // whatever values they already had.
                    webGuid = web.ID.ToString();
                });
            } catch (Exception e) {
                // The exception is logged with its full text and rethrown, so a failed open never
                // leaves a half-initialized listener running silently.
                logger.Error("ZenteVex.SharePoint.Impl.DocumentLibraryListener threw an exception: {0}", e.ToString());
                throw e;
            }
            trace_logger.Exiting();
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        public void Initialize(String theFilename, String theWebUrl)
        {
            // Treats the URL as server-relative, so the host of the current request is put in
            // front of it.
            Initialize(theFilename, theWebUrl, false);
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        private void Initialize(SPItemEventProperties properties)
        {
            trace_logger.Entering();
            try {
                SVCoreUtility.RunWithElevatedPrivileges(() => {
                    // AfterUrl is the item's URL after the event. OnInsert and OnUpdate pass it to
                    // web.GetFile, so it must resolve relative to the opened web.
                    filename = properties.AfterUrl;
                    // OpenWeb gives a web that this class must dispose. On this path the pair is
                    // normally null, so Uninitialize falls through to web.Dispose.
                    web = properties.OpenWeb();
                    webUrl = web.Url;
                    webGuid = web.ID.ToString();
                    listGuid = properties.ListId.ToString();
                    listItem = properties.ListItem;
                });
                // The debug values are logged after the elevated block, so they show exactly what
                // the lambda assigned.
                if (logger.IsDebugEnabled) {
                    logger.Debug("File name: {0}", filename);
                    logger.Debug("Web: {0}", web);
                    logger.Debug("Web URL: {0}", webUrl);
                    logger.Debug("Web GUID: {0}", webGuid);
                    logger.Debug("List GUID: {0}", listGuid);
                    logger.Debug("List item: {0}", listItem);
                }
            } catch (Exception e) {
                logger.Error("ZenteVex.SharePoint.Impl.DocumentLibraryListener threw an exception: {0}", e.ToString());
                throw e;
            }
            trace_logger.Exiting();
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        private void Initialize(SPListEvent listEvent)
        {
            trace_logger.Entering();
            try {
                SVCoreUtility.RunWithElevatedPrivileges(() => {
                    // UrlAfter plays the same role as AfterUrl in the item-event overload: the
                    // path OnInsert and OnUpdate later open with GetFile.
                    filename = listEvent.UrlAfter;
                    // As with properties.OpenWeb, this web is owned by the listener, and
                    // Uninitialize disposes it when no pair is held.
                    web = listEvent.Site.OpenWeb();
                    webUrl = web.Url;
                    webGuid = web.ID.ToString();
                    listGuid = listEvent.ListID.ToString();
                });
            } catch (Exception e) {
                logger.Error("ZenteVex.SharePoint.Impl.DocumentLibraryListener threw an exception: {0}", e.ToString());
                throw e;
            }
            trace_logger.Exiting();
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        public void Uninitialize()
        {
            // The pair from the public Initialize owns its web; a web opened from event
            // properties is not held in pair and is disposed on its own.
            if (pair != null) { pair.Dispose(); } else if (web != null) { web.Dispose(); }
            // Clearing both fields makes a second Uninitialize call do nothing and stops a
            // disposed web from being reused by the next event on this instance.
            pair = null;
            web = null;
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        public void DoStart()
        {
            trace_logger.Entering();
            // Runs the insert path outside an event. The caller must call a public Initialize
            // first so that filename, web and webUrl are set, and must call Uninitialize
            // afterwards to release the pair.
            OnInsert();
            trace_logger.Exiting();
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        private void InsertDirtyList(WFContext theContext, String theReferenceId)
        {
            trace_logger.Entering();
            trace_logger.Exiting();
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        private void InsertDirtyItem(WFContext theContext, String theReferenceId, String theDisposition)
        {
            trace_logger.Entering();
            trace_logger.Exiting();
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        private void OnUpdate()
        {
            // Records the approved version of a file after check-in, check-out, update or
            // undo-check-out, but only when the file's moderation status is Approved.
            trace_logger.Entering();

            // Wait for the Mutex.
            Mutex mutex = null;
            try {
                logger.Info("About to wait on the Mutex.");
                SVCoreUtility.RunWithElevatedPrivileges(() => {
                    // A named mutex is shared by every process on the machine that opens the same
                    // name. This handler and OnInsert therefore never run their data work at the
                    // same time, even across worker processes.
                    mutex = new Mutex(false, "SVMutex");
                    // WaitOne has no timeout, so the handler blocks until whoever holds "SVMutex"
                    // releases it.
                    mutex.WaitOne();
                });
                logger.Info("Got the Mutex.");

                // If the file name is missing or empty, or the web did not open, nothing is done;
                // only the mutex is taken and released.
                if (filename != null && filename.Length > 0 && web != null) {
                    logger.Info("BRANCH: Filename is non-null and non-zero length.");
                    logger.Info("About to get the SPFile.");
                    SPFile file = web.GetFile(filename);
                    logger.Info("Got the SPFile.");

                    // See if this is a Published version event.

                    String referenceId = SVUtility.GetReferenceId(file);
                    // The workflow context is built from the GUIDs of the file's own site, web and
                    // list, not from webUrl. This ties the stored properties to the list that
                    // holds the file.
                    ContextWrapper contextWrapper = SVUtility.GetContextWrapper(file.Item.ParentList.ParentWeb.Site.ID, file.Item.ParentList.ParentWeb.ID, file.Item.ParentList.ID);
                    try {
                        WFContext context = contextWrapper.GetContext();

                        // The status is compared as an integer, so any state other than Approved
                        // (Pending, Denied, Draft and so on) skips the recording.
                        int moderationStatus = (int) file.Item.ModerationInformation.Status;
                        if (moderationStatus == (int) SPModerationStatusType.Approved) {
                            // The first lookup checks for a master-sync property. Its key is the
                            // site and web GUIDs joined by ';', and its value is the full
                            // server-relative file path. For example, web /sites/a and file
                            // Docs/x.docx give the value "/sites/a/Docs/x.docx".
                            ItemProperty[] itemProperties = ItemProperty.Query(context, Constants.ITEM_PROPERTY_MASTER_SYNC_TYPE, web.Site.ID + ";" + web.ID, web.ServerRelativeUrl + "/" + file.Url);
                            // If no master-sync entry exists, the second lookup checks whether
                            // this exact UI version is already recorded as approved for the
                            // reference id.
                            if (itemProperties == null || itemProperties.Length == 0)
                                itemProperties = ItemProperty.Query(context, Constants.ITEM_PROPERTY_ITEM_DATA_TYPE, referenceId, Constants.APPROVED_VERSION_KEY, "" + file.UIVersion);
                            // A new approved-version property is stored only when neither lookup
                            // found anything. Repeated update events for the same approved version
                            // therefore add at most one row.
                            if (itemProperties == null || itemProperties.Length == 0) {
                                ItemProperty ip = new ItemProperty(Constants.ITEM_PROPERTY_ITEM_DATA_TYPE, referenceId, Constants.APPROVED_VERSION_KEY, "" + file.UIVersion, DateTime.Now, "");
                                ip.Store(context);
                            }
                        }
                    } finally {
                        // The wrapper is disposed even when a query or store throws. The outer
                        // finally then still releases the mutex.
                        if (contextWrapper != null) { contextWrapper.Dispose(); }
                    }
                }
            } finally {
                // Release the Mutex.
                if (mutex != null) { 
                    // The mutex is released only if it was created. Release and close happen under
                    // elevation, matching the identity that created it.
                    SVCoreUtility.RunWithElevatedPrivileges(() => {
                        logger.Info("About to release and close the Mutex.");
                        mutex.ReleaseMutex(); mutex.Close();
                        logger.Info("Released and closed the Mutex.");
                    });
                }
            }

            trace_logger.Exiting();
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        private void OnDelete()
        {
            trace_logger.Entering();
            trace_logger.Exiting();
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        private void OnInsert()
        {
            trace_logger.Entering();

            // Logging the base directory and the Windows identity shows which account and
            // application domain the handler is running under, which matters because parts run
            // elevated and parts do not.
            if (logger.IsDebugEnabled) {
                logger.Debug("AppDomain.BaseDirectory: '{0}'", AppDomain.CurrentDomain.BaseDirectory);
                logger.Debug("Current User: '{0}'", WindowsIdentity.GetCurrent().Name);
            }

            // Determine the root web context.
            Mutex mutex = null;
            // The configuration is resolved from webUrl before the mutex is taken. Initialize must
            // therefore have run, or the configuration context is built from a null URL.
            IConfigurationFactory f = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            SVConfigurationContext config_context = new SVConfigurationContext(webUrl);
            IConfiguration config_config = f.GetConfiguration(config_context);

            // Wait for the Mutex.
            try {
                logger.Info("About to wait on the Mutex.");
                SVCoreUtility.RunWithElevatedPrivileges(() => {
                    // Takes the same machine-wide mutex as OnUpdate, so insert and update work for
                    // any document is serialized.
                    mutex = new Mutex(false, "SVMutex");
                    mutex.WaitOne();
                });

                // Only the file name is checked here. The web field is used directly and must
                // already have been opened by Initialize.
                if (filename != null) {
                    if (logger.IsDebugEnabled) {
                        logger.Debug("About to get the file '{0}'.", filename);
                    }
                    SPFile file = web.GetFile(filename);

                    // If the path does not resolve to an existing file, nothing is done apart from
                    // taking and releasing the mutex.
                    if (file.Exists) {
                        logger.Info("The file exists.");
                        SPListItem theListItem = file.Item;
                        // The item ID is kept because theListItem is replaced later. After the
                        // process starts, the item is fetched again by this ID from the list.
                        int originalItemId = theListItem.ID;

                        // Get the process owner setting before we do anything else.  In case the config object store is SharePoint, we don't want to blow anything up.
                        String theProcessOwner = config_config.GetValue("ProcessOwner", "", web.Site.ID.ToString(), web.ID.ToString(), theListItem.ParentList.ID.ToString());

                        // Determine what we need to do
                        String referenceId = SVUtility.GetReferenceId(theListItem);
                        // The lookup key is the web URL, the web GUID and the file path. It must
                        // match what AddPreUploadEntry stored, or the code falls into the branch
                        // for a missing entry.
                        ProcessRouteInfo processRouteInfo = GetPreUploadEntry(webUrl, webGuid, filename);
                        if (processRouteInfo != null) {
                            logger.Info("Got the pre-upload entry.");

                            // Launch Custom Workflow if inserted set to enabled.
                            if (processRouteInfo.Enabled) {

                                // If there are key/value pairs that need to be set, do so.
                                if (processRouteInfo.KeyValuePairs != null && processRouteInfo.KeyValuePairs.Length > 0) {
                                        // The requested column values are written through a
                                        // separately opened pair, and the item is fetched fresh by
                                        // list ID and item ID. The local web declared inside this
                                        // block hides the web field.
                                        SVCoreUtility.RunWithElevatedPrivileges(() => {
                                            using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(web.Site.ID, web.ID, true)) {
                                                SPSite site = pair.Site;
                                                SPWeb web = pair.Web;
                                                SPListItem item = web.Lists[theListItem.ParentList.ID].GetItemById(theListItem.ID);
                                                SPField kvField;
                                                foreach (SVKeyValuePair k in processRouteInfo.KeyValuePairs) {
                                                    // Each field is looked up by internal name on the
                                                    // original item's field collection but written by
                                                    // its Title, because the SPListItem indexer here
                                                    // takes the display name.
                                                    kvField = theListItem.Fields.GetFieldByInternalName(k.Key);
                                                    // A null value is always skipped. An empty value is
                                                    // skipped only for DateTime fields. For example, an
                                                    // empty value for a date column is ignored, while an
                                                    // empty value for a text column clears it.
                                                    if (k.Value != null) {
                                                        if (k.Value.Length > 0 || kvField.Type != SPFieldType.DateTime) {
                                                            if (logger.IsDebugEnabled) {
                                                                logger.Debug("About to set the field '{0}' to the value '{1}'.", kvField.Title, k.Value);
                                                            }
                                                            item[kvField.Title] = k.Value;
                                                        } else {
                                                            if (logger.IsDebugEnabled) {
                                                                logger.Debug("Skipping field '{0}' because the date/time value is empty.", kvField.Title);
                                                            }
                                                        }
                                                    } else {
                                                        if (logger.IsDebugEnabled) {
                                                            logger.Debug("Skipping field '{0}' because the value is null.", kvField.Title);
                                                        }
                                                    }
                                                }
                                                // All the pairs are saved with a single Update,
                                                // after the loop.
                                                item.Update();
                                            }
                                        });
                                        // The file and item are read again through the field web,
                                        // so the moderation check below sees the values just
                                        // saved.
                                        file = web.GetFile(filename);
                                        theListItem = file.Item;
                                }

                                SPList theList = theListItem.ParentList;
                                // The moderation status column is found by its internal name, and
                                // its Title is kept in fieldName for the later read and write
                                // through the indexer.
                                SPField field = theListItem.Fields.GetFieldByInternalName("_ModerationStatus");

                                String fieldName = field.Title;
                                String currentValue = theListItem[fieldName].ToString();
                                // The process is launched or the file approved only while the item
                                // is Pending. Otherwise the entry is simply removed at the end of
                                // this branch.
                                if (Convert.ToInt32(currentValue) == (int)(SPModerationStatusType.Pending)) {

                                    // url starts as the stored web URL. Up to two fallbacks may
                                    // replace it before it is used to build the workflow context.
                                    String url = webUrl;
                                    SVCoreUtility.RunWithElevatedPrivileges(() => {
                                        try {
                                            if (logger.IsDebugEnabled) {
                                                logger.Debug("About to attempt to create the SPWeb for '{0}'.", url);
                                            }
                                            // Opens the web at url only to test it; reading web.ID
                                            // forces an SPException if the URL does not lead to a
                                            // usable web.
                                            using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(url, true)) {
                                                SPSite site = pair.Site;
                                                SPWeb web = pair.Web;
                                                String s = web.ID.ToString(); /* Access the web to make sure it throws an exception if the web obj is invalid. */
                                            }
                                        } catch (SPException spe) {
                                            // If no site with the given Url is available, then SPException is thrown. Get the site using GUIDs of the site and the web.
                                            logger.Warn("Exception thrown.  Trying the site and web guids. (continuing): {0}", spe.ToString());
                                            try {
                                                // The second attempt opens the web from the site and
                                                // web GUIDs saved in the route info and takes its
                                                // canonical Url.
                                                using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(new Guid(processRouteInfo.SiteGuid), new Guid(processRouteInfo.WebGuid))) {
                                                    SPSite site = pair.Site;
                                                    SPWeb web = pair.Web;
                                                    url = web.Url;
                                                }
                                            } catch (SPException spe2) {
                                                logger.Warn("Exception thrown.  Trying the local hostname. (continuing): {0}", spe2.ToString());
                                                // The last attempt swaps the host part of url for
                                                // this machine's DNS name and tests the web again in
                                                // the same way.
                                                String localHostName = Dns.GetHostName();
                                                url = SVUtility.ReplaceHostname(url, localHostName);
                                                try {
                                                    using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(url)) {
                                                        SPSite site = pair.Site;
                                                        SPWeb web = pair.Web;
                                                        String s = web.ID.ToString(); /* Access the web to make sure it throws an exception if the web obj is invalid. */
                                                    }
                                                } catch (SPException spe3) {
                                                    logger.Error("Exception thrown: {0}", spe3.ToString());
                                                    // When all three attempts fail, the error is raised
                                                    // as a plain Exception that carries the last
                                                    // SPException inside it. Errors that are not
                                                    // SPException pass through untouched.
                                                    throw new Exception("Could not resolve the host name.", spe3); // Could not resolve the URL.
                                                }
                                            }
                                        }
                                    });

                                    // The context is bound to the list and to the resolved url,
                                    // and its container is set to the web GUID before any process
                                    // data is written.
                                    ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theList, url);
                                    try {
                                        WFContext context = contextWrapper.GetContext();
                                        context.setContainer(webGuid);

                                        // The transaction opened here covers every store below. It
                                        // is committed after the process starts or after the file
                                        // is approved, and rolled back on any exception.
                                        context.beginTransaction();
                                        try {
                                            // When no process definition matches the route's Id,
                                            // the file is approved directly instead of starting a
                                            // process.
                                            WFProcessDef processDef = WFProcessDef.fetch(context, processRouteInfo.Id, config_context.svDT);
                                            if (processDef != null) {

                                                // Describes the document's location (the virtual
                                                // server, site and web GUIDs) and is serialized to a
                                                // string so it can be handed to createInstance.
                                                ListItemInfo currentListItemInfo = new ListItemInfo(0, SVUtility.GetVirtualServerGuid(web.Site).ToString(), web.Site.ID.ToString(), web.ID.ToString());
                                                String currentListItemInfoStr = SVUtility.Serialize((typeof(ListItemInfo)), currentListItemInfo);
                                                // The process is named from the definition name, " -
                                                // ", and the third element of this parse of the
                                                // route's FileUrl.
                                                String[] fileToken = SVUtility.ParseDocumentLibraryFile(processRouteInfo.FileUrl);

                                                logger.Info("About to instantiate process");

                                                // Both values stay null unless the definition asks
                                                // for signatures. The salt is then created even if
                                                // no calculator exists for the list's template.
                                                String enc_b64_sig = null; byte[] salt = null;

                                                if (processDef.isSignatureEnabled()) {
                                                    // A fresh random salt of SALT_SIZE bytes is made for
                                                    // each process instance and passed, together with
                                                    // the signature computed from it, to createInstance.
                                                    salt = new byte[Constants.SALT_SIZE];
                                                    SVUtility.GetRandomBytes(salt);

                                                    ISignatureCalculatorFactory signatureCalculatorFactory = (ISignatureCalculatorFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(ISignatureCalculatorFactory));
                                                    // The signature calculator is chosen by the list's
                                                    // base template number. When none exists,
                                                    // enc_b64_sig stays null but the salt is still
                                                    // stored.
                                                    ISignatureCalculator signatureCalculator = signatureCalculatorFactory.GetSignatureCalculator((int)(theListItem.ParentList.BaseTemplate));
                                                    if (signatureCalculator != null) {
                                                        ReferenceId rid = new ReferenceId(referenceId);
                                                        SPWeb signatureWeb = web;
                                                        enc_b64_sig = signatureCalculator.GetSignature(signatureWeb.Url, rid, salt);
                                                    }
                                                }
                                                // The license hook is attached to the definition
                                                // before createInstance, so the hook is in place
                                                // when the instance is created.
                                                ILicenseHook licenseHook = (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));
                                                processDef.setLicenseHook(licenseHook);
                                                SVUtility.AddDefaultContextImplementations(context);

                                                // Creates the instance under the route's start
                                                // actor. The reference id links the process to the
                                                // document, and the serialized location, the
                                                // signature and the salt are stored with it.
                                                WFProcess process = processDef.createInstance(context, processDef.getName() + " - " + fileToken[2], processRouteInfo.StartActorInfo.UserLoginName, 
                                                    referenceId, "", currentListItemInfoStr, 
                                                    enc_b64_sig, salt, 0, null);
                                                logger.Info("Instantiated process");

                                                // Set Process Variables
                                                logger.Info("About to set the variables.");
                                                // The variables are wired to the document's site,
                                                // web and list, so process variables can be read
                                                // through the SharePoint list.
                                                IWFVariables variablesImpl = new VariablesSPImpl(web.Site.ID, web.ID, theList.ID, context);
                                                process.setVariableImpl(variablesImpl);
                                                logger.Info("Set the variables.");
                                                // Set Disposition Interface
                                                logger.Info("About to set the disposition impl.");
                                                IWFDisposition dispositionImpl = new DispositionSPImpl(2);
                                                process.setDispositionInterface(dispositionImpl);
                                                logger.Info("Set the disposition impl.");
                                                // Set Xml Source
                                                logger.Info("About to set the XML source.");
                                                // The XML source is built from the process id and
                                                // set on the shared context, so later steps in this
                                                // transaction read this process's data.
                                                IXmlSource xmlSource = new XmlSourceProcessImpl(process.getId(), process);
                                                context.setXmlSource(xmlSource);
                                                logger.Info("Set the XML source.");

                                                // Store the actors
                                                logger.Info("About to store actors");
                                                // One performer row is stored for each actor of each
                                                // performer definition in the route, using the
                                                // actor's login name, email and display name.
                                                foreach (PerformerResolutionInfo performerResolutionInfo in processRouteInfo.PerformerResolutionInfos) {
                                                    foreach (ActorInfo actorInfo in performerResolutionInfo.ActorInfos) {
                                                        WFPerformer wfp = new WFPerformer(process.getId(), performerResolutionInfo.PerformerDefName, actorInfo.UserLoginName, actorInfo.UserEmail, actorInfo.UserName, actorInfo.UserLoginName);
                                                        wfp.store(context);
                                                    }
                                                }
                                                // The start actor is always stored as the
                                                // "Originator" performer, whatever the route's
                                                // performer list contains.
                                                WFPerformer wf_invalid = new WFPerformer(process.getId(), "Originator", processRouteInfo.StartActorInfo.UserLoginName, processRouteInfo.StartActorInfo.UserEmail, processRouteInfo.StartActorInfo.UserName, processRouteInfo.StartActorInfo.UserLoginName);
                                                wf_invalid.store(context);

                                                bool processOwnerHandled = false;
                                                // A configured process owner is used only if a user
                                                // with that name exists on the web. If the name is
                                                // empty or no user is found, the start actor is
                                                // stored as "ProcessOwner" instead.
                                                if (theProcessOwner != null && theProcessOwner.Length > 0) {
                                                    SVCoreUtility.RunWithElevatedPrivileges(() => {
                                                        SVUserCollection users = SVUtility.GetUserCollection(web);
                                                        ISVUser user = users.GetByUserName(theProcessOwner);
                                                        if (user != null) {
                                                            WFPerformer wf_invalid2 = new WFPerformer(process.getId(), "ProcessOwner", user.LoginName, user.Email, user.Name, user.LoginName);
                                                            wf_invalid2.store(context);
                                                            processOwnerHandled = true;
                                                        }
                                                    });
                                                }
                                                if (!processOwnerHandled) {
                                                    WFPerformer wf_invalid2 = new WFPerformer(process.getId(), "ProcessOwner", processRouteInfo.StartActorInfo.UserLoginName, processRouteInfo.StartActorInfo.UserEmail, processRouteInfo.StartActorInfo.UserName, processRouteInfo.StartActorInfo.UserLoginName);
                                                    wf_invalid2.store(context);
                                                }
                                                logger.Info("Stored actors");

                                                logger.Info("About to get incomplete workflow participants.");

                                                // === START: Process Incomplete Workflow Participants ===
                                                logger.Info("About to process incomplete workflow participants before starting process.");
                                                // The incomplete participants are found only after
                                                // all performers are stored, so the stored
                                                // performers count toward what is already complete.
                                                ArrayList incompleteWorkflowParticipants = SVUtility.GetIncompleteWorkflowParticipants(context, process);

                                                logger.Info("Got incomplete workflow participants.");

                                                if (logger.IsDebugEnabled) { logger.Debug("Incomplete Workflow Participant Count: {0}", incompleteWorkflowParticipants.Count); }
                                                if (incompleteWorkflowParticipants.Count > 0) {

                                                    logger.Info("About to add workflow participants.");

                                                    // Build the key/value pairs map
                                                    IKeyValuePairCollection processPropertyKVPairCollection = new KeyValuePairCollectionSVKeyValuePairImpl(processRouteInfo.WebKeyValuePairs);
                                                    // The missing participants are resolved against the
                                                    // route's web key/value pairs and the start actor.
                                                    // The returned list replaces the earlier one.
                                                    incompleteWorkflowParticipants = SVUtility.ProcessWorkflowParticipants(context, process, incompleteWorkflowParticipants, web.Site.ID, web.ID, processRouteInfo.StartActorInfo.UserLoginName, null, processPropertyKVPairCollection, true);

                                                    logger.Info("Added workflow participants.");
                                                } else {
                                                    logger.Info("Did not find any incomplete workflow participants.");
                                                }
                                                logger.Info("Processed incomplete workflow participants before starting process.");
                                                // === END: Process Incomplete Workflow Participants ===

                                                try {
                                                    logger.Info("About to start process");
                                                    // Starts the process with the comments from the
                                                    // route. Any exception from here down to the
                                                    // permissions step rolls back the transaction and is
                                                    // rethrown.
                                                    process.start(context, processRouteInfo.Comments);
                                                    logger.Info("Started process");

                                                    // The item is fetched again by its saved ID, because
                                                    // the item read earlier may be stale after the
                                                    // process starts.
                                                    theListItem = theList.GetItemById(originalItemId);


                                                    // Set "Submitter" field.
                                                    try {
                                                        // Setting the submitter column is best effort. Any
                                                        // failure, such as the list lacking an SVSubmitter
                                                        // field, is ignored and the steps after it still
                                                        // run.
                                                        logger.Info("About to update SVSubmitter field");
                                                        SPField svSubmitterFld = theListItem.Fields.GetFieldByInternalName("SVSubmitter");
                                                        theListItem[svSubmitterFld.Title] = processRouteInfo.StartActorInfo.UserName;
                                                        logger.Info("Updated SVSubmitter field");
                                                    } catch (Exception) {
                                                    }

                                                    logger.Info("About to update the ZenteVex Process Status column if one exists.");
                                                    SVUtility.SetZenteVexProcessStatus(web, theListItem, WFProcessState.Running);
                                                    logger.Info("Updated the ZenteVex Process Status.");

                                                    // The moderation status is set back to Pending and
                                                    // saved together with the submitter and
                                                    // process-status values in a single Update.
                                                    theListItem[fieldName] = ((int)(SPModerationStatusType.Pending)).ToString();
                                                    theListItem.Update();

                                                    logger.Info("About to process the item-level permissions.");
                                                    // The item permissions are set for the start node of
                                                    // the definition, based on the start actor.
                                                    WFActivityDef startNode = processDef.getStartNode();
                                                    SVUtility.ProcessItemPermissions(web.Site.ID, web.ID, theListItem.ParentList.ID, theListItem.ID, processRouteInfo.StartActorInfo.UserLoginName, processRouteInfo.StartActorInfo.UserName, processRouteInfo.StartActorInfo.UserEmail, startNode);
                                                    logger.Info("Processed the item-level permissions.");
                                                } catch (Exception e) {
                                                    context.rollBackTransaction();
                                                    logger.Error("Exception thrown: {0}", e.ToString());
                                                    throw e;
                                                }

                                            } else {
                                                // When no matching definition exists, the file is
                                                // approved with an empty comment, and the empty
                                                // transaction is committed.
                                                theListItem.File.Approve("");
                                            }
                                            context.commitTransaction();
                                        } catch (Exception e) {
                                            context.rollBackTransaction();
                                            logger.Error("Exception thrown: {0}", e.ToString());
                                            throw e;
                                        }
                                    } finally {
                                        // The wrapper is disposed whether the transaction was
                                        // committed or rolled back.
                                        if (contextWrapper != null) { contextWrapper.Dispose(); }
                                    }
                                }

                                // The entry is removed once the file has been handled, whether a
                                // process ran or not. It is not removed when an exception escapes.
                                RemovePreUploadEntry(webGuid, filename, webUrl);
                            } else {
                                // A disabled entry is not removed. It is switched to enabled and
                                // saved, so the next insert event for the same path launches the
                                // workflow.
                                processRouteInfo.Enabled = true;
                                DataSource.UpdatePreUploadEntry(processRouteInfo);
                            }

                        // Determine if this is a Published version event.  If not, there is no pre-upload entry.
                        } else {
                            // With no pre-upload entry, the current UI version is recorded as
                            // approved for the reference id. Unlike OnUpdate, there is no check
                            // for an existing row first.
                            ContextWrapper contextWrapper = SVUtility.GetContextWrapper(config_context);
                            try {
                                WFContext context = contextWrapper.GetContext();
                                ItemProperty itemProperty = new ItemProperty(Constants.ITEM_PROPERTY_ITEM_DATA_TYPE,
                                    referenceId, Constants.APPROVED_VERSION_KEY, "" + file.UIVersion, DateTime.Now, "");
                                itemProperty.Store(context);

                                // EdgeServers is a comma-separated list. For example, "east,west"
                                // queues two edgesynchronize jobs, one per name. An empty value
                                // queues none.
                                String allEdgeServers = config_config.GetValue("EdgeServers", "");
                                if (allEdgeServers.Length > 0) {
                                    // The service context reuses the workflow context's connection
                                    // and transaction, so the service entries are written in the
                                    // same unit of work as the item property.
                                    SVServiceContext svServiceContext = new SVServiceContext(context.getConn(), context.getTransaction());
                                    String[] allEdgeServersTok = allEdgeServers.Split(new char[1] { ',' });
                                    // A single timestamp is taken so that all entries queued for
                                    // this event share the same creation time.
                                    DateTime creationTime = DateTime.Now;

                                    foreach (String type in allEdgeServersTok) {

                                        // Builds an EdgeSynchronizeExecutor XML document holding
                                        // the web URL, the reference id and the server name. The
                                        // document is stored as the job's configuration.
                                        StringWriter sw = new StringWriter(); XmlTextWriter xw = new XmlTextWriter(sw);
                                        xw.WriteStartDocument();
                                        xw.WriteStartElement("EdgeSynchronizeExecutor");
                                        xw.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                                        xw.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                                        xw.WriteElementString("Url", web.Url);
                                        xw.WriteElementString("ReferenceId", referenceId);
                                        xw.WriteElementString("Server", type);
                                        xw.WriteEndElement();
                                        xw.WriteEndDocument();
                                        xw.Close();
                                        String workFlowConfig = sw.ToString();

                                        // Each job names the executor type and the assembly that
                                        // the service layer loads to run it.
                                        SVServiceUtility.InsertServiceEntry(svServiceContext, creationTime, "edgesynchronize", workFlowConfig, SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.EdgeSynchronizeExecutor", 0);

                                    }

                                }
                            } finally {
                                if (contextWrapper != null) { contextWrapper.Dispose(); }
                            }
                        }
                    }
                }
            } finally {
                // Release the Mutex.
                if (mutex != null) { 
                    // The release mirrors OnUpdate: it happens under elevation, and only when the
                    // mutex was created.
                    SVCoreUtility.RunWithElevatedPrivileges(() => {
                        logger.Info("About to release and close the Mutex.");
                        mutex.ReleaseMutex(); mutex.Close();
                        logger.Info("Released and closed the Mutex.");
                    });
                }
            }

            trace_logger.Exiting();
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        public override void ItemAdded(SPItemEventProperties properties)
        {
            trace_logger.Entering();
            // The base receiver is called first. Folders then take the auto-approve path, and all
            // other items go through Initialize, OnInsert and Uninitialize.
            base.ItemAdded(properties);

            // We need to auto-approve Folders if the ZenteVex setting says to
            if (properties != null && properties.ListItem != null && properties.ListItem.FileSystemObjectType == SPFileSystemObjectType.Folder) {
                IConfigurationFactory f = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                SVConfigurationContext config_context = new SVConfigurationContext(properties.WebUrl);
                IConfiguration config_config = f.GetConfiguration(config_context);

                // The list's root folder is never auto-approved; only folders created inside it
                // are.
                if (properties.ListItem.ParentList.RootFolder != properties.ListItem.Folder) {
                    // AutoApproveNewFolders defaults to "false" and is read per site, web and
                    // list. Only values that IsAffirmative accepts turn approval on.
                    if (SVUtility.IsAffirmative(config_config.GetValue("AutoApproveNewFolders", "false", properties.ListItem.ParentList.ParentWeb.Site.ID, properties.ListItem.ParentList.ParentWeb.ID, properties.ListItem.ParentList.ID))) {
                        // The approval runs inside the impersonation scope, so the moderation
                        // change is made under that identity rather than the event user's.
                        using (IDisposable coder = SVUtility.GetSharePointImpersonator()) {
                            SiteWebPair pair = null;
                            try {
                                // The item is re-read through a freshly opened pair by list ID and
                                // item ID, so Update goes through the impersonated web.
                                pair = SVCoreUtility.GetSiteWebPair(properties.ListItem.ParentList.ParentWeb.Url);
                                SPSite site = pair.Site;
                                SPWeb web = pair.Web;
                                SPList list = web.Lists[properties.ListItem.ParentList.ID];
                                SPListItem item = list.GetItemById(properties.ListItem.ID);

                                item.ModerationInformation.Status = SPModerationStatusType.Approved;
                                item.ModerationInformation.Comment = "Folder auto approved by ZenteVex.";
                                item.Update();

                            } finally {
                                // The pair is disposed even when the status update throws. The
                                // impersonator is then released by the using block.
                                if (pair != null) { pair.Dispose(); }
                            }
                        }
                    }
                }
            } else {
                try {
                    // Folders never reach this branch. Uninitialize runs even when Initialize or
                    // OnInsert fails, and the original exception is rethrown after being logged.
                    Initialize(properties);
                    OnInsert();
                } catch (Exception e) {
                    logger.Error("Exception thrown: {0}", e.ToString());
                    throw;
                } finally {
                    Uninitialize();
                }
            }
            trace_logger.Exiting();
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        public override void ItemCheckedIn(SPItemEventProperties properties)
        {
            trace_logger.Entering();
            try {
                // Check-in, check-out, update and undo-check-out all run the same steps: the base
                // call, Initialize, OnUpdate, then Uninitialize in the finally block.
                base.ItemCheckedIn(properties);
                Initialize(properties);
                OnUpdate();
            } catch (Exception e) {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw;
            } finally {
                Uninitialize();
            }
            trace_logger.Exiting();
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        public override void ItemCheckedOut(SPItemEventProperties properties)
        {
            trace_logger.Entering();
            try {
                // The same steps as ItemCheckedIn, so a check-out also records the approved
                // version when the file's status is Approved.
                base.ItemCheckedOut(properties);
                Initialize(properties);
                OnUpdate();
            } catch (Exception e) {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw;
            } finally {
                Uninitialize();
            }
            trace_logger.Exiting();
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        public override void ItemUpdated(SPItemEventProperties properties)
        {
            trace_logger.Entering();
            try {
                // The same steps as ItemCheckedIn. The base receiver runs inside the try block, so
                // its failures are also logged and rethrown.
                base.ItemUpdated(properties);
                Initialize(properties);
                OnUpdate();
            } catch (Exception e) {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw;
            } finally {
                Uninitialize();
            }
            trace_logger.Exiting();
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        public override void ItemUncheckedOut(SPItemEventProperties properties)
        {
            trace_logger.Entering();
            try {
                // The same steps as ItemCheckedIn, applied when a check-out is undone.
                base.ItemUncheckedOut(properties);
                Initialize(properties);
                OnUpdate();
            } catch (Exception e) {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw;
            } finally {
                Uninitialize();
            }
            trace_logger.Exiting();
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        public override void ItemDeleted(SPItemEventProperties properties)
        {
            trace_logger.Entering();
            try {
                base.ItemDeleted(properties);
                // The web is still opened for deletions, so Uninitialize has the same state to
                // release as in the other handlers.
                Initialize(properties);
                OnDelete();
            } catch (Exception e) {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw;
            } finally {
                Uninitialize();
            }
            trace_logger.Exiting();
        }

        //----------------------------------------------------------------------
        //
        //----------------------------------------------------------------------
        public void OnEvent(SPListEvent listEvent)
        {
            trace_logger.Entering();
            try {
                // The list-event path fills the same fields as the item-event path, except
                // listItem, and then dispatches on the event type.
                Initialize(listEvent);
                // Event types not listed below do nothing, but Uninitialize still releases the web
                // opened by Initialize.
                switch (listEvent.Type) {
                    case SPListEventType.Delete: {
                            OnDelete();
                            break;
                        }
                    case SPListEventType.Insert: { // Should only get here when a document is uploaded directly to SharePoint via the webUI
                            OnInsert();
                            break;
                        }
                    // The four modification types share OnUpdate, matching the four item-event
                    // overrides above.
                    case SPListEventType.Update:
                    case SPListEventType.CheckOut:
                    case SPListEventType.CheckIn:
                    case SPListEventType.UnCheckOut: {
                            OnUpdate();
                            break;
                        }
                }

            } catch (Exception e) {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw e;
            } finally {
                Uninitialize();
            }
            trace_logger.Exiting();
        }

    }
}
