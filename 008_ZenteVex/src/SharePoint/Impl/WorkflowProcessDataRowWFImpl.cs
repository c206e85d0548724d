/*
 * Wraps one workflow-process DataRow and exposes its columns, plus values derived from the
 * SharePoint item the process refers to, as read-only properties. Most properties fill a Hashtable
 * of values lazily on first access through Initialize, which uses Initialize1 when no site URL was
 * given and Initialize2 otherwise. Initialize1 only copies columns and converts the dates.
 * Initialize2 also opens the site and web under elevated privileges, looks up the referenced item
 * and derives list, file and URL values. If the item cannot be found it marks the process invalid,
 * falls back to the deserialized MiscInfo, and can queue a thread-pool job that marks the process
 * inactive. Some properties skip the cache and read the row on every call, and every setter in the
 * class does nothing.
 */
using System;
using System.Collections;
using System.Data;
using System.Reflection;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SVCore;
using ZenteVex.View;
using Microsoft.SharePoint;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    /// SharePoint-specific implementation of IWorkflowProcessDataRow.
    /// Backed by a DataRow.
    /// </summary>
    public class WorkflowProcessDataRowWFImpl : IWorkflowProcessDataRow, IDataRowContainer, IKeyedCollection
    {

        #region logger

        /// <summary>
        /// Inside a static field initializer, GetCurrentMethod returns the type's static
        /// constructor, so DeclaringType names this class. The three loggers differ only by the
        /// "Trace." and "Timer." prefixes: the trace logger records Entering and Exiting, and the
        /// timer logger's debug level decides whether SVTimerManager is started and stopped.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(
                                                MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." +
                                                MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." +
                                                MethodInfo.GetCurrentMethod().DeclaringType.ToString());

        #endregion

        #region Member Variables

        /// <summary>
        /// Set by Initialize only after Initialize1 or Initialize2 returns without throwing. It is
        /// never reset, so the cached values are built at most once per successful initialization.
        /// </summary>
        private bool initialized;

        // The underlying DataRow
        private DataRow dataRow;

        // The site URL, if we have it.
        private string siteUrl;

        // The full URL, if we have it.
        private string fullUrl;

        // Cached list hashtable.
        private Hashtable listHashtable;

        /// <summary>
        /// Only assigned by Initialize2; CreationDate and DueDate build a converter from the full
        /// URL when it has not been set.
        /// </summary>
        private SVDateTime _svDT;

        // The initialized values.
        private Hashtable values = new Hashtable();

        #endregion

        #region Public Constructors (4)

        /// <summary>
        /// Default constructor.
        /// </summary>
        public WorkflowProcessDataRowWFImpl()
        {
            // The default constructor leaves dataRow, siteUrl and fullUrl null, so Initialize
            // would take the Initialize1 path.
            trace_logger.Entering();

            // This is the only constructor that pre-sets Valid, so IsValidItem reads false here
            // until Initialize overwrites it. The other constructors leave the table empty until
            // the first access.
            values["Valid"] = false;

            trace_logger.Exiting();
        }

        /// <summary>
        /// Constructor when we only have the DataRow.
        /// </summary>
        /// <param name="theDataRow"></param>
        public WorkflowProcessDataRowWFImpl(DataRow theDataRow)
        {
            trace_logger.Entering();

            // siteUrl and fullUrl stay null, so Initialize uses Initialize1, and the date
            // converter there is built from a null URL.
            dataRow = theDataRow;

            trace_logger.Exiting();
        }

        /// <summary>
        /// Constructor to use when we have the site URL and the full URL.
        /// </summary>
        /// <param name="theDataRow"></param>
        /// <param name="theSiteUrl"></param>
        /// <param name="theFullUrl"></param>
        public WorkflowProcessDataRowWFImpl(DataRow theDataRow,
                                    string theSiteUrl,
                                    string theFullUrl)
            : this(theDataRow, theSiteUrl, theFullUrl, null)
        {

        }

        /// <summary>
        /// Constructor to use when we have the site URL and the full URL and the list Hashtable
        /// </summary>
        /// <param name="theDataRow"></param>
        /// <param name="theSiteUrl"></param>
        /// <param name="theFullUrl"></param>
        /// <param name="theListHashtable"></param>
        public WorkflowProcessDataRowWFImpl(DataRow theDataRow,
                                    string theSiteUrl,
                                    string theFullUrl,
                                    Hashtable theListHashtable)
        {
            // The debug guard keeps the formatting of the two URLs from running when debug logging
            // is off.
            trace_logger.Entering();

            if (logger.IsDebugEnabled)  // guard
            {
                logger.Debug("Site URL: {0}, Full URL: {1}", theSiteUrl, theFullUrl);
            }
            // Only references are stored here; no row column is read until a property or
            // Initialize asks for it.
            dataRow = theDataRow;
            siteUrl = theSiteUrl;
            fullUrl = theFullUrl;
            // May be null, which is always the case through the three-argument constructor.
            // Initialize2 then skips the list cache and passes null on to GetListItem.
            listHashtable = theListHashtable;

            trace_logger.Exiting();
        }

        #endregion

        #region Implementation Methods

        /// <summary>
        /// Initialize (not exposed as a public method).
        /// </summary>
        private void Initialize1()
        {
            trace_logger.Entering();

            // Start and the later Stop are guarded by the same check, so the timer calls stay
            // paired while the logger level does not change between them.
            if (timer_logger.IsDebugEnabled) // guard
            {
                SVTimerManager.Start(MethodInfo.GetCurrentMethod().DeclaringType.ToString() + "." +
                                     MethodInfo.GetCurrentMethod().Name);
            }

            // This converter is local. Unlike Initialize2, this path leaves _svDT null, so the
            // CreationDate and DueDate properties build their own converter from fullUrl on each
            // call.
            SVDateTime tmpSVDT = new SVDateTime(fullUrl);

            DataRow workflowRow = dataRow;

            // This path never looks up the item, so Valid is always true here. The keys that only
            // Initialize2 sets (SiteUrl, Version, ListName, FilePath, FileName, DirectoryName,
            // FileUrl, FullUrl, DisplayFormUrl, ShortItemName, LongItemName) stay absent, and
            // their getters return null.
            values["Valid"] = true;
            // ToString is called on every column, so a DBNull column becomes an empty string
            // rather than null in the cache.
            values["Originator"] = workflowRow["Originator"].ToString();
            values["Context"] = workflowRow["Context"].ToString();
            values["Context2"] = workflowRow["Context2"].ToString();
            values["ReferenceId"] = workflowRow["ReferenceId"].ToString();
            values["ReferenceId2"] = workflowRow["ReferenceId2"].ToString();
            values["MiscInfo"] = workflowRow["MiscInfo"].ToString();
            values["ProcessName"] = workflowRow["ProcessName"].ToString();
            values["ProcessDefinitionName"] = workflowRow["ProcessDefinitionName"].ToString();
            values["ProcessId"] = workflowRow["ProcessId"].ToString();
            values["ProcessStatus"] = workflowRow["ProcessStatus"].ToString();
            values["ProcessStatusCode"] = workflowRow["ProcessStatusCode"].ToString();

            // A date is converted only when the cell holds a boxed DateTime other than MinValue. A
            // DBNull cell has type DBNull and fails the first test, and a MinValue cell fails the
            // second. Both store MinValue, which the code uses as its "no date" value.
            if ((workflowRow["CreationDate"].GetType() == typeof(System.DateTime)) &&
                ((System.DateTime)(workflowRow["CreationDate"]) != System.DateTime.MinValue))
            {
                values["CreationDate"] = tmpSVDT.GetLocalizedTime((System.DateTime)(workflowRow["CreationDate"]));
            }
            else
            {
                values["CreationDate"] = System.DateTime.MinValue;
            }

            // Same rule as CreationDate. For example, a DueDate cell holding DBNull stores
            // MinValue, and a real DateTime is stored after passing through GetLocalizedTime.
            if ((workflowRow["DueDate"].GetType() == typeof(System.DateTime)) &&
                ((System.DateTime)(workflowRow["DueDate"]) != System.DateTime.MinValue))
            {
                values["DueDate"] = tmpSVDT.GetLocalizedTime((System.DateTime)(workflowRow["DueDate"]));
            }
            else
            {
                values["DueDate"] = System.DateTime.MinValue;
            }

            // Same rule again. CompletionDate is later unboxed straight to DateTime by its
            // property, which works because both branches store a DateTime.
            if ((workflowRow["CompletionDate"].GetType() == typeof(System.DateTime)) &&
                ((System.DateTime)(workflowRow["CompletionDate"]) != System.DateTime.MinValue))
            {
                values["CompletionDate"] = tmpSVDT.GetLocalizedTime((System.DateTime)(workflowRow["CompletionDate"]));
            }
            else
            {
                values["CompletionDate"] = System.DateTime.MinValue;
            }

            // These four are copied as raw objects without ToString, so DBNull stays DBNull. The
            // ProcessType getter later unboxes its value to int, and EstimatedDuration and Note go
            // through SafeToString.
            values["ContextPath"] = workflowRow["ContextPath"];
            values["ProcessType"] = workflowRow["ProcessType"];
            // The cache key "EstimatedDuration" is filled from the row column "EstimateDuration".
            // The two spellings differ, and both must stay as written.
            values["EstimatedDuration"] = workflowRow["EstimateDuration"];
            values["Note"] = workflowRow["Note"];
            // The flag is true for anything other than exactly "No" after trimming. For example, "
            // No " trims to "No" and gives false, while "Yes", "no" and "" all give true. The cast
            // requires the cell to hold a string.
            values["IsForced"] = (((String)(workflowRow["IsForced"])).Trim() != "No");

            if (timer_logger.IsDebugEnabled) // guard
            {
                SVTimerManager.Stop();
            }

            trace_logger.Exiting();

        }

        /// <summary>
        /// Initialize (not exposed as a public method).
        /// </summary>
        private void Initialize2()
        {
            trace_logger.Entering();

            if (timer_logger.IsDebugEnabled) // guard
            {
                SVTimerManager.Start(MethodInfo.GetCurrentMethod().DeclaringType.ToString() + "." +
                                     MethodInfo.GetCurrentMethod().Name);
            }


            // put this in local variables for easier access

            DataRow workflowRow = dataRow;
            // Copying the row and the URLs into locals lets the anonymous delegate below capture
            // them. The catch block still reads the fullUrl and dataRow fields directly.
            string workflowFullUrl = fullUrl;
            string workflowSiteUrl = siteUrl;


            // Stored in the field, not a local, so the CreationDate and DueDate properties reuse
            // this converter and the inactive-marking job receives the same instance.
            _svDT = new SVDateTime(workflowFullUrl);

            logger.Info("About to create the SPSite and SPWeb.");

            // All row reading and SharePoint access in this path happens inside this delegate,
            // under the elevated privileges that RunWithElevatedPrivileges grants.
            SVCoreUtility.RunWithElevatedPrivileges(
                delegate()
                {
                    if (logger.IsDebugEnabled)  // guard
                    {
                        logger.Debug("URL: {0}", workflowFullUrl);
                    }

                    // The using block disposes the site/web pair once item resolution finishes, so
                    // every SharePoint lookup below must complete inside it.
                    using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(workflowFullUrl))
                    {
                        SPSite workflowSite = pair.Site;
                        SPWeb workflowWeb = pair.Web;

                        logger.Info("Created the SPSite and SPWeb.");

                        // initialize head section

                        values["Valid"] = true;
                        values["Note"] = workflowRow["Note"];
                        // Same rule as Initialize1: only a trimmed "No" gives false.
                        values["IsForced"] = (((String)(workflowRow["IsForced"])).Trim()
                                                != "No"); // true if !=No or ==Yes

                        // And other stuff...

                        values["Originator"] = workflowRow["Originator"].ToString();
                        values["Context"] = workflowRow["Context"].ToString();
                        values["Context2"] = workflowRow["Context2"].ToString();
                        values["ReferenceId"] = workflowRow["ReferenceId"].ToString();
                        values["ReferenceId2"] = workflowRow["ReferenceId2"].ToString();
                        values["MiscInfo"] = workflowRow["MiscInfo"].ToString();

                        // Stays null when MiscInfo is empty. When set, it supplies Version and the
                        // fallback list and item names used below and in the catch block.
                        ListItemInfo iHtInfo = null;

                        // MiscInfo came from ToString and so is never null. In practice the test
                        // is whether the column was non-empty, and only then is it deserialized as
                        // a ListItemInfo.
                        if (((String)values["MiscInfo"] != null) && (((String)values["MiscInfo"]).Length>0))
                        {
                            iHtInfo = (ListItemInfo)
                                 SVUtility.Deserialize(typeof(ListItemInfo), ((String)values["MiscInfo"]));
                            if (logger.IsDebugEnabled)  // guard
                            {
                                logger.Debug("Misc Info: {0}", ((String)values["MiscInfo"]));
                            }
                        }

                        if (iHtInfo != null)
                        {
                            // Version is stored only here, so the key is absent for empty MiscInfo
                            // and for every Initialize1 path.
                            values["Version"] = iHtInfo.VersionNumber;
                        }

                        // Taken before the try block so the catch block can still log the
                        // reference id after a failure.
                        string tmpReferenceId = (string)values["ReferenceId"];

                        values["ProcessName"] = workflowRow["ProcessName"].ToString();
                        values["ProcessDefinitionName"] = workflowRow["ProcessDefinitionName"].ToString();
                        values["ProcessId"] = workflowRow["ProcessId"].ToString();
                        values["ProcessStatus"] = workflowRow["ProcessStatus"].ToString();
                        values["ProcessStatusCode"] = workflowRow["ProcessStatusCode"].ToString();

                        // Same "no date" rule as Initialize1, but this path uses the stored _svDT.
                        if ((workflowRow["CreationDate"].GetType() == typeof(System.DateTime)) &&
                            ((System.DateTime)(workflowRow["CreationDate"]) != System.DateTime.MinValue))
                        {
                            values["CreationDate"] =
                                _svDT.GetLocalizedTime((System.DateTime)(workflowRow["CreationDate"]));
                        }
                        else
                        {
                            values["CreationDate"] = System.DateTime.MinValue;
                        }

                        if ((workflowRow["DueDate"].GetType() == typeof(System.DateTime)) &&
                            ((System.DateTime)(workflowRow["DueDate"]) != System.DateTime.MinValue))
                        {
                            values["DueDate"] =
                                _svDT.GetLocalizedTime((System.DateTime)(workflowRow["DueDate"]));
                        }
                        else
                        {
                            values["DueDate"] = System.DateTime.MinValue;
                        }

                        if ((workflowRow["CompletionDate"].GetType() == typeof(System.DateTime)) &&
                            ((System.DateTime)(workflowRow["CompletionDate"]) != System.DateTime.MinValue))
                        {
                            values["CompletionDate"] =
                                _svDT.GetLocalizedTime((System.DateTime)(workflowRow["CompletionDate"]));
                        }
                        else
                        {
                            values["CompletionDate"] = System.DateTime.MinValue;
                        }

                        // SiteUrl is stored only on this path. It holds the site URL given to the
                        // constructor, not one read from the item.
                        values["SiteUrl"] = workflowSiteUrl;
                        values["ContextPath"] = workflowRow["ContextPath"];
                        values["ProcessType"] = workflowRow["ProcessType"];
                        values["EstimatedDuration"] = workflowRow["EstimateDuration"];

                        try
                        {
                            if (logger.IsDebugEnabled)  // guard
                            {
                                logger.Debug("Reference ID: {0}", tmpReferenceId);
                            }
                            Hashtable areaList = listHashtable;
                            if (areaList != null)
                            {
                                // The first 36 characters of the reference id are treated as a
                                // list Guid in string form, the length of a hyphenated Guid. A
                                // list missing from the shared table is fetched once and added, so
                                // the caller's table gains entries and later rows from the same
                                // list can reuse them.
                                String checkGuid = tmpReferenceId.Substring(0, 36);
                                if (areaList[checkGuid] == null)
                                {
                                    SPList areaSPList =
                                        workflowWeb.Lists[new System.Guid(checkGuid)];
                                    logger.Debug("Fixed for History page performance issue");
                                    areaList[checkGuid] = areaSPList;
                                }
                            }

                            // returned if the user has access to doc
                            SPListItem docUserHasAccess =
                                SVUtility.GetListItem(tmpReferenceId, workflowWeb, areaList);
                            // The parent list taken from the resolved item is the one used for the
                            // display-form URL, whether or not the cache lookup above ran.
                            SPList areaSPList1 = docUserHasAccess.ParentList;

                            ReferenceId refId = new ReferenceId(tmpReferenceId);

                            // Built as the display form, then "?ID=", then the item id parsed from
                            // the reference id. For example, if the form is F and the id is 7, the
                            // result is "F?ID=7". File items later get "&RootFolder=" and the
                            // directory appended.
                            values["DisplayFormUrl"] = SVUtility.GetDisplayForm(areaSPList1) + "?ID=" +
                                                       refId.GetItemId();

                            SPFile docUserHasAccessSPFile =
                                docUserHasAccess.File;

                            // A non-null File marks a document-library item, and the parsed file
                            // path supplies the names. Other list items use the list title,
                            // MiscInfo and a template-based field instead.
                            if (docUserHasAccessSPFile != null)
                            {
                                // The assignments below read the parsed parts as: index 0 list
                                // name, 1 path, 2 file name, 3 directory. ShortItemName takes the
                                // file name, and LongItemName takes the file's whole relative URL.
                                string[] parsedFile =
                                    SVUtility.ParseDocumentLibraryFile(docUserHasAccessSPFile.Url);
                                values["ListName"] = parsedFile[0];
                                values["FilePath"] = parsedFile[1];
                                values["FileName"] = parsedFile[2];
                                values["DirectoryName"] = parsedFile[3];
                                values["ShortItemName"] = parsedFile[2];
                                values["LongItemName"] = docUserHasAccessSPFile.Url;
                                // FileUrl is the full URL with any trailing slash stripped, then
                                // "/", then the file's relative URL. For example, a full URL "S/"
                                // and a file URL "Docs/a.doc" give "S/Docs/a.doc".
                                values["FileUrl"] =
                                    SVUtility.StripTrailingSlash(workflowFullUrl) + "/" +
                                    docUserHasAccessSPFile.Url;
                                values["FullUrl"] = workflowFullUrl;
                                values["DisplayFormUrl"] = values["DisplayFormUrl"].ToString() +
                                                           "&RootFolder=" + parsedFile[3];
                            }
                            else
                            {
                                // For non-file items, FileUrl joins the full URL to the
                                // display-form URL, and DirectoryName is set to the literal text
                                // "N/A".
                                values["ListName"] = docUserHasAccess.ParentList.Title;
                                values["FilePath"] = "";
                                values["FileName"] = "";
                                values["DirectoryName"] = "N/A";
                                values["FileUrl"] = SVUtility.StripTrailingSlash(workflowFullUrl) +
                                                    "/" + values["DisplayFormUrl"];
                                values["FullUrl"] = workflowFullUrl;

                                // Names from MiscInfo come first. The list-template field below
                                // fills in only names that are still null or empty.
                                if (iHtInfo != null)
                                {
                                    values["ShortItemName"] = iHtInfo.DisplayName;
                                    values["LongItemName"] = iHtInfo.DisplayName;
                                }
                                // Resolved through InstanceFactory. It maps the list's
                                // BaseTemplate number to the name of the item field that supplies
                                // the display name.
                                IListDisplayNameMap listNameMap =
                                    (IListDisplayNameMap) (InstanceFactory.GetInstance().
                                                               GetClassInstance(typeof (IListDisplayNameMap)));
                                string tmpStr =
                                    listNameMap.GetDisplayName(
                                        (int)docUserHasAccess.ParentList.BaseTemplate);

                                // The key is absent, and so reads null, when there was no
                                // MiscInfo. It is empty when MiscInfo's DisplayName was empty. In
                                // either case the value comes from the item's template field.
                                if ((values["LongItemName"] == null) ||
                                    (((String)values["LongItemName"]).Length == 0))
                                {
                                    values["LongItemName"] = docUserHasAccess[tmpStr];
                                }
                                if ((values["ShortItemName"] == null) ||
                                    (((String)values["ShortItemName"]).Length == 0))
                                {
                                    values["ShortItemName"] = docUserHasAccess[tmpStr];
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            //ListItemNotFoundException or FileNotFoundException
                            //or ArgumentException or SPException.
                            //The exception is detected from ReferenceId.
                            //ParentListUrl may be useful.

                            if (
                                (e.GetType() == typeof(ListItemNotFoundException)) ||
                                (e.GetType() == typeof(System.IO.FileNotFoundException)) ||
                                (e.GetType() == typeof(System.ArgumentException)) ||
                                ((e.GetType() == typeof(Microsoft.SharePoint.SPException))
                                 && ((((SPException)e).ErrorCode == (int)-2130575322))) // FILE_NOT_FOUND
                                )
                            {
                                // Only the exact exception types tested above come here, because
                                // each test compares GetType for equality. Subclasses are
                                // rethrown, such as the ArgumentOutOfRangeException from a
                                // reference id shorter than 36 characters or the FormatException
                                // from a malformed Guid.
                                logger.Warn("Exception thrown (continuing): {0}", e.ToString());

                                if (logger.IsDebugEnabled)  // guard
                                {
                                    logger.Debug("Item with reference id '{0}' is not valid.",
                                                 tmpReferenceId);
                                }
                                // Keys stored before the exception keep their values, and MiscInfo
                                // overrides the name and URL keys when present. Without MiscInfo,
                                // keys such as FileUrl and FullUrl can stay absent and read null.
                                values["Valid"] = false;
                                if (iHtInfo != null)
                                {
                                    values["ListName"] = iHtInfo.ListName;
                                    values["ShortItemName"] = iHtInfo.DisplayName;
                                    values["LongItemName"] = iHtInfo.DisplayName;

                                    values["FileUrl"] = "";
                                    values["FilePath"] = "";
                                    values["FileName"] = iHtInfo.DisplayName;
                                    values["DirectoryName"] = "";
                                    values["DisplayFormUrl"] = "";
                                }

                                // Configuration is looked up for the full URL on every handled
                                // failure. AutoMarkInactiveProcesses defaults to "false" when it
                                // is not set.
                                IConfigurationFactory cF =
                                    (IConfigurationFactory)
                                    InstanceFactory.GetInstance().GetClassInstance(
                                        typeof(IConfigurationFactory));

                                SVConfigurationContext svConfigContext =
                                    new SVConfigurationContext(fullUrl);

                                IConfiguration config = cF.GetConfiguration(svConfigContext);

                                if (
                                    SVUtility.IsAffirmative(
                                        config.GetValue(
                                            "AutoMarkInactiveProcesses", "false")))
                                    // if turned on, mark the process inactive
                                {

                                    // The array order must match the unpacking in UpdateInactive:
                                    // process id, full URL, date converter. The raw ProcessId cell
                                    // is passed as is, and it is unboxed there as Int64.
                                    object[] tmpParams = 
                                    {
                                        dataRow["ProcessId"],
                                        fullUrl,
                                        _svDT
                                    };
                                    // The job runs on a thread-pool thread. Initialization does
                                    // not wait for it, and does not learn whether it succeeded.
                                    System.Threading.ThreadPool.QueueUserWorkItem(
                                        new System.Threading.WaitCallback(UpdateInactive), tmpParams);

                                }
                            }
                            else
                            {
                                logger.Error("Exception thrown: {0}", e.ToString());
                                // Any other exception leaves the values partly filled. Because
                                // Initialize has not yet set initialized, the next property access
                                // runs Initialize2 again from the start.
                                throw e;
                            }
                        }
                    }
                });

            if (timer_logger.IsDebugEnabled) // guard
            {
                SVTimerManager.Stop();
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Function to initialize all values.
        /// </summary>
        private void Initialize()
        {
            // The path is chosen by siteUrl alone. A row with a full URL but no site URL still
            // takes the lighter Initialize1.
            if (!initialized)
            {
                if (siteUrl == null)
                {
                    Initialize1();
                }
                else
                {
                    Initialize2();
                }
                // Reached only if the chosen initializer returned. A thrown exception skips this
                // line, so a later call retries.
                initialized = true;
            }
        }

        /// <summary>
        /// Sets the 'Inactive' flag on the process. To be called as a thread.
        /// </summary>
        /// <param name="o"></param>
        private static void UpdateInactive(object o)
        {
            // Runs on a thread-pool thread via QueueUserWorkItem. The catch below logs every
            // exception so that none escapes the thread.
            logger.Info("About to set the 'Inactive' flag on the process.");

            try
            {
                object[] tmpArgs = (object[])o;
                // Unboxing requires the boxed value to be exactly Int64. A cell holding any other
                // type throws InvalidCastException, which the catch below logs.
                Int64 tmpProcessId = (Int64)tmpArgs[0];
                String tmpFullUrl = (String)tmpArgs[1];
                SVDateTime tmpSVDT = (SVDateTime)tmpArgs[2];

                SVConfigurationContext svConfigContext =
                    new SVConfigurationContext(tmpFullUrl);

                // The context wrapper is disposed once the process has been stored, so fetch,
                // setInactive and store all have to run inside the block.
                using (ContextWrapper cW = SVUtility.GetContextWrapper(svConfigContext))
                {
                    WFContext context = cW.GetContext();

                    // The process is fetched, then flagged, then stored. Without the store call,
                    // the flag would change only the in-memory object.
                    WFProcess tmpProcess = WFProcess.fetch(context, tmpProcessId, tmpSVDT);

                    tmpProcess.setInactive(true);

                    tmpProcess.store(context);

                }
                logger.Info("Set the 'Inactive' flag on the process.");
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
            }
        }

        #endregion

        #region Property Implementations

        /// <summary>
        /// Indexer.
        /// </summary>
        public Object this[Object theKey]
        {
            // A Hashtable returns null for a missing key, so keys that the chosen path never
            // stores read null rather than throwing.
            get
            {
                // Fetch the values from the DataRow, as one of the values may have
                // been from the list item metadata.
                if (!initialized)
                {
                    Initialize();
                }
                return values[theKey];
            }
        }

        /// <summary>
        /// SVProperty: Originator
        /// </summary>
        public String Originator
        {
            // A pass-through getter: it reads the row on every call and never triggers Initialize,
            // so it works even when initialization would fail. It returns "" when there is no row.
            get
            {
                String outValue = "";

                if (dataRow != null)
                {
                    outValue = dataRow["Originator"].ToString();
                }

                return outValue;
            }

            // Every setter in this class ignores the assigned value.
            set
            {
                // no-op
            }
        }

        /// <summary>
        /// Pass-through property: Context
        /// </summary>
        public String Context
        {
            get
            {

                String outValue = "";

                if (dataRow != null)
                {
                    // Read straight from the row like Originator, with DBNull becoming "" through
                    // ToString.
                    outValue = dataRow["Context"].ToString();
                }

                return outValue;
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// Pass-through property: Context2
        /// </summary>
        public String Context2
        {
            get
            {
                String outValue = "";

                if (dataRow != null)
                {
                    // Read straight from the row; "" when there is no row.
                    outValue = dataRow["Context2"].ToString();
                }

                return outValue;
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// Pass-through property: ContextPath
        /// </summary>
        public string ContextPath
        {
            get
            {
                String outValue = "";

                if (dataRow != null)
                {
                    // Read straight from the row as text, although the cache stores the raw
                    // ContextPath object.
                    outValue = dataRow["ContextPath"].ToString();
                }

                return outValue;
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: The site url of the referenced item
        /// </summary>
        public String SiteUrl
        {
            get
            {

                // SiteUrl is stored only by Initialize2, so on the Initialize1 path this returns
                // null.
                if (!initialized)
                {
                    Initialize();
                }

                return (String)values["SiteUrl"];
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: The full url of the referenced item
        /// </summary>
        public String FullUrl
        {
            get
            {
                if (!initialized)
                {
                    // FullUrl is stored only after the item was resolved, so it is null for
                    // Initialize1 rows and for items that failed the lookup.
                    Initialize();
                }

                return (string)values["FullUrl"];
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: ListName
        /// </summary>
        public String ListName
        {
            get
            {
                if (!initialized)
                {
                    Initialize();
                }

                // Comes from the parsed file path, the parent list title, or MiscInfo after a
                // failed lookup, depending on which branch ran.
                return (String)values["ListName"];
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: DirectoryName
        /// </summary>
        public String DirectoryName
        {
            get
            {
                if (!initialized)
                {
                    Initialize();
                }

                // Holds the parsed directory for files, "N/A" for other list items, and "" after a
                // failed lookup with MiscInfo.
                return (String)values["DirectoryName"];
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: FilePath
        /// </summary>
        public String FilePath
        {
            get
            {
                if (!initialized)
                {
                    Initialize();
                }

                // Empty for non-file items and after a failed lookup with MiscInfo.
                return (String)values["FilePath"];
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: FileName
        /// </summary>
        public String FileName
        {
            get
            {
                if (!initialized)
                {
                    Initialize();
                }

                // The parsed file name for files. After a failed lookup with MiscInfo it is the
                // MiscInfo display name.
                return (string)values["FileName"];
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// Property: FileUrl
        /// </summary>
        public String FileUrl
        {
            get
            {
                if (!initialized)
                {
                    Initialize();
                }

                // Either the full URL joined to the file's relative URL or to the display-form
                // URL. It is "" after a failed lookup with MiscInfo.
                return (string)values["FileUrl"];
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: ShortItemName
        /// </summary>
        public String ShortItemName
        {
            get
            {
                if (!initialized)
                {
                    Initialize();
                }

                // For files it is the parsed file name. Otherwise it is the MiscInfo display name
                // or the template-mapped item field.
                return (string)values["ShortItemName"];
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: LongItemName
        /// </summary>
        public String LongItemName
        {
            get
            {
                if (!initialized)
                {
                    Initialize();
                }

                // For files it is the whole relative file URL, so it is usually longer than
                // ShortItemName.
                return (string)values["LongItemName"];
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: ProcessName
        /// </summary>
        public String ProcessName
        {
            get
            {
                // Fetch the values from the DataRow, as one of the values may have
                // been from the list item metadata.
                if (!initialized)
                {
                    Initialize();
                }

                // Unlike Originator, this is served from the cache and so triggers Initialize.
                return (String)values["ProcessName"];
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// Pass-through property: ProcessId
        /// </summary>
        public String ProcessId
        {
            get
            {
                String outValue = "";

                if (dataRow != null)
                {
                    // Read from the row and turned into a string. UpdateInactive instead receives
                    // the raw cell and unboxes it as Int64.
                    outValue = dataRow["ProcessId"].ToString();
                }

                return outValue;
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: ProcessStatus
        /// </summary>
        public String ProcessStatus
        {
            get
            {
                if (!initialized)
                {
                    Initialize();
                }

                // A cached string copy, whereas ProcessStatusCode below reads the row directly.
                return (String)values["ProcessStatus"];
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// Pass-through property: ProcessStatusCode
        /// </summary>
        public string ProcessStatusCode
        {
            get
            {
                String outValue = "";

                if (dataRow != null)
                {
                    outValue = dataRow["ProcessStatusCode"].ToString();
                }

                return outValue;
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// Pass-through property: ReferenceId
        /// </summary>
        public String ReferenceId
        {
            get
            {

                String outValue = "";

                if (dataRow != null)
                {
                    // Returns the full reference id. Initialize2 uses its first 36 characters as
                    // the list Guid.
                    outValue = dataRow["ReferenceId"].ToString();
                }

                return outValue;
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: ReferenceId2
        /// </summary>
        public String ReferenceId2
        {
            get
            {
                // Fetch the values from the DataRow, as one of the values may have
                // been from the list item metadata.
                if (!initialized)
                {
                    Initialize();
                }

                // Cached, so it triggers Initialize, even though the value is a plain copy of the
                // column.
                return (String)values["ReferenceId2"];
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// Pass-through property: MiscInfo
        /// </summary>
        public String MiscInfo
        {
            get
            {
                String outValue = "";

                if (dataRow != null)
                {
                    // The raw MiscInfo text. Initialize2 deserializes this text into the
                    // ListItemInfo it uses for Version and fallback names.
                    outValue = dataRow["MiscInfo"].ToString();
                }

                return outValue;
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// Property: CreationDate
        /// </summary>
        public DateTime CreationDate
        {
            get
            {
                // MinValue is returned when there is no row, when the cell is DBNull, or when it
                // already holds MinValue.
                System.DateTime outValue = System.DateTime.MinValue;

                // Same "no date" rule as initialization, but this path reads the row each time and
                // uses _svDT when set, else a converter built from the full URL.
                if ((dataRow != null) && (dataRow["CreationDate"].GetType() == typeof(System.DateTime)) &&
                    ((System.DateTime)(dataRow["CreationDate"]) != System.DateTime.MinValue))
                {
                    outValue = (_svDT ?? new SVDateTime(fullUrl)).GetLocalizedTime((System.DateTime)(dataRow["CreationDate"]));
                }

                return outValue;
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// Property: DueDate
        /// </summary>
        public DateTime DueDate
        {
            get
            {
                System.DateTime outValue = System.DateTime.MinValue;

                if ((dataRow != null) && (dataRow["DueDate"].GetType() == typeof(System.DateTime)) &&
                    ((System.DateTime)(dataRow["DueDate"]) != System.DateTime.MinValue))
                {
                    // Same rule as CreationDate. The converter comes from _svDT after Initialize2
                    // has run, or else is built fresh from fullUrl on each call.
                    outValue = (_svDT ?? new SVDateTime(fullUrl)).GetLocalizedTime((System.DateTime)(dataRow["DueDate"]));
                }

                return outValue;
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: CompletionDate
        /// </summary>
        public DateTime CompletionDate
        {
            get
            {
                // Fetch the values from the DataRow, as one of the values may have
                // been from the list item metadata.
                if (!initialized)
                {
                    Initialize();
                }

                // Unboxed directly, which works because both initializers always store a DateTime
                // under this key, with MinValue meaning "no date".
                return (DateTime)values["CompletionDate"];
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: Version
        /// </summary>
        public int Version
        {
            get
            {
                // Fetch the values from the DataRow, as one of the values may have
                // been from the list item metadata.
                if (!initialized)
                {
                    Initialize();
                }

                // The value is ListItemInfo.VersionNumber. It is stored only on the Initialize2
                // path, and only when MiscInfo was non-empty and deserialized.
                return (int)values["Version"];
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: ProcessDefinitionName
        /// </summary>
        public String ProcessDefinitionName
        {
            get
            {
                // Fetch the values from the DataRow, as one of the values may have
                // been from the list item metadata.
                if (!initialized)
                {
                    Initialize();
                }

                return (String)values["ProcessDefinitionName"];
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: ProcessType
        /// </summary>
        public int ProcessType
        {
            get
            {
                // Fetch the values from the DataRow, as one of the values may have
                // been from the list item metadata.
                if (!initialized)
                {
                    Initialize();
                }

                // The raw column object is unboxed as int, so the ProcessType cell must hold an
                // Int32.
                return (int)values["ProcessType"];
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: DisplayFormUrl
        /// </summary>
        public String DisplayFormUrl
        {
            get
            {
                // Fetch the values from the DataRow, as one of the values may have
                // been from the list item metadata.
                if (!initialized)
                {
                    Initialize();
                }

                return (String)values["DisplayFormUrl"];
            }

            set
            {
                //no-op
            }
        }

        /// <summary>
        /// SVProperty: The localised form of ProcessType
        /// </summary>
        public String ProcessTypeString
        {
            get
            {
                // Fetch the values from the DataRow, as one of the values may have
                // been from the list item metadata.
                if (!initialized)
                {
                    Initialize();
                }

                String outValue = "";

                // A new ResourceManager is created on each call. It looks up the base name
                // "ZenteVex.ZenteVex" in the executing assembly.
                System.Resources.ResourceManager res_man =
                    new System.Resources.ResourceManager("ZenteVex.ZenteVex",
                    System.Reflection.Assembly.GetExecutingAssembly());

                // ProcessType 0 and 1 map to resource strings. Any other value leaves outValue as
                // "". Calling the property again does not repeat Initialize, because initialized
                // is already true.
                switch (ProcessType)
                {
                    case (0):
                        outValue = // "Life-Cycle"
                            res_man.GetString("WorkflowProcessDataRowWFImpl.Lifecycle");
                        break;
                    case (1):
                        outValue = //"Ad-Hoc"
                        res_man.GetString("WorkflowProcessDataRowWFImpl.AdHoc");
                        break;
                }

                return outValue;

            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: EstimatedDuration
        /// </summary>
        public String EstimatedDuration
        {
            get
            {
                // Fetch the values from the DataRow, as one of the values may have
                // been from the list item metadata.
                if (!initialized)
                {
                    Initialize();
                }

                // EstimatedDuration was cached as the raw EstimateDuration cell, so DBNull or
                // numeric values reach SafeToString unchanged.
                return SVUtility.SafeToString(values["EstimatedDuration"]);
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: IsValidItem
        /// </summary>
        public bool IsValidItem
        {
            get
            {
                // Fetch the values from the DataRow, as one of the values may have
                // been from the list item metadata.
                if (!initialized)
                {
                    Initialize();
                }

                // True after Initialize1 or a successful lookup in Initialize2. False after a
                // handled not-found exception, and false before initialization when the default
                // constructor was used.
                return (bool)values["Valid"];
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: IsForced
        /// </summary>
        public bool IsForced
        {
            get
            {
                // Fetch the values from the DataRow, as one of the values may have
                // been from the list item metadata.
                if (!initialized)
                {
                    Initialize();
                }

                // Uses the cached trim-and-compare result: false only for a cell that reads
                // exactly "No" after trimming.
                return (bool)values["IsForced"];
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// SVProperty: Note
        /// </summary>
        public string Note
        {
            get
            {
                // Fetch the values from the DataRow, as one of the values may have
                // been from the list item metadata.
                if (!initialized)
                {
                    Initialize();
                }

                // The raw Note cell goes through SafeToString rather than the cast used for string
                // keys, so a DBNull cell does not fail a cast.
                return SVUtility.SafeToString(values["Note"]);
            }

            set
            {
                // no-op
            }
        }

        /// <summary>
        /// WorkFlow Implementation only: The DataRow.
        /// </summary>
        public DataRow Row
        {
            get
            {
                // Returns the wrapped row without triggering Initialize. It is null for an
                // instance made with the default constructor.
                return dataRow;
            }
        }

        #endregion
    }
}
