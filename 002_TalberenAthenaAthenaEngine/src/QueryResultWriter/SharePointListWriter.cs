/*
 * Writes query result rows into an existing SharePoint list through the SharePoint client object
 * model, with ResultFileName holding the site URL and ResultDestination holding the list title.
 * WriteReport runs once per chunk. On the first chunk it resolves field indexes, maps every mapped
 * column to a list field internal name in mfieldDictionary, and optionally empties the list. On
 * every chunk it builds a DataTable of formatted strings from either the web-service or the
 * standard result layout and uploads it in batches. Each server step opens its own ClientContext
 * and stores it in the clientContext field, so helpers that read that field only work when called
 * inside such a using block. Per-run state such as the field map, permission flag and view URL
 * lasts across chunks and is reset by PerformFinishingTasks.
 */
#region Namespace References
using System;
using System.Linq;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows.Forms;
using System.ComponentModel;
using Talberen.Athena.AthenaEngine.Extractor;
using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Athena.AthenaEngine.AppOptions;

using Talberen.Athena.AthenaEngine.ShuttleQuery;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using Microsoft.SharePoint.Client;
using System.Net;
using System.Text.RegularExpressions;
#endregion

namespace Talberen.Athena.AthenaEngine.QueryResultWriter
{
    public class SharePointListWriter : ResultWriter
    {
        #region Member Variables
        /// <summary>
        /// Character budget per upload batch: DumpDataToSPList sends queued items once the summed
        /// length of their cell strings reaches this value, and BufferUploadLimit exposes it.
        /// </summary>
        int mintCHUNKFACTOR = 15000;
        /// <summary>
        /// Only ClearResultDestination uses this, as the count of items still to delete; its
        /// finally block and PerformFinishingTasks both set it back to 0.
        /// </summary>
        int mintListItemCount;
        /// <summary>
        /// Filled by ResultWriter.GetRowFieldIndex on the first chunk only and reused by later
        /// chunks; entry i is the result index that mapper row i reads from.
        /// </summary>
        int[] marrintTableOrFieldIndex;
        bool mblnCreateList;
        /// <summary>
        /// Keyed by list field internal name, with the mapped column's expression as the value;
        /// built by ValidateMappedColExistence on the first chunk and searched by value in
        /// DumpDataToSPList to find where each result column goes.
        /// </summary>
        Dictionary<string, string> mfieldDictionary;
        /// <summary>
        /// Rebuilt on every WriteReport call with one format per mapper row in mapper order; both
        /// GetResultData methods index it in that same order.
        /// </summary>
        ResultDataFormat[] marrColumnFormats;
        /// <summary>
        /// Reassigned by every method that opens a connection; once its using block ends it refers
        /// to a disposed context, so helpers that read it must run inside such a block.
        /// </summary>
        ClientContext clientContext;
        /// <summary>
        /// True once CheckSPListPermission has passed in the current run; WriteReport reads it and
        /// PerformFinishingTasks resets it.
        /// </summary>
        bool blnPermissionChecked;
        private static readonly log4net.ILog log =log4net.LogManager.GetLogger(typeof(SharePointListWriter));
        #endregion //Member Variables

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the SharePointListWriter class
        /// </summary>
        public SharePointListWriter()
        {
        }

        #endregion //Constructors

        #region Properties
        public bool CreateList
        {
            get
            {
                return this.mblnCreateList;
            }
            set
            {
                // Only a real change marks the query as modified, so assigning the current value
                // again leaves the flag untouched.
                if (value != this.mblnCreateList)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                this.mblnCreateList = value;
            }
        }
        public bool PermissionChecked
        {
            get { return blnPermissionChecked; }
            set { blnPermissionChecked = value; }
        }

        public bool UseWinAuthentication { get; set; }

        /// <summary>
        /// These three values are used only when UseWinAuthentication is false, to build the
        /// NetworkCredential for every connection this writer opens.
        /// </summary>
        public string UserName { get; set; }
        public string Password { get; set; }
        public string DomainName { get; set; }

        /// <summary>
        /// This will have the total character count that SharePoint List can  handle at a time
        /// </summary>
        public int BufferUploadLimit
        {
            get { return mintCHUNKFACTOR; }
            set
            {
                // A value of zero or less falls back to 15000, so the batch threshold used in
                // DumpDataToSPList is always positive.
                if (value > 0)
                {
                    mintCHUNKFACTOR = value;
                }
                else
                {
                    mintCHUNKFACTOR = 15000;
                }
            }
        }
        /// <summary>
        /// This will have the SharePoint view URL of list
        /// </summary>
        public string ListViewURL { get; set; }
        #endregion //Properties

