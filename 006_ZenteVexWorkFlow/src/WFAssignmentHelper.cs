/*
 * Reads workflow assignment rows from ASSIGNMENTVIEW, or from ASSIGNMENTVIEW2 when the context
 * asks for it, and returns them as DataTables. The public entry points either build a filter
 * expression themselves (by process definition, process, actor or reference id) or take one from
 * the caller. A builder method then wraps that filter with assignment-type, open-status and
 * Context conditions, runs it on the context's connection and transaction, and passes the filled
 * table through LoadLocalizedStrings and then Sort. Each query depends on the caller's WFContext
 * for its connection, optional transaction, container and view choice; the connection is never
 * opened or closed directly here.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Threading;

using System.Data;
using System.IO;
using System.Collections;

using System.Data.SqlClient;

using ZenteVex.SVCore;

namespace ZenteVex.WorkFlow {
    public class WFAssignmentHelper {
        /// <summary>
        /// Loggers are named after the declaring type; the trace logger takes a "Trace." prefix,
        /// and most methods bracket their work with its Entering and Exiting calls.
        /// </summary>
        static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Resource table used by LoadLocalizedStrings, with the stored status text as the lookup
        /// key; ResourceManager.GetString chooses the resource set from the current thread's UI
        /// culture.
        /// </summary>
        static ResourceManager rm = new ResourceManager("ZenteVex.WorkFlow.WorkFlowDef", Assembly.GetExecutingAssembly());

        /// <summary>
        /// Every member is static, so this public constructor sets up no state.
        /// </summary>
        public WFAssignmentHelper() {
        }

        /// <summary>
        /// Returns the assignments of one process definition through query, with plugins left out.
        /// </summary>
        public static DataTable queryByProcessDefId(WFContext context, long pDefId, bool isOpen) {

            trace_logger.Entering();

            // pDefId is a long, so formatting it into the expression puts only digits and a
            // possible sign into the SQL text.
            string myExp = "ProcessDefId = " + pDefId.ToString();
            DataTable res = query(context, myExp, isOpen, false);

            trace_logger.Exiting();

            return res;
        }

        /// <summary>
        /// Returns the assignments of one process instance through query, with plugins left out.
        /// </summary>
        public static DataTable queryByProcessId(WFContext context, long pid, bool isOpen) {

            trace_logger.Entering();

            string myExp = "ProcessId = " + pid.ToString();
            DataTable res = query(context, myExp, isOpen, false);

            trace_logger.Exiting();

            return res;
        }

        /// <summary>
        /// Same as the three-argument overload, but passes includePlugins through. That adds
        /// Action-type rows and, when isOpen is set, rows with Pending status.
        /// </summary>
        public static DataTable queryByProcessId(WFContext context, long pid, bool isOpen, bool includePlugins) {

            trace_logger.Entering();

            string myExp = "ProcessId = " + pid.ToString();
            DataTable res = query(context, myExp, isOpen, includePlugins);

            trace_logger.Exiting();

            return res;
        }

        public static DataTable queryByReferenceIdAndActor(WFContext context, string referenceId, string theActor, bool isOpen) {

            trace_logger.Entering();

            string myExp = "lower(AssignmentActor) = @Actor and ReferenceId = @ReferenceId";
            Hashtable theArguments = new Hashtable();
            theArguments["@Actor"] = theActor.ToLower();
            theArguments["@ReferenceId"] = referenceId;

            DataTable res = Query(context, myExp, isOpen, theArguments);

            trace_logger.Exiting();

            return res;
        }

        public static DataTable queryByActor(WFContext context, string theActor, bool isOpen) {

            trace_logger.Entering();

            string myExp = "lower(AssignmentActor) = @Actor";
            Hashtable theArguments = new Hashtable();
            theArguments["@Actor"] = theActor.ToLower();

            DataTable res = Query(context, myExp, isOpen, theArguments);

            trace_logger.Exiting();

            return res;
        }

        /// <summary>
        /// Serializes the whole table with DataTable.WriteXml into a string and logs it at debug
        /// level. The query methods repeat the same steps inline for their debug output.
        /// </summary>
        public static string toXML(DataTable aTable) {

            trace_logger.Entering();

            StringWriter s0 = new StringWriter();
            aTable.WriteXml(s0);
            s0.Close();
            string xmlResult = s0.ToString();
            logger.Debug("Return: {0}", xmlResult);

            trace_logger.Exiting();

            return xmlResult;
        }

        /// <summary>
        /// Replaces each row's AssignmentStatus text with the resource of that name for the current
        /// UI culture. The table is changed in place and the same instance is returned. When the UI
        /// culture's LCID is 1033, the stored text is kept as is.
        /// </summary>
        static private DataTable LoadLocalizedStrings(DataTable theDataTable) {

            trace_logger.Entering();

            if (Thread.CurrentThread.CurrentUICulture.LCID != 1033) {
                for (int i = 0, c = theDataTable.Rows.Count; i < c; i++) {
                    DataRow currentRow = theDataTable.Rows[i];
                    // The cast needs a string in every row's AssignmentStatus, so a DBNull status
                    // throws here. That text is then used directly as the resource name.
                    string stringToLocalize = (string)currentRow["AssignmentStatus"];
                    currentRow["AssignmentStatus"] = rm.GetString(stringToLocalize);
                }
            }

            trace_logger.Exiting();

            return theDataTable;
        }

        /// <summary>
        /// Returns each distinct actor that has an assignment with HistoryFlag 0 and status Active
        /// or Assigned. No Context condition is added, so actors from every container are included.
        /// The SQL has no ORDER BY, so the array follows whatever order the server returns.
        /// </summary>
        public static string[] GetDistinctWorkflowParticipants(WFContext theContext)
        {

            trace_logger.Entering();

            SqlConnection conn = theContext.getConn();
            string myQuery = "select distinct AssignmentActor from AssignmentView where HistoryFlag = 0 AND (AssignmentStatusCode = " +
                                (int)WFAssignmentState.Active + " OR AssignmentStatusCode = " + (int)WFAssignmentState.Assigned + ")";

            SqlCommand myCommand = new SqlCommand(myQuery, conn);
            // A command on a connection with a pending local transaction must be given that
            // transaction, or SqlClient refuses to execute it. Every query method here repeats
            // this step.
            if (theContext.getTransaction() != null) {
                        myCommand.Transaction = theContext.getTransaction();
            }
            SqlDataReader myReader = myCommand.ExecuteReader();

            ArrayList myArray = new ArrayList();
            
            while (myReader.Read()) {
                int actorOrdinal = myReader.GetOrdinal("AssignmentActor");
                // GetString throws on a NULL AssignmentActor, so each returned row must carry a
                // value.
                string actorValue = myReader.GetString(actorOrdinal);
                myArray.Add(actorValue);
            }
            // Closing the reader frees the connection so that later commands in the same context
            // can run on it.
            myReader.Close();


            trace_logger.Exiting();

            // ToArray with typeof(string) yields a typed string[]; when no rows match, the result
            // is an empty array.
            return (string[]) myArray.ToArray(typeof(string));
        }

        /*
         * Returns a new DataTable that is sorted by the AssignedDate column
         * in the original DataTable. The newly sorted data is ordered
         * by descending date, in other words, the first row in the new
         * DataTable will have the highest date in the "AssignedDate" column, the
         * last row will have the lowest date in the "AssignedDate" column.
         *
         * If the original DataTable is null, contains no rows or is already
         * in that order, the original table is returned unmodified.
         */
        private static DataTable Sort(DataTable dt) {

            trace_logger.Entering();

            DataTable returnValue = dt;

            // A null table, or one with no rows, skips the check and is returned unchanged.
            if (dt != null && dt.Rows != null && dt.Rows.Count > 0) {
                logger.Info("BRANCH: There are rows in the DataTable.");

                // Do we need to sort?
                bool needsSort = false;
                // Scans adjacent pairs and stops at the first pair where a row has a later
                // AssignedDate than the row before it. A pair with DBNull on either side never
                // triggers a sort. Example: dates day 3 then day 5 give row 1 > row 0, so
                // needsSort becomes true; day 5 then day 3 passes.
                for (int i = 1, c = dt.Rows.Count; i < c; ++i) {
                    if (dt.Rows[i]["AssignedDate"] != DBNull.Value && dt.Rows[i-1]["AssignedDate"] != DBNull.Value && (DateTime)dt.Rows[i]["AssignedDate"] > (DateTime)dt.Rows[i-1]["AssignedDate"]) {
                        logger.Info("BRANCH: Found AssignmentDates that are out of order.");
                        needsSort = true;
                        break;
                    }
                }

                if (needsSort) {
                    logger.Info("BRANCH: Sort should happen.");
                    // Clone copies only the schema, so the input table keeps its rows and order,
                    // and the sorted copy is filled row by row below.
                    returnValue = dt.Clone();

                    logger.Info("About to select the rows.");
                    // An empty filter selects every row, and the sort string orders them by
                    // AssignedDate descending.
                    DataRow[] newOrder = dt.Select("", "AssignedDate desc");
                    logger.Info("Selected the rows.");

                    if (logger.IsDebugEnabled) {
                        logger.Debug("Row Count: {0}", newOrder.Length);
                    }

                    foreach (DataRow dr in newOrder) {
                        // ImportRow copies each row's values and row state into the clone, in the
                        // order Select returned.
                        returnValue.ImportRow(dr);
                    }
                }
            }

            trace_logger.Exiting();

            return returnValue;
        }

        /// <summary>
        /// Convenience overload that leaves plugin rows out.
        /// </summary>
        public static DataTable query(WFContext context, string exp, bool isOpen) {
            return query(context, exp, isOpen, false);
        }

        /// <summary>
        /// Builds the WHERE clause from up to three parts joined by AND: the caller's expression
        /// with an assignment-type filter, the open-assignment condition, and the Context
        /// condition. whereNeeded records whether a part was already written, so the next part gets
        /// a leading AND. Example: exp "ProcessId = 5", isOpen true, no plugins and container "%"
        /// give WHERE (ProcessId = 5) AND (type Activity OR Approval) AND HistoryFlag = 0 AND
        /// (status Assigned OR Active).
        /// </summary>
        public static DataTable query(WFContext context, string exp, bool isOpen, bool includePlugins) {

            trace_logger.Entering();

            if (logger.IsDebugEnabled) {
                logger.Debug("Context: {0}", context);
                logger.Debug("Expression: {0}", exp);
                logger.Debug("Open: {0}", isOpen);
            }

            DataSet ds = null;
            SqlConnection conn = context.getConn();

            string myQuery = "select * from ASSIGNMENTVIEW WHERE ";
            // Determine if we should use the "old" assignment view, or switch to the new one.
            if (context.GetUseAssignmentView2()) {
                myQuery = "select * from ASSIGNMENTVIEW2 WHERE ";
            }
            bool whereNeeded = false;
            bool containerNeeded = false;

            if (exp != null && exp.Length > 0) {
                whereNeeded = true;
                // The caller's expression is wrapped in parentheses so that an OR inside it stays
                // apart from the AND with the type filter. The type group is left open so the
                // optional branches below can append more OR terms.
                myQuery = myQuery + "(" + exp + ")" + "  AND (AssignmentType =" + ((int)WFActivityType.Activity).ToString() +
                                  " OR AssignmentType =" + ((int)WFActivityType.Approval).ToString();

                if (!isOpen) {
                    // Closed listings also include Notification rows, but only those whose
                    // LoopOwner is -1.
                    myQuery = myQuery + " OR (AssignmentType =" + ((int)WFActivityType.Notification).ToString() + " AND LoopOwner=-1) ";
                }
                if (includePlugins) {
                    // All plugins regardless of status are included
                    myQuery = myQuery + " OR AssignmentType =" + ((int)WFActivityType.Action).ToString();
                }
                // Closes the type group opened above.
                myQuery = myQuery + ") ";
            }

            if (isOpen) {
                if (whereNeeded) {
                    myQuery = myQuery + " AND ";
                }
                // Open means HistoryFlag 0 and a status of Assigned or Active. This group also
                // stays open, so the Pending term can be added before it is closed.
                myQuery = myQuery + " HistoryFlag = 0 AND (AssignmentStatusCode="
                        + ((int)WFAssignmentState.Assigned) + " OR AssignmentStatusCode="
                        + ((int)WFAssignmentState.Active);

                if (includePlugins) {
                    // Only "pending" plugins are included.
                    myQuery = myQuery + " OR AssignmentStatusCode ="
                            + (int)WFAssignmentState.Pending;
                }
                myQuery = myQuery + ") ";

                // Set even when no expression was given, so that the Context condition below still
                // gets its AND.
                whereNeeded = true;
            }

            // A null or "%" container adds no Context condition, so rows of every container are
            // returned. The != on strings compares values, not references.
            if (context.getContainer() != null && context.getContainer() != "%") {
                if (whereNeeded) {
                    myQuery = myQuery + " AND ";
                }
                myQuery = myQuery + " Context = @Context";
                containerNeeded = true;
            }

            if (logger.IsDebugEnabled) {
                logger.Debug("Query: {0}", myQuery);
            }

            SqlCommand myCommand = new SqlCommand(myQuery, conn);
            if (containerNeeded) {
                // The container is bound as a parameter rather than written into the SQL text.
                myCommand.Parameters.AddWithValue("@Context", context.getContainer());
            }
            if (context.getTransaction() != null) {
                myCommand.Transaction = context.getTransaction();
            }
            SqlDataAdapter dataAdapter = new SqlDataAdapter(myCommand);

            ds = new DataSet();
            // Fill runs the command and puts its single result set in ds.Tables[0]. Localizing
            // before Sort means a sorted copy already carries the translated statuses.
            dataAdapter.Fill(ds);

            DataTable returnValue = LoadLocalizedStrings(ds.Tables[0]);
            returnValue = Sort(returnValue);

            // The XML dump is built only when debug logging is on, because it serializes every
            // returned row.
            if (logger.IsDebugEnabled) {
                StringWriter s0 = new StringWriter();
                returnValue.WriteXml(s0);
                s0.Close();
                string xmlResult = s0.ToString();
                logger.Debug("Return: {0}", xmlResult);
            }

            trace_logger.Exiting();

            return returnValue;
        }

        public static DataTable Query(WFContext context, string exp, bool isOpen, Hashtable theArguments) {

            trace_logger.Entering();

            if (logger.IsDebugEnabled) {
                logger.Debug("Context: {0}", context);
                logger.Debug("Expression: {0}", exp);
                logger.Debug("Is Open: {0}", isOpen);
            }

            DataSet ds = null;
            SqlConnection conn = context.getConn();

            string myQuery = "select * from ASSIGNMENTVIEW WHERE ";
            // Same view switch as in query, driven by the context.
            if (context.GetUseAssignmentView2()) {
                myQuery = "select * from ASSIGNMENTVIEW2 WHERE ";
            }
            bool whereNeeded = false;
            bool containerNeeded = false;

            if (exp != null) {
                whereNeeded = true;
                myQuery = myQuery + "(" + exp + ")" + "  AND (AssignmentType =" + ((int)WFActivityType.Activity).ToString() +
                                  " OR AssignmentType =" + ((int)WFActivityType.Approval).ToString();
                if (!isOpen) {
                    myQuery = myQuery + " OR (AssignmentType =" + ((int)WFActivityType.Notification).ToString() + " AND LoopOwner=-1) ";
                }

                myQuery = myQuery + ") ";
            }

            if (isOpen) {
                if (whereNeeded) {
                    myQuery = myQuery + " AND ";
                }
                myQuery = myQuery + " HistoryFlag = 0 AND (AssignmentStatusCode="
                        + ((int)WFAssignmentState.Assigned) + " OR AssignmentStatusCode="
                        + ((int)WFAssignmentState.Active) + ") ";
                // Marks that a part exists, so the Context condition is joined with AND.
                whereNeeded = true;
            }

            if (context.getContainer() != null && context.getContainer() != "%") {
                if (whereNeeded) {
                    myQuery = myQuery + " AND ";
                }
                myQuery = myQuery + " Context = @Context";
                containerNeeded = true;
            }

            if (logger.IsDebugEnabled) {
                logger.Debug("Query: {0}", myQuery);
            }

            SqlCommand myCommand = new SqlCommand(myQuery, conn);

            // Add the parameters
            if (theArguments != null && theArguments.Count > 0) {
                // The foreach casts each key to string, so a non-string key throws
                // InvalidCastException.
                foreach (string p in theArguments.Keys) {
                    if (logger.IsDebugEnabled) {
                        logger.Debug("Parameter name: {0}", p);
                        logger.Debug("Parameter value: {0}", theArguments[p]);
                    }
                    myCommand.Parameters.Add(p, theArguments[p]);
                }
            }
            if (containerNeeded) {
                // Bound after the caller's arguments, under its own @Context name used by the
                // Context condition above.
                myCommand.Parameters.AddWithValue("@Context", context.getContainer());
            }

            if (context.getTransaction() != null) {
                myCommand.Transaction = context.getTransaction();
            }
            SqlDataAdapter dataAdapter = new SqlDataAdapter(myCommand);

            ds = new DataSet();
            dataAdapter.Fill(ds);

            DataTable returnValue = LoadLocalizedStrings(ds.Tables[0]);
            returnValue = Sort(returnValue);

            if (logger.IsDebugEnabled) {
                StringWriter s0 = new StringWriter();
                returnValue.WriteXml(s0);
                s0.Close();
                string xmlResult = s0.ToString();
                logger.Debug("Return: {0}", xmlResult);
            }

            trace_logger.Exiting();

            return returnValue;
        }

        /*
         * Just a wrapper around the most basic query method in this class.
         * The theClauses are passed directly in to the select * from AssignmentView
         */
        public static DataTable QueryRaw(WFContext context, string theClauses) {

            trace_logger.Entering();

            DataSet ds = null;
            SqlConnection conn = context.getConn();

            string myQuery = "select * from ASSIGNMENTVIEW ";
            if (context.GetUseAssignmentView2()) {
                myQuery = "select * from ASSIGNMENTVIEW2 ";
            }

            // theClauses is appended right after the view name and its trailing space, so it must
            // bring its own keyword, such as WHERE or ORDER BY. A null value selects the whole
            // view. No type, status or Context condition is added.
            if (theClauses != null) {
                myQuery += theClauses;
            }

            SqlCommand myCommand = new SqlCommand(myQuery, conn);
            if (context.getTransaction() != null) {
                myCommand.Transaction = context.getTransaction();
            }

            SqlDataAdapter dataAdapter = new SqlDataAdapter(myCommand);

            ds = new DataSet();
            dataAdapter.Fill(ds);

            DataTable returnValue = LoadLocalizedStrings(ds.Tables[0]);
            // Sort runs after the SQL, so an ORDER BY in theClauses is kept only when its result
            // is already in descending AssignedDate order.
            returnValue = Sort(returnValue);

            if (logger.IsDebugEnabled) {
                StringWriter s0 = new StringWriter();
                returnValue.WriteXml(s0);
                s0.Close();
                string xmlResult = s0.ToString();
                logger.Debug("Return: {0}", xmlResult);
            }

            trace_logger.Exiting();

            return returnValue;
        }

        /// <summary>
        /// Filters only by exp and adds no type, status or Context condition, so rows from every
        /// container come back. The SQL orders by AssignmentId descending, but Sort reorders by
        /// AssignedDate whenever two adjacent dates are out of descending order.
        /// </summary>
        public static DataTable QueryAllSites(WFContext context, string exp) {

            trace_logger.Entering();

            DataSet ds = null;
            SqlConnection conn = context.getConn();

            string myQuery = "select * from ASSIGNMENTVIEW";
            if (context.GetUseAssignmentView2()) {
                myQuery = "select * from ASSIGNMENTVIEW2";
            }

            if (exp != null) {
                myQuery = myQuery + " WHERE (" + exp + ")";
            }
            // Appended whether or not exp was given, so the default order always applies before
            // Sort.
            myQuery += " ORDER BY AssignmentId DESC";

            if (logger.IsDebugEnabled) {
                logger.Debug("Query: {0}", myQuery);
            }

            SqlCommand myCommand = new SqlCommand(myQuery, conn);
            if (context.getTransaction() != null) {
                myCommand.Transaction = context.getTransaction();
            }
            SqlDataAdapter dataAdapter = new SqlDataAdapter(myCommand);

            ds = new DataSet();
            dataAdapter.Fill(ds);

            DataTable returnValue = LoadLocalizedStrings(ds.Tables[0]);
            returnValue = Sort(returnValue);

            trace_logger.Exiting();

            return returnValue;
        }

        /// <summary>
        /// Like the two-argument overload, but a non-empty order is appended verbatim after one
        /// space, so it must carry its own ORDER BY keyword. In that case Sort is skipped, so the
        /// caller's order is kept. A null or empty order falls back to AssignmentId descending
        /// followed by Sort.
        /// </summary>
        public static DataTable QueryAllSites(WFContext context, string exp, string order) {

            trace_logger.Entering();

            DataSet ds = null;
            SqlConnection conn = context.getConn();

            string myQuery = "select * from ASSIGNMENTVIEW";
            if (context.GetUseAssignmentView2()) {
                myQuery = "select * from ASSIGNMENTVIEW2";
            }

            if (exp != null) {
                myQuery = myQuery + " WHERE (" + exp + ")";
            }
            if (order != null && order.Length > 0) {
                myQuery = myQuery + " " + order;
            } else {
                myQuery += " ORDER BY AssignmentId DESC"; // default order
            }

            if (logger.IsDebugEnabled) {
                logger.Debug("Query: {0}", myQuery);
            }

            SqlCommand myCommand = new SqlCommand(myQuery, conn);
            if (context.getTransaction() != null) {
                myCommand.Transaction = context.getTransaction();
            }
            SqlDataAdapter dataAdapter = new SqlDataAdapter(myCommand);

            ds = new DataSet();
            dataAdapter.Fill(ds);

            DataTable returnValue = LoadLocalizedStrings(ds.Tables[0]);
            // Skipping Sort here is what keeps a caller-supplied order intact.
            if (order == null || order.Length == 0) {
                returnValue = Sort(returnValue);
            }

            trace_logger.Exiting();

            return returnValue;
        }

        /// <summary>
        /// Variant in which exp may use parameters named by the keys of theArguments; each key is
        /// bound with its value as given. Apart from that it matches the two-argument overload,
        /// including the AssignmentId order and the later Sort.
        /// </summary>
        public static DataTable QueryAllSites(WFContext context, string exp, Hashtable theArguments) {

            trace_logger.Entering();

            DataSet ds = null;
            SqlConnection conn = context.getConn();

            string myQuery = "select * from ASSIGNMENTVIEW";
            if (context.GetUseAssignmentView2()) {
                myQuery = "select * from ASSIGNMENTVIEW2";
            }

            if (exp != null) {
                myQuery = myQuery + " WHERE (" + exp + ")";
            }
            myQuery += " ORDER BY AssignmentId DESC";

            if (logger.IsDebugEnabled) {
                logger.Debug("Query: {0}", myQuery);
            }

            SqlCommand myCommand = new SqlCommand(myQuery, conn);

            // Add the parameters
            if (theArguments != null && theArguments.Count > 0) {
                foreach (string p in theArguments.Keys) {
                    if (logger.IsDebugEnabled) {
                        logger.Debug("Parameter name: {0}", p);
                        logger.Debug("Parameter value: {0}", theArguments[p]);
                    }
                    myCommand.Parameters.Add(p, theArguments[p]);
                }
            }

            if (context.getTransaction() != null) {
                myCommand.Transaction = context.getTransaction();
            }

            SqlDataAdapter dataAdapter = new SqlDataAdapter(myCommand);

            ds = new DataSet();
            dataAdapter.Fill(ds);

            DataTable returnValue = LoadLocalizedStrings(ds.Tables[0]);
            returnValue = Sort(returnValue);

            trace_logger.Exiting();

            return returnValue;
        }

        /// <summary>
        /// WHERE is written only when a condition follows, tracked by firstCondition, so a null exp
        /// with isOpen false selects the whole view. The type filter applies only when exp is
        /// given. includePlugins adds Action rows, includeNotifications adds every Notification
        /// row, and isOpen false adds Notification rows with LoopOwner -1. No Context condition is
        /// added, so every container is searched.
        /// </summary>
        public static DataTable QueryAllSites(WFContext context, string exp, bool isOpen, bool includePlugins, bool includeNotifications) {
            DataSet ds = null;
            SqlConnection conn = context.getConn();

            string myQuery = "select * from ASSIGNMENTVIEW ";
            if (context.GetUseAssignmentView2()) {
                myQuery = "select * from ASSIGNMENTVIEW2 ";
            }
            bool firstCondition = true;
            bool whereNeeded = false;

            if (exp != null) {
                if (firstCondition) {
                    firstCondition = false;
                    myQuery = myQuery + " WHERE ";
                }
                myQuery = myQuery + "(" + exp + ")"
                            + "  AND (AssignmentType =" + ((int)WFActivityType.Activity).ToString()
                            + " OR AssignmentType =" + ((int)WFActivityType.Approval).ToString();
                if (includePlugins) {
                    myQuery = myQuery + " OR AssignmentType =" + ((int)WFActivityType.Action).ToString();
                }
                if (includeNotifications) {
                    myQuery = myQuery + " OR AssignmentType =" + ((int)WFActivityType.Notification).ToString();
                }
                if (!isOpen) {
                    myQuery = myQuery + " OR (AssignmentType =" + ((int)WFActivityType.Notification).ToString()
                                + " AND LoopOwner=-1) ";
                }
                // Closes the type group; whereNeeded then tells the open-status part to join with
                // AND.
                myQuery = myQuery + ")";
                whereNeeded = true;
            }
            // With no expression, this condition opens the WHERE clause itself and whereNeeded
            // stays false, so no leading AND is written.
            if (isOpen) {
                if (firstCondition) {
                    firstCondition = false;
                    myQuery = myQuery + " WHERE ";
                }
                if (whereNeeded) {
                    myQuery = myQuery + " AND ";
                }
                myQuery = myQuery + " HistoryFlag = 0 AND (AssignmentStatusCode="
                        + ((int)WFAssignmentState.Assigned) + " OR AssignmentStatusCode="
                        + ((int)WFAssignmentState.Active) + ")";
            }

            // As in the other overloads, Sort below may replace this order with AssignedDate
            // descending.
            myQuery += " ORDER BY AssignmentId DESC";

            if (logger.IsDebugEnabled) {
                logger.Debug("Query: {0}", myQuery);
            }

            SqlCommand myCommand = new SqlCommand(myQuery, conn);
            if (context.getTransaction() != null) {
                myCommand.Transaction = context.getTransaction();
            }
            SqlDataAdapter dataAdapter = new SqlDataAdapter(myCommand);

            ds = new DataSet();
            dataAdapter.Fill(ds);

            DataTable returnValue = LoadLocalizedStrings(ds.Tables[0]);
            returnValue = Sort(returnValue);

            trace_logger.Exiting();

            return returnValue;
        }
    }
}
