/*
 * Copies workflow process records from a web, and optionally from all of its descendant webs,
 * either into a database table named Process or into a SharePoint status list. Execute opens the
 * target web under a service context. ProcessSites sets up an OleDb connection and one transaction
 * when an XML config is given, InternalProcessSites walks the web tree, and ProcessSite writes
 * each queried process row. Which constructor was used decides the mode, because only one of
 * config or the status list location gets set. In database mode the connection, transaction and
 * field-map arrays are instance state built before the walk and shared by every ProcessSite call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using System.Data;
using System.Xml;
using System.Data.OleDb;
using System.Resources;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Model;
using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
	/// <summary>
	/// This class updates a list with running and completed processes. It optionally
    /// recurses thru all webs in the site.
	/// </summary>
	public class OperationUpdateProcessStatusListImpl : OperationUpdateStatusCommon, IOperation
    {
        /// <summary>
        /// The context.
        /// </summary>
        private SVConfigurationContext configurationContext;
        
        /// <summary>
        /// The Url.
        /// </summary>
        private string url;

        /// <summary>
        /// The Url that contains the status list.
        /// </summary>
        private string statusUrl;

        /// <summary>
        /// The status list.
        /// </summary>
        private string statusList;

        /// <summary>
        /// The configuration xml.
        /// </summary>
        private string config;

        /// <summary>
        /// The database connection.
        /// </summary>
        private OleDbConnection connection;

        /// <summary>
        /// The transaction.
        /// </summary>
        private OleDbTransaction transaction;

        /// <summary>
        /// The flag to recurse webs.
        /// </summary>
        private bool recurse;

        /// <summary>
        /// The array of sharepoint fieldNames.
        /// </summary>
        private string[] sharePointFieldNames;

        /// <summary>
        /// The array of database fieldNames.
        /// </summary>
        private string[] databaseFieldNames;

        /// <summary>
        /// Resource Manager.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("SVAdmin.SVAdm", Assembly.GetExecutingAssembly());


        /// <summary>
        /// Ctor.
        /// </summary>
        public OperationUpdateProcessStatusListImpl(bool theVerbose, SVConfigurationContext theConfigurationContext, string theUrl, string theStatusUrl, string theStatusList, bool theRecurse)
            : base(theVerbose)
        {
            // Status-list mode: config stays null, so ProcessSite writes to the list titled
            // theStatusList in the web at theStatusUrl.
            configurationContext = theConfigurationContext;
            url = theUrl;
            statusUrl = theStatusUrl;
            statusList = theStatusList;
            recurse = theRecurse;
        }


        /// <summary>
        /// Ctor.
        /// </summary>
        public OperationUpdateProcessStatusListImpl(bool theVerbose, SVConfigurationContext theConfigurationContext, string theUrl, string theConfig, bool theRecurse)
            : base(theVerbose)
        {
            // Database mode: a non-null config makes ProcessSites load it as XML and export over
            // OleDb, while statusUrl and statusList stay null and are never read.
            configurationContext = theConfigurationContext;
            url = theUrl;
            config = theConfig;
            recurse = theRecurse;
        }


        /// <summary>
        /// This method processes the current web.
        /// </summary>
        private void ProcessSite(WFContext theContext, SPWeb theWeb)
        {
            VerboseMsg("Site: " + theWeb.Name);

            // A non-null config selects the database export, and otherwise rows go to the
            // SharePoint status list. Both branches run the same process query and map the same
            // row columns.
            if (config != null)
            {
                VerboseMsg("config not null");

                DataTable queryTable;
                // Points the shared context at this web by its ID, so each web in the recursion
                // yields only its own processes.
                theContext.setContainer(theWeb.ID.ToString());
                queryTable = WFProcessHelper.query(theContext, null, false);

                System.Console.WriteLine("Processing " +  queryTable.Rows.Count + " records for site " 
                                            + theWeb.Url + "...");

                // Twenty-four positional placeholders. OleDb binds parameters by order, not by
                // name, so the Parameters.Add calls below must follow this column order exactly.
                string insertSql = @"
insert into Process
(
[SVProcessId],
[SVProcessDefinitionName],
[SVProcessDefinitionDescription],
[SVProcessDefinitionCreationDate],
[SVUTCProcessDefinitionCreationDate],
[SVProcessDefinitionAuthor],
[SVProcessDefinitionVersion],
[SVProcessDuration],
[SVSite],
[SVSharePointListName],
[SVProcessName],
[SVCreationDate],
[SVUTCCreationDate],
[SVDueDate],
[SVUTCDueDate],
[SVCompletionDate],
[SVUTCCompletionDate],
[SVOriginatorLoginName],
[SVOriginatorFullName],
[SVOriginatorEmail],
[SVReferenceId],
[SVProcessStatus],
[SVWasForced],
[SVNote]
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
?
)
";

                // Same column order as the insert. String.Format puts the process id into {0}, and
                // the text has no other braces that Format would read as placeholders.
                string updateSql = @"
update Process set
[SVProcessId] = ?,
[SVProcessDefinitionName] = ?,
[SVProcessDefinitionDescription] = ?,
[SVProcessDefinitionCreationDate] = ?,
[SVUTCProcessDefinitionCreationDate] = ?,
[SVProcessDefinitionAuthor] = ?,
[SVProcessDefinitionVersion] = ?,
[SVProcessDuration] = ?,
[SVSite] = ?,
[SVSharePointListName] = ?,
[SVProcessName] = ?,
[SVCreationDate] = ?,
[SVUTCCreationDate] = ?,
[SVDueDate] = ?,
[SVUTCDueDate] = ?,
[SVCompletionDate] = ?,
[SVUTCCompletionDate] = ?,
[SVOriginatorLoginName] = ?,
[SVOriginatorFullName] = ?,
[SVOriginatorEmail] = ?,
[SVReferenceId] = ?,
[SVProcessStatus] = ?,
[SVWasForced] = ?,
[SVNote] = ?
where SVProcessId = {0}
";

                // One command is reused for every statement of every row. It must carry the open
                // transaction, because OleDb will not run a command on a connection with a pending
                // local transaction unless the command is enlisted in it.
                OleDbCommand command = connection.CreateCommand();
                command.Transaction = transaction;

                int n = 0;
                foreach (DataRow row in queryTable.Rows)
                {
                    VerboseMsg("Row " + (++n));

                    // Clears the previous row's parameters. Without this the list would keep
                    // growing and no longer line up with the placeholders.
                    command.Parameters.Clear();

                    long processId = (long) row["ProcessId"];
                    VerboseMsg("ID " + processId + " Name " + row["ProcessDefinitionName"]);

                    // This existence check decides between update and insert. processId is a long,
                    // so concatenating it yields plain digits. The cast on the next line expects
                    // the provider to return the count as an Int32.
                    command.CommandText = "select count(*) from Process where SVProcessId = " + processId;
                    int v = (int) command.ExecuteScalar();
                    // For example, an id that was already exported gives v = 1 and its row is
                    // rewritten in place, while a new id gives 0 and is inserted.
                    if (v > 0)
                    {
                        VerboseMsg("Update " + v);
                        string s = String.Format(updateSql, processId);
                        command.CommandText = s;
                    }
                    else
                    {
                        VerboseMsg("Insert");
                        command.CommandText = insertSql;
                    }

                    // The parameter names serve only readability and the verbose dump; position
                    // alone decides which placeholder each value fills.
                    command.Parameters.Add("@SVProcessId", processId); 
                    command.Parameters.Add("@SVProcessDefinitionName", row["ProcessDefinitionName"]); 
                    command.Parameters.Add("@SVProcessDefinitionDescription", row["Description"]); 

                    // Each date pair follows one rule. A missing, DBNull or DateTime.MinValue
                    // value stores DBNull in both columns. Otherwise the local column gets the
                    // value converted by svDT.GetLocalizedTime and the UTC column gets the value
                    // unchanged.
                    object value = row["ProcessDefinitionCreationDate"];
                    DateTime dt = DateTime.MinValue;

                    if (value != null && value != System.Convert.DBNull)
                    {
                        dt = (DateTime)value;
                        if (dt != DateTime.MinValue)
                        {
                            command.Parameters.Add("@SVProcessDefinitionCreationDate",
                                configurationContext.svDT.GetLocalizedTime(dt));
                            command.Parameters.Add("@SVUTCProcessDefinitionCreationDate", dt);
                        }
                        else
                        {
                            command.Parameters.Add("@SVProcessDefinitionCreationDate",
                                System.DBNull.Value);
                            command.Parameters.Add("@SVUTCProcessDefinitionCreationDate",
                                System.DBNull.Value);
                        }
                    }
                    else
                    {
                        command.Parameters.Add("@SVProcessDefinitionCreationDate",
                            System.DBNull.Value);
                        command.Parameters.Add("@SVUTCProcessDefinitionCreationDate",
                            System.DBNull.Value);
                    }

                    command.Parameters.Add("@SVProcessDefinitionAuthor",  row["Author"]); 
                    command.Parameters.Add("@SVProcessDefinitionVersion",  row["ProcessDefinitionVersion"]); 
                    command.Parameters.Add("@SVProcessDuration",  row["EstimateDuration"]); 
                    command.Parameters.Add("@SVSite",  row["ContextPath"]); 
                    command.Parameters.Add("@SVSharePointListName",  row["DocOrForm"]); 
                    command.Parameters.Add("@SVProcessName",  row["ProcessName"]); 

                    value = row["CreationDate"];
                    dt = DateTime.MinValue;
                    if (value != null && value != System.Convert.DBNull)
                    {
                        dt = (DateTime)value;
                        if (dt != DateTime.MinValue)
                        {
                            command.Parameters.Add("@SVCreationDate",
                                configurationContext.svDT.GetLocalizedTime(dt));
                            command.Parameters.Add("@SVUTCCreationDate",
                                dt);
                        }
                        else
                        {
                            command.Parameters.Add("@SVCreationDate",
                                System.DBNull.Value);
                            command.Parameters.Add("@SVUTCCreationDate",
                                System.DBNull.Value);
                        }
                    }
                    else
                    {
                        command.Parameters.Add("@SVCreationDate",
                            System.DBNull.Value);
                        command.Parameters.Add("@SVUTCCreationDate",
                            System.DBNull.Value);
                    }

                    // Due and completion dates use the same null and MinValue handling, so a row
                    // with no completion date gets DBNull in both completion columns.
                    value = row["DueDate"];
                    if (value != null && value != System.Convert.DBNull)
                    {
                        dt = (DateTime)value;
                        if (dt != DateTime.MinValue)
                        {
                            command.Parameters.Add("@SVDueDate",
                                configurationContext.svDT.GetLocalizedTime(dt));
                            command.Parameters.Add("@SVUTCDueDate",
                                dt);
                        }
                        else
                        {
                            command.Parameters.Add("@SVDueDate",
                                System.DBNull.Value);
                            command.Parameters.Add("@SVUTCDueDate",
                                System.DBNull.Value);
                        }
                    }
                    else
                    {
                        command.Parameters.Add("@SVDueDate",
                            System.DBNull.Value);
                        command.Parameters.Add("@SVUTCDueDate",
                            System.DBNull.Value);
                    }

                    value = row["CompletionDate"];
                    if (value != null && value != System.Convert.DBNull)
                    {
                        dt = (DateTime)value;
                        if (dt != DateTime.MinValue)
                        {
                            command.Parameters.Add("@SVCompletionDate",
                                configurationContext.svDT.GetLocalizedTime(dt));
                            command.Parameters.Add("@SVUTCCompletionDate",
                                dt);
                        }
                        else
                        {
                            command.Parameters.Add("@SVCompletionDate",
                                System.DBNull.Value);
                            command.Parameters.Add("@SVUTCCompletionDate",
                                System.DBNull.Value);
                        }
                    }
                    else
                    {
                        command.Parameters.Add("@SVCompletionDate",
                            System.DBNull.Value);
                        command.Parameters.Add("@SVUTCCompletionDate",
                            System.DBNull.Value);
                    }

                    // The cast expects Originator to hold a string. A DBNull here throws
                    // InvalidCastException, which is outside any try in this method and so ends
                    // the whole export with a rollback.
                    string originatorLoginName = (string) row["Originator"];
                    command.Parameters.Add("@SVOriginatorLoginName",
                        originatorLoginName);
                    
                    VerboseMsg("Getting User Collection");

                    // The user collection is fetched again for every row. A login that is not
                    // found leaves full name and email as DBNull instead of failing the row.
                    SVUserCollection userCollection = SVUtility.GetUserCollection(theWeb, true);
                    ISVUser user = userCollection.GetByUserName(originatorLoginName);
                    if (user != null)
                    {
                        VerboseMsg("User " + user.Name);
                        command.Parameters.Add("@SVOriginatorFullName",
                             user.Name);
                        command.Parameters.Add("@SVOriginatorEmail",
                             user.Email);
                    }
                    else
                    {
                        command.Parameters.Add("@SVOriginatorFullName",
                             System.DBNull.Value);
                        command.Parameters.Add("@SVOriginatorEmail",
                             System.DBNull.Value);
                    }

                    // The reference id is stored as is and then used below to fetch the linked
                    // SharePoint item through SVUtility.GetListItem.
                    string referenceId = (string)row["ReferenceId"];
                    command.Parameters.Add("@SVReferenceId",
                        referenceId);
                    // ProcessStatus is used as a resource key, so the stored status is the text
                    // from the SVAdmin.SVAdm resources, not the raw value.
                    command.Parameters.Add("@SVProcessStatus",
                        rm.GetString((string)row["ProcessStatus"])); 
                    // The IsForced text is reduced to a boolean by SVUtility.IsAffirmative before
                    // it is stored.
                    command.Parameters.Add("@SVWasForced",
                        SVUtility.IsAffirmative((string)row["IsForced"])); 

                    // A missing or DBNull note becomes an empty string before SafeToString is
                    // applied.
                    string note = "";
                    value = row["Note"];
                    if (value != null && value != System.Convert.DBNull)
                    {
                        note = (string)value;
                    }

                    command.Parameters.Add("@SVNote",
                        SVUtility.SafeToString(note));

                    // The process row is written before the item lookup, so a missing item still
                    // leaves a complete row. A failure of this statement is not caught here and
                    // ends the whole export with a rollback.
                    VerboseDumpCommand(command);
                    command.ExecuteNonQuery();

                    // Everything in this try is best effort for the linked item. If the lookup or
                    // the item-column update throws, the catch marks the row as deleted instead.
                    try
                    {
                        VerboseMsg("ListItem " + referenceId);

                        // Update the item status.

                        SPListItem listItem=  SVUtility.GetListItem(referenceId, theWeb);

                        // A second statement on the same row fills the item columns. The process
                        // id is concatenated into the WHERE clause while the five values are bound
                        // by position.
                        string updateDocSql = @"update Process set SVItemStatus = ?, Title = ?, SVFilePath = ?, SVFolder = ?, SVFileBaseName = ? where SVProcessId = " + processId;
                        command.CommandText = updateDocSql;
                        command.Parameters.Clear();
                        command.Parameters.Add("@SVItemStatus",
                            rm.GetString("svadm.OperationUpdateProcessStatusListImpl.ItemExists"));

                        command.Parameters.Add("@Title",
                            GetTitle(listItem));

                        string filePath = GetFilePath(listItem);
                        command.Parameters.Add("@SVFilePath",
                            filePath);

                        // Splits at the last slash. For example, Shared Documents/Reports/a.docx
                        // gives folder Shared Documents/Reports and base name a.docx. A path of
                        // just a.docx gives an empty folder, and an empty path stores DBNull in
                        // both.
                        if (filePath.Length > 0)
                        {
                            int i = filePath.LastIndexOf("/");
                            if (i != -1)
                            {
                                command.Parameters.Add("@SVFolder", 
                                    filePath.Substring(0, i));
                                command.Parameters.Add("@SVFileBaseName",
                                    filePath.Substring(i + 1));
                            }
                            else
                            {
                                command.Parameters.Add("@SVFolder", ""); 
                                command.Parameters.Add("@SVFileBaseName", filePath);
                            }
                        }
                        else
                        {
                            command.Parameters.Add("@SVFolder", System.DBNull.Value);
                            command.Parameters.Add("@SVFileBaseName", System.DBNull.Value);
                        }
                       
                        VerboseDumpCommand(command);
                        command.ExecuteNonQuery();

                        // Update any sharepoint fields.

                        if (sharePointFieldNames != null)
                        {
                            // Applies the config's field maps one by one. The two arrays are built
                            // together, so index i pairs a list field with its database column.
                            // Each column name goes into the SQL text as written in the config. A
                            // failure on one mapping is logged and skipped so the others still
                            // run.
                            for (int i = 0; i < sharePointFieldNames.Length; i++)
                            {
                                string sharePointFieldName = sharePointFieldNames[i];
                                string databaseFieldName = databaseFieldNames[i];
                                try
                                {
                                    object fieldValue =  listItem[sharePointFieldName];
                                    string updateDocOfFieldSql = "update Process set " + databaseFieldName + " = ? where SVProcessId = " + processId;
                                    command.Parameters.Clear();
                                    command.CommandText = updateDocOfFieldSql;
                                    command.Parameters.Add("@SPValue",
                                        fieldValue);
                                    VerboseDumpCommand(command);
                                    command.ExecuteNonQuery();
                                }
                                catch (System.Exception)
                                {
                                    VerboseMsg("Exception1: " + sharePointFieldName);
                                    // ignore
                                }
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        // Reached when the item cannot be fetched or the item columns cannot be
                        // written. The row keeps its process data, gets the ItemDeleted text as
                        // its status and takes the process name as its title.
                        VerboseMsg("Exception2: " + e.ToString());

                        string updateNoDocSql = "update Process set SVItemStatus = ?, Title = ? where SVProcessId = " + processId;
                        command.CommandText = updateNoDocSql;
                        command.Parameters.Clear();
                        command.Parameters.Add("@SVItemStatus",
                            rm.GetString("svadm.OperationUpdateProcessStatusListImpl.ItemDeleted"));
                        command.Parameters.Add("@Title",
                            row["ProcessName"]);
                        VerboseDumpCommand(command);
                        command.ExecuteNonQuery();
                    }
                }
            }
            else
            {
                // Status-list mode writes one list item per process through the SharePoint object
                // model with no transaction, so each item is saved as soon as it is processed.
                VerboseMsg("config is null");
                VerboseMsg("open " + statusUrl);

                // The status web is opened anew on each ProcessSite call and disposed when this
                // using block ends.
                using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(statusUrl))
                {
                    SPSite site = swp.Site;
                    SPWeb web = swp.Web;

                    // Finds the list by its title in the status web. A missing list throws and
                    // ends the run through the catch in ProcessSites.
                    SPList list = web.Lists[statusList];

                    DataTable queryTable;
                    // Same web-scoped query as the database branch, so both modes see the same
                    // rows for a given web.
                    theContext.setContainer(theWeb.ID.ToString());
                    queryTable = WFProcessHelper.query(theContext, null, false);
                    System.Console.WriteLine("Processing " + queryTable.Rows.Count + " records for site " + theWeb.Url + "...");

                    int n = 0;
                    foreach (DataRow row in queryTable.Rows)
                    {
                        VerboseMsg("Row " + (++n));

                        string referenceId = (string)row["ReferenceId"];

                        long processId = (long)row["ProcessId"];
                        VerboseMsg("ID " + processId + " Name " + row["ProcessDefinitionName"]);

                        // A CAML filter on SVProcessId; for example, id 42 matches items whose
                        // SVProcessId equals 42. The first match is reused, and a new item is
                        // added when none exists, so repeated runs update items rather than
                        // duplicate them.
                        string queryOfList = "<Where><Eq><FieldRef Name=\"SVProcessId\"/><Value Type=\"Integer\">" + processId + "</Value></Eq></Where>";

                        SPQuery query2 = new SPQuery();
                        query2.Query = queryOfList;

                        SPListItemCollection items = list.GetItems(query2);
                        SPListItem listItem = null;

                        if (items != null && items.Count > 0)
                        {
                            VerboseMsg("Got " + items.Count + " listitem");
                            listItem = items[0];
                        }
                        else
                        {
                            VerboseMsg("Adding listitem");
                            listItem = list.Items.Add();
                        }

                        // Unlike the database branch, missing or MinValue dates below are simply
                        // not written, so an existing item keeps whatever value it held before.
                        listItem["SVProcessDefinitionName"] = row["ProcessDefinitionName"];
                        listItem["SVProcessDefinitionDescription"] = row["Description"];

                        object value = row["ProcessDefinitionCreationDate"];
                        DateTime dt = DateTime.MinValue;

                        if (value != null && value != System.Convert.DBNull)
                        {
                            dt = (DateTime)value;
                            if (dt != DateTime.MinValue)
                            {
                                listItem["SVProcessDefinitionCreationDate"] = configurationContext.svDT.GetLocalizedTime(dt);
                                listItem["SVUTCProcessDefinitionCreationDate"] = dt;
                            }
                        }

                        listItem["SVProcessDefinitionAuthor"] = row["Author"];
                        listItem["SVProcessDefinitionVersion"] = row["ProcessDefinitionVersion"];
                        listItem["SVProcessDuration"] = row["EstimateDuration"];
                        listItem["SVSite"] = row["ContextPath"];
                        listItem["SVSharePointListName"] = row["DocOrForm"];

                        // SVProcessId is the field the CAML query above matches on, and writing it
                        // on new items is what lets later runs find them.
                        listItem["SVProcessId"] = processId;
                        listItem["SVProcessName"] = row["ProcessName"];

                        value = row["CreationDate"];
                        dt = DateTime.MinValue;
                        if (value != null && value != System.Convert.DBNull)
                        {
                            dt = (DateTime)value;
                            if (dt != DateTime.MinValue)
                            {
                                listItem["SVCreationDate"] = configurationContext.svDT.GetLocalizedTime(dt);
                                listItem["SVUTCCreationDate"] = dt;
                            }
                        }

                        value = row["DueDate"];
                        if (value != null && value != System.Convert.DBNull)
                        {
                            dt = (DateTime)value;
                            if (dt != DateTime.MinValue)
                            {
                                listItem["SVDueDate"] = configurationContext.svDT.GetLocalizedTime(dt);
                                listItem["SVUTCDueDate"] = dt;
                            }
                        }

                        value = row["CompletionDate"];
                        if (value != null && value != System.Convert.DBNull)
                        {
                            dt = (DateTime)value;
                            if (dt != DateTime.MinValue)
                            {
                                listItem["SVCompletionDate"] = configurationContext.svDT.GetLocalizedTime(dt);
                                listItem["SVUTCCompletionDate"] = dt;
                            }
                        }

                        string originatorLoginName = (string)row["Originator"];
                        listItem["SVOriginatorLoginName"] = originatorLoginName;

                        VerboseMsg("Getting User Collection");


                        // An unknown originator leaves full name and email untouched rather than
                        // clearing them.
                        SVUserCollection userCollection = SVUtility.GetUserCollection(theWeb, true);

                        {
                            ISVUser user = userCollection.GetByUserName(originatorLoginName);
                            if (user != null)
                            {
                                VerboseMsg("User " + user.Name);
                                listItem["SVOriginatorFullName"] = user.Name;
                                listItem["SVOriginatorEmail"] = user.Email;
                            }
                        }

                        // The status is the localized resource text keyed by ProcessStatus, the
                        // same as in the database branch.
                        listItem["SVProcessStatus"] = rm.GetString((string)row["ProcessStatus"]);
                        listItem["SVWasForced"] = SVUtility.IsAffirmative((string)row["IsForced"]);
                        // A database null note is stored as an empty string, as in the database
                        // branch.
                        listItem["SVNote"] = SVUtility.SafeToString(row["Note"] == System.Convert.DBNull ? "" : (string)row["Note"]);
                        // Set to ItemExists first; the catch further down overwrites it with
                        // ItemDeleted when the linked item cannot be fetched.
                        listItem["SVItemStatus"] = rm.GetString("svadm.OperationUpdateProcessStatusListImpl.ItemExists");
                        listItem["SVReferenceId"] = (string)row["ReferenceId"];

                        string layoutsPath = "/_layouts";
                        // The /_layouts default is replaced by the layouts path for the site's
                        // compatibility level.
                        layoutsPath = SVCoreUtility.GetLayoutsPath(list.ParentWeb.Site.CompatibilityLevel);

                        {
                            // The link value has the form url, description, with the reference id
                            // in the query string. A link of 250 characters or more is not
                            // written, so the field keeps its previous value.
                            string link = theWeb.Url + layoutsPath + "/history.zentevex.aspx?View=RunningOrCompleted&ReferenceId=" + referenceId + ", " + rm.GetString("svadm.OperationUpdateStatusListImpl.History");
                            if (link.Length < 250)
                            {
                                listItem["SVHistoryLink"] = link;
                            }
                        }

                        // The finally saves the status item whether the inner block succeeds or
                        // its catch handles a failure. Either way the item carries either the
                        // linked item's data or the ItemDeleted marking.
                        try
                        {
                            try
                            {
                                VerboseMsg("Getting List Item " + referenceId);
                                SPListItem fileObject = SVUtility.GetListItem(referenceId, theWeb);

                                SVCoreUtility.SetListItemValue(listItem, "Title", GetTitle(fileObject));
                                string filePath = GetFilePath(fileObject);
                                listItem["SVFilePath"] = filePath;

                                // The item link uses the same url, description form and the same
                                // 250-character limit.
                                string itemLink = SVUtility.GetItemUrl(fileObject, 0, true) + ", " + rm.GetString("svadm.OperationUpdateStatusListImpl.Item");

                                if (itemLink.Length < 250)
                                {
                                    listItem["SVItemLink"] = itemLink;
                                }


                                // Same last-slash split as the database branch, except that an
                                // empty path leaves folder and base name unset instead of clearing
                                // them.
                                if (filePath.Length > 0)
                                {
                                    int i = filePath.LastIndexOf("/");
                                    if (i != -1)
                                    {
                                        listItem["SVFolder"] = filePath.Substring(0, i);
                                        listItem["SVFileBaseName"] = filePath.Substring(i + 1);
                                    }
                                    else
                                    {
                                        listItem["SVFolder"] = "";
                                        listItem["SVFileBaseName"] = filePath;
                                    }
                                }

                            
                            }
                            catch (System.Exception e)
                            {
                                VerboseMsg("Exception3: " + e.ToString());
                                SVCoreUtility.SetListItemValue(listItem, "Title", row["ProcessName"]);
                                listItem["SVItemStatus"] = rm.GetString("svadm.OperationUpdateProcessStatusListImpl.ItemDeleted");
                            }
                        }
                        finally
                        {
                            VerboseMsg("Updating");
                            // A newly added item gets its ID only once Update has saved it, which
                            // the reload below depends on.
                            listItem.Update();
                        }

                        // Reloads the saved item by its ID so the inherited SynchronizeFields
                        // receives an item read back from the list.
                        listItem = list.GetItemById(listItem.ID);

                        // The linked item is fetched again for synchronization. Any failure here,
                        // including a missing linked item, is only logged, and the loop moves on
                        // to the next row.
                        try
                        {
                            VerboseMsg("Getting List Item " + referenceId);
                            SPListItem fileObject = SVUtility.GetListItem(referenceId, theWeb);

                            SynchronizeFields(fileObject, listItem);
                        }
                        catch (System.Exception e)
                        {
                            VerboseMsg("Exception4: " + e.ToString());
                        }
                    }
                }
            }
        }


        /// <summary>
        /// This method processes the current web and then recurses into
        /// the child webs.
        /// </summary>
        private void InternalProcessSites(WFContext theContext, SPWeb theWeb)
        {
            // The current web is processed before its children, giving a depth-first walk with
            // parents first.
            ProcessSite(theContext, theWeb);

            // Without the recurse flag only the web passed in is processed.
            if (recurse)
            {
                // Each child web from the Webs collection is disposed after its subtree is done,
                // even if processing throws. The web passed in is left for its caller to dispose.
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
        /// This method processes all webs and sites.
        /// </summary>
        private void ProcessSites(WFContext theContext, SPWeb theWeb)
        {
            try
            {

                // Database setup runs once before the walk, so every web shares one connection and
                // one transaction.
                if (config != null)
                {
                    XmlDocument document = new XmlDocument();
                    // XmlDocument.Load reads its argument as a file path or URL, so config holds
                    // the location of the XML, not the XML text itself.
                    document.Load(config);

                    // Configure the database.

                    XmlNode connectionStringNode = document.SelectSingleNode("/Export/ConnectionString");
                    // The XML must contain /Export/ConnectionString. If it is absent,
                    // SelectSingleNode returns null and this line throws into the catch below
                    // before any connection exists.
                    string connectionString = connectionStringNode.InnerText;

                    // Get field maps.

                    XmlNodeList fieldMaps = document.SelectNodes("/Export/FieldMaps/FieldMap");
                    // Each /Export/FieldMaps/FieldMap entry names a list field and a database
                    // column. With no entries the arrays stay null and ProcessSite skips field
                    // copying.
                    if (fieldMaps != null && fieldMaps.Count > 0)
                    {
                        List<string> sharePointFieldNameList = new List<string>(); ;
                        List<string> databaseFieldNameList = new List<string>(); ;

                        foreach (XmlNode fieldMap in fieldMaps)
                        {
                            // Both attributes are needed on every map, because a missing one makes
                            // Attributes return null and this line throws.
                            string sharePointFieldName = fieldMap.Attributes["SharePointFieldName"].Value;
                            string databaseFieldName = fieldMap.Attributes["DatabaseFieldName"].Value;

                            sharePointFieldNameList.Add(sharePointFieldName);
                            databaseFieldNameList.Add(databaseFieldName);
                        }

                        sharePointFieldNames = sharePointFieldNameList.ToArray();
                        databaseFieldNames = databaseFieldNameList.ToArray();
                    }

                    // Open database.

                    connection = new OleDbConnection(connectionString);
                    // The transaction begins right after the connection opens, and ProcessSite
                    // enlists its command in it.
                    connection.Open();

                    // Begin transaction.

                    transaction = connection.BeginTransaction();
                }

                // In list mode the transaction is null, so the commit and rollback below do
                // nothing and each list item stands on its own save.
                InternalProcessSites(theContext, theWeb);

                // Commit transaction.

                if (transaction != null)
                {
                    // The commit happens once after all webs. In database mode the table therefore
                    // ends up with either every web's rows or, after a failure, none of this run's
                    // changes.
                    transaction.Commit();
                }

            }
            catch (Exception e)
            {
                // Errors are printed and not rethrown, so Execute returns normally even when the
                // export failed. In list mode, items saved before the failure stay saved.
                System.Console.WriteLine("Exception thrown: " +  e.ToString());

                if (transaction != null)
                {
                    transaction.Rollback();
                }
            }
            finally
            {
                // The connection is closed whether the run committed, rolled back or failed after
                // opening. Status-list mode never opens one.
                if (config != null && connection != null)
                {
                    // Close the database.

                    connection.Close();
                }
            }
        }


        /// <summary>
        /// This method processes a web.
        /// </summary>
        public void Execute()
        {
            // Execute as svc.

            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(configurationContext))
            {
                // This context is passed down to every ProcessSite call, where setContainer points
                // it at each web in turn.
                WFContext context = contextWrapper.GetContext();

                // The site and web for url are disposed when this block ends, after the whole tree
                // has been processed.
                using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(url))
                {
                    SPSite site = swp.Site;
                    SPWeb web = swp.Web;

                    ProcessSites(context, web);
                }
            }

        }
    }
}
