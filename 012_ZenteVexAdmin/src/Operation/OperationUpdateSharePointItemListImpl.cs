using System;
using System.Xml;
using System.Data;
using System.Data.OleDb;
using System.Resources;
using System.Collections;
using System.Reflection;
using Microsoft.SharePoint;
using ZenteVex.Core;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// UpdateSharePointItemList class
    /// </summary>
    public class OperationUpdateSharePointItemListImpl : OperationUpdateStatusCommon, IOperation
    {
        //Static Fields
        private static ResourceManager rm = new ResourceManager("SVAdmin.SVAdm", Assembly.GetExecutingAssembly());

        //Private Fields
        private SVConfigurationContext configurationContext = null;
        private string url;
        private string config;

        /// <summary>
        /// The connection and transaction are opened in ProcessSites and shared by every site
        /// visited, so one commit or rollback covers the whole run including subsites.
        /// </summary>
        OleDbConnection connection;
        OleDbTransaction transaction;

        /// <summary>
        /// These two arrays run in parallel: entry i of the SharePoint names maps to entry i of the
        /// database columns. Both stay null when the config has no FieldMap nodes.
        /// </summary>
        private string[] sharePointFieldNames;
        private string[] databaseFieldNames;

        /// <summary>
        /// Holds boxed ints of list base template ids. Null means every list is processed; a
        /// non-empty inclusion string builds the list.
        /// </summary>
        private ArrayList inclusions;

        private bool recurse = false;

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="theConfigurationContext">The configuration context where this operation is to be performed; may be null.</param>
        /// <param name="theUrl">The SharePoint site to operate on.</param>
        /// <param name="theConfig">The full path to the XML configuration file describing parameters</param>
        /// <param name="theInclusions">Comma-separated list of list template identifiers to include; may be null.</param>
        /// <param name="theRecurse">Whether to recurse into subsites of specified site.</param>
        public OperationUpdateSharePointItemListImpl(SVConfigurationContext theConfigurationContext, string theUrl, string theConfig, string theInclusions, bool theRecurse) : base(false)
        {
            configurationContext = theConfigurationContext;
            url = theUrl;
            config = theConfig;
            recurse = theRecurse;

            // An empty or null inclusion string leaves the filter off. A non-numeric entry throws
            // FormatException here, so the operation is never built.
            if (theInclusions != null && theInclusions.Length > 0)
            {
                inclusions = new ArrayList();
                foreach (string inclusion in theInclusions.Split(','))
                {
                    // Values are stored as int so that Contains can match the int cast of
                    // list.BaseTemplate. For example, "101, 109" gives 101 and 109.
                    inclusions.Add(Convert.ToInt32(inclusion.Trim()));
                }
            }

        }//Constructor

        /// <summary>
        /// Process all the lists in a site.
        /// </summary>
        /// <param name="theContext">The SharePoint context.</param>
        /// <param name="theWeb">The SharePoint web.</param>
        private void ProcessSite(WFContext theContext, SPWeb theWeb)
        {

            // Without a config there is no connection, so nothing is written for this site.
            if (config != null)
            {
                // The insert binds its ten placeholders by position, so the parameters added below
                // must follow the column order exactly: the four identity values first, then path,
                // folder, base name, status, process count and title.
                string NEWITEMSQL = 
"\r\n" +
"insert into SharePointItem\r\n" +
"(\r\n" +
"[SVReferenceId],\r\n" +
"[SVSite],\r\n" +
"[SVSharePointListName],\r\n" +
"[SVSharePointListType],\r\n" +
"[SVFilePath],\r\n" +
"[SVFolder],\r\n" +
"[SVFileBaseName],\r\n" +
"[SVItemStatus],\r\n" +
"[SVProcessCount],\r\n" +
"[Title]\r\n" +
")\r\n" +
"values\r\n" +
"(\r\n" +
"?,\r\n" +
"?,\r\n" +
"?,\r\n" +
"?,\r\n" +
"?,\r\n" +
"?,\r\n" +
"?,\r\n" +
"?,\r\n" +
"?,\r\n" +
"?\r\n" +
")\r\n";

                // The update takes the six shared values first and the reference id last, which is
                // why the id is added after the title when a row already exists.
                string UPDATEITEMSQL = 
"\r\n" +
"update SharePointItem set\r\n" +
"[SVFilePath] = ?,\r\n" +
"[SVFolder] = ?,\r\n" +
"[SVFileBaseName] = ?,\r\n" +
"[SVItemStatus] = ?,\r\n" +
"[SVProcessCount] = ?,\r\n" +
"[Title] = ?\r\n" +
"where [SVReferenceId] = ?\r\n";

    


                // One command object is reused for every statement. Its parameters are cleared
                // before each new statement because OleDb binds them by position, not by name.
                using (OleDbCommand command = connection.CreateCommand())
                {
                    command.Transaction = transaction;


                    foreach (SPList list in theWeb.Lists)
                    {
                        int theBaseTemplate = (int)list.BaseTemplate;
                        string theTitle = list.Title;

                        if (inclusions == null || inclusions.Contains(theBaseTemplate))
                        {
                            Console.WriteLine("Processing list '" + list.Title + "' on site '" + theWeb.Url + "' with " + list.Items.Count + " items.");

                            foreach (SPListItem item in list.Items)
                            {
                                string theReferenceId = SVUtility.GetReferenceId(item);

                                // The existence check decides between update and insert. The
                                // delete-status reset done earlier is overwritten here for every
                                // item still present in a list.
                                command.Parameters.Clear();
                                command.CommandText = "select count(*) from SharePointItem where SVReferenceId = ?";
                                command.Parameters.Add("@SVReferenceId", theReferenceId);
                                // ExecuteScalar returns the count boxed. The direct int cast
                                // assumes the provider returns Int32 for count(*).
                                int count = (int)command.ExecuteScalar();

                                // Clearing after the count query matters because its reference-id
                                // parameter would otherwise become the first positional value of
                                // the next statement.
                                command.Parameters.Clear();
                                if (count > 0)
                                {
                                    command.CommandText = UPDATEITEMSQL;
                                }
                                else
                                {
                                    command.CommandText = NEWITEMSQL;
                                    command.Parameters.Add("@SVReferenceId", theReferenceId);
                                    command.Parameters.Add("@SVSite", theWeb.ServerRelativeUrl);
                                    command.Parameters.Add("@SVSharePointListName", theTitle);
                                    command.Parameters.Add("@SVSharePointListType", theBaseTemplate);
                                }

                                string theFilePath = GetFilePath(item);
                                command.Parameters.Add("@SVFilePath", theFilePath);
                                // An empty path stores nulls for folder and base name. A path with
                                // no slash stores an empty folder and the whole path as the name,
                                // e.g. "a/b/c.doc" gives folder "a/b" and name "c.doc".
                                if (theFilePath.Length > 0)
                                {
                                    int index = theFilePath.LastIndexOf("/");
                                    if (index != -1)
                                    {
                                        command.Parameters.Add("@SVFolder", theFilePath.Substring(0, index));
                                        command.Parameters.Add("@SVFileBaseName", theFilePath.Substring(index + 1));
                                    }
                                    else
                                    {
                                        command.Parameters.Add("@SVFolder", "");
                                        command.Parameters.Add("@SVFileBaseName", theFilePath);
                                    }
                                }
                                else
                                {
                                    command.Parameters.Add("@SVFolder", DBNull.Value);
                                    command.Parameters.Add("@SVFileBaseName", DBNull.Value);
                                }
                                command.Parameters.Add("@SVItemStatus", rm.GetString("svadm.OperationUpdateProcessStatusListImpl.ItemExists"));
                                // Single quotes are doubled so the reference id can be embedded in
                                // the query string, and a null id becomes an empty string.
                                int count1 = WFProcessHelper.QueryCountAllSites(theContext, "ReferenceId = '" + (theReferenceId ?? string.Empty).Replace("'", "''") + "'");
                                command.Parameters.Add("@SVProcessCount", count1);
                                command.Parameters.Add("@Title", GetTitle(item));
                                // For an update the reference id fills the trailing where-clause
                                // placeholder, so it has to be the last parameter added.
                                if (count > 0)
                                {
                                    command.Parameters.Add("@SVReferenceId", theReferenceId);
                                }
                                command.ExecuteNonQuery();

                                // Each mapped field is written by its own update. A failure on one
                                // field, such as a missing SharePoint field or a bad column name,
                                // is swallowed so that the other fields and items go on.
                                if (sharePointFieldNames != null)
                                {
                                    for (int i = 0; i < sharePointFieldNames.Length; i++)
                                    {
                                        string sharePointFieldName = sharePointFieldNames[i];
                                        string databaseFieldName = databaseFieldNames[i];

                                        try
                                        {
                                            object spValue = item[sharePointFieldName];
                                            // The column name comes straight from the config file
                                            // and cannot be bound as a parameter, so it is
                                            // concatenated into the statement.
                                            string commandText = "update SharePointItem set " + databaseFieldName + " = ? where SVReferenceId = ?";
                                            command.Parameters.Clear();
                                            command.CommandText = commandText;
                                            command.Parameters.Add("@SPValue", spValue);
                                            command.Parameters.Add("@SVReferenceId", theReferenceId);
                                            command.ExecuteNonQuery();
                                        }
                                        catch (Exception)
                                        {
                                            // just disregard for now
                                        }
                                    }//for
                                }//if
                            }//foreach
                        }//if list included
                    }//for
                }//using
            }//if config...

        }//ProcessSite

        /// <summary>
        /// Depth-first walk: the given web is processed before its subwebs, and subwebs are visited
        /// only when recurse is set.
        /// </summary>
        private void InternalProcessSites(WFContext theContext, SPWeb theWeb)
        {
            ProcessSite(theContext, theWeb);
            if (this.recurse)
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
        /// Process all the lists on a site including any
        /// sub-sites.
        /// </summary>
        /// <param name="theContext">The SharePoint context.</param>
        /// <param name="theWeb">The SharePoint web.</param>
        private void ProcessSites(WFContext theContext, SPWeb theWeb)
        {

            // All database work happens inside this try. Any exception rolls back the whole
            // transaction, which covers the status reset and every item, and the error is only
            // written to the console.
            try
            {
                if (config != null)
                {
                    //Load config file
                    XmlDocument theDocument = new XmlDocument();
                    theDocument.Load(config);

                    // The config must have /Export/ConnectionString; if it is absent the null node
                    // throws, and the error is caught below.
                    XmlNode theConnectionString = theDocument.SelectSingleNode("/Export/ConnectionString");
                    string connectionString = theConnectionString.InnerText;

                    XmlNodeList theFieldMaps = theDocument.SelectNodes("/Export/FieldMaps/FieldMap");
                    if (theFieldMaps != null && theFieldMaps.Count > 0)
                    {
                        ArrayList theSharePointFieldNames = new ArrayList();
                        ArrayList theDatabaseFieldNames = new ArrayList();
                        foreach (XmlNode theFieldMap in theFieldMaps)
                        {
                            //Fetch names
                            string theSharePointFieldName = theFieldMap.Attributes["SharePointFieldName"].Value;
                            string theDatabaseFieldName = theFieldMap.Attributes["DatabaseFieldName"].Value;
                            theSharePointFieldNames.Add(theSharePointFieldName);
                            theDatabaseFieldNames.Add(theDatabaseFieldName);
                        }//foreach
                        sharePointFieldNames = (string[])theSharePointFieldNames.ToArray(typeof(string));
                        databaseFieldNames = (string[])theDatabaseFieldNames.ToArray(typeof(string));
                    }

                    //Open Connection
                    connection = new OleDbConnection (connectionString);
                    connection.Open();

                    //Start Transaction
                    transaction = connection.BeginTransaction();
                }

                // The connection is used here even when config is null. In that case connection is
                // still null, so this throws and the catch block handles it.
                using (OleDbCommand command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    //Reset Items
                    command.CommandText = "update SharePointItem set SVItemStatus = '" + rm.GetString("svadm.OperationUpdateProcessStatusListImpl.ItemDeleted") + "'";
                    command.ExecuteNonQuery();
                }
                InternalProcessSites(theContext, theWeb);

                //Commit Transaction
                if (transaction != null)
                {
                    transaction.Commit();
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("Exception thrown: " + exception.ToString());
                if (transaction != null)
                {
                    transaction.Rollback();
                }
            }
            finally
            {
                // The connection is closed only when it was created, which needs a config that
                // loaded and gave a connection string.
                if (connection != null)
                {
                    connection.Close();
                }
            }

        }//ProcessSites

        #region IMPLEMENTATION OF IOperation

        /// <summary>
        /// For the specified site and descendents
        /// write to a database status related to child items:
        /// <list type="*">
        /// <item>Document Library Name</item>
        /// <item>Document Library Type</item>
        /// <item>Reference Id</item>
        /// <item>Path</item>
        /// <item>Folder</item>
        /// <item>File</item>
        /// <item>Title</item>
        /// <item>See Note 1</item>
        /// <item>Process Count</item>
        /// </list>
        ///
        /// Note 1:
        ///  A status of exists indicates the item has not yet been processed.
        ///  A status of pending indicates the item was processed though not
        ///  fully completed and could lead to re-processing.
        ///  A status of published indicates the item was processed and
        ///  completed and does not require further action.
        ///  A status of accepted indictes the process has received a valid
        ///  response which can be a rejection or an acceptance status.
        ///  A status of rejected indicates the process received a rejection
        ///  response.
        /// </summary>
        public void Execute()
        {

            // The context wrapper and the site/web pair are disposed when the work ends, whether
            // it succeeds or throws.
            using (ContextWrapper wrapper = SVUtility.GetContextWrapper())
            {
                WFContext theContext = wrapper.GetContext();

                using(SiteWebPair pairWeb = SVCoreUtility.GetSiteWebPair(url))
                {
                    SPSite theSite = pairWeb.Site;
                    SPWeb theWeb = pairWeb.Web;
                    ProcessSites(theContext, theWeb);
                }//using
            }//using

        }//Execute

        #endregion
    }//OperationUpdateSharePointItemListImpl class
}//Operation namespace
