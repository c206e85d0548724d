/*
 * Exposes web-service methods that list workflow process items and manage field packs for the
 * SharePoint web the request runs in. Every data method follows one pattern: resolve the context
 * web, usually check HasPublishPermission, give a new WFContext the shared SQL connection, open it
 * under the database impersonator, run the queries, and close it in a finally block. Field pack
 * visibility depends on three IDs: the web, its site collection and its web application.
 * getContextIds collects them for the FieldPack queries, and getScope maps a stored context back
 * to 0, 1 or 2 for callers. Results are DataSets built column by column, or a JSON string for a
 * single field pack.
 */
using System;
using System.Runtime.Serialization;
using System.Web.Services;
using System.Diagnostics;
using System.Data.OleDb;
using System.Web.Configuration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;


using System.Security.Principal;
using System.Runtime.InteropServices;

using RaltaFen.DataAccessLayer;
using CabinetFile;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.FieldPack;
using System.Reflection;
using System.IO;
using System.Security;
using System.Runtime.Serialization.Json;

namespace WFServices
{
    public partial class WFServices : System.Web.Services.WebService
    {
        /// <summary>
        /// Logger named after the declaring type. In a static field initializer GetCurrentMethod
        /// returns the type initializer, whose DeclaringType is WFServices, so all three loggers
        /// share that base name.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Same base name with a "Trace." prefix, giving a separate logger category.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Same base name with a "Timer." prefix, a third independent category.
        /// </summary>
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Common method to get the Process List Items.
        /// </summary>
        /// <param name="theClause">Specific TOPC-generated SQL clause specific to the WS function that will call us (e.g. process for user).</param>
        /// <returns>The list in a DataSet form.</returns>
        DataSet GetProcessListItemsCommon(string theClause)
        {
            // Stays null only when an exception is thrown, and then the return below is never
            // reached.
            DataSet returnDataset = null;

            // Created before the try so the finally block can reach it on every path, including a
            // failed permission check.
            WFContext wfContext = new WFContext();

            try
            {
                SPControl.GetContextWeb(Context);

                // Callers without publish permission get a WFException before any database work
                // starts.
                if (!HasPublishPermission())
                    throw new WFException("WFWorkflow - Insufficient access rights");

                wfContext.setSqlConnection(sqlconnection);

                // Only the opening of the connection runs inside the database impersonator scope;
                // the queries below use the already opened connection after that scope has ended.
                using (SVCoreUtility.GetDatabaseImpersonator(configuration))
                {
                    wfContext.openConnection();
                }

                // The caller's clause goes to QueryAllSites. The returned rows must carry
                // Context2, Context and ReferenceId string columns, which the loop below reads.
                DataTable theTable = WFProcessHelper.QueryAllSites(wfContext, theClause, true);

                // add ItemUrl
                DataColumn column = new DataColumn();
                // ItemUrl is not produced by the query; it starts as DBNull in every row and is
                // filled per row below.
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "ItemUrl";
                column.ReadOnly = false;
                column.Caption = "ItemUrl";
                column.AutoIncrement = false;
                column.Unique = false;
                theTable.Columns.Add(column);

                // A table that already belongs to a DataSet is returned through that set. A
                // standalone table is wrapped in a new DataSet, because a table cannot belong to
                // two sets.
                returnDataset = theTable.DataSet;
                if (returnDataset == null)
                {
                    returnDataset = new DataSet();
                    returnDataset.Tables.Add(theTable);
                }

                // All item lookups for the rows run inside the SharePoint impersonator scope.
                using (SVUtility.GetSharePointImpersonator())
                {
                    foreach (DataRow theRow in theTable.Rows)
                    {
                        // Each row names its own site and web as GUID strings in Context2 and
                        // Context. The pair is disposed after every row. A value that is not a
                        // GUID string throws here, outside the inner try, and aborts the whole
                        // call instead of dropping one row.
                        using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(new Guid((String)theRow["Context2"]), new Guid((String)theRow["Context"])))
                        {
                            try
                            {
                                // ReferenceId locates the list item inside the pair's web, and the
                                // URL is taken from that item.
                                SPListItem theItem = SVUtility.GetListItem((String)theRow["ReferenceId"], pair.Web);
                                String itemUrl = SVUtility.GetItemUrl(theItem);

                                theRow["ItemUrl"] = itemUrl;
                            }
                            catch (Exception eexp)
                            {
                                // A row whose item can't be found or resolved is logged and
                                // dropped, rather than failing the whole list.
                                logger.Error("Exception thrown (continuing): {0}", eexp.ToString());
                                // Delete marks the row; AcceptChanges below removes every row
                                // marked this way, so callers receive only rows with a resolved
                                // ItemUrl.
                                theRow.Delete();
                            }
                        }
                    }
                    // Commits the ItemUrl values and removes the deleted rows, so the returned
                    // table carries no pending changes.
                    theTable.AcceptChanges();
                }
            }
            catch (Exception exp)
            {
                // Every failure is logged and then passed back to the web-service caller.
                logger.Error("Exception thrown: {0}", exp.ToString());
                throw exp;
            }
            finally
            {
                // Closes the context's connection on success and failure alike.
                wfContext.closeConnection();
            }

