/*
 * Keeps two logs of query runs, a run log and an unattended log, as DataTables mirrored in XML
 * files. The files live in a folder given to the constructor or, when none is given, the default
 * log folder from the application options. Both constructors load the two files, run log first.
 * WriteLog appends a row, passes one-row copies to listeners of the static events and rewrites the
 * whole file. WriteUnattendedLog takes the next run ID, writes the run entry through WriteLog and
 * then its own entry under the same ID. A static lock serializes writes across instances, and the
 * Read methods return copies of the live tables.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using log4net;
using Talberen.Athena.AthenaEngine.AppOptions;
using Talberen.Athena.AthenaEngine.Component;
using Talberen.Athena.AthenaEngine.Resource;

namespace Talberen.Athena.AthenaEngine.LogMngr
{
    public sealed class LogManager
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(typeof(LogManager));
        /// <summary>
        /// Static, so writers in every LogManager instance share it. C# locks are re-entrant, which
        /// lets the error paths call WriteLog and WriteUnattendedLog again while already holding
        /// it.
        /// </summary>
        private static readonly object padlock = new object();
        private DataTable mdtblRunLogInfo;
        private DataTable mdtblUnattendedLogInfo;
        /// <summary>
        /// Set by WriteLog in its enterprise branch and reused by WriteUnattendedLog, which adds
        /// the unattended row to the same object.
        /// </summary>
        private EshuttleEventArgs mobjEshuttleEventArgs;
        private SentinelEventArgs mobjSentinelEventArgs;

        //Related to Server Runner
        private string mstrLogFilePath_SrvrRunner = string.Empty;

        //end Related to Server Runner

        public LogManager(string pstrLogFilePath)
        {
            mdtblRunLogInfo = new DataTable("AthenaQueryLog");
            mdtblUnattendedLogInfo = new DataTable("UnattendedLog");
            // File names are appended to the folder string with no separator, so one is added
            // here. The default folder is used as it stands and must already end with one.
            mstrLogFilePath_SrvrRunner = pstrLogFilePath + "\\";
            // The run log is loaded first because, when its file is missing,
            // PopulateRunLogInfoTable deletes the unattended file. The next call then starts that
            // log empty.
            PopulateRunLogInfoTable();
            PopulateUnattendedLogInfoTable();
        }

        /// <summary>
        /// Both the run log and the unattended log are loaded from the default log folder.
        /// </summary>
        public LogManager()
        {
            mdtblRunLogInfo = new DataTable("AthenaQueryLog");
            mdtblUnattendedLogInfo = new DataTable("UnattendedLog");
            PopulateRunLogInfoTable();
            PopulateUnattendedLogInfoTable();
        }

        /// <summary>
        /// Static events are shared by all instances and raised with a null sender. A handler added
        /// once receives entries written through any instance.
        /// </summary>
        public static event EshuttleEventHandler OnEshuttleEvent;

        public static event SentinelEventHandler OnSentinelEvent;

        /// <summary>
        /// Replaces the table with the first table read from the XML file and takes the file's
        /// columns as they are. When the file is missing, it deletes the unattended log file and
        /// builds the run log schema.
        /// </summary>
        public void PopulateRunLogInfoTable()
        {
            var logFilePath = this.mstrLogFilePath_SrvrRunner;

            if (string.IsNullOrEmpty(logFilePath))
            {
                logFilePath = ApplicationOptions.Instance.ApplicationDefault.DefaultPathLogFile;

            }

            logFilePath += @"querySHUTTLELog.xml";

            if (File.Exists(logFilePath))
            {
                try
                {
                    mdtblRunLogInfo = UnicodedXml.ReadUnicodedXml(logFilePath).Tables[0];
                }
                catch (Exception ex)
                {
                    log.Error("Invalid or corrupted file", ex);

                    // An unreadable file is logged and then raised as LogManagerException, so a
                    // constructor call fails instead of overwriting the existing file later.
                    throw new LogManagerException(AthenaEngineResource.IDM_CorruptedLogFile);
                }
            }
            else
            {
                try
                {
                    // Uses the constructor's folder field directly, not the default-folder
                    // fallback above. A failed delete is only logged.
                    File.Delete(mstrLogFilePath_SrvrRunner + @"querySHUTTLEUnattendedLog.xml");
                }
                catch (Exception ex)
                {
                    log.Error("Error while deleting a log file", ex);
                }

                //Log file does not exist
                InitializeRunLogInfoTable();

                //If the log file does not exist, then any traces of existing log entries have to be cleared
                mdtblRunLogInfo.Rows.Clear();
            }
        }

        /// <summary>
        /// Appends one row. It then either hands the row to enterprise listeners without touching
        /// the file, or rewrites the whole run log file.
        /// </summary>
        public void WriteLog(RunLogInfoStruct pobjRunLogInfoStruct)
        {
            lock (padlock)
            {
                try
                {
                    //fill the log data
                    DataRow drLogInfo = mdtblRunLogInfo.NewRow();
                    // Column names are the enum member names. If a file was loaded without one of
                    // these columns, the assignment throws and the call goes to the catch block.
                    drLogInfo[RunLogInfo.QueryFileName.ToString()] = pobjRunLogInfoStruct.QueryFileName;
                    drLogInfo[RunLogInfo.UserName.ToString()] = pobjRunLogInfoStruct.UserName;
                    drLogInfo[RunLogInfo.DateTimeOfRun.ToString()] = pobjRunLogInfoStruct.DateTimeOfRun;
                    drLogInfo[RunLogInfo.SAPSystem.ToString()] = pobjRunLogInfoStruct.SAPSystem;
                    drLogInfo[RunLogInfo.NumberOfRecords.ToString()] = pobjRunLogInfoStruct.NumberOfRecords;
                    drLogInfo[RunLogInfo.TimeToExecute.ToString()] = pobjRunLogInfoStruct.TimeToExecute;
                    drLogInfo[RunLogInfo.TablesUsed.ToString()] = pobjRunLogInfoStruct.TablesUsed;
                    drLogInfo[RunLogInfo.OutputFields.ToString()] = pobjRunLogInfoStruct.OutputFields;
                    drLogInfo[RunLogInfo.SelectionFields.ToString()] = pobjRunLogInfoStruct.SelectionFields;
                    drLogInfo[RunLogInfo.ResultFileName.ToString()] = pobjRunLogInfoStruct.OutputFileName;
                    drLogInfo[RunLogInfo.ReasonForRun.ToString()] = pobjRunLogInfoStruct.ReasonForRun;
                    drLogInfo[RunLogInfo.Client.ToString()] = pobjRunLogInfoStruct.Client;
                    drLogInfo[RunLogInfo.ID.ToString()] = pobjRunLogInfoStruct.ID;

                    mdtblRunLogInfo.Rows.Add(drLogInfo);

                    if (OnSentinelEvent != null)
                    {
                        // Listeners get a one-row table with the same schema instead of the live
                        // table, so what they do with it does not affect the log.
                        DataTable tblLogTable = mdtblRunLogInfo.Clone();
                        DataRow drLogRow = tblLogTable.NewRow();
                        drLogRow.ItemArray = drLogInfo.ItemArray;
                        tblLogTable.Rows.Add(drLogRow);
                        mobjSentinelEventArgs = new SentinelEventArgs();
                        mobjSentinelEventArgs.LogTable = tblLogTable;
                        // A record count of -1 suppresses the Sentinel event. Exceptions from its
                        // handlers are only logged, so a failing listener does not stop the write.
                        if (pobjRunLogInfoStruct.NumberOfRecords != -1)
                        {
                            try
                            {
                                OnSentinelEvent(null, mobjSentinelEventArgs);
                            }
                            catch (Exception listenerEx)
                            {
                                log.Error("Error in a log listener", listenerEx);
                            }
                        }
                    }

                    // With the enterprise app type and at least one subscriber, the entry is
                    // forwarded and the method returns before the file write, so the run log file
                    // is left unchanged in that mode.
                    if (ApplicationOptions.Instance.ApplicationDefault.LastRunAsAppType.Equals(RunAsAppType.EnterpriseApp) && OnEshuttleEvent != null)
                    {                   //Enterprise version is running - transfer the log
                        DataTable tblLogTable = mdtblRunLogInfo.Clone();
                        DataRow drLogRow = tblLogTable.NewRow();
                        drLogRow.ItemArray = drLogInfo.ItemArray;
                        tblLogTable.Rows.Add(drLogRow);
                        mobjEshuttleEventArgs = new EshuttleEventArgs(EshuttleEventType.WriteLog);
                        mobjEshuttleEventArgs.LogTable = tblLogTable;

                        // Only counts other than -1 and 0 are forwarded. For example, a run with 0
                        // records is added to the table but reaches no enterprise listener and,
                        // because of the return, not the file either.
                        if (pobjRunLogInfoStruct.NumberOfRecords != -1 && pobjRunLogInfoStruct.NumberOfRecords != 0)
                            OnEshuttleEvent(null, mobjEshuttleEventArgs);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    //An exception while writing the log means that the log file was probably corrupted
                    log.Error("Error while writing log in log file", ex);
                    //Backup the log file for reference
                    var logPath = ApplicationOptions.Instance.ApplicationDefault.DefaultPathLogFile;
                    // The backup is taken from the default folder even when the constructor was
                    // given another one. Its name carries the current tick count, so successive
                    // backups do not overwrite each other.
                    if (File.Exists(logPath + @"querySHUTTLELog.xml"))
                    {
                        File.Copy(logPath + @"querySHUTTLELog.xml", logPath + @"querySHUTTLELog_Backup" + DateTime.Now.Ticks.ToString() + ".xml");
                    }

                    //Re-initialize with a clean log
                    InitializeRunLogInfoTable();

                    //If user is running from a installed version of the product, write to the log once more
                    if (ApplicationOptions.Instance.ApplicationDefault.LastRunAsAppType.Equals(RunAsAppType.DesktopApp) || ApplicationOptions.Instance.ApplicationDefault.LastRunAsAppType.Equals(RunAsAppType.ConnectApp))
                    {
                        // Only the desktop and connect app types retry. InitializeRunLogInfoTable
                        // adds missing columns and keeps existing rows, so the retry can succeed
                        // when a missing column caused the failure. Other types return without
                        // writing the file.
                        WriteLog(pobjRunLogInfoStruct);
                    }

                    return;
                }

                var strLogFilePath = mstrLogFilePath_SrvrRunner;
                if (string.IsNullOrEmpty(strLogFilePath))
                {
                    strLogFilePath = ApplicationOptions.Instance.ApplicationDefault.DefaultPathLogFile;
                }

                // The folder is created on first write, so a missing directory is not an error.
                // The file is then rewritten with every row in the table, not appended to.
                if (!Directory.Exists(strLogFilePath))
                {
                    Directory.CreateDirectory(strLogFilePath);
                }

                strLogFilePath += @"querySHUTTLELog.xml";

                //Write log
                UnicodedXml.WriteUnicodedXml(mdtblRunLogInfo, strLogFilePath);
            }
        }

        /// <summary>
        /// Clone copies only the schema and ImportRow copies each row, so changes to the returned
        /// table never reach the log. This read does not take the lock.
        /// </summary>
        public DataTable ReadLog()
        {
            DataTable dtblClonedTable = mdtblRunLogInfo.Clone();
            foreach (DataRow dataRow in mdtblRunLogInfo.Rows)
            {
                dtblClonedTable.ImportRow(dataRow);
            }
            return dtblClonedTable;
        }

        // Methods to Support Unattended Run

        public void PopulateUnattendedLogInfoTable()
        {
            // Loads the unattended log the same way as the run log, but a missing file only resets
            // this table and deletes nothing else.
            var logFilePath = this.mstrLogFilePath_SrvrRunner;

            if (string.IsNullOrEmpty(logFilePath))
            {
                logFilePath = ApplicationOptions.Instance.ApplicationDefault.DefaultPathLogFile;

            }

            logFilePath += @"querySHUTTLEUnattendedLog.xml";

            if (File.Exists(logFilePath))
            {
                try
                {
                    //Log file exists, so read into datatable
                    mdtblUnattendedLogInfo = UnicodedXml.ReadUnicodedXml(logFilePath).Tables[0];
                }
                catch (Exception ex)
                {
                    log.Error("Invalid or corrupted file", ex);

                    throw new LogManagerException(AthenaEngineResource.IDM_CorruptedLogFile);
                }
            }
            else
            {
                //Log file does not exist
                InitializeUnattendedLogInfoTable();

                //If the log file does not exist, then any traces of existing log entries have to be cleared
                mdtblUnattendedLogInfo.Rows.Clear();
            }
        }

        /// <summary>
        /// The run entry and the unattended entry share the ID from GetNextID, which links the two
        /// logs. The run entry is written first, under WriteLog's own hold of the lock.
        /// </summary>
        public void WriteUnattendedLog(RunLogInfoStruct pobjRunLogInfoStruct, UnattendedLogInfoStruct pobjUnattendedLogInfoStruct)
        {
            int newID = GetNextID();

            pobjRunLogInfoStruct.ID = newID;

            WriteLog(pobjRunLogInfoStruct);

            lock (padlock)
            {
                try
                {
                    //fill the log data
                    DataRow drUnattendedLog = mdtblUnattendedLogInfo.NewRow();

                    //If the log already contains an entry with the same runID, just replace it...happens when Runner fails...
                    DataRow[] foundRunRow = mdtblUnattendedLogInfo.Select("ID" + "=" + newID);
                    // Only the first row with this ID is removed before the new row is added. The
                    // table therefore keeps at most one entry per ID, as long as it had no
                    // duplicates before.
                    if (foundRunRow.Length > 0)
                    {
                        mdtblUnattendedLogInfo.Rows.Remove(foundRunRow[0]);
                    }

                    drUnattendedLog[UnattendedLogInfo.ID.ToString()] = newID;
                    drUnattendedLog[UnattendedLogInfo.Message.ToString()] = pobjUnattendedLogInfoStruct.Message;
                    drUnattendedLog[UnattendedLogInfo.TimeOfOccurence.ToString()] = pobjUnattendedLogInfoStruct.TimeOfOccurence;

                    mdtblUnattendedLogInfo.Rows.Add(drUnattendedLog);

                    if (ApplicationOptions.Instance.ApplicationDefault.LastRunAsAppType == RunAsAppType.EnterpriseApp && OnEshuttleEvent != null)
                    {                   //Enterprise version is running - transfer the log
                        DataTable tblLogTable = mdtblUnattendedLogInfo.Clone();
                        DataRow drLogRow = tblLogTable.NewRow();
                        drLogRow.ItemArray = drUnattendedLog.ItemArray;
                        tblLogTable.Rows.Add(drLogRow);

                        // Normally this is the args object WriteLog just built in its matching
                        // enterprise branch, still holding the run row, so listeners receive the
                        // run and unattended rows together. WriteLog may already have raised it
                        // with the run row alone, so a listener can see that run row twice.
                        // Without such args nothing is raised. The method returns before the file
                        // write either way.
                        if (mobjEshuttleEventArgs != null)
                        {
                            mobjEshuttleEventArgs.UnattendedLogTable = tblLogTable;
                            OnEshuttleEvent(null, mobjEshuttleEventArgs);
                        }
                        return;
                    }
                }
                catch (Exception ex)
                {
                    //An exception while writing the log means that the log file was probably corrupted
                    //Create. a new log file, with the current run...
                    log.Error("Exception while writing unattended log", ex);

                    //Re-initialize with a clean log
                    InitializeUnattendedLogInfoTable();

                    //If user is running from a installed version of the product, write to the log once more
                    if (ApplicationOptions.Instance.ApplicationDefault.LastRunAsAppType.Equals(RunAsAppType.DesktopApp) || ApplicationOptions.Instance.ApplicationDefault.LastRunAsAppType.Equals(RunAsAppType.ConnectApp))
                    {
                        // The retry repeats the whole method, including a new GetNextID and
                        // WriteLog call, so the run log receives this run again under the next ID.
                        WriteUnattendedLog(pobjRunLogInfoStruct, pobjUnattendedLogInfoStruct);
                    }

                    return;
                }

                var logFilePath = string.Empty;

                if (string.IsNullOrEmpty(mstrLogFilePath_SrvrRunner))
                {
                    logFilePath = ApplicationOptions.Instance.ApplicationDefault.DefaultPathLogFile;
                }
                else
                {
                    // Picks the folder the same way WriteLog does: the constructor's folder, else
                    // the default one.
                    logFilePath = this.mstrLogFilePath_SrvrRunner;
                }

                if (!Directory.Exists(logFilePath))
                {
                    Directory.CreateDirectory(logFilePath);
                }

                logFilePath += @"querySHUTTLEUnattendedLog.xml";

                //Write log
                UnicodedXml.WriteUnicodedXml(mdtblUnattendedLogInfo, logFilePath);
            }
        }

        public DataTable ReadUnattendedLog()
        {
            DataTable dtblClonedTable = mdtblUnattendedLogInfo.Clone();
            foreach (DataRow dataRow in mdtblUnattendedLogInfo.Rows)
            {
                dtblClonedTable.ImportRow(dataRow);
            }
            return dtblClonedTable;
        }

        //Methods to Support Unattended Run

        private void InitializeRunLogInfoTable()
        {
            //Initialize the run log table
            if (!mdtblRunLogInfo.Columns.Contains(RunLogInfo.QueryFileName.ToString()))
                mdtblRunLogInfo.Columns.Add(RunLogInfo.QueryFileName.ToString(), typeof(string));

            // Each column is added only when absent. The method can therefore run on a table
            // loaded from a file and fill in missing columns without losing rows or changing
            // existing column types.
            if (!mdtblRunLogInfo.Columns.Contains(RunLogInfo.UserName.ToString()))
                mdtblRunLogInfo.Columns.Add(RunLogInfo.UserName.ToString(), typeof(string));

            if (!mdtblRunLogInfo.Columns.Contains(RunLogInfo.DateTimeOfRun.ToString()))
                mdtblRunLogInfo.Columns.Add(RunLogInfo.DateTimeOfRun.ToString(), typeof(DateTime));

            if (!mdtblRunLogInfo.Columns.Contains(RunLogInfo.SAPSystem.ToString()))
                mdtblRunLogInfo.Columns.Add(RunLogInfo.SAPSystem.ToString(), typeof(string));

            if (!mdtblRunLogInfo.Columns.Contains(RunLogInfo.NumberOfRecords.ToString()))
                mdtblRunLogInfo.Columns.Add(RunLogInfo.NumberOfRecords.ToString(), typeof(int));

            if (!mdtblRunLogInfo.Columns.Contains(RunLogInfo.TimeToExecute.ToString()))
                mdtblRunLogInfo.Columns.Add(RunLogInfo.TimeToExecute.ToString(), typeof(TimeSpan));

            if (!mdtblRunLogInfo.Columns.Contains(RunLogInfo.TablesUsed.ToString()))
                mdtblRunLogInfo.Columns.Add(RunLogInfo.TablesUsed.ToString(), typeof(string));

            if (!mdtblRunLogInfo.Columns.Contains(RunLogInfo.OutputFields.ToString()))
                mdtblRunLogInfo.Columns.Add(RunLogInfo.OutputFields.ToString(), typeof(string));

            if (!mdtblRunLogInfo.Columns.Contains(RunLogInfo.SelectionFields.ToString()))
                mdtblRunLogInfo.Columns.Add(RunLogInfo.SelectionFields.ToString(), typeof(string));

            if (!mdtblRunLogInfo.Columns.Contains(RunLogInfo.ResultFileName.ToString()))
                mdtblRunLogInfo.Columns.Add(RunLogInfo.ResultFileName.ToString(), typeof(string));

            if (!mdtblRunLogInfo.Columns.Contains(RunLogInfo.ReasonForRun.ToString()))
                mdtblRunLogInfo.Columns.Add(RunLogInfo.ReasonForRun.ToString(), typeof(string));

            if (!mdtblRunLogInfo.Columns.Contains(RunLogInfo.Client.ToString()))
                mdtblRunLogInfo.Columns.Add(RunLogInfo.Client.ToString(), typeof(string));

            if (!mdtblRunLogInfo.Columns.Contains(RunLogInfo.ID.ToString()))
                mdtblRunLogInfo.Columns.Add(RunLogInfo.ID.ToString(), typeof(int));
        }

        private void InitializeUnattendedLogInfoTable()
        {
            //Initialize the Unattended log table
            if (!mdtblUnattendedLogInfo.Columns.Contains(UnattendedLogInfo.ID.ToString()))
                mdtblUnattendedLogInfo.Columns.Add(UnattendedLogInfo.ID.ToString(), typeof(int));

            if (!mdtblUnattendedLogInfo.Columns.Contains(UnattendedLogInfo.Message.ToString()))
                mdtblUnattendedLogInfo.Columns.Add(UnattendedLogInfo.Message.ToString(), typeof(string));

            if (!mdtblUnattendedLogInfo.Columns.Contains(UnattendedLogInfo.TimeOfOccurence.ToString()))
                mdtblUnattendedLogInfo.Columns.Add(UnattendedLogInfo.TimeOfOccurence.ToString(), typeof(DateTime));
        }

        /// <summary>
        /// Returns one more than the largest ID in the run log, or 1 when the log has no ID column
        /// or no rows. It works on the table's DefaultView, so the ascending ID sort it sets stays
        /// on that view afterwards.
        /// </summary>
        private int GetNextID()
        {
            var dView = mdtblRunLogInfo.DefaultView;

            if (!mdtblRunLogInfo.Columns.Contains(RunLogInfo.ID.ToString()))
                return 1;

            dView.Sort = "ID ASC";

            // After sorting, the last row holds the largest ID, converted through its string form.
            // Example: IDs 3, 7, 5 sort to 3, 5, 7 and the result is 8.
            if (dView.Count > 0)
                return Convert.ToInt32(dView[dView.Count - 1]["ID"].ToString()) + 1;
            else return 1;

        }
    }

    /// <summary>
    /// Raised by the Populate methods when a log file exists but cannot be read. It carries the
    /// resource message passed as strUserMessage.
    /// </summary>
    public class LogManagerException : ApplicationException
    {
        public LogManagerException(string strUserMessage)
            : base(strUserMessage)
        {
        }

        public LogManagerException(string strUserMessage, Exception innerException)
            : base(strUserMessage, innerException)
        {
        }
    }
}
