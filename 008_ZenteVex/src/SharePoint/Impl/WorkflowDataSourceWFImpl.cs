/*
 * Reads workflow process and assignment records from the workflow database and turns them into
 * data-row objects that also carry the SharePoint web URLs of the site each record belongs to.
 * Most public methods open a WFContext through a ContextWrapper built from the configuration
 * context. They query rows through WFProcessHelper or WFAssignmentHelper, or run direct SQL on the
 * context's connection, and then, under elevated privileges, resolve each row's Context2 and
 * Context GUIDs or ContextPath to a site and web to get URLs. Known filter shapes are folded into
 * the query expression, any filter left over is applied in memory with DoMatch, and results are
 * sorted with ComparerWFImpl unless the order column is None. Several methods come as pairs: one
 * overload opens and disposes the context, and the other works on a WFContext the caller already
 * holds.
 */
namespace ZenteVex.SharePoint.Impl
{
using System;
using System.Collections;
using System.Reflection;
using Microsoft.SharePoint;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using StructureMap;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SVRemotable;
using ZenteVex.Model;
using ZenteVex.WorkFlow;

    /// <summary>
    /// StructureMap can resolve this IWorkflowDataSource implementation by the plugin key given in
    /// this attribute.
    /// </summary>
    [Pluggable("ZenteVex.SharePoint.Impl.WorkflowDataSourceWFImpl", "")]
    public class WorkflowDataSourceWFImpl : IWorkflowDataSource
    {
        /**************************************************************
         * Static and instance variables
         **************************************************************/
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// The trace logger records Entering and Exiting around each public call. Its name carries
        /// a "Trace." prefix so its output can be told apart from the main logger's.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Used only in the attribute-filtered assignment query, where it logs the time elapsed
        /// since the start of the call at named points.
        /// </summary>
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());


        /**************************************************************
         * Constructor(s) and initialization
         **************************************************************/
        public WorkflowDataSourceWFImpl()
        {
        }


        /// <summary>
        /// Doubles each single quote so the value can sit between single quotes in a query
        /// expression; for example, A'B becomes A''B. A null value comes back as null, and
        /// concatenating null into a string adds nothing.
        /// </summary>
        private static string EscapeLiteral(string theValue)
        {
            return theValue == null ? null : theValue.Replace("'", "''");
        }