            return returnDataset;
        }

        /// <summary>
        /// Gets the current user's process list. This is the WF 2.0 version.
        /// </summary>
        /// <param name="theUser">The user</param>
        /// <returns>The list in a DataSet form.</returns>
        [WebMethod]
        public DataSet getProcessListItemsForUser(string theUser)
        {
            String clause;

            // A null or empty user name is refused before any clause is built.
            if (theUser == null || theUser.Length == 0)
                throw new Exception("Invalid argument.");

            // Builds a case-insensitive filter on Originator. The name is lowered and each single
            // quote is doubled so it stays inside the SQL string literal; for example ab'C becomes
            // lower(Originator) = 'ab''c'.
            clause = "lower(Originator) = '" + theUser.ToLower().Replace("'", "''") + "'";

            DataSet theTable = GetProcessListItemsCommon(clause);

            return theTable;
        }

      

        /// <summary>
        /// Gets the current user's process list for mobile display.
        /// In the WF 3.0 stack, this is the same as getProcessListItemsForUser, but the
        /// name has not yet formally been deprecated.
        /// </summary>
        /// <param name="theUser">The user</param>
        /// <returns>The list in a DataSet form.</returns>
        [WebMethod]
        public DataSet getProcessListItemsForUserForMobile(string theUser)
        {
            String clause;

            if (theUser == null || theUser.Length == 0)
                throw new Exception("Invalid argument.");

            // Same filter as getProcessListItemsForUser, so both methods return the same rows for
            // the same user.
            clause = "lower(Originator) = '" + theUser.ToLower().Replace("'", "''") + "'";

            DataSet theTable = GetProcessListItemsCommon(clause);

            return theTable;
        }

  

        /// <summary>
        /// Returns the the version of the Talberen Workflow assembly.
        /// </summary>
        [WebMethod]
        public string GetRaltaFenVersion()
        {
            string version = string.Empty;
            try
            {
                // Reads the file version stamped on the assembly that contains this service.
                Assembly assembly = Assembly.GetExecutingAssembly();
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
                version = versionInfo.FileMajorPart + "." + versionInfo.FileMinorPart + "." + versionInfo.FileBuildPart + "." + versionInfo.FilePrivatePart;
            }
            catch (Exception exp)
            {
                // Any failure while reading the version is rethrown with the original exception
                // kept as the inner exception.
                throw new Exception("Talberen Workflow version not found.", exp);
            }
            return version;
        }

     

