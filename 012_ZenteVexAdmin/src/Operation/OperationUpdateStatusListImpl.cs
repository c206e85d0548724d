/*
 * Copies workflow assignment records into either an OLE DB Assignment table or a SharePoint status
 * list, querying the records one site at a time through WFAssignmentHelper. It also rewrites date
 * values inside the form XML of list items. In the first class, the constructor used fixes the
 * mode: a config file path selects the database export, while a status URL and list name select
 * the list. Execute opens the workflow context and root web, ProcessSites prepares the connection
 * and a single transaction for database mode, InternalProcessSites walks the web and optionally
 * its subwebs, and ProcessSite writes each assignment row. The connection, transaction and
 * field-map arrays are instance state filled by ProcessSites and read by ProcessSite, so
 * ProcessSites must run first. The second class loads each item's FormXml, normalizes the named
 * date elements and saves only the items it changed.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using System.Xml;

using System.Collections;
using System.Data;
using System.Resources;
using System.Reflection;


using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.Model;

using ZenteVex.WorkFlow;

using System.Data.OleDb;

#endregion

namespace ZenteVex.Admin.Operation
{
    /// <summary>Assignment status list update operation</summary>
    public class OperationUpdateAssignmentStatusListImpl : OperationUpdateStatusCommon, IOperation
    {
        /// <summary>
        /// Supplies svDT, which turns each UTC assignment date into the localized value stored
        /// beside it. Execute also passes it to SVUtility.GetContextWrapper.
        /// </summary>
        private SVConfigurationContext configurationContext;

        #region private

        /// <summary>
        /// Root site URL opened in Execute. Its web is always processed, and its subwebs are
        /// processed too when recurse is set.
        /// </summary>
        private string url;
        /// <summary>
        /// Web that holds the status list. It is used only in status list mode and is set only by
        /// the constructor that takes theStatusUrl.
        /// </summary>
        private string statusUrl;
        /// <summary>
        /// Title of the list looked up in statusWeb.Lists. A local SPList with the same name
        /// shadows it inside ProcessSite, which is why that code reads this.statusList.
        /// </summary>
        private string statusList;
        /// <summary>
        /// Path of the XML export file. Being non-null selects database mode in ProcessSite, in
        /// ProcessSites and in the connection cleanup; only the constructor taking theConfig sets
        /// it.
        /// </summary>
        private string config;

        /// <summary>
        /// Opened in ProcessSites and shared by every ProcessSite call; it stays null in status
        /// list mode.
        /// </summary>
        private OleDbConnection connection;
        /// <summary>
        /// One transaction spans every site processed, so a failure anywhere also rolls back rows
        /// already written for earlier sites.
        /// </summary>
        private OleDbTransaction transaction;
        
        /// <summary>
        /// Parallel arrays built from the FieldMap elements, where index i pairs a SharePoint field
        /// with a database column. They stay null when the config has no FieldMap nodes, and that
        /// turns off the optional column updates.
        /// </summary>
        private string[] sharePointFieldNames;
        private string[] databaseFieldNames;

        /// <summary>
        /// When true, InternalProcessSites descends into every subweb, depth first.
        /// </summary>
        private bool recurse;

        /// <summary>
        /// Write the assignments of a site to the database or the status list
        /// </summary>
        /// <param name="theContext">workflow context</param>
        /// <param name="theWeb">sharepoint web</param>
        private void ProcessSite(WFContext theContext, SPWeb theWeb)
        {
            // Branches on config. Database mode upserts rows into the Assignment table through the
            // shared transaction; otherwise each assignment is upserted as an item in the status
            // list.
            VerboseMsg("Site: " + theWeb.Name);

            if (config != null)
            {
                VerboseMsg("config not null");

                // Scopes the following assignment query to this web by its ID. Both branches set
                // the container before calling WFAssignmentHelper.query.
                theContext.setContainer(theWeb.ID.ToString());

                {
                    DataTable table = WFAssignmentHelper.query(theContext, null, false);

                    Console.WriteLine("Processing " + table.Rows.Count + " records for site " + theWeb.Url + "...");

                    // OLE DB binds ? placeholders by position, not by name, so the parameters
                    // added below must follow this column order exactly; the names passed to
                    // Parameters.Add are only labels.
                    string insertCommand = @"
insert into Assignment
(
[SVAssignmentId],
[SVTaskName],
[SVTaskDescription],
[SVTaskDuration],
[SVTaskType],
[SVSwimlane],
[SVFormView],
[SVAllowReassignment],
[SVAllowAddToTeam],
[SVAllowReplace],
[SVAllowBulkApproval],
[SVAllowEmailApproval],
[SVRequireReview],
[SVCommentRequirement],
[SVDefaultApprovalPeriod],
[SVAssignedDate],
[SVUTCAssignedDate],
[SVDueDate],
[SVUTCDueDate],
[SVReviewDate],
[SVUTCReviewDate],
[SVCompletionDate],
[SVUTCCompletionDate],
[SVAssigneeLoginName],
[SVAssigneeFullName],
[SVAssigneeEmail],
[SVAssignmentStatus],
[SVComment],
[SVAutoApproved],
[SVProcessId]
)
values
(
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?,
?
)
";
                    // Uses the same column order as the insert, so one parameter sequence serves
                    // both statements. string.Format fills {0} with the assignment id before
                    // execution.
                    string updateCommand = @"
update Assignment set
[SVAssignmentId] = ?,
[SVTaskName] = ?,
[SVTaskDescription] = ?,
[SVTaskDuration] = ?,
[SVTaskType] = ?,
[SVSwimlane] = ?,
[SVFormView] = ?,
[SVAllowReassignment] = ?,
[SVAllowAddToTeam] = ?,
[SVAllowReplace] = ?,
[SVAllowBulkApproval] = ?,
[SVAllowEmailApproval] = ?,
[SVRequireReview] = ?,
[SVCommentRequirement] = ?,
[SVDefaultApprovalPeriod] = ?,
[SVAssignedDate] = ?,
[SVUTCAssignedDate] = ?,
[SVDueDate] = ?,
[SVUTCDueDate] = ?,
[SVReviewDate] = ?,
[SVUTCReviewDate] = ?,
[SVCompletionDate] = ?,
[SVUTCCompletionDate] = ?,
[SVAssigneeLoginName] = ?,
[SVAssigneeFullName] = ?,
[SVAssigneeEmail] = ?,
[SVAssignmentStatus] = ?,
[SVComment] = ?,
[SVAutoApproved] = ?,
[SVProcessId] = ?
where SVAssignmentId = {0}
";
                    // One command object is reused for the existence check, the upsert and the
                    // follow-up column updates of every row. It is enlisted in the open
                    // transaction, which OLE DB requires while a local transaction is pending on
                    // the connection.
                    OleDbCommand command = connection.CreateCommand();
                    command.Transaction = transaction;

                    int n = 0;

                    foreach (DataRow row in table.Rows)
                    {
                        VerboseMsg("Row " + (++n));

                        // Removes parameters left over from the previous row's title or
                        // optional-column updates.
                        command.Parameters.Clear();

                        // Expects AssignmentId as a 64-bit integer; any other type makes the
                        // unboxing cast throw, which ends the run and rolls back the transaction.
                        long id = (long)row["AssignmentId"];

                        VerboseMsg("ID " + id + " Name " + row["ActivityName"]);

                        // Existence check for the upsert: a count above zero means the row is
                        // overwritten, and zero means it is inserted. Parameters are still empty
                        // at this point, so the count runs without any.
                        command.CommandText = "select count(*) from Assignment where SVAssignmentId = " + id;
                        int count = (int)command.ExecuteScalar();
                        if (count > 0)
                        {
                            VerboseMsg("Update " + count);
                            string sql = string.Format(updateCommand, id);
                            command.CommandText = sql;
                        }
                        else
                        {
                            VerboseMsg("Insert");
                            command.CommandText = insertCommand;
                        }

                        // Parameters start here in SQL column order. The id comes first in the
                        // update too, so SVAssignmentId is rewritten with its own value.
                        command.Parameters.Add("@SVAssignmentId", id);
                        command.Parameters.Add("@SVTaskName", row["ActivityName"]);
                        command.Parameters.Add("@SVTaskDescription", row["ActivityDesc"]);
                        command.Parameters.Add("@SVTaskDuration", row["EstimateDuration"]);
                        command.Parameters.Add("@SVTaskType", row["AssignmentTypeDescription"]);
                        command.Parameters.Add("@SVSwimlane", row["PerformerDefName"]);
                        command.Parameters.Add("@SVFormView", row["FormView"]);
                        // Flags are stored as booleans, and any non-zero int counts as true, so 2
                        // becomes true and 0 becomes false.
                        command.Parameters.Add("@SVAllowReassignment", (int)row["AllowReassign"] != 0);
                        command.Parameters.Add("@SVAllowAddToTeam", (int)row["AllowAddTeam"] != 0);
                        command.Parameters.Add("@SVAllowReplace", (int)row["AllowReplace"] != 0);
                        command.Parameters.Add("@SVAllowBulkApproval", (int)row["AllowBulkApproval"] != 0);
                        command.Parameters.Add("@SVAllowEmailApproval", (int)row["AllowEmailApproval"] != 0);
                        command.Parameters.Add("@SVRequireReview", (int)row["RequireReview"] != 0);

                        // The stored CommentRequirement is parsed into WFCommentType, and numeric
                        // strings parse as well. The member's name then becomes a resource key: a
                        // value naming member X yields rm.GetString("X"). Text that names no
                        // member makes Enum.Parse throw.
                        command.Parameters.Add("@SVCommentRequirement", rm.GetString(System.Enum.Parse(typeof(WFCommentType), row["CommentRequirement"].ToString()).ToString()));
                        command.Parameters.Add("@SVDefaultApprovalPeriod", row["DefaultPeriod"]);

                        // All four dates follow one pattern. Null, DBNull or DateTime.MinValue
                        // writes DBNull to both the localized and the UTC column, so the pair is
                        // always filled or empty together. Otherwise the raw value goes to the UTC
                        // column and its svDT localization to the other.
                        object value = row["AssignedDate"];
                        DateTime date = DateTime.MinValue;
                        if (value != null && value != Convert.DBNull)
                        {
                            date = (DateTime)value;
                            if (date != DateTime.MinValue)
                            {
                                // The assigned date calls GetLocalizedTime with the date alone,
                                // while the other three dates also pass an empty string.
                                command.Parameters.Add("@SVAssignedDate", configurationContext.svDT.GetLocalizedTime(date));
                                command.Parameters.Add("@SVUTCAssignedDate", date);
                            }
                            else
                            {
                                command.Parameters.Add("@SVAssignedDate", System.DBNull.Value);
                                command.Parameters.Add("@SVUTCAssignedDate", System.DBNull.Value);
                            }
                        }
                        else
                        {
                            command.Parameters.Add("@SVAssignedDate", System.DBNull.Value);
                            command.Parameters.Add("@SVUTCAssignedDate", System.DBNull.Value);
                        }

                        value = row["DueDate"];
                        if (value != null && value != Convert.DBNull)
                        {
                            date = (DateTime)value;
                            if (date != DateTime.MinValue)
                            {
                                command.Parameters.Add("@SVDueDate", configurationContext.svDT.GetLocalizedTime(date, ""));
                                command.Parameters.Add("@SVUTCDueDate", date);
                            }
                            else
                            {
                                command.Parameters.Add("@SVDueDate", System.DBNull.Value);
                                command.Parameters.Add("@SVUTCDueDate", System.DBNull.Value);
                            }
                        }
                        else
                        {
                            command.Parameters.Add("@SVDueDate", System.DBNull.Value);
                            command.Parameters.Add("@SVUTCDueDate", System.DBNull.Value);
                        }
                        
                        value = row["ReviewDate"];
                        if (value != null && value != Convert.DBNull)
                        {
                            date = (DateTime)value;
                            if (date != DateTime.MinValue)
                            {
                                command.Parameters.Add("@SVReviewDate", configurationContext.svDT.GetLocalizedTime(date, ""));
                                command.Parameters.Add("@SVUTCReviewDate", date);
                            }
                            else
                            {
                                command.Parameters.Add("@SVReviewDate", System.DBNull.Value);
                                command.Parameters.Add("@SVUTCReviewDate", System.DBNull.Value);
                            }
                        }
                        else
                        {
                            command.Parameters.Add("@SVReviewDate", System.DBNull.Value);
                            command.Parameters.Add("@SVUTCReviewDate", System.DBNull.Value);
                        }

                        value = row["CompletionDate"];
                        if (value != null && value != Convert.DBNull)
                        {
                            date = (DateTime)value;
                            if (date != DateTime.MinValue)
                            {
                                command.Parameters.Add("@SVCompletionDate", configurationContext.svDT.GetLocalizedTime(date, ""));
                                command.Parameters.Add("@SVUTCCompletionDate", date);
                            }
                            else
                            {
                                command.Parameters.Add("@SVCompletionDate", System.DBNull.Value);
                                command.Parameters.Add("@SVUTCCompletionDate", System.DBNull.Value);
                            }
                        }
                        else
                        {
                            command.Parameters.Add("@SVCompletionDate", System.DBNull.Value);
                            command.Parameters.Add("@SVUTCCompletionDate", System.DBNull.Value);
                        }

                        // AssignmentActor must be a string; a DBNull value makes this cast throw.
                        string loginName = (string)row["AssignmentActor"];

                        command.Parameters.Add("@SVAssigneeLoginName", loginName);

                        VerboseMsg("Getting User Collection");
                        // The web's user collection is loaded for each row. When GetByUserName
                        // returns null, the full name and email columns get DBNull.
                        SVUserCollection collection = SVUtility.GetUserCollection(theWeb, true);

                        ISVUser user = collection.GetByUserName(loginName);
                        if (user != null)
                        {
                            VerboseMsg("User " + user.Name);
                            command.Parameters.Add("@SVAssigneeFullName", user.Name);
                            command.Parameters.Add("@SVAssigneeEmail", user.Email);
                        }
                        else
                        {
                            command.Parameters.Add("@SVAssigneeFullName", System.DBNull.Value);
                            command.Parameters.Add("@SVAssigneeEmail", System.DBNull.Value);
                        }

                        // AssignmentStatus is used as a resource key, so the localized text is
                        // stored rather than the raw status.
                        command.Parameters.Add("@SVAssignmentStatus", rm.GetString((string)row["AssignmentStatus"]));
                        command.Parameters.Add("@SVComment", row["AssignmentNote"]);

                        // Only exactly 1 counts as auto-approved, unlike the non-zero tests used
                        // for the permission flags.
                        command.Parameters.Add("@SVAutoApproved", (int)row["AutoApproved"]
                                                                  == 1);

                        command.Parameters.Add("@SVProcessId", row["ProcessId"]);

                        VerboseDumpCommand(command);
                        // Runs the insert or update inside the transaction. A failure here is not
                        // caught in this method, so it ends the whole run with a rollback.
                        command.ExecuteNonQuery();

                        // Redundant columns
                    
                        string updateTitle = "update Assignment set Title = ? where SVAssignmentId = " + id;
                        // Title is written in a second statement once the row exists. Its single
                        // parameter is added in either the try or the catch below.
                        command.CommandText = updateTitle;
                        command.Parameters.Clear();

                        try
                        {
                            // ReferenceId locates the workflow item in this web. GetTitle on that
                            // item supplies the title, and the same item supplies the mapped
                            // optional columns.
                            string referenceId = (string)row["ReferenceId"];

                            SPListItem item = SVUtility.GetListItem(referenceId, theWeb);

                            string title = GetTitle(item);
                            command.Parameters.Add("@Title", title);

                            VerboseDumpCommand(command);
                            command.ExecuteNonQuery();

                            // Optional columns

                            if (sharePointFieldNames != null)
                            {
                                // Copies each mapped SharePoint field into its paired column. The
                                // column name is joined into the SQL text, so it must be a valid
                                // column of Assignment. A failing field is logged and skipped, and
                                // the remaining fields are still copied.
                                for (int i = 0; i < sharePointFieldNames.Length; i++)
                                {
                                    string sharePointFieldName = sharePointFieldNames[i];
                                    string databaseFieldName = databaseFieldNames[i];
                                    try
                                    {
                                        object value2 = item[sharePointFieldName];

                                        string updateRedundant = "update Assignment set " + databaseFieldName + " = ? where SVAssignmentId = " + id;
                                        command.Parameters.Clear();
                                        command.CommandText = updateRedundant;
                                        command.Parameters.Add("@SPValue", value2);

                                        VerboseDumpCommand(command);
                                        command.ExecuteNonQuery();
                                    }
                                    catch (Exception e)
                                    {
                                        VerboseMsg("Exception1: " + sharePointFieldName);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Reached when the workflow item or its title cannot be obtained, or
                            // when the title update fails. The row keeps its assignment data, and
                            // the title falls back to ProcessName.
                            VerboseMsg("Exception2: " + e.ToString());

                            // Failed to get for some reason, use the process name instead
                            command.Parameters.Add("@Title", row["ProcessName"]);

                            VerboseDumpCommand(command);
                            command.ExecuteNonQuery();


                        }
                    }
                }
            }
            else
            {

                // Status list mode: each assignment becomes, or updates, an item in the list named
                // by statusList on the web at statusUrl.
                VerboseMsg("config is null");

            // Open the status list

            VerboseMsg("open " + statusUrl);

            // Opens the status web once per processed site and disposes it at the end of the
            // block; that web may differ from theWeb.
            using (SiteWebPair statusPair = SVCoreUtility.GetSiteWebPair(statusUrl))
            {
                SPSite statusSite = statusPair.Site;
                SPWeb statusWeb = statusPair.Web;
                // The Lists indexer looks the list up by title and throws if no list has that
                // title.
                SPList statusList = statusWeb.Lists[this.statusList];

                // Applies the same container scoping as in database mode.
                theContext.setContainer(theWeb.ID.ToString());

                {
                    DataTable table = WFAssignmentHelper.query(theContext, null, false);

                    Console.WriteLine("Processing " + table.Rows.Count + " records for site " + theWeb.Url + "...");

                    int i = 0;
                    foreach (DataRow row in table.Rows)
                    {
                        VerboseMsg("Row " + (++i));

                        // --- look for the item in the list, or add a new one
                        // if not exist)

                        string referenceId = (string)row["ReferenceId"];

                        long id = (long)row["AssignmentId"];

                        VerboseMsg("ID " + id + " Name " + row["ActivityName"]);

                        // CAML query that matches the SVAssignmentId column against the row id.
                        // Only the first matching item is updated, and a new item is created when
                        // nothing matches.
                        string queryString = "<Where><Eq><FieldRef Name=\"SVAssignmentId\"/><Value Type=\"Integer\">" + id + "</Value></Eq></Where>";

                        SPQuery query = new SPQuery();
                        query.Query = queryString;
                        
                        SPListItemCollection items = statusList.GetItems(query);
                        
                        SPListItem item = null;
                        if (items != null && items.Count > 0)
                        {
                            item = items[0];
                        }
                        else
                        {
                            // A new item is not saved until item.Update runs in the finally block
                            // below.
                            item = statusList.Items.Add();
                        }

                        // Unlike database mode, SVTaskType is localized through rm here, and
                        // SVAssignmentId is written as a list column.
                        item["SVTaskName"] = row["ActivityName"];
                        item["SVTaskDescription"] = row["ActivityDesc"];
                        item["SVTaskDuration"] = row["EstimateDuration"];
                        item["SVTaskType"] = rm.GetString((string)row["AssignmentTypeDescription"]);
                        item["SVSwimlane"] = row["PerformerDefName"];
                        item["SVFormView"] = row["FormView"];
                        item["SVAllowReassignment"] = (int)row["AllowReassign"] != 0;
                        item["SVAllowAddToTeam"] = (int)row["AllowAddTeam"] != 0;
                        item["SVAllowReplace"] = (int)row["AllowReplace"] != 0;
                        item["SVAllowBulkApproval"] = (int)row["AllowBulkApproval"] != 0;
                        item["SVAllowEmailApproval"] = (int)row["AllowEmailApproval"] != 0;
                        item["SVRequireReview"] = (int)row["RequireReview"] != 0;
                        item["SVCommentRequirement"] = rm.GetString(System.Enum.Parse(typeof(WFCommentType), row["CommentRequirement"].ToString()).ToString());
                        item["SVDefaultApprovalPeriod"] = row["DefaultPeriod"];
                        item["SVAssignmentId"] = id;


                        // Dates are written only when present and not MinValue, so a missing date
                        // leaves an existing item's earlier value in place instead of clearing it.
                        // All four dates here use the single-argument GetLocalizedTime.
                        object value = row["AssignedDate"];
                        DateTime date = DateTime.MinValue;
                        if (value != null && value != Convert.DBNull)
                        {
                            date = (DateTime)value;
                            if (date != DateTime.MinValue)
                            {
                                item["SVAssignedDate"] = configurationContext.svDT.GetLocalizedTime(date);
                                item["SVUTCAssignedDate"] = date;
                            }
                        }
                        value = row["DueDate"];
                        if (value != null && value != Convert.DBNull)
                        {
                            date = (DateTime)value;
                            if (date != DateTime.MinValue)
                            {
                                item["SVDueDate"] = configurationContext.svDT.GetLocalizedTime(date);
                                item["SVUTCDueDate"] = date;
                            }
                        }
                        value = row["ReviewDate"];
                        if (value != null && value != Convert.DBNull)
                        {
                            date = (DateTime)value;
                            if (date != DateTime.MinValue)
                            {
                                item["SVReviewDate"] = configurationContext.svDT.GetLocalizedTime(date);
                                item["SVUTCReviewDate"] = date;
                            }
                        }
                        value = row["CompletionDate"];
                        if (value != null && value != Convert.DBNull)
                        {
                            date = (DateTime)value;
                            if (date != DateTime.MinValue)
                            {
                                item["SVCompletionDate"] = configurationContext.svDT.GetLocalizedTime(date);
                                item["SVUTCCompletionDate"] = date;
                            }
                        }

                        string loginName = (string)row["AssignmentActor"];

                        item["SVAssigneeLoginName"] = loginName;

                        VerboseMsg("Getting User Collection");
                        SVUserCollection collection = SVUtility.GetUserCollection(theWeb, true);

                        ISVUser user = collection.GetByUserName(loginName);
                        // Name and email are set only when the user is found; otherwise an
                        // existing item keeps its earlier values.
                        if (user != null)
                        {
                            VerboseMsg("User " + user.Name);
                            item["SVAssigneeFullName"] = user.Name;
                            item["SVAssigneeEmail"] = user.Email;
                        }

                        item["SVAssignmentStatus"] = rm.GetString((string)row["AssignmentStatus"]);
                        item["SVComment"] = row["AssignmentNote"];

                        item["SVAutoApproved"] = (int)row["AutoApproved"]
                                                                  == 1;

                        item["SVProcessId"] = row["ProcessId"];


// The initial value is replaced by the layouts path for the status site's compatibility level.
string layoutPath = "/_layouts";
layoutPath = SVCoreUtility.GetLayoutsPath(statusList.ParentWeb.Site.CompatibilityLevel);
// Builds a hyperlink value in SharePoint's "url, description" form, with the description taken
// from resources.
string hyperlink = theWeb.Url + layoutPath + "/history.zentevex.aspx?View=RunningOrCompleted&ReferenceId=" + referenceId + ", " + rm.GetString("svadm.OperationUpdateStatusListImpl.History");

// The link is set only when it is shorter than 250 characters; a longer link is skipped, and an
// existing item keeps its earlier link.
if (hyperlink.Length < 250)
{
    item["SVHistoryLink"] = hyperlink;
}



                        try
                        {
                            VerboseMsg("Getting List Item " + referenceId);

                            SPListItem workflowItem = SVUtility.GetListItem(referenceId, theWeb);

                            // Takes the title from the workflow item; if the lookup fails, the
                            // catch uses ProcessName instead.
                            SVCoreUtility.SetListItemValue(item, "Title", GetTitle(workflowItem));

                            // Uses the same "url, description" form and the same length limit as
                            // the history link.
                            string description = SVUtility.GetItemUrl(workflowItem, 0, true) + ", " + rm.GetString("svadm.OperationUpdateStatusListImpl.Item");

                            if (description.Length < 250)
                            {
                                item["SVItemLink"] = description;
                            }
                        }
                        catch (Exception e)
                        {
                            VerboseMsg("Exception3: " + e.ToString());

                            // Failed to get for some reason, use the process name instead
                            SVCoreUtility.SetListItemValue(item, "Title", row["ProcessName"]);
                        }
                        finally
                        {
                            VerboseMsg("Updating");

                            // Runs whether or not the workflow item lookup succeeded, so the
                            // fields set above are always saved, with the ProcessName title when
                            // the lookup failed.
                            item.Update();
                        }

                        // Re-reads the saved item by ID, which Update assigns for a new item,
                        // before passing it with the workflow item to SynchronizeFields. Failures
                        // there are only logged and do not stop the loop.
                        item = statusList.GetItemById(item.ID);
                        try
                        {
                            VerboseMsg("Getting List Item " + referenceId);

                            SPListItem workflowItem = SVUtility.GetListItem(referenceId, theWeb);
                            SynchronizeFields(workflowItem, item);
                        }
                        catch (Exception e) { VerboseMsg("Exception4: " + e.ToString()); }
                    }
                }
            }

            }
        }

        /// <summary>
        /// Walks depth first: the web itself, then each subweb when recurse is set. Subwebs taken
        /// from Webs are disposed after processing, even on exception, while the root web belongs
        /// to the caller's SiteWebPair.
        /// </summary>
        private void InternalProcessSites(WFContext theContext, SPWeb theWeb)
        {
            ProcessSite(theContext, theWeb);

            if (recurse)
            {
                foreach (SPWeb web in theWeb.Webs)
                {
                    try
                    {
                        InternalProcessSites(theContext, web);
                    }
                    finally
                    {
                        web.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Prepares database mode and runs the walk. Exceptions from any site are caught here,
        /// printed and followed by a rollback, so Execute returns normally even when the run fails.
        /// </summary>
        private void ProcessSites(WFContext theContext, SPWeb theWeb)
        {
            // Initiate connection here
            try
            {
            if (config != null)
            {
                XmlDocument document = new XmlDocument();
                // Without a resolver, external DTDs and entities named in the config file are not
                // fetched.
                document.XmlResolver = null;
                document.Load(config);
                // Expects /Export/ConnectionString. If that node is missing, SelectSingleNode
                // returns null and reading InnerText throws, which the catch below handles.
                XmlNode settingsNode = document.SelectSingleNode("/Export/ConnectionString");
                string connectionString = settingsNode.InnerText;

                // Each FieldMap fills the same index in both arrays. A FieldMap with
                // SharePointFieldName "Priority" and DatabaseFieldName "SVPriority" becomes index
                // 0, so ProcessSite copies item["Priority"] into column SVPriority. A FieldMap
                // missing either attribute throws.
                XmlNodeList fieldMaps = document.SelectNodes("/Export/FieldMaps/FieldMap");
                if (fieldMaps != null && fieldMaps.Count > 0)
                {
                    ArrayList sharePointFieldList = new ArrayList();
                    ArrayList databaseFieldList = new ArrayList();

                    foreach (XmlNode fieldMap in fieldMaps)
                    {
                        string sharePointField = fieldMap.Attributes["SharePointFieldName"].Value;
                        string databaseField = fieldMap.Attributes["DatabaseFieldName"].Value;

                        sharePointFieldList.Add(sharePointField);
                        databaseFieldList.Add(databaseField);
                    }

                    sharePointFieldNames = (string[])sharePointFieldList.ToArray(typeof(string));
                    databaseFieldNames = (string[])databaseFieldList.ToArray(typeof(string));
                }

                // Opens the connection and begins the transaction before any site is processed;
                // ProcessSite depends on both.
                connection = new OleDbConnection(connectionString);
                connection.Open();
                transaction = connection.BeginTransaction();
            }

            InternalProcessSites(theContext, theWeb);

            // Commits only when the whole walk completes; the transaction is null in status list
            // mode.
            if (transaction != null)
            {
                transaction.Commit();
            }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception thrown: "+e.ToString());

                if (transaction != null)
                {
                    transaction.Rollback();
                }
            }
            finally
            {
                // Closes the connection only in database mode, whether the run committed, rolled
                // back or failed before the transaction began.
                if (config != null && connection != null)
                {
                    connection.Close();
                }
            }
            
        }

        #endregion

        #region public

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="theVerbose">whether outputs everything</param>
        /// <param name="theConfigurationContext">configuration context</param>
        /// <param name="theUrl">sharepoint url</param>
        /// <param name="theStatusUrl">status list url</param>
        /// <param name="theStatusList">status list</param>
        /// <param name="theRecurse">whether subsites are processed</param>
        public OperationUpdateAssignmentStatusListImpl(bool theVerbose,
            SVConfigurationContext theConfigurationContext,
            string theUrl,
            string theStatusUrl,
            string theStatusList, bool theRecurse)
            : base(theVerbose)
        {
            // Leaves config null, which selects status list mode.
            configurationContext = theConfigurationContext;
            url = theUrl;
            statusUrl = theStatusUrl;
            statusList = theStatusList;
            recurse = theRecurse;
        }

        public OperationUpdateAssignmentStatusListImpl(bool theVerbose,
            SVConfigurationContext theConfigurationContext,
            string theUrl,
            string theConfig, bool theRecurse)
            : base(theVerbose)
        {
            // Leaves statusUrl and statusList null; config selects database mode.
            configurationContext = theConfigurationContext;
            url = theUrl;
            config = theConfig;
            recurse = theRecurse;
        }



        /// <summary>Execute operation</summary>
        public void Execute()
        {

            // The workflow context and the site pair are disposed when Execute returns. Exceptions
            // while opening them are not caught here, unlike those raised during processing.
            using (ContextWrapper wrapper = SVUtility.GetContextWrapper(configurationContext))
            {
                WFContext context = wrapper.GetContext();

                using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(url))
                {
                    SPSite site = pair.Site;
                    SPWeb web = pair.Web;

                    // Get the sites
                    ProcessSites(context, web);
                }
            }
        }

        #endregion

        // Resources
        static ResourceManager rm =
            new ResourceManager("SVAdmin.SVAdm", Assembly.GetExecutingAssembly());
    }


    /// <summary>
    /// Date format update operation
    /// </summary>
    public  class OperationUpdateDateFormatImpl : OperationCommon, IOperation
    {
        #region private
        /// <summary>
        /// URL of the site whose list items are rewritten.
        /// </summary>
        private string site;
        /// <summary>
        /// Title of the list whose items carry the FormXml field.
        /// </summary>
        private string list;
        /// <summary>
        /// Comma-separated element names searched for in each item's form XML.
        /// </summary>
        private string fields;
        #endregion

        #region public
        /// <summary>Constructor</summary>
        /// <param name="theSite">site url</param>
        /// <param name="theList">list name</param>
        /// <param name="theFields">comma separated field names</param>
        public OperationUpdateDateFormatImpl(
            string theSite,
            string theList, string theFields)
        {
            site = theSite;
            list = theList;
            fields = theFields;
        }

        /// <summary>Execute operation</summary>
        public void Execute()
        {
            try
            {
                using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(site))
                {
                    SPSite sSite = pair.Site;
                    SPWeb SPWeb = pair.Web;
                    SPList SPList = SPWeb.Lists[list];

                    // The names are split on commas without trimming, and each entry becomes an
                    // XPath query "//name", so spaces around the commas stay part of the name.
                    string[] fieldList = fields.Split(',');

                    foreach (SPListItem item in SPList.Items)
                    {
                        bool modified = false;

                        // Every item needs a FormXml value: a null value throws here, and the
                        // outer catch ends the whole run, while items updated earlier stay saved.
                        string formXml = item["FormXml"].ToString();


            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(formXml);

            // The namespace manager lets field names carry the form's prefixes in the XPath query.
            XmlNamespaceManager nsMgr = ZenteVex.Form.FormUtility.LoadXmlNamespace(doc);
            
                        for (int i = 0; i < fieldList.Length; i++)
                        {
                            // Only the first matching element for each field name is rewritten.
                            XmlNode node = doc.SelectSingleNode("//" + fieldList[i], nsMgr);
                            if (node != null)
                            {
                                string value = node.InnerText;

                                try
                                {
                                    // Parsed with the current culture; text that fails to parse is
                                    // left unchanged by the empty catch.
                                    DateTime date = DateTime.Parse(value);

                                    // Values ending in AM or PM are treated as date-times and
                                    // rewritten as yyyy-MM-dd HH:mm:ss in 24-hour time, so 1:05 PM
                                    // becomes 13:05:00. Anything else becomes date-only
                                    // yyyy-MM-dd, which drops any time part.
                                    if (value.EndsWith("PM")
                                        || value.EndsWith("AM"))
                                    {
                                        value = date.ToString("yyyy-MM-dd HH:mm:ss");
                                    }
                                    else
                                    {
                                        value = date.ToString("yyyy-MM-dd");
                                    }

                                    node.InnerText = value;

                                    modified = true;
                                }
                                catch (Exception e)
                                {
                                }

                            }

                        }

                        // Items with no changed field are not written back.
                        if (modified)
                        {
                            formXml = SVUtility.GetString(doc);
                            item["FormXml"] = formXml;
                            item.Update();
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a missing list or an unreadable FormXml, stops the run here
                // after printing, and items already updated stay saved.
                Console.WriteLine(e.ToString());
            }
        }
        #endregion
    }

}