        /**************************************************************
         * Extended contract methods for interface IWorkflowDataSource
         **************************************************************/
        public IWorkflowProcessDataRow QueryProcess(SPWeb theWeb, long theProcessId, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            IWorkflowProcessDataRow returnVal = null;
            // The WFContext from the wrapper lives only inside this using block, so the overload
            // that takes a WFContext must finish its work before the wrapper is disposed.
            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext context = contextWrapper.GetContext();
                returnVal = QueryProcess(context, theWeb, theProcessId);
            }
            trace_logger.Exiting();
            return returnVal;
        }


        /// <summary>
        /// Starts from the host name of the current web. If either the row's Context2 column
        /// (compared with the site ID) or its Context column (compared with the web ID) differs
        /// from the current web, it opens that site and web and uses their host name instead. The
        /// comparison is plain string equality with Guid.ToString(), so a stored GUID in another
        /// case or format also counts as different. Both columns must hold strings, because the
        /// casts in the condition sit outside the try.
        /// </summary>
        private string GetHostname(SPWeb theCurrentWeb, DataRow theRow)
        {
            string hostname = SVUtility.GetHostName(theCurrentWeb);
            if (theCurrentWeb.Site.ID.ToString() != (string)theRow["Context2"] || theCurrentWeb.ID.ToString() != (string)theRow["Context"])
            {
                try
                {
                    // This call is inside the try, so a malformed GUID string (FormatException) or
                    // a web that cannot be opened is logged, and the current web's host name is
                    // kept.
                    using (SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(new Guid((string)theRow["Context2"]), new Guid((string)theRow["Context"])))
                    {
                        // Open the site.  Not using this at the moment, but it opens a user session on it.
                        SPSite remoteSite = swPair.Site;
                        {
                            // Open the web.
                            SPWeb remoteWeb = swPair.Web;

                            hostname = SVUtility.GetHostName(remoteWeb);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Swallowing the exception means the caller still gets a host name, though it
                    // may not be the one of the row's own site.
                    logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                }
            }
            return hostname;
        }


        /// <summary>
        /// Returns null when no process has the ID. Otherwise it uses only the first returned row
        /// and opens the web at host name plus ContextPath. If building the row object throws, it
        /// returns an empty WorkflowProcessDataRowWFImpl instead. A failure while opening the web
        /// itself is outside that try and reaches the caller.
        /// </summary>
        public IWorkflowProcessDataRow QueryProcess(WFContext theContext, SPWeb theWeb, long theProcessId)
        {
            trace_logger.Entering();
            IWorkflowProcessDataRow theReturn = null;
            // The ID is a long, so the expression is numeric and unquoted; for example, ID 42
            // gives "ProcessId = 42".
            DataTable allProcesses = WFProcessHelper.QueryAllSites(theContext, "ProcessId = " + theProcessId);
            if (allProcesses.Rows.Count > 0)
            {
                DataRow theRow = allProcesses.Rows[0];
                // The delegate sets theReturn through the captured local, which is returned once
                // this call comes back.
                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    string hostname = GetHostname(theWeb, theRow);

                    // The host name and ContextPath are joined with no separator added, so the
                    // full site URL depends on how ContextPath is stored.
                    using (SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(hostname + theRow["ContextPath"]))
                    {
                        // Open the site.  Not using this at the moment, but it opens a user session on it.
                        SPSite remoteSite = swPair.Site;
                        {
                            // Open the web.
                            SPWeb remoteWeb = swPair.Web;

                            // Load data from the database.
                            try
                            {
                                // The row gets two URLs: the web's server-relative URL and the
                                // absolute URL that MakeFullUrl builds from it.
                                theReturn = new WorkflowProcessDataRowWFImpl(theRow, remoteWeb.ServerRelativeUrl, remoteWeb.Site.MakeFullUrl(remoteWeb.ServerRelativeUrl));
                            }
                            catch (Exception e)
                            {
                                logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                                // This empty type gets returned when the URL is no longer valid.
                                theReturn = new WorkflowProcessDataRowWFImpl();
                            }
                        }
                    }
                });
            }
            trace_logger.Exiting();
            return theReturn;
        }


        /// <summary>
        /// Works like QueryProcess but for one assignment. It returns null when no row matches, and
        /// it has no try around building the row, so an exception from opening the web or from the
        /// row constructor reaches the caller.
        /// </summary>
        public IWorkflowAssignmentDataRow QueryAssignment(long theAssignmentId, SPWeb theWeb, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            IWorkflowAssignmentDataRow theReturn = null;
            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext context = contextWrapper.GetContext();
                // For example, assignment 17 gives the expression "AssignmentId = 17". Only the
                // first returned row is used.
                DataTable allProcesses = WFAssignmentHelper.QueryAllSites(context, "AssignmentId = " + theAssignmentId);
                if (allProcesses.Rows.Count > 0)
                {
                    DataRow theRow = allProcesses.Rows[0];
                    SVCoreUtility.RunWithElevatedPrivileges(delegate()
                    {
                        string hostname = GetHostname(theWeb, theRow);

                        using (SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(hostname + theRow["ContextPath"]))
                        {
                            // Open the site.  Not using this at the moment, but it opens a user session on it.
                            SPSite remoteSite = swPair.Site;
                            {
                                // Open the web.
                                SPWeb remoteWeb = swPair.Web;

                                // Load data from the database.
                                theReturn = new WorkflowAssignmentDataRowWFImpl(theRow, remoteWeb.ServerRelativeUrl, remoteWeb.Site.MakeFullUrl(remoteWeb.ServerRelativeUrl));
                            }
                        }
                    });
                }
            }
            trace_logger.Exiting();
            return theReturn;
        }


        /// <summary>
        /// Opens a context from the configuration, delegates to the WFContext overload, and
        /// disposes the context before returning the list.
        /// </summary>
        public IList QueryAssignmentActors(int theAssignmentTag, long theProcessId, bool isOpen, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            IList theReturn = null;
            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext context = contextWrapper.GetContext();
                theReturn = QueryAssignmentActors(context, theAssignmentTag, theProcessId, isOpen);
            }
            trace_logger.Exiting();
            return theReturn;
        }


        /// <summary>
        /// Returns the AssignmentActor values of all assignments with the given process ID and tag.
        /// The list is empty, never null, when nothing matches.
        /// </summary>
        public IList QueryAssignmentActors(WFContext theContext, int theAssignmentTag, long theProcessId, bool isOpen)
        {
            trace_logger.Entering();
            ArrayList theList = new ArrayList();
            // With isOpen, the query keeps only status codes 1 and 2. For example, process 42, tag
            // 3 and isOpen give "ProcessId = 42 AND AssignmentTag = 3 AND (AssignmentStatusCode =
            // 1 OR AssignmentStatusCode = 2)".
            DataTable allProcesses = WFAssignmentHelper.QueryAllSites(theContext, "ProcessId = " + theProcessId + " AND AssignmentTag = " + theAssignmentTag + (isOpen ? " AND (AssignmentStatusCode = 1 OR AssignmentStatusCode = 2)" : ""));
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                for (int i = 0; i < allProcesses.Rows.Count; i++)
                {
                    // A DBNull actor becomes an empty string through ToString. Duplicate actors
                    // are kept, and they appear in the table's row order.
                    theList.Add(allProcesses.Rows[i]["AssignmentActor"].ToString());
                }
            });
            trace_logger.Exiting();
            return theList;
        }


        /// <summary>
        /// Hands the caller's clauses straight to QueryRaw through the clause-based common method.
        /// No filter or sorting is applied.
        /// </summary>
        public IWorkflowAssignmentDataRowCollection QueryAssignments(string theClauses, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            IWorkflowAssignmentDataRowCollection theReturn = QueryAssignmentsCommon(theClauses, theConfigurationContext);
            trace_logger.Exiting();
            return theReturn;
        }


        /// <summary>
        /// Looks for one filter shape that can move into the database query before rows are built,
        /// and passes everything else through as an in-memory filter.
        /// </summary>
        public IWorkflowAssignmentDataRowCollection QueryAssignments(WorkflowConstants.Column theOrderBy, WorkflowConstants.OrderDirection theOrderDirection, IWorkflowFilter theFilter, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();

            // Optimization hack.  Query by the database query before querying the files themselves.
            bool useOpen = true;
            string expression = null;
            // The check uses exact type equality, so a subclass of FilterIntImpl is not folded.
            // For example, Match 3 gives "AssignmentStatusCode = 3". When this happens, useOpen is
            // false and the filter is dropped so it is not applied a second time.
            if (theFilter != null && theFilter.GetType() == typeof(FilterIntImpl) && ((FilterIntImpl)theFilter).Name == "AssignmentStatusCode")
            {
                expression = "AssignmentStatusCode = " + ((FilterIntImpl)theFilter).Match;
                useOpen = false;
                theFilter = null;
            }

            // The two trailing false arguments leave plugin and notification rows out of the
            // query.
            IWorkflowAssignmentDataRowCollection theReturn = QueryAssignmentsCommon(theOrderBy, theOrderDirection, theFilter, expression, useOpen, false, false, theConfigurationContext);
            trace_logger.Exiting();
            return theReturn;
        }


        /// <summary>
        /// The common path behind the filtered assignment queries. It queries assignment rows,
        /// finds the web URLs for each row's Context once and caches them, builds a row object,
        /// applies the remaining filter, and sorts. Rows whose web cannot be opened with a
        /// FileNotFoundException are skipped. Any other exception is logged by the outer catch and
        /// thrown again to the caller.
        /// </summary>
        private IWorkflowAssignmentDataRowCollection QueryAssignmentsCommon(WorkflowConstants.Column theOrderBy, WorkflowConstants.OrderDirection theOrderDirection, IWorkflowFilter theFilter, string theExpression, bool useOpen, bool includePlugins, bool includeNotifications, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();

            // Start time for the three timer log points "aa", "bb" and "cc", which mark context
            // open, query done and rows built.
            DateTime startDate = DateTime.Now;

            try
            {
                ArrayList theList = new ArrayList();
                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
                {
                    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(startDate), "aa");
                    WFContext context = contextWrapper.GetContext();
                    DataTable allAssignments = null;
                    // The five-argument overload takes the plugin and notification flags. The
                    // two-argument overload, used when the status was folded into the expression,
                    // does not.
                    if (useOpen)
                    {
                        allAssignments = WFAssignmentHelper.QueryAllSites(context, theExpression, false, includePlugins, includeNotifications);
                    }
                    else
                    {
                        allAssignments = WFAssignmentHelper.QueryAllSites(context, theExpression);
                    }
                    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(startDate), "bb");
                    SVCoreUtility.RunWithElevatedPrivileges(delegate()
                    {
                        // Caches URLs per Context value. Each key maps to a two-element string
                        // array holding the server-relative URL and then the full URL, so many
                        // assignments in the same web open it only once.
                        Hashtable swState = new Hashtable();
                        int iterations = 0;
                        foreach (DataRow allProcessesRow in allAssignments.Rows)
                        {
                            if (logger.IsDebugEnabled) logger.Debug("About to process row {0}.", iterations++);

                            string remoteWebServerRelativeUrl = null;
                            string remoteWebFullUrl = null;
                            // The cache is keyed only by Context (the web GUID), not by Context2,
                            // and a failed open stores nothing, so each later row with the same
                            // Context tries to open the web again.
                            if (swState[allProcessesRow["Context"]] == null)
                            {
                                try
                                {
                                    using (SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(new Guid((string)allProcessesRow["Context2"]), new Guid((string)allProcessesRow["Context"])))
                                    {
                                        // Open the site.  Not using this at the moment, but it opens a user session on it.
                                        SPSite remoteSite = swPair.Site;
                                        {
                                            // Open the web.
                                            SPWeb remoteWeb = swPair.Web;
                                            remoteWebServerRelativeUrl = remoteWeb.ServerRelativeUrl;
                                            remoteWebFullUrl = remoteWeb.Site.MakeFullUrl(remoteWeb.ServerRelativeUrl);
                                            swState[allProcessesRow["Context"]] = new String[] { remoteWebServerRelativeUrl, remoteWebFullUrl };
                                        }
                                    }
                                }
                                catch (FileNotFoundException e)
                                {
                                    // Only FileNotFoundException is absorbed here. Any other
                                    // exception, such as a FormatException from a malformed GUID
                                    // string, leaves the loop and ends the whole query through the
                                    // outer catch.
                                    logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                                }
                            }

                            // Still null means the web could not be opened, so the row is left out
                            // of the result rather than added without URLs.
                            if (swState[allProcessesRow["Context"]] != null)
                            {
                                string[] remoteWebUrls = (String[])swState[allProcessesRow["Context"]];
                                remoteWebServerRelativeUrl = remoteWebUrls[0];
                                remoteWebFullUrl = remoteWebUrls[1];

                                // Load data from the database.
                                WorkflowAssignmentDataRowWFImpl newReturn = new WorkflowAssignmentDataRowWFImpl(allProcessesRow, remoteWebServerRelativeUrl, remoteWebFullUrl);

                                // The remaining filter is checked against the fully built row, so
                                // it can test values that come from the URLs as well as from the
                                // database columns.
                                if (theFilter == null || theFilter.DoMatch(newReturn))
                                {
                                    theList.Add(newReturn);
                                }
                            }
                        }
                    });
                    timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(startDate), "cc");
                }

                // With Column.None, the rows stay in the order the query returned them.
                if (theOrderBy != WorkflowConstants.Column.None)
                {
                    theList.Sort(new ComparerWFImpl(theOrderBy, theOrderDirection));
                }

                // The collection is built after the context wrapper has been disposed, so it only
                // needs the row objects already in theList.
                WorkflowAssignmentDataRowCollectionWFImpl theReturn = new WorkflowAssignmentDataRowCollectionWFImpl(theList);
                trace_logger.Exiting();
                return theReturn;
            }
            catch (Exception e)
            {
                // The failure is logged and then thrown again, so callers still see it.
                logger.Error("Exception thrown: {0}", e.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Runs the caller's raw clauses and opens the site and web for every row, with no URL
        /// cache. Any exception while handling a single row is logged and that row is skipped, so
        /// the result can be shorter than the query result. Failures of the query or the context go
        /// through the outer catch, which logs and throws again.
        /// </summary>
        private IWorkflowAssignmentDataRowCollection QueryAssignmentsCommon(string theClauses, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled) logger.Debug("Clauses: " + theClauses);
            try
            {
                ArrayList theList = new ArrayList();
                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
                {
                    WFContext context = contextWrapper.GetContext();
                    DataTable allAssignments = null;
                    logger.Info("About to query.");
                    // QueryRaw gets the clauses exactly as given. Nothing here quotes or checks
                    // them.
                    allAssignments = WFAssignmentHelper.QueryRaw(context, theClauses);
                    logger.Info("Queried.");

                    SVCoreUtility.RunWithElevatedPrivileges(delegate()
                    {
                        foreach (DataRow allProcessesRow in allAssignments.Rows)
                        {
                            logger.Info("About to open the SPSite.");

                            if (logger.IsDebugEnabled) logger.Debug("Context2: {0}", allProcessesRow["Context2"]);

                            try
                            {
                                logger.Info("Opened the SPSite.");

                                logger.Info("About to open the SPWeb.");

                                if (logger.IsDebugEnabled) logger.Debug("Context: {0}", allProcessesRow["Context"]);

                                // The GUIDs come from string casts of Context2 (site) and Context
                                // (web). A DBNull or malformed value throws here and, being inside
                                // the try, only drops this row.
                                using (SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(new Guid((string)allProcessesRow["Context2"]), new Guid((string)allProcessesRow["Context"])))
                                {
                                    SPSite remoteSite = swPair.Site;

                                    // Open the web.
                                    SPWeb remoteWeb = swPair.Web;

                                    logger.Info("Opened the SPWeb.");

                                    logger.Info("About to create the row.");

                                    // Load data from the database.
                                    WorkflowAssignmentDataRowWFImpl newReturn = new WorkflowAssignmentDataRowWFImpl(allProcessesRow, remoteWeb.ServerRelativeUrl, remoteWeb.Site.MakeFullUrl(remoteWeb.ServerRelativeUrl));

                                    logger.Info("Created the row.");

                                    logger.Info("About to add the row.");

                                    // Rows are added in the query's order. No filter or sort is
                                    // applied in this path.
                                    theList.Add(newReturn);

                                    logger.Info("Added the row.");
                                }
                            }
                            catch (Exception e)
                            {
                                logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                            }
                        }
                    });
                }

                WorkflowAssignmentDataRowCollectionWFImpl theReturn = new WorkflowAssignmentDataRowCollectionWFImpl(theList);
                trace_logger.Exiting();
                return theReturn;
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Shorthand that always takes the five-argument query path and leaves out plugin and
        /// notification history.
        /// </summary>
        private IWorkflowAssignmentDataRowCollection QueryAssignmentsCommon(WorkflowConstants.Column theOrderBy, WorkflowConstants.OrderDirection theOrderDirection, IWorkflowFilter theFilter, string theExpression, SVConfigurationContext theConfigurationContext)
        {
            return QueryAssignmentsCommon(theOrderBy, theOrderDirection, theFilter, theExpression, true, false, false, theConfigurationContext);
        }

        /// <summary>
        /// Reads the IncludePluginHistory and IncludeNotificationHistory settings, each defaulting
        /// to "false" and looked up by site GUID, web GUID and list ID. IsAffirmative turns each
        /// setting into a bool that widens the query. It then renames the actor of certain activity
        /// types for display.
        /// </summary>
        private IWorkflowAssignmentDataRowCollection QueryAssignmentsCommon(WorkflowConstants.Column theOrderBy, WorkflowConstants.OrderDirection theOrderDirection, IWorkflowFilter theFilter, string theExpression, SVConfigurationContext theConfigurationContext, Guid theListId)
        {
            // The configuration factory comes from InstanceFactory at each call rather than being
            // stored in a field.
            IConfigurationFactory configFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            IConfiguration configuration2 = configFactory.GetConfiguration(theConfigurationContext);
            bool includePlugins = SVUtility.IsAffirmative(configuration2.GetValue("IncludePluginHistory", "false", theConfigurationContext.SiteGuid, theConfigurationContext.WebGuid, theListId));
            bool includeNotifications = SVUtility.IsAffirmative(configuration2.GetValue("IncludeNotificationHistory", "false", theConfigurationContext.SiteGuid, theConfigurationContext.WebGuid, theListId));

            IWorkflowAssignmentDataRowCollection collection = QueryAssignmentsCommon(theOrderBy, theOrderDirection, theFilter, theExpression, true, includePlugins, includeNotifications, theConfigurationContext);

            for (int i = 0; i < collection.Count; i++)
            {
                IWorkflowAssignmentDataRow row = collection[i];
                // ActivityType is compared as a string, so "10" sets ActorName to "Plug-in" and
                // "6" sets it to "Notification". All other rows keep their actor name.
                if (row.ActivityType == "10")
                {
                    row.ActorName = "Plug-in";
                }
                else if (row.ActivityType == "6")
                {
                    row.ActorName = "Notification";
                }
            }

            return collection;
        }

        /// <summary>
        /// The process ID is quoted in this expression; for example, 42 gives "ProcessId = '42' AND
        /// AssignmentStatusCode &lt;&gt; 0". Assignments with status code 0 are left out. Plugin
        /// and notification history is never included in this overload.
        /// </summary>
        public IWorkflowAssignmentDataRowCollection QueryProcessAssignments(long theProcessId, WorkflowConstants.Column theOrderBy, WorkflowConstants.OrderDirection theOrderDirection, IWorkflowFilter theFilter, SVConfigurationContext theConfigurationContext)
        {
            return QueryAssignmentsCommon(theOrderBy, theOrderDirection, theFilter, "ProcessId = '" + theProcessId + "' AND AssignmentStatusCode <> 0", theConfigurationContext);
        }

        /// <summary>
        /// Same expression as the overload above, but the list ID lets the configuration decide
        /// whether plugin and notification history is included.
        /// </summary>
        public IWorkflowAssignmentDataRowCollection QueryProcessAssignments(long theProcessId, WorkflowConstants.Column theOrderBy, WorkflowConstants.OrderDirection theOrderDirection, IWorkflowFilter theFilter, SVConfigurationContext theConfigurationContext, Guid theListId)
        {
            return QueryAssignmentsCommon(theOrderBy, theOrderDirection, theFilter, "ProcessId = '" + theProcessId + "' AND AssignmentStatusCode <> 0", theConfigurationContext, theListId);
        }

        /// <summary>
        /// Selects assignments whose actor matches without regard to case and whose AssignmentType
        /// is 3 or 4. For example, actor A'B gives "(lower(AssignmentActor) = 'a''b' AND
        /// (AssignmentType = 4 OR AssignmentType = 3))". theActor must not be null, because ToLower
        /// is called on it directly.
        /// </summary>
        public IWorkflowAssignmentDataRowCollection QueryAssignments(string theActor, WorkflowConstants.Column theOrderBy, WorkflowConstants.OrderDirection theOrderDirection, IWorkflowFilter theFilter, SVConfigurationContext theConfigurationContext)
        {
            string expression = "(lower(AssignmentActor) = '" + EscapeLiteral(theActor.ToLower()) + "' AND (AssignmentType = 4 OR AssignmentType = 3))";

            // This uses an "is" check, so subclasses of FilterCompoundImpl are handled too. Any
            // filter that is not a compound filter reaches the common query unchanged and is
            // applied in memory.
            if (theFilter != null && theFilter is FilterCompoundImpl)
            {
                FilterCompoundImpl fci = (FilterCompoundImpl)theFilter;
                // A single string sub-filter on AssignmentStatusCode with Match "1" becomes a
                // status condition in the query. A single sub-filter of another name or value
                // keeps the compound filter for in-memory matching.
                if (fci.Delegates.Count == 1 && fci.Delegates[0] is FilterStringImpl)
                {
                    FilterStringImpl fsi = (FilterStringImpl)fci.Delegates[0];
                    if (fsi.Name == "AssignmentStatusCode")
                    {
                        if (fsi.Match == "1")
                        {
                            expression = expression + " AND AssignmentStatusCode = 1";
                            theFilter = null;
                        }
                    }
                }
                else
                {
                    // It is an expression.
                    string tempExpression = theFilter.ReturnSqlExpression();
                    // The text is appended right after the closing parenthesis of the actor
                    // condition with "AND " as the joint.
                    if (!string.IsNullOrEmpty(tempExpression))
                    {
                        expression = expression + "AND " + tempExpression;
                    }
                    // The filter is cleared even when it produced no SQL, so in that case all of
                    // the actor's assignments of types 3 and 4 are returned.
                    theFilter = null;
                }
            }

            // Goes through the overload without a list ID, so plugin and notification rows are
            // left out.
            return QueryAssignmentsCommon(theOrderBy, theOrderDirection, theFilter, expression, theConfigurationContext);
        }

        /// <summary>
        /// Wraps the caller's list as a process collection without querying, filtering or sorting.
        /// </summary>
        public IWorkflowProcessDataRowCollection Wrap(IList theList)
        {
            return new WorkflowProcessDataRowCollectionWFImpl(theList);
        }

        /// <summary>
        /// Wraps the caller's list as an assignment collection without querying, filtering or
        /// sorting.
        /// </summary>
        public IWorkflowAssignmentDataRowCollection WrapAssignments(IList theList)
        {
            return new WorkflowAssignmentDataRowCollectionWFImpl(theList);
        }

        /// <summary>
        /// Applies a filter and an order to rows already loaded, without touching the database.
        /// Matching rows go into a new ArrayList, so the sort does not reorder the input
        /// collection's list.
        /// </summary>
        public IWorkflowProcessDataRowCollection ApplyCriteria(IWorkflowProcessDataRowCollection theRowCollection, WorkflowConstants.Column theOrderBy, WorkflowConstants.OrderDirection theOrderDirection, IWorkflowFilter theFilter)
        {
            trace_logger.Entering();
            IList list = theRowCollection.GetList();
            ArrayList theList = new ArrayList();
            foreach (IWorkflowProcessDataRow row in list)
            {
                if (theFilter == null || theFilter.DoMatch(row))
                {
                    theList.Add(row);
                }
            }
            if (theOrderBy != WorkflowConstants.Column.None)
            {
                theList.Sort(new ComparerWFImpl(theOrderBy, theOrderDirection));
            }
            WorkflowProcessDataRowCollectionWFImpl collection = new WorkflowProcessDataRowCollectionWFImpl(theList);
            trace_logger.Exiting();
            return collection;
        }

        /// <summary>
        /// Loads assignments by ID in one query and returns them in the order of the given IDs.
        /// Each element of theAssignmentIds must be a boxed long, because the foreach unboxes it as
        /// long.
        /// </summary>
        public IWorkflowAssignmentDataRowCollection QueryAssignments(IList theAssignmentIds, SPWeb theWeb, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            ArrayList theList = new ArrayList();
            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext context = contextWrapper.GetContext();

                StringWriter stringWriter = new StringWriter();
                stringWriter.Write("AssignmentId in (");
                // The flag is false until the first ID is written and true afterwards, so a comma
                // comes before every ID except the first; for example, [5, 9] gives "AssignmentId
                // in (5,9)".
                bool first = false;
                foreach (long id in theAssignmentIds)
                {
                    if (first)
                    {
                        stringWriter.Write(",");
                    }
                    stringWriter.Write(id);
                    first = true;
                }
                stringWriter.Write(")");
                string expression = stringWriter.ToString();

                DataTable allData = ZenteVex.WorkFlow.WFAssignmentHelper.QueryAllSites(context, expression);
                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    Hashtable hashtable = new Hashtable();
                    foreach (DataRow dataRow in allData.Rows)
                    {
                        // GetHostname may open a different site for each row. Its result is cached
                        // only in the local hostname variable, not between rows.
                        string hostname = GetHostname(theWeb, dataRow);

                        // Load data from the database.
                        WorkflowAssignmentDataRowWFImpl newReturn = new WorkflowAssignmentDataRowWFImpl(dataRow, dataRow["ContextPath"].ToString(), hostname + dataRow["ContextPath"].ToString());

                        // Unlike the other assignment queries, no web is opened here. The
                        // server-relative URL is taken as ContextPath, and the full URL is host
                        // name plus ContextPath. The key cast requires the AssignmentId column to
                        // hold a long.
                        hashtable[(long)dataRow["AssignmentId"]] = newReturn;
                    }

                    foreach (long id in theAssignmentIds)
                    {
                        // Output follows the requested IDs: an ID with no row adds null, and a
                        // repeated ID adds the same row object again.
                        theList.Add(hashtable[id]);
                    }
                });
            }

            WorkflowAssignmentDataRowCollectionWFImpl theReturn = new WorkflowAssignmentDataRowCollectionWFImpl(theList);
            trace_logger.Exiting();
            return theReturn;
        }


        /// <summary>
        /// Opens a context from the configuration, delegates to the WFContext overload, and
        /// disposes the context after the rows are built.
        /// </summary>
        public IWorkflowProcessDataRowCollection QueryProcesses(SPWeb theWeb, IList theProcessIds, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            IWorkflowProcessDataRowCollection theReturn = null;
            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext context = contextWrapper.GetContext();
                theReturn = QueryProcesses(context, theWeb, theProcessIds);
            }
            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// The process counterpart of the ID-list assignment query. It builds "ProcessId in (...)"
        /// the same way, keys the rows by their ProcessId (which must be a long), and returns them
        /// in request order, with null for any ID the query did not return.
        /// </summary>
        public IWorkflowProcessDataRowCollection QueryProcesses(WFContext theContext, SPWeb theWeb, IList theProcessIds)
        {
            trace_logger.Entering();
            ArrayList theList = new ArrayList();

            StringWriter stringWriter = new StringWriter();
            stringWriter.Write("ProcessId in (");
            bool first = false;
            foreach (long id in theProcessIds)
            {
                if (first)
                {
                    stringWriter.Write(",");
                }
                stringWriter.Write(id);
                first = true;
            }
            stringWriter.Write(")");
            string expression = stringWriter.ToString();

            DataTable allData = WFProcessHelper.QueryAllSites(theContext, expression);
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                Hashtable hashtable = new Hashtable();
                foreach (DataRow allDataRow in allData.Rows)
                {
                    string hostname = GetHostname(theWeb, allDataRow);

                    // Load data from the database.
                    WorkflowProcessDataRowWFImpl newReturn = new WorkflowProcessDataRowWFImpl(allDataRow, allDataRow["ContextPath"].ToString(), hostname + allDataRow["ContextPath"].ToString());

                    hashtable[(long)allDataRow["ProcessId"]] = newReturn;
                }

                foreach (long id in theProcessIds)
                {
                    theList.Add(hashtable[id]);
                }
            });

            WorkflowProcessDataRowCollectionWFImpl theReturn = new WorkflowProcessDataRowCollectionWFImpl(theList);
            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// Before querying, it tries to turn a known filter shape into a query expression and a
        /// flag. Any filter it cannot translate is kept and applied in memory to each built row.
        /// Type checks use exact GetType equality, and the order of sub-filters matters; for
        /// example, ReferenceId2 listed before ReferenceId matches no case and stays in memory.
        /// </summary>
        public IWorkflowProcessDataRowCollection QueryProcesses(WFContext theContext, SPWeb theWeb, WorkflowConstants.Column theOrderBy, WorkflowConstants.OrderDirection theOrderDirection, IWorkflowFilter theFilter)
        {
            trace_logger.Entering();
            string expression = null;
            bool statusComplete = false;

            if (theFilter != null)
            {
                // Look for two filter arrangements that can allow us to combine an AND into the database query.
                if (theFilter.GetType() == typeof(FilterCompoundImpl))
                {
                    // A compound filter with one sub-filter is unwrapped here, so the
                    // single-filter checks further down can still fold it.
                    FilterCompoundImpl compoundFilter = (FilterCompoundImpl)theFilter;
                    IList filters = compoundFilter.Delegates;
                    if (filters.Count == 1)
                    {
                        logger.Info("Filter case #1.");
                        theFilter = (IWorkflowFilter)filters[0];
                    }
                    else if (filters.Count == 2)
                    {
                        // Case 2: ReferenceId followed by ReferenceId2 gives both equality
                        // conditions, with each value quote-escaped.
                        if (filters[0].GetType() == typeof(FilterStringImpl) &&
                            ((FilterStringImpl)filters[0]).Name == "ReferenceId" &&
                            filters[1].GetType() == typeof(FilterStringImpl) &&
                            ((FilterStringImpl)filters[1]).Name == "ReferenceId2")
                        {
                            logger.Info("Filter case #2.");
                            expression = "ReferenceId = '" + EscapeLiteral(((FilterStringImpl)filters[0]).Match) + "' AND ReferenceId2 = '" + EscapeLiteral(((FilterStringImpl)filters[1]).Match) + "'";
                            theFilter = null;
                        }
                        else if (filters[0].GetType() == typeof(FilterStringImpl) &&
                          ((FilterStringImpl)filters[0]).Name == "ReferenceId" &&
                          filters[1].GetType() == typeof(FilterIntImpl) &&
                          ((FilterIntImpl)filters[1]).Name == "ProcessStatusCode")
                        {
                            logger.Info("Filter case #3.");
                            // Case 3 only folds status Match 2. With any other status value the
                            // whole compound filter stays for in-memory matching and the
                            // expression stays null.
                            if (((FilterIntImpl)filters[1]).Match == 2)
                            {
                                expression = "ReferenceId = '" + EscapeLiteral(((FilterStringImpl)filters[0]).Match) + "'";
                                theFilter = null;
                                // Without Negate, the query gets the true flag. With Negate, it
                                // gets a status range instead; for example, ReferenceId A gives
                                // "ReferenceId = 'A' and ProcessStatusCode >= 3 and
                                // ProcessStatusCode <= 6".
                                if (!((FilterIntImpl)filters[1]).Negate)
                                {
                                    statusComplete = true;
                                }
                                else
                                {
                                    // Make this match all rows that aren't progressing.
                                    expression += " and ProcessStatusCode >= 3 and ProcessStatusCode <= 6";
                                    statusComplete = false;
                                }
                            }
                        }
                        else if (filters[0].GetType() == typeof(FilterIntImpl) &&
                          ((FilterIntImpl)filters[0]).Name == "ProcessStatusCode" &&
                          ((FilterIntImpl)filters[0]).Match == 2 &&
                          filters[1].GetType() == typeof(FilterStringImpl) &&
                          ((FilterStringImpl)filters[1]).Name == "Originator")
                        {
                            // Case 4: a status filter with Match 2 followed by Originator gives an
                            // Originator condition plus the true flag.
                            logger.Info("Filter case #4.");
                            expression = "Originator = '" + EscapeLiteral(((FilterStringImpl)filters[1]).Match) + "'";
                            theFilter = null;
                            statusComplete = true;
                        }
                    }
                    else if (filters.Count == 3)
                    {
                        if (
                              filters[0].GetType() == typeof(FilterStringImpl) &&
                              ((FilterStringImpl)filters[0]).Name == "ReferenceId" &&
                              filters[1].GetType() == typeof(FilterStringImpl) &&
                              ((FilterStringImpl)filters[1]).Name == "ReferenceId2" &&
                              filters[2].GetType() == typeof(FilterIntImpl) &&
                              ((FilterIntImpl)filters[2]).Name == "ProcessStatusCode" &&
                              ((FilterIntImpl)filters[2]).Match == 2
                              )
                        {
                            // Case 5: ReferenceId, ReferenceId2 and status Match 2, in that order,
                            // give both reference conditions plus the true flag.
                            logger.Info("Filter case #5.");
                            expression = "ReferenceId = '" + EscapeLiteral(((FilterStringImpl)filters[0]).Match) + "' AND " +
                                "ReferenceId2 = '" + EscapeLiteral(((FilterStringImpl)filters[1]).Match) + "'";
                            theFilter = null;
                            statusComplete = true;
                        }
                    }
                }

                // Reached with the original filter or the single unwrapped sub-filter. A string
                // filter on any name other than ReferenceId or Originator stays for in-memory
                // matching.
                if (theFilter != null && theFilter.GetType() == typeof(FilterStringImpl))
                {
                    FilterStringImpl singleFilter = (FilterStringImpl)theFilter;
                    if (singleFilter.Name == "ReferenceId")
                    {
                        logger.Info("Filter case #6.");

                        expression = "ReferenceId = '" + EscapeLiteral(singleFilter.Match) + "'";
                        theFilter = null;
                    }
                    else if (singleFilter.Name == "Originator")
                    {
                        logger.Info("Filter case #7.");
                        expression = "Originator = '" + EscapeLiteral(singleFilter.Match) + "'";
                        theFilter = null;
                    }
                }
                else if (theFilter != null && theFilter.GetType() == typeof(FilterIntImpl))
                {
                    FilterIntImpl singleFilter = (FilterIntImpl)theFilter;
                    // Case 8 sets only the flag and leaves the expression null, so the query is
                    // limited by the flag alone.
                    if (singleFilter.Name == "ProcessStatusCode" && singleFilter.Match == 2)
                    {
                        logger.Info("Filter case #8.");

                        statusComplete = true;
                        theFilter = null;
                    }
                }
            }

            // When no case matched, the expression is null and the flag false, so every process is
            // fetched and filtering happens entirely in memory.
            DataTable allProcesses = ZenteVex.WorkFlow.WFProcessHelper.QueryAllSites(theContext, expression, statusComplete);
            ArrayList theList = new ArrayList();
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                // One table is created per call and handed to every row built below. Each row must
                // be built within this single loop to share it.
                Hashtable hashtable = new Hashtable();
                foreach (DataRow allProcessesRow in allProcesses.Rows)
                {
                    // The host name is looked up again for each row, which can open a remote site
                    // for every row from another web.
                    string hostname = GetHostname(theWeb, allProcessesRow);

                    WorkflowProcessDataRowWFImpl newReturn = new WorkflowProcessDataRowWFImpl(allProcessesRow,
                        allProcessesRow["ContextPath"].ToString(),
                        hostname + allProcessesRow["ContextPath"].ToString(),
                        hashtable);
                    // Rows are built before the in-memory filter runs, so DoMatch sees the same
                    // object that is returned.
                    if (theFilter == null || theFilter.DoMatch(newReturn))
                    {
                        logger.Info("About to add the row.");

                        theList.Add(newReturn);
                    }
                }
            });
            // Trying to optimize this step when it isn't needed.
            if (theOrderBy != WorkflowConstants.Column.None)
            {
                // Invalid processes have passed this far so that hashtables could get shared between instances.
                for (int i = 0; i < theList.Count; i++)
                {
                    // The cast requires every kept row to be a WorkflowProcessDataRowWFImpl, which
                    // holds here because this method builds them all.
                    WorkflowProcessDataRowWFImpl p = (WorkflowProcessDataRowWFImpl)theList[i];
                    if (!p.IsValidItem)
                    {
                        // After RemoveAt the next row moves into slot i, so i is decreased to look
                        // at it again; for example, in [a, bad, c], removing bad at index 1 makes
                        // c the next row checked. Rows are only checked for IsValidItem when
                        // sorting, so unsorted results can contain invalid rows.
                        theList.RemoveAt(i);
                        i--;
                    }
                }

                theList.Sort(new ComparerWFImpl(theOrderBy, theOrderDirection));
            }
            WorkflowProcessDataRowCollectionWFImpl theReturn = new WorkflowProcessDataRowCollectionWFImpl(theList);
            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// Opens a context from the configuration, delegates to the WFContext overload, and
        /// disposes the context after the rows are built and sorted.
        /// </summary>
        public IWorkflowProcessDataRowCollection QueryProcesses(SPWeb theWeb, WorkflowConstants.Column theOrderBy, WorkflowConstants.OrderDirection theOrderDirection, IWorkflowFilter theFilter, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            IWorkflowProcessDataRowCollection theReturn = null;
            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext context = contextWrapper.GetContext();
                theReturn = QueryProcesses(context, theWeb, theOrderBy, theOrderDirection, theFilter);
            }
            trace_logger.Exiting();
            return theReturn;
        }


        /// <summary>
        /// Joins ProcessView and WFPERFORMER on process ID and returns one row per performer
        /// definition match. A null lookup key is sent as an empty string. The status condition is
        /// added only when the state is not Undefined, and the definition-name condition only when
        /// a non-empty name is given.
        /// </summary>
        public IWorkflowProcessPerformerDefDataRowCollection QueryProcessPerformerDef(WFProcessState theState, string theLookupKey, string thePerformerDefName, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            ArrayList theList = new ArrayList();

            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext context = contextWrapper.GetContext();
                // The state enters the SQL as its integer value, while the lookup key and
                // definition name go in as parameters.
                string selectString = @"SELECT ProcessView.ProcessId, WFPERFORMER.PerformerDefName, ProcessView.CreationDate, ProcessView.ProcessName
					FROM ProcessView INNER JOIN
                    WFPERFORMER ON ProcessView.ProcessId = WFPERFORMER.ProcId
					WHERE " + (theState != WFProcessState.Undefined ? "(ProcessView.ProcessStatusCode = " + (int)theState + ") AND " : "") +
                    "(WFPERFORMER.LookupKey = @LookupKey)" +
                    (thePerformerDefName != null && thePerformerDefName.Length > 0 ? " AND (WFPERFORMER.PerformerDefName = @PerformerDefName)" : "");

                SqlConnection conn = context.getConn();
                SqlCommand cmd = new SqlCommand(selectString, conn);
                cmd.Parameters.AddWithValue("@LookupKey", theLookupKey ?? string.Empty);
                // This parameter is always added, even when the SQL does not use it.
                cmd.Parameters.AddWithValue("@PerformerDefName", thePerformerDefName ?? string.Empty);
                // The reader runs on the context's own connection and is closed only after all
                // rows are read.
                SqlDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {

                    int ordinal = reader.GetOrdinal("ProcessId");
                    // The typed getters require ProcessId to be a bigint and CreationDate a
                    // datetime, and none of the four columns may be NULL, or the getter throws.
                    long processId = reader.GetInt64(ordinal);
                    ordinal = reader.GetOrdinal("PerformerDefName");
                    string performerDefName = reader.GetString(ordinal);
                    ordinal = reader.GetOrdinal("CreationDate");
                    DateTime creationDate = reader.GetDateTime(ordinal);
                    ordinal = reader.GetOrdinal("ProcessName");
                    string processName = reader.GetString(ordinal);

                    theList.Add(new WorkflowProcessPerformerDefDataRowWFImpl(processId,
                        performerDefName,
                        creationDate,
                        processName,
                        theConfigurationContext));
                }
                reader.Close();
            }
            WorkflowProcessPerformerDefDataRowCollectionWFImpl theReturn = new WorkflowProcessPerformerDefDataRowCollectionWFImpl(theList);
            trace_logger.Exiting();
            return theReturn;
        }


        /// <summary>
        /// Points the context at the given container string before fetching the process, then
        /// returns the design text of the process's definition. The fetch uses the svDT value from
        /// the configuration context.
        /// </summary>
        public string GetDesign(string theContextString, long theProcessId, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext context = contextWrapper.GetContext();
                context.setContainer(theContextString);
                WFProcess process = WFProcess.fetch(context, theProcessId, theConfigurationContext.svDT);
                WFProcessDef def = process.getDefinition();
                // Exiting is logged before getDesign runs, so time spent in getDesign falls
                // outside the traced span.
                trace_logger.Exiting();
                return def.getDesign(context);
            }
        }


        /// <summary>
        /// Returns the ReferenceId2 of the most recently completed WFProcess row for the reference
        /// with Status 3 or 5, parsed as an integer. It returns 0 when there is no such row or the
        /// value is empty. A value of "7" gives 7, and a non-numeric value makes Convert.ToInt32
        /// throw.
        /// </summary>
        public int GetLastApprovedVersion(string theReferenceId, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            int theReturn = 0;
            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext context = contextWrapper.GetContext();
                string selectString = "SELECT TOP 1 ReferenceId2 FROM WFProcess WHERE (ReferenceId = @ReferenceId) AND ((Status = 3) OR (Status = 5)) ORDER BY CompletionDate DESC";
                SqlConnection conn = context.getConn();
                SqlCommand cmd = new SqlCommand(selectString, conn);
                cmd.Parameters.AddWithValue("@ReferenceId", theReferenceId ?? string.Empty);
                SqlDataReader reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    int ordinal = reader.GetOrdinal("ReferenceId2");
                    // GetString throws if ReferenceId2 is NULL, so the null check below only
                    // covers what GetString can return.
                    string processVersion = reader.GetString(ordinal);
                    if (processVersion != null && processVersion.Length > 0)
                    {
                        theReturn = Convert.ToInt32(processVersion);
                    }
                }
                reader.Close();
            }
            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// Same lookup as the approved version but for Status 6. It returns 0 when there is no
        /// match or the value is empty.
        /// </summary>
        public int GetLastRejectedVersion(string theReferenceId, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            int theReturn = 0;
            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext context = contextWrapper.GetContext();
                string selectString = "SELECT TOP 1 ReferenceId2 FROM WFProcess WHERE (ReferenceId = @ReferenceId) AND Status = 6 ORDER BY CompletionDate DESC";
                SqlConnection conn = context.getConn();
                SqlCommand cmd = new SqlCommand(selectString, conn);
                cmd.Parameters.AddWithValue("@ReferenceId", theReferenceId ?? string.Empty);
                SqlDataReader reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    int ordinal = reader.GetOrdinal("ReferenceId2");
                    string processVersion = reader.GetString(ordinal);
                    if (processVersion != null && processVersion.Length > 0)
                    {
                        theReturn = Convert.ToInt32(processVersion);
                    }
                }
                reader.Close();
            }
            trace_logger.Exiting();
            return theReturn;
        }


        /// <summary>
        /// Returns the process of the reference with the given status that has the latest
        /// CompletionDate, or null if there is none. The status is an int written into the SQL, and
        /// the reference goes in as a parameter.
        /// </summary>
        public IWorkflowProcessDataRow GetLastProcess(string theReferenceId, int theStatus, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            IWorkflowProcessDataRow theReturn = null;
            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext context = contextWrapper.GetContext();
                string selectString = "SELECT TOP 1 * FROM ProcessView WHERE (ReferenceId = @ReferenceId AND ProcessStatusCode = " + theStatus + ") ORDER BY CompletionDate DESC";
                SqlConnection conn = context.getConn();
                SqlCommand cmd = new SqlCommand(selectString, conn);
                cmd.Parameters.AddWithValue("@ReferenceId", theReferenceId ?? string.Empty);
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                // The adapter opens the connection for the fill if it is closed and leaves an
                // already open connection open.
                da.Fill(ds);

                if (ds.Tables.Count > 0)
                {
                    DataTable dataTable = ds.Tables[0];
                    if (dataTable.Rows.Count > 0)
                    {
                        // Built with the one-argument constructor, so this row carries no web
                        // URLs.
                        theReturn = new WorkflowProcessDataRowWFImpl(dataTable.Rows[0]);
                    }
                }
            }
            trace_logger.Exiting();
            return theReturn;
        }


        /// <summary>
        /// Builds the WFContext from the caller's transaction context together with the
        /// configuration, then runs the shared lookup inside it.
        /// </summary>
        public long GetLastProcessId(SVTransactionContext theTransactionContext, string theReferenceId, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            long theReturn = 0;
            using (SVTransactionContextWrapper contextWrapper = new SVTransactionContextWrapper(theTransactionContext, theConfigurationContext))
            {
                WFContext context = contextWrapper.GetContext();
                theReturn = GetLastProcessId(context, theReferenceId);
            }
            trace_logger.Exiting();
            return theReturn;
        }


        /// <summary>
        /// Returns the ID of the WFProcess row for the reference with the latest CreationDate, or 0
        /// when there is none. The ID column must be a bigint for GetInt64. The finally block
        /// closes the reader even if reading fails.
        /// </summary>
        public long GetLastProcessId(WFContext theContext, string theReferenceId)
        {
            trace_logger.Entering();
            long theReturn = 0;
            string selectString = "SELECT TOP 1 ID FROM WFProcess WHERE ReferenceId = @ReferenceId ORDER BY CreationDate DESC";
            SqlConnection conn = theContext.getConn();
            SqlCommand cmd = new SqlCommand(selectString, conn);
            cmd.Parameters.AddWithValue("@ReferenceId", theReferenceId ?? string.Empty);
            SqlDataReader reader = cmd.ExecuteReader();
            try
            {
                if (reader.Read())
                {
                    int ordinal = reader.GetOrdinal("ID");
                    theReturn = reader.GetInt64(ordinal);
                }
            }
            finally
            {
                reader.Close();
            }
            trace_logger.Exiting();
            return theReturn;
        }


        /// <summary>
        /// Same lookup as the transaction overload, but with a context opened from the
        /// configuration alone.
        /// </summary>
        public long GetLastProcessId(string theReferenceId, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            long theReturn = 0;
            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext context = contextWrapper.GetContext();
                theReturn = GetLastProcessId(context, theReferenceId);
            }
            trace_logger.Exiting();
            return theReturn;
        }


        /// <summary>
        /// Returns the newest process's ID and status as a two-element array. The query has no TOP
        /// clause, but only the first row, ordered by CreationDate descending, is read. For
        /// example, ID 42 with Status 3 gives {42, 3}.
        /// </summary>
        public long[] GetLastProcessData(string theReferenceId, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            long[] theReturn;
            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext context = contextWrapper.GetContext();
                string selectString = "SELECT ID, Status FROM WFProcess WHERE ReferenceId = @ReferenceId ORDER BY CreationDate DESC";
                SqlConnection conn = context.getConn();
                SqlCommand cmd = new SqlCommand(selectString, conn);
                cmd.Parameters.AddWithValue("@ReferenceId", theReferenceId ?? string.Empty);
                SqlDataReader reader = cmd.ExecuteReader();
                try
                {
                    if (reader.Read())
                    {
                        int ordinal = reader.GetOrdinal("ID");
                        long processId = reader.GetInt64(ordinal);
                        ordinal = reader.GetOrdinal("Status");
                        // Status is read as a 32-bit integer and widened to long when stored in
                        // the array.
                        int processStatus = reader.GetInt32(ordinal);
                        theReturn = new long[] { processId, processStatus };
                    }
                    else
                    {
                        // With no matching row, a new long[2] holds {0, 0}, so callers must treat
                        // ID 0 as "none".
                        theReturn = new long[2];
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Exception thrown: {0}", e.ToString());
                    throw e;
                }
                finally
                {
                    reader.Close();
                }
            }
            // Both elements exist on every path that reaches here, because each branch above
            // produces a two-element array.
            if (logger.IsDebugEnabled) logger.Debug("Return 0: {0}", theReturn[0]);
            if (logger.IsDebugEnabled) logger.Debug("Return 1: {0}", theReturn[1]);
            trace_logger.Exiting();
            return theReturn;
        }

    }
}