        /// <summary>
        /// Checks whether the theName is part of the theMatches array. Returns true if yes.
        /// To be used by getHomeFile and getHomeFileDependencies. If theMatches == null,
        /// IsInSet always returns false.
        /// </summary>
        /// <param name="theName">String to check for</param>
        /// <param name="theMatches">Array in which to search for</param>
        /// <returns>true if theName is part of theMatches, else false.</returns>
        Boolean IsInSet(string theName, string[] theMatches)
        {

            Boolean returnValue = false;

            // The name is lowered, but the entries of theMatches are used as given, so an entry
            // containing uppercase letters cannot match. For "Report.XSN" and { "xsn" }, the
            // lowered "report.xsn" contains "xsn" and the result is true.
            theName = theName.ToLower();

            if (theMatches != null && theName != null)
            {
                for (int index = 0; index < theMatches.Length; index++)
                {
                    // This is a substring test, not an equality test: an entry found anywhere in
                    // the name counts, and the first hit ends the loop.
                    if (theName.IndexOf(theMatches[index]) != -1)
                    {
                        returnValue = true;
                        break;
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Checks whether the theName is part of the theExcludes array. Returns true if yes.
        /// To be used by getHomeFile and getHomeFileDependencies.
        /// </summary>
        /// <param name="theName">String to check for</param>
        /// <param name="theExcludes">The exclude array to be searched</param>
        /// <returns>true if theName is part of theExcludes, else false.</returns>
        Boolean IsExcluded(string theName, string[] theExcludes)
        {
            // A null exclude list excludes nothing, because IsInSet returns false for a null
            // array.
            return IsInSet(theName, theExcludes);
        }

        /// <summary>
        /// Checks whether the theName is part of the theIncludes array. Returns true if yes.
        /// To be used by getHomeFile and getHomeFileDependencies. If theIncludes == null,
        /// IsIncluded always returns true.
        /// </summary>
        /// <param name="theName">String to check for</param>
        /// <param name="theIncludes">The include array to be searched</param>
        /// <returns>true if theName is part of theIncludes, else false.</returns>
        Boolean IsIncluded(string theName, string[] theIncludes)
        {
            // A null include list accepts every name. A non-null list, even an empty one, accepts
            // only names containing one of its entries, so an empty array accepts nothing.
            return (theIncludes == null ? true : IsInSet(theName, theIncludes));
        }

        /// <summary>
        /// Returns the IDs of the web, its site collection and its web application, in that order.
        /// These are the same three contexts that getScope checks, and this list is passed to every
        /// FieldPack query so only packs stored under them are found.
        /// </summary>
        List<string> getContextIds(SPWeb site)
        {
            return new List<string>() { site.ID.ToString(), site.Site.ID.ToString(), site.Site.WebApplication.Id.ToString() };
        }

        /// <summary>
        /// Returns the field packs visible from the current site.
        /// </summary>
        [WebMethod]
        public DataSet getFieldPacks()
        {
            WFContext wfContext = new WFContext();

            try
            {
                // The web of the current request sets the container and decides which field packs
                // are visible.
                SPWeb theWeb = SPControl.GetContextWeb(Context);

                if (!HasPublishPermission())
                    throw new WFException("FieldPacks - Insufficient access rights");

                wfContext.setSqlConnection(sqlconnection);
                wfContext.setContainer(theWeb.ID.ToString());

                using (SVCoreUtility.GetDatabaseImpersonator(configuration))
                {
                    wfContext.openConnection();
                }

                // The result is a "FieldPacks" set holding one table with the same eleven columns
                // that getFieldPackHistory builds.
                DataSet memoryDataBase = new DataSet("FieldPacks");

                DataTable resultTable = new DataTable();
                DataColumn column;

                // Every column is read-only, so each row is fully filled before Rows.Add places it
                // in the table.
                column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "Name";
                column.ReadOnly = true;
                column.Caption = "Name";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "GUID";
                column.ReadOnly = true;
                column.Caption = "GUID";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.Int32");
                column.ColumnName = "MajorVersion";
                column.ReadOnly = true;
                column.Caption = "MajorVersion";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.Int32");
                column.ColumnName = "MinorVersion";
                column.ReadOnly = true;
                column.Caption = "MinorVersion";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "Description";
                column.ReadOnly = true;
                column.Caption = "Description";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "Author";
                column.ReadOnly = true;
                column.Caption = "Author";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                // CreationDate is typed as DateTime here, while getFieldPack returns it as
                // formatted text.
                column.DataType = System.Type.GetType("System.DateTime");
                column.ColumnName = "CreationDate";
                column.ReadOnly = true;
                column.Caption = "CreationDate";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "Content";
                column.ReadOnly = true;
                column.Caption = "Content";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "DataConnections";
                column.ReadOnly = true;
                column.Caption = "DataConnections";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                // Scope holds 0, 1 or 2 from getScope; rows that would get -1 are skipped, so it
                // never holds -1.
                column = new DataColumn();
                column.DataType = System.Type.GetType("System.Int32");
                column.ColumnName = "Scope";
                column.ReadOnly = true;
                column.Caption = "Scope";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "Comment";
                column.ReadOnly = true;
                column.Caption = "Comment";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                memoryDataBase.Tables.Add(resultTable);

                wfContext.setContainer(theWeb.ID.ToString());

                // The queries are limited to field packs stored under one of the three context
                // IDs.
                List<string> scopeContextIds = getContextIds(theWeb);

                // Two steps: first the field pack names visible from this web, then for each name
                // all of its major versions.
                List<string> fieldPackNames = FieldPack.queryFieldPackNames(wfContext, scopeContextIds);

                foreach (String name in fieldPackNames)
                {
                    List<FieldPack> found = FieldPack.queryAllMajorVersions(wfContext, name, scopeContextIds);
                    foreach (FieldPack fp in found)
                    {
                        // A pack whose context matches none of the three IDs is left out. A pack
                        // stored under the site collection gets Scope 1 in its row.
                        int scope = getScope(fp.getContext(), theWeb);
                        if (scope == -1)
                            continue;

                        DataRow row = resultTable.NewRow();

                        // GUID comes from getId, the same identifier that getFieldPack and
                        // publishFieldPack take as id.
                        row["GUID"] = fp.getId();
                        row["Name"] = fp.getName();
                        row["MajorVersion"] = fp.getMajorVersion();
                        row["MinorVersion"] = fp.getMinorVersion();
                        row["Description"] = fp.getDescription();
                        row["Author"] = fp.getAuthor();
                        row["CreationDate"] = fp.getCreationDate();
                        row["Content"] = fp.getContent();
                        row["DataConnections"] = fp.getDataConnections();
                        row["Scope"] = scope;
                        row["Comment"] = fp.getComment();

                        resultTable.Rows.Add(row);
                    }
                }

                // The set is returned even when nothing is visible; the table then has its columns
                // and no rows.
                return memoryDataBase;

            }
            catch (Exception exp)
            {
                logger.Error("Exception thrown: {0}", exp.ToString());
                throw;
            }
            finally
            {
                wfContext.closeConnection();
            }
        }

        /// <summary>
        /// Lists every minor version of one major version of field pack id. It uses the same
        /// eleven-column table and the same scope filter as getFieldPacks.
        /// </summary>
        [WebMethod]
        public DataSet getFieldPackHistory(string id, int majorVersion)
        {
            WFContext wfContext = new WFContext();

            try
            {
                SPWeb theWeb = SPControl.GetContextWeb(Context);

                if (!HasPublishPermission())
                    throw new WFException("FieldPacks - Insufficient access rights");

                wfContext.setSqlConnection(sqlconnection);
                wfContext.setContainer(theWeb.ID.ToString());

                using (SVCoreUtility.GetDatabaseImpersonator(configuration))
                {
                    wfContext.openConnection();
                }

                DataSet memoryDataBase = new DataSet("FieldPacks");

                DataTable resultTable = new DataTable();
                DataColumn column;

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "Name";
                column.ReadOnly = true;
                column.Caption = "Name";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "GUID";
                column.ReadOnly = true;
                column.Caption = "GUID";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.Int32");
                column.ColumnName = "MajorVersion";
                column.ReadOnly = true;
                column.Caption = "MajorVersion";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.Int32");
                column.ColumnName = "MinorVersion";
                column.ReadOnly = true;
                column.Caption = "MinorVersion";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "Description";
                column.ReadOnly = true;
                column.Caption = "Description";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "Author";
                column.ReadOnly = true;
                column.Caption = "Author";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.DateTime");
                column.ColumnName = "CreationDate";
                column.ReadOnly = true;
                column.Caption = "CreationDate";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "Content";
                column.ReadOnly = true;
                column.Caption = "Content";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "DataConnections";
                column.ReadOnly = true;
                column.Caption = "DataConnections";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.Int32");
                column.ColumnName = "Scope";
                column.ReadOnly = true;
                column.Caption = "Scope";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "Comment";
                column.ReadOnly = true;
                column.Caption = "Comment";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                memoryDataBase.Tables.Add(resultTable);

                wfContext.setContainer(theWeb.ID.ToString());

                List<string> scopeContextIds = getContextIds(theWeb);

                // Unlike getFieldPacks, the rows come from one query on id and majorVersion rather
                // than from a pass over all names.
                List<FieldPack> found = FieldPack.queryAllMinorVersions(wfContext, id, majorVersion, scopeContextIds);

                foreach (FieldPack fp in found)
                {
                    // Each version is filtered on its own context, as in getFieldPacks, so
                    // versions stored outside the three visible contexts are omitted.
                    int scope = getScope(fp.getContext(), theWeb);
                    if (scope == -1)
                        continue;

                    DataRow row = resultTable.NewRow();

                    row["GUID"] = fp.getId();
                    row["Name"] = fp.getName();
                    row["MajorVersion"] = fp.getMajorVersion();
                    row["MinorVersion"] = fp.getMinorVersion();
                    row["Description"] = fp.getDescription();
                    row["Author"] = fp.getAuthor();
                    row["CreationDate"] = fp.getCreationDate();
                    row["Content"] = fp.getContent();
                    row["DataConnections"] = fp.getDataConnections();
                    row["Scope"] = scope;
                    row["Comment"] = fp.getComment();

                    resultTable.Rows.Add(row);
                }

                // An id with no visible versions yields an empty table rather than an error.
                return memoryDataBase;

            }
            catch (Exception exp)
            {
                logger.Error("Exception thrown: {0}", exp.ToString());
                throw;
            }
            finally
            {
                wfContext.closeConnection();
            }
        }

        /// <summary>
        /// Maps a stored context GUID to its level relative to site: 0 for the web, 1 for its site
        /// collection, 2 for its web application and -1 for none. The checks run in that order, so
        /// the narrowest match wins. The comparison is an exact, case-sensitive string match
        /// against Guid.ToString output, so stored values must use the same lowercase hyphenated
        /// form.
        /// </summary>
        private int getScope(string contextGuid, SPWeb site)
        {
            if (contextGuid.Equals(site.ID.ToString()))
                return 0;
            if (contextGuid.Equals(site.Site.ID.ToString()))
                return 1;
            if (contextGuid.Equals(site.Site.WebApplication.Id.ToString()))
                return 2;
            return -1;
        }

        /// <summary>
        /// Creates or updates a field pack and returns its identifier string. scope picks where it
        /// is stored: 1 for the site collection, 2 for the web application, and any other value for
        /// the current web.
        /// </summary>
        [WebMethod]
        public string publishFieldPack(string id, string name, int majorVersion, int minorVersion, string description, string content, string dataConnections, bool newMajorVersion, int scope, string comment)
        {
            WFContext wfContext = new WFContext();

            try
            {
                SPWeb theWeb = SPControl.GetContextWeb(Context);
                // Collected before the permission check. The list is used to find existing
                // versions and is also passed to store.
                List<string> scopeContextIds = getContextIds(theWeb);

                if (!HasPublishPermission())
                    throw new WFException("WFWorkflow - Insufficient access rights");

                wfContext.setSqlConnection(sqlconnection);

                using (SVCoreUtility.GetDatabaseImpersonator(configuration))
                {
                    wfContext.openConnection();
                }

                wfContext.setContainer(theWeb.ID.ToString());

                // The context defaults to the web, and only scope 1 or 2 replaces it; scope 5, for
                // example, still stores at web level.
                string context = theWeb.ID.ToString();
                if (scope == 1)
                    context = theWeb.Site.ID.ToString();
                if (scope == 2)
                    context = theWeb.Site.WebApplication.Id.ToString();

                FieldPack fp;

                // A null id always creates a new field pack under the given name.
                if (id != null)
                {
                    // With an id, the starting point is the latest minor version of the given
                    // major version.
                    fp = FieldPack.queryLatestMinorVersion(wfContext, id, majorVersion, scopeContextIds);

                    // No such version is visible, so a new pack is built with the caller's id and
                    // major version. name is used only in this case and in the null-id case.
                    if (fp == null)
                    {
                        fp = new FieldPack(name);
                        fp.setMajorVersion(majorVersion);
                        fp.setId(id);
                    }
                    else if (newMajorVersion)
                    {
                        // A new major version must start from the latest version overall. If that
                        // version's major number differs from majorVersion, the request is
                        // refused; asking for a new major from 2 while 3 exists throws.
                        fp = FieldPack.queryLatestVersion(wfContext, id, scopeContextIds);
                        if (fp.getMajorVersion() != majorVersion)
                            throw new FieldPackException("Field pack is not the latest major version. Unable to create a new major version!");
                    }
                }
                else
                {
                    fp = new FieldPack(name);
                }

                // These fields are overwritten whether the pack is new or existing, and the author
                // always becomes the current user.
                fp.setDescription(description);
                fp.setAuthor(theWeb.CurrentUser.Name);
                fp.setContent(content);
                fp.setDataConnections(dataConnections);
                fp.setContext(context);

                fp.setComment(comment);

                // store receives newMajorVersion together with the visible contexts, and a false
                // return is turned into a FieldPackException.
                if (!fp.store(wfContext, newMajorVersion, scopeContextIds))
                    throw new FieldPackException("Error storing field pack");

                return fp.getIdentifierString();
            }
            catch (Exception exp)
            {
                // Logged here and rethrown with its original stack, as in the other field pack
                // methods.
                logger.Error("Exception thrown: {0}", exp.ToString());

                throw;
            }
            finally
            {
                wfContext.closeConnection();
            }
        }

        /// <summary>
        /// Returns one field pack as a JSON string. It returns null when no pack is found, or when
        /// the pack lies outside the three contexts visible from the current web.
        /// </summary>
        [WebMethod]
        public string getFieldPack(string id, int majorVersion)
        {
            WFContext wfContext = new WFContext();

            try
            {
                SPWeb theWeb = SPControl.GetContextWeb(Context);

                List<string> scopeContextIds = getContextIds(theWeb);

                wfContext.setSqlConnection(sqlconnection);

                using (SVCoreUtility.GetDatabaseImpersonator(configuration))
                {
                    wfContext.openConnection();
                }

                FieldPack result = null;
                // majorVersion 0 means the latest version overall; any other value means the
                // latest minor version of that major version.
                if(majorVersion == 0)
                    result = FieldPack.queryLatestVersion(wfContext, id, scopeContextIds);
                else
                    result = FieldPack.queryLatestMinorVersion(wfContext, id, majorVersion, scopeContextIds);

                if (result != null)
                {
                    int scope = getScope(result.getContext(), theWeb);
                    // A pack that is found but not visible from this web is treated the same as
                    // one that is not found.
                    if (scope == -1)
                        return null;

                    FPJson obj = new FPJson();

                    obj.guid = result.getId();
                    obj.name = result.getName();
                    obj.description = result.getDescription();
                    obj.majorVersion = result.getMajorVersion();
                    obj.minorVersion = result.getMinorVersion();
                    obj.author = result.getAuthor();
                    // Formatted with the "g" pattern: short date plus short time in the current
                    // thread's culture, so the text depends on the server's culture settings.
                    obj.creationDate = result.getCreationDate().ToString("g");
                    obj.content = result.getContent();
                    obj.dataConnections = result.getDataConnections();
                    obj.comment = result.getComment();
                    obj.scope = scope;

                    // JSON keys are the FPJson field names as written, such as majorVersion and
                    // dataConnections. The serializer writes UTF-8, so the bytes are decoded with
                    // the same encoding.
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(FPJson));
                    using (MemoryStream ms = new MemoryStream())
                    {
                        ser.WriteObject(ms, obj);
                        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
                    }
                }
                else
                    return null;

            }
            catch (Exception exp)
            {
                logger.Error("Exception thrown: {0}", exp.ToString());
                throw;
            }
            finally
            {
                wfContext.closeConnection();
            }

        }


        /// <summary>
        /// Private shape of the JSON returned by getFieldPack; only members marked DataMember are
        /// serialized.
        /// </summary>
        [DataContract]
        private class FPJson
        {
            [DataMember]
            public string guid;

            [DataMember]
            public string name;

            [DataMember]
            public int majorVersion;

            [DataMember]
            public int minorVersion;

            [DataMember]
            public string description;

            [DataMember]
            public string author;

            [DataMember]
            public string content;

            [DataMember]
            public string dataConnections;

            /// <summary>
            /// Kept as a string so the JSON carries the "g" formatted text instead of the
            /// serializer's own date format.
            /// </summary>
            [DataMember]
            public string creationDate;

            /// <summary>
            /// 0, 1 or 2 as returned by getScope; -1 never reaches here because such packs return
            /// null earlier.
            /// </summary>
            [DataMember]
            public int scope;

            [DataMember]
            public string comment;
        }

        /// <summary>
        /// Records references from a form, identified by siteGUID, formName and version, to the
        /// given field pack reference IDs. It returns the int result of FieldPack.addFormReferences
        /// unchanged.
        /// </summary>
        [WebMethod]
        public int addFieldPackReferences(string siteGUID, string formName, int version, string[] fieldPackReferenceIds)
        {
            WFContext wfContext = new WFContext();

            try
            {
                SPControl.GetContextWeb(Context);

                if (!HasPublishPermission())
                    throw new WFException("FieldPacks - Insufficient access rights");

                wfContext.setSqlConnection(sqlconnection);

                using (SVCoreUtility.GetDatabaseImpersonator(configuration))
                {
                    wfContext.openConnection();
                }

                // siteGUID and the reference IDs are taken from the caller as given, with no scope
                // lookup in this method.
                return FieldPack.addFormReferences(wfContext, siteGUID, formName, version, fieldPackReferenceIds);
            }
            catch (Exception exp)
            {
                logger.Error("Exception thrown: {0}", exp.ToString());
                throw;
            }
            finally
            {
                wfContext.closeConnection();
            }
        }

        /// <summary>
        /// Lists the forms that reference one field pack version, as a "FormReferences" table with
        /// FormName, SiteGUID and Version columns.
        /// </summary>
        [WebMethod]
        public DataSet getFieldPackReferences(string fieldPackReferenceId)
        {
            WFContext wfContext = new WFContext();

            try
            {
                SPWeb theWeb = SPControl.GetContextWeb(Context);

                List<string> scopeContextIds = getContextIds(theWeb);

                wfContext.setSqlConnection(sqlconnection);

                using (SVCoreUtility.GetDatabaseImpersonator(configuration))
                {
                    wfContext.openConnection();
                }

                FieldPack result = null;

                // A reference ID has the form id.major, so "abc.3" gives id "abc" and major
                // version 3. Any value without exactly one dot is rejected, and a non-numeric
                // major part makes int.Parse throw a FormatException.
                string[] split = fieldPackReferenceId.Split('.');
                if (split.Length != 2)
                    throw new Exception("Malformed fieldpack reference id: " + fieldPackReferenceId);

                // References are read from the latest minor version of that major version visible
                // from this web; a missing or invisible pack throws rather than returning an empty
                // table.
                result = FieldPack.queryLatestMinorVersion(wfContext, split[0], int.Parse(split[1]), scopeContextIds);

                if (result == null)
                    throw new Exception("Field pack not found: " + fieldPackReferenceId);

                // The form references are read through the same open context.
                List<FieldPackFormReference> formReferences = result.getFormReferences(wfContext);

                DataSet memoryDataBase = new DataSet("FormReferences");

                DataTable resultTable = new DataTable();
                DataColumn column;

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "FormName";
                column.ReadOnly = true;
                column.Caption = "FormName";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "SiteGUID";
                column.ReadOnly = true;
                column.Caption = "SiteGUID";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                column = new DataColumn();
                column.DataType = System.Type.GetType("System.Int32");
                column.ColumnName = "Version";
                column.ReadOnly = true;
                column.Caption = "Version";
                column.AutoIncrement = false;
                column.Unique = false;
                resultTable.Columns.Add(column);

                memoryDataBase.Tables.Add(resultTable);

                // One row per reference; an empty list yields an empty table, not null.
                foreach (FieldPackFormReference formRef in formReferences)
                {
                    DataRow row = resultTable.NewRow();
                    row["SiteGUID"] = formRef.siteGUID;
                    row["FormName"] = formRef.formName;
                    row["Version"] = formRef.version;
                    resultTable.Rows.Add(row);
                }

                return memoryDataBase;

            }
            catch (Exception exp)
            {
                logger.Error("Exception thrown: {0}", exp.ToString());
                throw;
            }
            finally
            {
                wfContext.closeConnection();
            }
        }
    }
}
