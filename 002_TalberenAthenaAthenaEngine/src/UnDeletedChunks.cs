using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Windows;
using System.IO;
using Talberen.Athena.AthenaEngine.Extractor;
using System.Diagnostics;
using System.Globalization;
using Talberen.Athena.AthenaEngine.DigitalSignature;
using log4net;
using Talberen.Athena.AthenaEngine.Component;

namespace Talberen.Athena.AthenaEngine
{
    /// <summary>
    /// This class contains all of the methods and members for managing the deletion of chunks according to the conditions provided.
    /// </summary>
    public class UnDeletedChunks
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(UnDeletedChunks));

        /// <summary>
        /// A query id plus the user, system and client running it; the last three decide which
        /// stored rows count as that user's orphans.
        /// </summary>
        public class CurrentChunkInformation
        {
            string _queryID = string.Empty;
            string _systemName = string.Empty;
            string _client = string.Empty;
            string _userName = string.Empty;          
          
            public CurrentChunkInformation(string pstrQueryID, string pstrSystemName, string pstrClient, string pstrUserName)
            {               
                _queryID = pstrQueryID;
                _systemName = pstrSystemName;
                _client = pstrClient;    
                _userName =pstrUserName;
            }

            public string QueryID
            {
                get { return _queryID; }
                set { _queryID = value; }
            }
            public string SystemName
            {
                get { return _systemName; }
                set { _systemName = value; }
            }

            public string Client
            {
                get { return _client; }
                set { _client = value; }
            }

            public string UserName
            {
                get { return _userName; }
                set { _userName = value;  }
            }            
        }

        private DataTable mdtUnDeletedChunksInfo;
        private CurrentChunkInformation mobjChunkDeletionInfo;
        private DataRow mdrwCurrentQueryIDInfo;
        private AppEdition menuAppEdition;
        private string mstrUnDeletedChunksFilePath = string.Empty;

        #region Public Methods

        public UnDeletedChunks(CurrentChunkInformation pobjChunkDeletionInfo, string pstrUnDeletedChunksFilePath, AppEdition penuAppEdition)
        {
            mobjChunkDeletionInfo = pobjChunkDeletionInfo;
            // The directory is concatenated without a separator, so it must end with one:
            // "D:\Work\" gives "D:\Work\UnDeletedChunksInfo.xml".
            mstrUnDeletedChunksFilePath = pstrUnDeletedChunksFilePath + "UnDeletedChunksInfo.xml";
            menuAppEdition = penuAppEdition;
            // Loading here means the table and its columns exist before any insert or delete.
            ReadXml();
        }
        
        /// <summary>
        /// This function updates the undeletedchunks.xml file with the information of the current chunk currently being used fo data extraction.
        /// </summary>
        public void InsertCurrentQueryIDToXml()
        {
            try
            {                
                // The row is kept so DeleteCurrentAndAllOrphanChunks can remove exactly this
                // entry; call this once per run, before that method.
                mdrwCurrentQueryIDInfo = mdtUnDeletedChunksInfo.NewRow();             
                mdrwCurrentQueryIDInfo[UnDeletedChunksTableFields.QueryID.ToString()] = mobjChunkDeletionInfo.QueryID;
                mdrwCurrentQueryIDInfo[UnDeletedChunksTableFields.UserName.ToString()] = mobjChunkDeletionInfo.UserName;
                mdrwCurrentQueryIDInfo[UnDeletedChunksTableFields.SystemName.ToString()] = mobjChunkDeletionInfo.SystemName;
                mdrwCurrentQueryIDInfo[UnDeletedChunksTableFields.Client.ToString()] = mobjChunkDeletionInfo.Client;
                // True only for the 2003 and 2007 add-in editions; the orphan filter uses this
                // flag to tell add-in rows from other rows.
                mdrwCurrentQueryIDInfo[UnDeletedChunksTableFields.AddinRun.ToString()] = !(menuAppEdition != AppEdition.querySHUTTLERunAddIn2007 && menuAppEdition != AppEdition.querySHUTTLERunAddIn2003);
                mdtUnDeletedChunksInfo.Rows.Add(mdrwCurrentQueryIDInfo);
                // Written and re-signed at once, so the query id stays on disk until a later
                // delete removes it.
                this.WriteXml();
            }
            catch(Exception exp)
            {
                log.Error("Error in inserting the current query id in the XML : ", exp);                
            }            
        }

        /// <summary>
        /// 1) This function deletes the chunks of the currently performing data extraction function depending upon the status code being returned by the main RFM. 
        /// 2) This function deletes all those chunks (orphan chunks) where there is no current user of the chunk file, according to the current chunk information. 
        /// </summary>
        /// <param name="pobjSapDataExtractor">Athena SapDataExtractor class instance</param>
        public void DeleteCurrentAndAllOrphanChunks(SapDataExtractor pobjSapDataExtractor, bool pblnTerminateMainFMCall)
        {
            try
            {
                // A null QueryRunException skips terminating the current query, even when
                // pblnTerminateMainFMCall is true.
                if (pobjSapDataExtractor.QueryRunException != null)
                {
                    if (pobjSapDataExtractor.QueryRunException.Length > 0 || pblnTerminateMainFMCall)//First delete the current query id chunk if status code is not 0 or extraction got terminated in between
                        TerminateMainFMCall(pobjSapDataExtractor, mobjChunkDeletionInfo.QueryID);
                }               
                // Removed before the orphan lookup, because this row has the same user, system and
                // client and would otherwise be terminated again as an orphan.
                mdtUnDeletedChunksInfo.Rows.Remove(mdrwCurrentQueryIDInfo);  
                DataRow[] drwaQCollection = this.GetAllOrphanChunksRowsToDelete();
                if (drwaQCollection != null)
                {
                    if (drwaQCollection.Length > 0)
                    {
                        for (int intIndex = 0; intIndex < drwaQCollection.Length; intIndex++)
                        {
                            string strQueryID = drwaQCollection[intIndex][UnDeletedChunksTableFields.QueryID.ToString()].ToString();
                            // TerminateMainFMCall logs and swallows its own errors, so the row is
                            // dropped from the file even if the SAP call failed.
                            TerminateMainFMCall(pobjSapDataExtractor, strQueryID);
                            mdtUnDeletedChunksInfo.Rows.Remove(drwaQCollection[intIndex]);
                        }
                    }
                }
                // Persisting also re-signs; ReadXml discards a file whose signature check fails.
                this.WriteXml();
            }
            catch (Exception exp)
            {
                log.Error("Error in deleting the current and orphan chunks from SAP", exp);                
            }
        }
        #endregion
        
        #region Private Methods 
        
        /// <summary>
        /// This function reads the undeletenchunks XML file and formulates a data table out of it, if the file is not present then an empty data table is returned
        /// </summary>
        private void ReadXml()
        {            
            try
            {
                mdtUnDeletedChunksInfo = new DataTable("UnDeletedChunks");
                mdtUnDeletedChunksInfo.Locale = CultureInfo.CurrentCulture;
                // An unreadable, unverified or failing file is replaced by an empty table rather
                // than failing the constructor; the query ids it held are then lost.
                if (File.Exists(mstrUnDeletedChunksFilePath))
                {
                    try
                    {
                        if (Signatures.VerifySignXML(mstrUnDeletedChunksFilePath))
                        {
                            mdtUnDeletedChunksInfo = UnicodedXml.ReadUnicodedXml(mstrUnDeletedChunksFilePath).Tables[0];
                            // Files saved before AddinRun existed lack the column. Old rows get
                            // DBNull there, which matches neither "AddinRun = true" nor "AddinRun
                            // = false" in the orphan filter.
                            if(!mdtUnDeletedChunksInfo.Columns.Contains(UnDeletedChunksTableFields.AddinRun.ToString()))
                                mdtUnDeletedChunksInfo.Columns.Add(UnDeletedChunksTableFields.AddinRun.ToString(), typeof(Boolean));
                        }
                        else //if file authentication gets failed
                            InitializeUnDeletedChunksInfoTable();
                        return;
                    }
                    catch (Exception exp)
                    {
                        log.Error("Error in verifying the signatures of UndeletedChunks XML file : ", exp);
                        //On exception initialize to new table
                        InitializeUnDeletedChunksInfoTable();
                        return;
                    }
                }
                else //if file is not present then initialize the empty table
                    InitializeUnDeletedChunksInfoTable();
            }
            catch (Exception exp)
            {
                log.Error("Error in reading and deleting Undeleted Chunks file : ", exp);
                // On exception just Initialize the undeletedchunks table
                InitializeUnDeletedChunksInfoTable();
            }           
        }

        /// <summary>
        /// This functiion checks for the logged-in windows client registered with the same system and client and checks the orphan chunks on the basis of the system, client and username credentials.
        /// For instance if edition is queryshuttle commandline and a user is logged-in with same system and client in queryshuttle and queryshuttlecom then true is returned to further delete the chunks on the basis of editions.
        /// If edition is other then queryshuttle commandline then null is returned if there is only one windows client registered on the same system and client 
        /// , otherwise true is returned to delete the orphan chunks of windows clients registered/loggedin on multiple editions.
        /// </summary>
        /// <returns>Returns an array of adatables rows with filtered orphan chunk rows</returns>
        private DataRow[] GetAllOrphanChunksRowsToDelete()
        {
            Boolean blnMultipleQueries = false;
            bool blnExcelRunning=false;      

            // Add-in and server runner editions never clean orphans; only the other editions do.
            if (menuAppEdition == AppEdition.querySHUTTLERunAddIn2003 || menuAppEdition == AppEdition.querySHUTTLERunAddIn2007 || menuAppEdition == AppEdition.querySHUTTLEServerRunner)
                               return null; 

            // Process names are matched without extension, e.g. "excel" for excel.exe.
            if (Process.GetProcessesByName("excel").Length > 0)
                                         blnExcelRunning = true;
            // More than one queryshuttle/queryshuttlecom process means another instance may still
            // own stored rows. With Excel also running, nothing is deleted; without Excel, only
            // add-in rows are. With a single instance and Excel, only non-add-in rows; with
            // neither, every row of this user, system and client.
            blnMultipleQueries = (Process.GetProcessesByName("queryshuttle").Length + Process.GetProcessesByName("queryshuttlecom").Length > 1);
            if (blnMultipleQueries)
            {
                if (blnExcelRunning)
            	{
                    return null;
                }
            }

            try
            {
                // Builds e.g. "UserName = 'u' And SystemName = 'S1' And Client = '100' AND
                // AddinRun = true".
                StringBuilder sbWhere = new StringBuilder(255);
                sbWhere.Append(UnDeletedChunksTableFields.UserName.ToString());
                sbWhere.Append(" = '");
                sbWhere.Append(EscapeFilterValue(mobjChunkDeletionInfo.UserName));
                sbWhere.Append("' And ");
                sbWhere.Append(UnDeletedChunksTableFields.SystemName.ToString());
                sbWhere.Append(" = '");
                sbWhere.Append(EscapeFilterValue(mobjChunkDeletionInfo.SystemName));
                sbWhere.Append("' And ");
                sbWhere.Append(UnDeletedChunksTableFields.Client.ToString());
                sbWhere.Append(" = '");
                sbWhere.Append(EscapeFilterValue(mobjChunkDeletionInfo.Client));
                sbWhere.Append("'");              
                if (blnMultipleQueries)
	            {  
                    sbWhere.Append(" AND ");
                    sbWhere.Append(UnDeletedChunksTableFields.AddinRun.ToString());
                    sbWhere.Append(" = true");
                }
                else if (blnExcelRunning)
	            {  
                    sbWhere.Append(" AND ");
                    sbWhere.Append(UnDeletedChunksTableFields.AddinRun.ToString());
                    sbWhere.Append(" = false");
                }
                // Select returns an empty array when nothing matches; a filter that fails to parse
                // throws, and null is returned instead.
                return mdtUnDeletedChunksInfo.Select(sbWhere.ToString());
            }
            catch (Exception  exp)
            {
                log.Error("Error in getting all the orphan chunk rows for the current user, current logged-in system and client :", exp);
                return null;
            }
        }  

        /// <summary>
        /// Escapes single quotes of a value used inside a quoted data table filter literal
        /// </summary>
        private static string EscapeFilterValue(string pstrValue)
        {
            // "a'b" becomes "a''b", so the value stays inside its quoted literal. Null stays null;
            // StringBuilder appends nothing for it, giving ''.
            return pstrValue == null ? null : pstrValue.Replace("'", "''");
        }
      
        /// <summary>
        /// This function initializes the undeleted chunks datatable containing the columns for query id , name,system name and client
        /// </summary>
        private void InitializeUnDeletedChunksInfoTable()
        {
            // ReadXml, the insert and the filter look columns up by these names, so the set must
            // match files written earlier.
            mdtUnDeletedChunksInfo.Columns.Add(UnDeletedChunksTableFields.QueryID.ToString(), typeof(string));
            mdtUnDeletedChunksInfo.Columns.Add(UnDeletedChunksTableFields.UserName.ToString(), typeof(string));
            mdtUnDeletedChunksInfo.Columns.Add(UnDeletedChunksTableFields.SystemName.ToString(), typeof(string));
            mdtUnDeletedChunksInfo.Columns.Add(UnDeletedChunksTableFields.Client.ToString(), typeof(string));
            mdtUnDeletedChunksInfo.Columns.Add(UnDeletedChunksTableFields.AddinRun.ToString(), typeof(bool));
        }

        /// <summary>
        /// This function calls the main RFM ( 'Z_ATH_GET_QUERY_RESULTS/Z_ATH_GET_QUERY_BIFILE_RESULTS' ) again to stop/terminate unneccessary extraction on SAP
        /// But chunk files are deleted on the basis of status code 
        /// </summary>
        /// <param name="pobjExtractor">SapdataExtractor class instance</param>
        /// <param name="pstrQueryID">chunk file id</param>
        private static void TerminateMainFMCall(SapDataExtractor pobjExtractor, string pstrQueryID)
        {
            // Errors are logged and swallowed, so one failing query id doesn't stop the loop over
            // orphans.
            try
            {
                QueryResultDetail objChunkResult = null;
                pobjExtractor.ContinueForNextChunk(ref objChunkResult, false, pstrQueryID, 0, true, false);
            }
            catch (Exception exp)
            {
                log.Error("Error in terminating the Main FM Call and deleting all the chunks", exp);
                // No error message pop-up because there is no interest of the user.             
            }
        }

        /// <summary>
        /// Writes the current data in the XML file specified by the mstrUnDeletedChunksFilePath member of this class
        /// </summary>      
        private void WriteXml()
        {
            // Signing must follow every write, since ReadXml replaces any file that fails the
            // signature check with an empty table.
            UnicodedXml.WriteUnicodedXml(mdtUnDeletedChunksInfo, mstrUnDeletedChunksFilePath);
            Signatures.SigningXML(mstrUnDeletedChunksFilePath);
        }

        #endregion
    }
}