        #region Public Methods
        /// <summary>
        /// Returns true when the mapping exceeds either limit: more than 250 mapper rows, or more
        /// than 190 fields whose FieldSize is above 255. Both tests run and either alone sets the
        /// result, so 200 mapped rows with 191 fields of size 300 gives true from the second test
        /// only.
        /// </summary>
        public static bool MaxFieldLimitReached(System.Data.DataTable pdtMapperData,FieldBindingList pFieldList)
        {
            bool isfieldLimitReached=false;
            if(pdtMapperData.Rows.Count>250)
            {
                isfieldLimitReached=true;
            }
                //Check for multiline caharacter fields
            var multilinefieldcount=from x in pFieldList where x.FieldSize >255 select x ;
                if(multilinefieldcount.Count()>190)
                 {
                       isfieldLimitReached=true;
                 }           
            return isfieldLimitReached;
        }
        /// <summary>
        /// This method will write query reslut data to SharepointSiteList
        /// </summary>
        /// <param name="pobjQueryResultDetail">result from SAP</param>
        /// <param name="pdtbMapperData">column mapper data</param>
        /// <param name="pobjAdvanceRunInfo">Advance run info</param>
        /// <returns></returns>
        public override bool WriteReport(QueryResultDetail pobjQueryResultDetail, System.Data.DataTable pdtbMapperData, AdvanceRunInfo pobjAdvanceRunInfo)
        {

            string strHeader = string.Empty;
            DataTable objDataTable;
            DataColumn saveDataColumn = null;
            try
            {
                // Invariant culture keeps sorting and filtering of this table independent of the
                // machine's regional settings.
                objDataTable = new DataTable("ResultData");
                objDataTable.Locale = System.Globalization.CultureInfo.InvariantCulture;
                // Setup runs only on the first chunk: field indexes, the column-to-field map and
                // the optional clear are kept in member fields for later chunks, so clearing never
                // removes rows uploaded by an earlier chunk of the same run.
                if (this.ChunkWritingSpecs.CurrentChunkIndex == 0)
                {
                    ResultWriter.GetRowFieldIndex(pdtbMapperData, pobjQueryResultDetail, out marrintTableOrFieldIndex);
                    this.ValidateMappedColExistence(pdtbMapperData);
                    if (pobjAdvanceRunInfo.IsClearResultSource == true)
                    {
                        // Delete permission is checked before clearing so a user without it gets
                        // the specific permission-denied message instead of a failure partway
                        // through deleting.
                        this.CheckSPListPermission(PermissionKind.DeleteListItems);
                        this.ClearResultDestination(pdtbMapperData);
                    }
                }
                int intCounter = 0;
                // Formats come from each mapper row's source type column and the column layout
                // follows mapper order; result columns are named by expression, the value
                // DumpDataToSPList later looks up in mfieldDictionary.
                marrColumnFormats = new ResultDataFormat[pdtbMapperData.Rows.Count];
                foreach (DataRow objDataRow in pdtbMapperData.Rows)
                {
                    //Setting column format
                    marrColumnFormats[intCounter++] = DataFormatting.GetResultDataFormat_SapType_Sorting(objDataRow[MapperDataFields.FieldSapType.ToString()].ToString());

                    strHeader = objDataRow[MapperDataFields.Expression.ToString()].ToString();

                    // With sorting on, number and double columns get typed so they can be ordered
                    // by value; dates and times stay strings, and a DateTime helper column is
                    // added below when the sort column is one of them.
                    if (this.DoSorting == true)
                    {
                        switch (marrColumnFormats[intCounter - 1])
                        {
                            case ResultDataFormat.None:
                            case ResultDataFormat.Date:
                            case ResultDataFormat.Time:
                                saveDataColumn = new DataColumn(strHeader, typeof(System.String));
                                break;
                            case ResultDataFormat.Number:
                                saveDataColumn = new DataColumn(strHeader, typeof(System.Decimal));
                                break;
                            case ResultDataFormat.Double:
                            saveDataColumn = new DataColumn(strHeader, typeof(System.Double));
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        saveDataColumn = new DataColumn(strHeader, typeof(System.String));
                    }
                    // The caption drops dots, so an expression such as MARA.MATNR shows as
                    // MARAMATNR while the column name keeps the dot.
                    saveDataColumn.Caption = strHeader.Replace(".", string.Empty);
                    objDataTable.Columns.Add(saveDataColumn);
                }

                // When the sort column is a date or time, a DateTime column named after its
                // expression plus _TEMP is appended after all mapped columns; the GetResultData
                // methods fill it through index pdtbMapperData.Rows.Count, which is exactly this
                // position.
                if (this.DoSorting == true)
                {
                    DataRow[] dataRows = pdtbMapperData.Select(MapperDataFields.Sorting.ToString() + " = 'true'");
                    if (dataRows.Length > 0)
                    {
                        if (this.ReturnFormatType(dataRows) == ResultDataFormat.Date ||
                            this.ReturnFormatType(dataRows) == ResultDataFormat.Time)
                        {
                            objDataTable.Columns.Add(dataRows[0][MapperDataFields.Expression.ToString()].ToString() + "_TEMP",
                                typeof(DateTime));
                        }
                    }
                }

                //Obtaining the resut data
                if (!pobjQueryResultDetail.IsWithFM)
                {
                    // Both readers fill objDataTable row by row with formatted strings; Expression
                    // is passed, so columns are found by expression and the 50-row pause in each
                    // reader is not taken.
                    this.GetResultDataForNonWFM(pobjQueryResultDetail, pdtbMapperData, ref objDataTable, FieldUniqueProperty.Expression);
                }
                else
                {
                    this.GetResultDataForWFM(pobjQueryResultDetail, pdtbMapperData, ref objDataTable, FieldUniqueProperty.Expression);
                }
                // Only the local reference is cleared; the caller's object is not touched.
                pobjQueryResultDetail = null;
                objDataTable = this.ApplySorting(pdtbMapperData, objDataTable, false);
                // The AddListItems check is skipped when an earlier call in this run, such as
                // ValidateResultWriter or the first chunk's delete check, already succeeded.
                if (blnPermissionChecked == false)
                {
                    this.CheckSPListPermission(PermissionKind.AddListItems);
                }

                // Each call uploads only this chunk's rows, adding them after whatever earlier
                // chunks left in the list.
                this.DumpDataToSPList(objDataTable);
                objDataTable.Rows.Clear();
                return true;
            }
            catch (UriFormatException uriException)
            {
                log.Error("Error in URL format", uriException);
                throw new ResultWriterException(AthenaEngineResource.IDM_Error + "\n\n" + uriException.Message);
            }
            catch (Exception ex)
            {
                log.Error("Error in writing xml file : ", ex);
                throw new ResultWriterException(AthenaEngineResource.IDM_Error + "\n\n" + ex.Message);
            }            
        }

        /// <summary>
        /// This method will return mapper data from adapter to save in mapper file
        /// </summary>
        /// <returns>mapper database</returns>
        public override DataTable GetWriterData()
        {
            log.Debug("Getting writer datatable for QUERY file result writer");
            // The single row stores the site URL from ResultFileName and the list title from
            // ResultDestination; PopulateWriterProperty reads the same two columns back.
            DataTable dtWriterData = new DataTable(ShuttleQueryTableName.ResultWriterData.ToString());
            dtWriterData.Columns.Add(SPWriterRunDataColumns.SPSiteURL.ToString(), typeof(System.String));
            dtWriterData.Columns.Add(SPWriterRunDataColumns.SPSiteList.ToString(), typeof(System.String));
            DataRow resultFilerow = dtWriterData.NewRow();
            resultFilerow[SPWriterRunDataColumns.SPSiteURL.ToString()] = this.ResultFileName;
            resultFilerow[SPWriterRunDataColumns.SPSiteList.ToString()] = this.ResultDestination;
            dtWriterData.Rows.Add(resultFilerow);
            log.Debug("Got writer datatable for QUERY file result writer");
            return dtWriterData;
        }

        /// <summary>
        /// This method checks for user input result file name extension
        /// </summary>
        /// <returns>true if extension check is correct else false</returns>
        public override bool CheckExtension()
        {
            // A list destination has no file extension, so the check always passes.
            log.Debug("Extension check will always be made true in case of SP List.");
            return true;
        }

        /// <summary>
        /// Not applicable in case of SharepointSiteList
        /// </summary>
        public override void OpenResultFile(bool blnLaunchFile, bool blnMinimize)
        {

        }

        /// <summary>
        /// Validates the result writer to ensure all file paths are correct and that the writer can run successfully
        /// </summary>
        public override void ValidateResultWriter()
        {
            log.Debug("Validating Sharepoint list writer");
            // Values are trimmed before the emptiness test, so a URL or list title made only of
            // spaces is rejected too; on success the permission check at the end also sets
            // ListViewURL and the permission flag for the run.
            if (string.IsNullOrEmpty((this.ResultFileName).Trim()))
            {
                throw new ResultWriterException(AthenaEngineResource.AQ_IDM_SPSiteURLBlankError);
            }
            if (string.IsNullOrEmpty((this.ResultDestination).Trim()))
            {
                throw new ResultWriterException(AthenaEngineResource.AQ_IDM_SPSiteListBlankError);
            }
            this.CheckSPListPermission(PermissionKind.AddListItems);
            log.Debug("Validated Sharepoint list writer: Success");
        }

        /// <summary>
        /// This method synchronize UI to data for user
        /// </summary>
        /// <param name="pdtWriterData">writer data</param>
        public override void PopulateWriterProperty(DataTable pdtWriterData)
        {
            log.Debug("Populating writer details to syncronize UI for user.");
            if (pdtWriterData != null)
            {

                // Only row 0 is read; a null or empty table leaves the current site URL and list
                // title as they were.
                if (pdtWriterData.Rows.Count != 0)
                {
                    if (pdtWriterData.Columns.IndexOf(SPWriterRunDataColumns.SPSiteURL.ToString()) != -1)
                    {
                        if (pdtWriterData.Rows[0][SPWriterRunDataColumns.SPSiteURL.ToString()] != null ||
                        pdtWriterData.Rows[0][SPWriterRunDataColumns.SPSiteURL.ToString()] != DBNull.Value)
                        {
                            this.ResultFileName = pdtWriterData.Rows[0][SPWriterRunDataColumns.SPSiteURL.ToString()].ToString();
                        }
                    }

                    if (pdtWriterData.Columns.Contains(SPWriterRunDataColumns.SPSiteList.ToString()))
                    {
                        if (pdtWriterData.Rows[0][SPWriterRunDataColumns.SPSiteList.ToString()] != null ||
                          pdtWriterData.Rows[0][SPWriterRunDataColumns.SPSiteList.ToString()] != DBNull.Value)
                        {
                            this.ResultDestination = Convert.ToString(pdtWriterData.Rows[0][SPWriterRunDataColumns.SPSiteList.ToString()]);
                        }
                        else
                        {
                            this.ResultDestination = string.Empty;
                        }
                    }
                    else
                    {
                        // A table without the list column gets it added with an empty value, so
                        // the caller's table afterwards carries both columns.
                        pdtWriterData.Columns.Add(SPWriterRunDataColumns.SPSiteList.ToString(), typeof(System.String));
                        pdtWriterData.Rows[0][SPWriterRunDataColumns.SPSiteList.ToString()] = string.Empty;
                        this.ResultDestination = string.Empty;
                    }
                }
            }
            log.Debug("Populated writer details to syncronize UI for user: Success");
        }

        /// <summary>
        /// This method is not used
        /// </summary>
        /// <param name="pdtMapperData"></param>
        /// <param name="plngNumberOfRows"></param>
        /// <returns></returns>
        public override bool DataExistenceWarning(DataTable pdtMapperData, long plngNumberOfRows)
        {
            // Always false: this writer raises no pre-run warning about data already in the list.
            return false;

        }

        /// <summary>
        /// Not applicable in case of SharepointSiteList, this can be applicable but yet not considerd.
        /// </summary>
        /// <param name="pdtMapperData">mapper data datatable</param>
        /// <param name="pstrLogColumn">Log column</param>
        public override void ValidateIfLogColumnMapped(DataTable pdtMapperData, string pstrLogColumn)
        {

        }

        /// <summary>
        /// This method does the finishing tasks after running the query
        /// </summary>
        /// <param name="pIsSaveAndCloseSelected">Bool to save</param>
        /// <param name="pRunLogInfoStruct">Struct</param>
        public override void PerformFinishingTasks(bool pIsSaveAndCloseSelected, RunLogInfoStruct pRunLogInfoStruct, bool blnMinimize)
        {
            // Resets the per-run state so the next run rebuilds the field map, repeats the
            // permission check and recomputes ListViewURL from the server.
            mfieldDictionary = null;
            clientContext = null;
            marrColumnFormats = null;
            mintListItemCount = 0;
            blnPermissionChecked = false;
            ListViewURL = string.Empty;
        }

        /// <summary>
        /// Gets the available itle list in SP List.
        /// </summary>
        /// <param name="pstrSiteURL">Connect to SP Site on which list is hosted.</param>       
        /// <returns></returns>
        public List<string> GetAvailableList(string pstrSiteURL)
        {
            // Stays null when the site has no visible generic lists, so callers test for null
            // rather than for an empty list.
            List<string> strList = null;
            try
            {
                Uri spSiteURL = new Uri(pstrSiteURL);
                // The context goes into the shared field because GetSPListsOnSite reads it from
                // there; it is disposed when this block ends.
                using (clientContext = new ClientContext(spSiteURL))
                {
                    // Default credentials of the running account are used unless Windows
                    // authentication is switched off, in which case the stored user name, password
                    // and domain replace them; every connecting method makes this same choice.
                    clientContext.Credentials = CredentialCache.DefaultCredentials;

                    if (this.UseWinAuthentication == false)
                    {
                        clientContext.Credentials = new NetworkCredential(this.UserName, this.Password, this.DomainName);
                    }
                    var web = clientContext.Web;
                    ListCollection listCollection = clientContext.Web.Lists;
                    IEnumerable<List> spLists = this.GetSPListsOnSite();

                    if (spLists.Count() > 0)
                    {
                        strList = new List<string>();
                        foreach (List list in spLists)
                        {
                            strList.Add(list.Title);
                        }
                    }
                }
            }
            catch (UriFormatException uriException)
            {
                log.Error("Error in URL format", uriException);
                throw new ResultWriterException(uriException.Message);
            }
            catch (Exception ex)
            {
                log.Error("Error occured while retrieving Sharepoint list.", ex);
                throw new ResultWriterException(ex.Message);
            }
            return strList;
        }

        /// <summary>
        /// Checks whether a list with passed name already exist or not on SP Site.
        /// </summary>
        /// <param name="pSPListName">SP List</param>
        /// <returns></returns>
        public bool CheckIfListAlreadyExist(string pSPListName)
        {
            // The match ignores case under the invariant culture, so "Sales" and "SALES" count as
            // the same list; a site with no visible generic lists gives false.
            bool listAlreadyExist = false;
            List<string> availableSPList = this.GetAvailableList(this.ResultFileName);
            if (availableSPList != null)
            {
                var sPList=from s in availableSPList.Cast<string>() where s.Equals(pSPListName,StringComparison.InvariantCultureIgnoreCase) select s ;

                if (sPList.Count() > 0)
                {
                    listAlreadyExist = true;
                }
            }

            return listAlreadyExist;
        }

        /// <summary>
        /// Clears the SP List before uploading data, in case of append this method will not be invoked
        /// </summary>
        /// <param name="pdtMapperData">Column mapper data</param>
        protected override void ClearResultDestination(DataTable pdtMapperData)
        {
            try
            {
                log.Debug("Going to clear the Sharepoint list data");
                Uri spSiteURL = new Uri(this.ResultFileName);
                using (clientContext = new ClientContext(spSiteURL))
                {
                    // Items are deleted in rounds of at most 1000 fetched items, so no single CAML
                    // query asks for the whole list.
                    int batchSize = 1000;
                    clientContext.Credentials = CredentialCache.DefaultCredentials;

                    if (this.UseWinAuthentication == false)
                    {
                        clientContext.Credentials = new NetworkCredential(this.UserName, this.Password, this.DomainName);
                    }
                    Web web = clientContext.Web;
                    List list = web.Lists.GetByTitle(this.ResultDestination);
                    clientContext.ExecuteQuery();
                    // ItemCount is loaded in its own round trip after the list lookup, and the
                    // count read here decides how many deletion rounds follow.
                    clientContext.Load(list, T => T.ItemCount);
                    clientContext.ExecuteQuery();
                    this.mintListItemCount = list.ItemCount;
                    if (this.mintListItemCount > 0)
                    {
                        CamlQuery camlQuery = new CamlQuery();
                        // Fewer than 1000 items are removed in one round whose RowLimit equals the
                        // count.
                        if (this.mintListItemCount < batchSize)
                        {
                            camlQuery.ViewXml = "<View><RowLimit>" + this.mintListItemCount + "</RowLimit></View>";
                            this.DeleteListObject(list, camlQuery);
                        }
                        else
                        {
                            // The loop variable never changes, so the loop runs while more than
                            // 1000 items remain, each round deleting 1000 and lowering the count,
                            // and the rest goes in the last round. With 2500 items the count goes
                            // 2500 to 1500 to 500, then a final round of 500; with exactly 2000
                            // the loop runs once and the last round deletes 1000.
                            for (int itemCounter = batchSize; itemCounter < this.mintListItemCount; )
                            {
                                camlQuery = CamlQuery.CreateAllItemsQuery();
                                camlQuery.ViewXml = "<View><RowLimit>" + batchSize + "</RowLimit></View>";
                                this.DeleteListObject(list, camlQuery);
                                this.mintListItemCount = this.mintListItemCount - batchSize;
                            }
                            if (this.mintListItemCount > 0)
                            {
                                camlQuery.ViewXml = "<View><RowLimit>" + this.mintListItemCount + "</RowLimit></View>";
                                this.DeleteListObject(list, camlQuery);
                                this.mintListItemCount = this.mintListItemCount - this.mintListItemCount;
                            }

                        }
                    }

                }
            }
            catch (UriFormatException uriException)
            {
                log.Error("Error in URL format", uriException);
                throw new ResultWriterException(AthenaEngineResource.IDM_Error + "\n\n" + uriException.Message);
            }
            catch (Exception ex)
            {
                // Failures other than a bad URL are rethrown unchanged; WriteReport, the caller,
                // wraps them.
                log.Error("Exception occurred while clearing the Sharepoint list object: ", ex);
                throw;
            }

            finally
            {
                // Runs on success and failure alike, so a failed clear leaves no stale count
                // behind.
                this.mintListItemCount = 0;
            }

            log.Debug(string.Format("Cleared Sharepoint list \"{0}\" data at SITE URL \"{1}\": Success", this.ResultDestination, this.ResultFileName));
        }

        /// <summary>
        /// Gets the SP Lists for the site passed
        /// </summary>
        /// <returns>returns IEnumerable of list</returns>
        private IEnumerable<List> GetSPListsOnSite()
        {
            ListCollection listCollection = this.clientContext.Web.Lists;
            // Returns only lists that are not hidden and have the generic list base type, which
            // leaves out document libraries; LoadQuery keeps the result apart from the Lists
            // collection, and it is filled only by the ExecuteQuery that follows.
            var spLists = this.clientContext.LoadQuery(listCollection.Where(list => list.Hidden == false && list.BaseType == BaseType.GenericList));
            this.clientContext.ExecuteQuery();
            return spLists;
        }

        /// <summary>
        /// Clears the SharePoint Listobject
        /// </summary>
        /// <param name="list">List object</param>
        /// <param name="camlquery">CAML to query</param>
        private void DeleteListObject(List list, CamlQuery camlquery)
        {
            // Fetches the items the CAML query selects, at most its RowLimit, queues their
            // deletion and sends the queue every 100 deletions, with a final send for any
            // remainder, so 250 deletions go out as 100, 100 and 50.
            ListItemCollection items = list.GetItems(camlquery);
            clientContext.Load(items);
            clientContext.ExecuteQuery();
            int deleteCount = 0;
            for (int itemCounter = 0; itemCounter < items.Count; )
            {
                items[itemCounter].DeleteObject();
                deleteCount++;
                // Sending every 100 deletions keeps each request small; the one-millisecond sleep
                // before each send briefly yields the thread.
                if (deleteCount % 100 == 0)
                {
                    System.Threading.Thread.Sleep(1);
                    clientContext.ExecuteQuery();
                    deleteCount = 0;
                }
            }
            if (deleteCount > 0)
            {
                System.Threading.Thread.Sleep(1);
                clientContext.ExecuteQuery();
            }
        }

        /// <summary>
        /// Dump result data to the SharepointSite list, if CreateList bool is true it would create 
        /// corresponding fields as well
        /// </summary>
        /// <param name="pdtbResultData">Result Datatable with Data</param>
        private void DumpDataToSPList(System.Data.DataTable pdtbResultData)
        {
            log.Debug(string.Format("Dumping SAP extracted data to Sharepoint URL = \"{0}\" with list name  \"{1}\" ", this.ResultFileName, this.ResultDestination));
            Uri spSiteURL = new Uri(this.ResultFileName);
            using (clientContext = new ClientContext(spSiteURL))
            {
                clientContext.Credentials = CredentialCache.DefaultCredentials;

                if (this.UseWinAuthentication == false)
                {
                    clientContext.Credentials = new NetworkCredential(this.UserName, this.Password, this.DomainName);
                }
                var web = clientContext.Web;
                List spList = null;
                // Starts at 1 and returns to 1 after each send; it adds up the string length of
                // every cell queued since the last send.
                int lengthofrows = 1;
                string strColumnName=string.Empty;
                try 
                {
                    // The list is looked up by title; a lookup failure is logged and rethrown
                    // unwrapped, and WriteReport wraps it.
                    spList = web.Lists.GetByTitle(this.ResultDestination);
                    clientContext.ExecuteQuery();
                }
                catch(Exception excep)
                {
                    log.Debug(string.Format("Exception found while getting Site list with name \"{0}\" ", this.ResultDestination),excep);
                    throw;
                }
                
                log.Debug("Iterating each data row to upload data into Sharepoint list");
                int maxrowsInSPList = 0;
                foreach (DataRow objDataRow in pdtbResultData.Rows)
                {
                    var listCreationInfo = new ListItemCreationInformation();

                    var listItem = spList.AddItem(listCreationInfo);
                    foreach (System.Data.DataColumn column in pdtbResultData.Columns)
                    {
                         strColumnName = column.ColumnName;
                        // Finds the list field whose mapped expression equals this result column's
                        // name; the dictionary key is the field's internal name, which the item
                        // indexer takes, and every value is written as its string form.
                        var selectedData = this.mfieldDictionary.SingleOrDefault(p => p.Value == strColumnName);
                        listItem[selectedData.Key] = objDataRow[column.ColumnName].ToString();
                        lengthofrows = lengthofrows + objDataRow[column.ColumnName].ToString().Length;
                    }
                    //SP Site Supports only 256 rows per DML, so uploading 255 recoes to be in safer zoim
                    maxrowsInSPList++;
                    listItem.Update();
                    
                    // A batch is sent when the queued text reaches mintCHUNKFACTOR characters or
                    // 255 items are queued, whichever comes first. With the default 15000 and rows
                    // of 100 characters, the count is 14901 after 149 rows and 15001 after 150, so
                    // the batch goes after row 150.
                    if (lengthofrows >= this.mintCHUNKFACTOR || maxrowsInSPList >=255)
                    {
                        try
                        {
                            System.Threading.Thread.Sleep(1);
                            clientContext.ExecuteQuery();
                            lengthofrows = 1;
                            maxrowsInSPList = 0;
                        }
                        catch (Exception exception)
                        {
                            log.Error(string.Format("Exception occurred while Uploading SAP downloaded data to Sharepoint site {0} on list {1}",this.ResultFileName,this.ResultDestination), exception);
                            throw new ResultWriterException(exception.Message);
                        }
                    }
                }

                //Force Dump is set here so that dump all the data present in the datbase
                if (lengthofrows > 0 || maxrowsInSPList > 0)
                {
                    try
                    {
                        System.Threading.Thread.Sleep(1);
                        clientContext.ExecuteQuery();
                    }
                    catch (Exception exception)
                    {
                        log.Error(string.Format("Exception occurred while Uploading SAP downloaded data to Sharepoint site {0} on list {1}", this.ResultFileName, this.ResultDestination), exception);
                        throw new ResultWriterException(exception.Message);
                    }
                }

            }

            log.Debug(string.Format("SAP extracted data dunmped to Sharepoint URL = \"{0}\" with list name  \"{1}\" ", this.ResultFileName, this.ResultDestination));
        }

        /// <summary>
        /// To get RAW result data for SAP results when Web Service based
        /// function module is used to fetch data to be written
        /// </summary>
        /// <param name="pobjQueryResultDetail">Query result Detail structure</param>
        /// <param name="pdtbMapperData">Mapper data datatable</param>
        /// <param name="pdtDestinationResult">Destination datatable</param>
        private void GetResultDataForWFM(QueryResultDetail pobjQueryResultDetail, DataTable pdtbMapperData, ref DataTable pdtDestinationResult, FieldUniqueProperty penumUniqueProp)
        {
            log.Debug("Get result data from SAP using WFM");
            // The web-service result arrives as one collection at index 0 of AlQueryResult; each
            // record is a text line whose fields are split on the first character of
            // StrResultSeparator.
            DifferentDataTableCollection objWSCollection = (DifferentDataTableCollection)pobjQueryResultDetail.AlQueryResult[0];
            string[] astrResultLineSplitArray = null;
            if (objWSCollection.RowCount > 0)
            {
                DateTime temp;
                bool blnIsCompleteRow = true;
                string strResultLine = string.Empty;
                int intResultRowCount = objWSCollection.RowCount;
                int intColumnCount = pdtDestinationResult.Columns.Count;
                for (int intRowCounter = 0; intRowCounter < intResultRowCount; intRowCounter++)
                {
                    // The pause every 50 rows applies only when columns are keyed by description;
                    // WriteReport passes Expression.
                    if (penumUniqueProp.Equals(FieldUniqueProperty.Description) && intRowCounter%50 ==0 )
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                    astrResultLineSplitArray = null;
                    string strSingleRowData = objWSCollection.GetRowData(intRowCounter);

                    // Null characters become spaces, so a field padded with them is reduced to its
                    // text by the Trim calls below.
                    strSingleRowData = strSingleRowData.Replace("\0", " ");

                    // A record may hold only part of a logical row; until the row is complete,
                    // following records are appended to it.
                    if (blnIsCompleteRow)
                    {
                        strResultLine = string.Empty;
                        strResultLine = strSingleRowData;
                    }
                    else
                    {
                        strResultLine += strSingleRowData;
                    }

                    astrResultLineSplitArray = strResultLine.Split(pobjQueryResultDetail.StrResultSeparator.ToCharArray()[0]);

                    // A row counts as complete once it holds at least as many separators as there
                    // are fields. With three fields and separator |, "a|b|c|" splits into four
                    // parts and 4 - 1 = 3 is not below 3, so it is complete; "a|b" gives 1 and
                    // waits for the next record.
                    if ((astrResultLineSplitArray.Length - 1) < (pobjQueryResultDetail.AstrFieldList.Length))
                    {
                        blnIsCompleteRow = false;
                    }
                    else
                    {
                        blnIsCompleteRow = true;

                        // Sorting.
                        ResultDataFormat formatToParse = ResultDataFormat.None;
                        if (this.DoSorting == true)
                        {
                            DataRow[] dataRows = pdtbMapperData.Select(MapperDataFields.Sorting.ToString() + " = 'true'");
                            if (dataRows.Length > 0)
                            {
                                formatToParse = this.ReturnFormatType(dataRows);
                            }
                        }

                        int intTempCounter = 0;
                        Object[] dataRow = new Object[intColumnCount];
                        for (int intMapperCounter = 0; intMapperCounter < pdtbMapperData.Rows.Count; intMapperCounter++)
                        {
                            // marrintTableOrFieldIndex gives this mapper row's position in the
                            // split line, so mapper order and line order may differ.
                            int intIndex = marrintTableOrFieldIndex[intTempCounter];
                            string strData = string.Empty;
                            // When a field's name differs from its caption, the value is prefixed
                            // with StrHRClusterFieldIdentifier.
                            if (pobjQueryResultDetail.AstrFieldList[intIndex].Equals(pobjQueryResultDetail.AstrFieldsCaptionsArray[intIndex]) == true)
                                strData = astrResultLineSplitArray[intIndex].Trim();
                            else
                                strData = pobjQueryResultDetail.StrHRClusterFieldIdentifier + astrResultLineSplitArray[intIndex].Trim();

                            ResultDataFormat enumFormat = marrColumnFormats[intTempCounter++];
                            string stringTobeAddedInCell = string.Empty;
                            // None and Double values keep the trimmed raw text; Number, Date and
                            // Time go through DataFormatting, and dates use the date format from
                            // the application's default options.
                            switch (enumFormat)
                            {
                                case ResultDataFormat.None:
                                case ResultDataFormat.Double:
                                    dataRow[intMapperCounter] = strData;
                                    break;
                                case ResultDataFormat.Date:
                                    stringTobeAddedInCell = DataFormatting.ConvertRAWToFormattedDate(strData, ApplicationOptions.Instance.SAPDefault.DateFormat);
                                    dataRow[intMapperCounter] = stringTobeAddedInCell;
                                    // For the sort column the formatted text is also parsed into
                                    // the helper column after all mapped columns; if parsing
                                    // fails, TryParse leaves DateTime.MinValue there.
                                    if (this.DoSorting && formatToParse == ResultDataFormat.Date)
                                    {
                                        DateTime.TryParse(stringTobeAddedInCell,
                                            DataFormatting.GetDateValueCulture(stringTobeAddedInCell),
                                            DateTimeStyles.AdjustToUniversal,
                                            out temp);
                                        dataRow[pdtbMapperData.Rows.Count] = temp;
                                    }
                                    break;
                                case ResultDataFormat.Time:
                                    stringTobeAddedInCell = DataFormatting.ConvertRawTimeToFormattedTime(strData);
                                    dataRow[intMapperCounter] = stringTobeAddedInCell;
                                    if (this.DoSorting && formatToParse == ResultDataFormat.Time)
                                    {
                                        DateTime.TryParse(stringTobeAddedInCell, DataFormatting.GetDateValueCulture(stringTobeAddedInCell),
                                            DateTimeStyles.AdjustToUniversal, out temp);
                                        dataRow[pdtbMapperData.Rows.Count] = temp;
                                    }
                                    break;
                                case ResultDataFormat.Number:
                                    stringTobeAddedInCell = DataFormatting.ConvertRawToFormatted(strData, true);
                                    dataRow[intMapperCounter] = stringTobeAddedInCell;
                                    break;
                                default:
                                    break;
                            }
                        }

                        // Only complete rows are added, so a row still incomplete when the records
                        // run out is not written.
                        pdtDestinationResult.Rows.Add(dataRow);
                   }
                }
            }

            log.Debug("Result data fetched from SAP using WFM: SUCCESS");
        }

        /// <summary>
        /// To get RAW result data for SAP results when standard SAP function module is used
        /// to fetch data to be written
        /// </summary>
        /// <param name="pobjQueryResultDetail">Query result Detail structure</param>
        /// <param name="pdtbMapperData">Mapper data datatable</param>
        /// <param name="pdtDestinationResult">Destination datatable</param>
        private void GetResultDataForNonWFM(QueryResultDetail pobjQueryResultDetail, DataTable pdtbMapperData, ref DataTable pdtDestinationResult,FieldUniqueProperty penumUniqueProp)
        {
            DateTime temp;
            // One output row is built per record, IntRecordCount in all; each mapper row reads its
            // value from the table in AlQueryResult chosen by marrintTableOrFieldIndex, at the
            // same record position.
            int upperCounterLimit = pobjQueryResultDetail.IntRecordCount;
            log.Debug("Get data from SAP but with Standard SAP FM");

            for (int intRecordCounter = 0; intRecordCounter < upperCounterLimit; intRecordCounter++)
            {
                int intUpperLimitMapperData = 0;
                DataRow tableRow = pdtDestinationResult.NewRow();
                if (penumUniqueProp.Equals(FieldUniqueProperty.Description) && intRecordCounter  % 50 == 0)
                {
                    System.Threading.Thread.Sleep(1);
                }
                ResultDataFormat formatToParse = ResultDataFormat.None;
                // The sort format is looked up for every record, but it depends only on the mapper
                // data, so every record gets the same value.
                if (this.DoSorting == true)
                {
                    DataRow[] dataRows = pdtbMapperData.Select(MapperDataFields.Sorting.ToString() + " = 'true'");
                    if (dataRows.Length > 0)
                    {
                        formatToParse = this.ReturnFormatType(dataRows);
                    }
                }

                foreach (DataRow dataRow in pdtbMapperData.Rows)
                {
                    int intIndex = marrintTableOrFieldIndex[intUpperLimitMapperData];
                    DataTable currentResultTable = (DataTable)pobjQueryResultDetail.AlQueryResult[intIndex];

                    // With Expression both the output column and the source column are the
                    // expression; with Description the output column is the field description
                    // while the value is still read by expression.
                    string strColumnName = (penumUniqueProp.Equals(FieldUniqueProperty.Expression)) ? dataRow[MapperDataFields.Expression.ToString()].ToString() :dataRow[MapperDataFields.FieldDesc.ToString()].ToString();
                    
                    string strData = (penumUniqueProp.Equals(FieldUniqueProperty.Expression))? currentResultTable.Rows[intRecordCounter][strColumnName].ToString() : currentResultTable.Rows[intRecordCounter][dataRow[MapperDataFields.Expression.ToString()].ToString()].ToString();

                    ResultDataFormat enumFormat = marrColumnFormats[intUpperLimitMapperData++];
                    switch (enumFormat)
                    {
                        case ResultDataFormat.None:
                        case ResultDataFormat.Double:
                            tableRow[strColumnName] = strData;
                            break;
                        case ResultDataFormat.Time:
                            strData = DataFormatting.ConvertRawTimeToFormattedTime(strData);
                            tableRow[strColumnName] = strData;

                            if (this.DoSorting && formatToParse == ResultDataFormat.Time)
                            {
                                DateTime.TryParse(strData, DataFormatting.GetDateValueCulture(strData),
                                    DateTimeStyles.AdjustToUniversal, out temp);
                                tableRow[pdtbMapperData.Rows.Count] = temp;
                            }

                            break;
                        case ResultDataFormat.Number:
                            // Double fields have commas turned into dots, so "3,5" becomes "3.5";
                            // Int16 and Int32 fields lose dots, commas and spaces, so "1.234"
                            // becomes "1234", before DataFormatting formats the number.
                            if (dataRow[MapperDataFields.FieldType.ToString()].ToString().Equals("Double"))
                            {
                                strData = strData.Replace(",", ".");
                            }
                            if (dataRow[MapperDataFields.FieldType.ToString()].ToString().Equals("Int16") ||
                                    dataRow[MapperDataFields.FieldType.ToString()].ToString().Equals("Int32"))
                            {
                                strData = strData.Replace(".", string.Empty);
                                strData = strData.Replace(",", string.Empty);
                                strData = strData.Replace(" ", string.Empty);
                            }

                            strData = DataFormatting.ConvertRawToFormatted(strData, true);
                            tableRow[strColumnName] = strData;
                            break;
                        case ResultDataFormat.Date:
                            strData = DataFormatting.ConvertRAWToFormattedDate(strData, ApplicationOptions.Instance.SAPDefault.DateFormat);
                            tableRow[strColumnName] = strData;

                            if (this.DoSorting && formatToParse == ResultDataFormat.Date)
                            {
                                DateTime.TryParse(strData, DataFormatting.GetDateValueCulture(strData),
                                    DateTimeStyles.AdjustToUniversal, out temp);
                                // As in the web-service reader, index pdtbMapperData.Rows.Count is
                                // the _TEMP helper column added by WriteReport.
                                tableRow[pdtbMapperData.Rows.Count] = temp;
                            }
                            break;
                        default:
                            break;
                    }
                }
                pdtDestinationResult.Rows.Add(tableRow);
            }

            log.Debug("Got data from SAP but with Standard SAP FM: SUCCESS");
        }

        /// <summary>
        /// Checks for the user defined access permission on SP List.
        /// </summary>
        /// <param name="pPermission">Based using the permission the significant exception message will return</param>

        private void CheckSPListPermission(PermissionKind pPermission)
        {
            try
            {
                Uri spSiteURL = new Uri(this.ResultFileName);
                using (clientContext = new ClientContext(spSiteURL))
                {
                    clientContext.Credentials = CredentialCache.DefaultCredentials;

                    if (this.UseWinAuthentication == false)
                    {
                        clientContext.Credentials = new NetworkCredential(this.UserName, this.Password, this.DomainName);
                    }

                    List list = clientContext.Web.Lists.GetByTitle(this.ResultDestination);
                    // EffectiveBasePermissions gives the current credentials' rights on this list;
                    // DefaultViewUrl and the site paths are loaded to build ListViewURL.
                    clientContext.Load(list, T => T.EffectiveBasePermissions, T => T.DefaultViewUrl, T => T.RootFolder);
                    clientContext.ExecuteQuery();

                    Site site = clientContext.Site;
                    clientContext.Load(site, P => P.Url, P => P.ServerRelativeUrl);
                    clientContext.ExecuteQuery();

                    // ListViewURL is computed once per run, and PerformFinishingTasks empties it.
                    if (string.IsNullOrEmpty(this.ListViewURL))
                    {
                        string strURL = site.Url;
                        // DefaultViewUrl is server-relative, so the site's own path is removed
                        // from site.Url to leave scheme and host before the view path, which
                        // already starts with that site path, is appended. A root site with
                        // ServerRelativeUrl "/" is skipped because replacing "/" would strip every
                        // slash.
                        if (!site.ServerRelativeUrl.Equals("/"))
                        {
                            strURL = strURL.Replace(site.ServerRelativeUrl, string.Empty);
                        }

                        this.ListViewURL = strURL + list.DefaultViewUrl;
                    }

                    // Only AddListItems and DeleteListItems have a denial message; any other
                    // missing kind falls through and still marks the check as done.
                    if (!list.EffectiveBasePermissions.Has(pPermission))
                    {
                        switch (pPermission)
                        {
                            case PermissionKind.AddListItems:
                                throw new ResultWriterException(string.Format(AthenaEngineResource.IDM_SPSiteAddPermissionDenied, this.ResultDestination));
                            case PermissionKind.DeleteListItems:
                                throw new ResultWriterException(string.Format(AthenaEngineResource.IDM_SPSiteDelPermissionDenied, this.ResultDestination));
                        }
                    }
                    // Set after any kind passes, so WriteReport's later AddListItems check is
                    // skipped even when only DeleteListItems was checked.
                    this.blnPermissionChecked = true;
                }
            }
            catch (UriFormatException uriException)
            {
                log.Error("Error in URL format", uriException);
                throw new ResultWriterException(uriException.Message);
            }
                catch (ResultWriterException resultWritter)
                {
                log.Error("Exception occured while get lists from SP Site", resultWritter);
                    throw;
                }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception found while Checking List Permission  \"{0}\" ", pPermission), ex);
                throw new ResultWriterException(ex.Message);

            }
        }

        /// <summary>
        /// This method will add column description as column name at run time or change the column description
        /// if exist for the fields.
        /// </summary>
        /// <param name="pdtMapperData">Mapper datatable</param>
        /// <param name="pListofFields">List of fields in SP List</param>
        private void ChangeListColumnNameToDescription(System.Data.DataTable pdtMapperData, IEnumerable<Field> pListofFields)
        {
            log.Debug("Changing Fields name to Field description.");
            Field fieldToUpdate = null;
            IEnumerable<Field> filteredFieldToUpdate = null;
            string strListColumnName = string.Empty;
            string fielddescription = string.Empty;
            // Each expression is turned into an internal name the same way as in
            // ValidateMappedColExistence, and a matching field gets the mapper's FieldDesc as its
            // title; all updates go out in one ExecuteQuery through the clientContext field, so a
            // live context is needed.
            foreach (DataRow dataRow in pdtMapperData.Rows)
            {
                strListColumnName = dataRow[MapperDataFields.Expression.ToString()].ToString();
                //Trimming the exceptions is omitted as the column name will be like begnning of header of column from mapper db
                //eg.: MARA.MATNR, MATNR would be the info in coulmn expression
                strListColumnName = this.GetValidSPListFieldName(strListColumnName);

                // Names are compared after cutting to 32 characters, so two expressions that share
                // their first 32 sanitized characters match the same field.
                if (strListColumnName.Length > 32)
                {
                    strListColumnName = strListColumnName.Substring(0, 32);
                }
                fielddescription = dataRow[MapperDataFields.FieldDesc.ToString()].ToString();
                filteredFieldToUpdate = pListofFields.Where(x => x.InternalName.Equals(strListColumnName));
                if (filteredFieldToUpdate.Count() > 0)
                {
                    fieldToUpdate = filteredFieldToUpdate.First();
                    fieldToUpdate.Title = fielddescription;
                    fieldToUpdate.Update();
                    log.Debug("List Field found hence renaming the title to field description. : Success");
                }

                strListColumnName = string.Empty;
                fielddescription = string.Empty;
            }
            this.clientContext.ExecuteQuery();
            log.Debug("Changing Fields name to Field description. : Success");
        }

        /// <summary>
        /// Finds the list field each mapped column is written to: the column's expression with every
        /// character other than a letter, digit or underscore made an underscore, cut to 32
        /// characters, as the list's field internal names were made. A mapped column without its
        /// field in the list stops the run.
        /// </summary>
        /// <param name="pdtMapperData">Mapper datatable</param>
        private void ValidateMappedColExistence(System.Data.DataTable pdtMapperData)
        {
            Uri spSiteURL = new Uri(this.ResultFileName);
            using (clientContext = new ClientContext(spSiteURL))
            {
                clientContext.Credentials = CredentialCache.DefaultCredentials;
                if (this.UseWinAuthentication == false)
                {
                    clientContext.Credentials = new NetworkCredential(this.UserName, this.Password, this.DomainName);
                }
                List spList = clientContext.Web.Lists.GetByTitle(this.ResultDestination);
                FieldCollection listFields = spList.Fields;
                clientContext.Load(listFields);
                clientContext.ExecuteQuery();

                // The map is rebuilt on each call; if two expressions sanitize to the same
                // internal name, the later expression replaces the earlier value.
                this.mfieldDictionary = new Dictionary<string, string>();
                string strMissingColumns = string.Empty;
                foreach (DataRow dataRow in pdtMapperData.Rows)
                {
                    string strExpression = dataRow[MapperDataFields.Expression.ToString()].ToString();
                    string strListColumnName = this.GetValidSPListFieldName(strExpression);
                    if (strListColumnName.Length > 32)
                    {
                        strListColumnName = strListColumnName.Substring(0, 32);
                    }
                    if (listFields.Any(x => x.InternalName.Equals(strListColumnName)))
                    {
                        this.mfieldDictionary[strListColumnName] = strExpression;
                    }
                    else
                    {
                        // Missing expressions are gathered into one comma-separated list so a
                        // single error names all of them.
                        strMissingColumns += (strMissingColumns.Length == 0 ? string.Empty : ", ") + strExpression;
                    }
                }
                if (strMissingColumns.Length > 0)
                {
                    throw new ResultWriterException(string.Format(AthenaEngineResource.QR_IDM_ValidateMappedColumn, strMissingColumns));
                }
            }
        }

        /// <summary>
        /// Validates passed fieldname as SP List accpted field name to add in list column. if not it changes as per the
        /// necessary standards
        /// </summary>
        /// <param name="strListColumnName">SP List column name</param>
        /// <returns></returns>
        private string GetValidSPListFieldName(string strListColumnName)
        {
            // Every character outside ASCII letters, digits and underscore becomes one underscore,
            // so the length is kept: "MARA.MATNR" gives "MARA_MATNR", and an accented letter also
            // becomes "_".
            return Regex.Replace(strListColumnName, @"[^a-zA-Z0-9_]", "_");
        }
    
        /// <summary>
        /// Changes the column names to for web service based function module
        /// </summary>
        /// <param name="pdtMapperData">column mapper data</param>
        /// <param name="pListofFields">List description for Fields</param>
        private void ChangeDescriptionsForWS(System.Data.DataTable pdtMapperData, IEnumerable<Field> pListofFields)
        {
            if (pdtMapperData != null)
            {
                log.Debug("Changing Fields name to Field description.");
                StringCollection listNames = new StringCollection();
                string strColumnsName = string.Empty;
                string strListColumnName = string.Empty;
                string strListName = string.Empty;
                Field fieldToUpdate = null;
                IEnumerable<Field> filteredFieldToUpdate = null;
                for (int colCounter = 0; colCounter < pdtMapperData.Rows.Count; colCounter++)
                {
                    strColumnsName = pdtMapperData.Rows[colCounter][MapperDataFields.FieldDesc.ToString()].ToString();
                    strListColumnName = pdtMapperData.Rows[colCounter][MapperDataFields.FieldName.ToString()].ToString();
                    strListName = pdtMapperData.Rows[colCounter][MapperDataFields.Expression.ToString()].ToString();
                    // The expression must contain a dot: the part before the first dot becomes the
                    // title prefix, and without a dot Substring receives -1 and throws.
                    strListName = strListName.Substring(0, strListName.IndexOf("."));
                    // The title is prefix_description, or prefix_fieldname when the description is
                    // blank; characters other than letters, digits, underscore and hyphen become
                    // underscores, and a leading digit or hyphen gets an underscore in front. For
                    // MARA.MATNR with description "Material No." this yields MARA_Material_No_.
                    strColumnsName = String.IsNullOrEmpty(strColumnsName.Trim()) ? strListName + "_" + strListColumnName : strListName + "_" + strColumnsName;
                    strColumnsName = Regex.Replace(strColumnsName, @"[^a-zA-Z0-9_\-]", "_");
                    strColumnsName = Regex.IsMatch(strColumnsName, "^[\\d\\-]") ? "_" + strColumnsName : strColumnsName;
                    // Repeated titles get the first free numeric suffix: a second
                    // MARA_Material_No_ becomes MARA_Material_No__1 and a third becomes
                    // MARA_Material_No__2.
                    if (!listNames.Contains(strColumnsName))
                    {
                        listNames.Add(strColumnsName);
                    }
                    else
                    {
                        int numberext = 1;
                        while (listNames.Contains(strColumnsName + "_" + numberext.ToString()))
                        {
                            numberext++;
                        }
                        string newColumnName = strColumnsName + "_" + numberext.ToString();
                        listNames.Add(newColumnName);
                        strColumnsName = newColumnName;
                    }
                    strListColumnName = pdtMapperData.Rows[colCounter][MapperDataFields.Expression.ToString()].ToString();
                    // Fields are matched by StaticName equal to the raw expression, whereas
                    // ChangeListColumnNameToDescription matches the sanitized internal name.
                    filteredFieldToUpdate = pListofFields.Where(x => x.StaticName.Equals(strListColumnName));
                    if (filteredFieldToUpdate.Count() > 0)
                    {
                        fieldToUpdate = filteredFieldToUpdate.First();
                        fieldToUpdate.Title = strColumnsName;
                        fieldToUpdate.Update();
                        log.Debug("List Field found hence renaming the title to field description. : Success");
                    }
                }
                System.Threading.Thread.Sleep(1);
                // All title changes go to the server in one request through the clientContext
                // field, so the caller must supply a live context.
                this.clientContext.ExecuteQuery();
               
                log.Debug("Changing Fields name to Field description. : Success");
            }
        }

        #region Enumerators
        /// <summary>
        /// Chooses how GetResultDataForNonWFM names output columns and whether the readers pause
        /// every 50 rows; Description turns on both, while Expression keeps names as expressions.
        /// </summary>
        enum FieldUniqueProperty { Expression, Description };
        #endregion
        #endregion //Private Methods
    }
}
