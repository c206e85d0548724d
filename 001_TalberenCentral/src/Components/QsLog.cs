/*
 * Sends and reads product run logs through LoggingService, writes each step to the log, and
 * rethrows any failure as BubbleUiException after logging it. The three-argument Save passes an
 * empty IP to the four-argument Save. That method picks a wire format by the current user's server
 * version. Multi-tenant servers get the first row of each table flattened into a '$'-separated
 * string. Other servers get a DataSet built from the caller's tables plus three added columns.
 * SyncLogs sends copies of the tables in a DataSet and returns the service's result list.
 */
using System;
using System.Collections;
using System.Data;
using Talberen.Central.Client.Common;
using Talberen.Central.Utilities;
using Talberen.Central.WebProxy;
using System.Reflection;

namespace Talberen.Central.Components
{
    public class QsLog : Log
    {
        static readonly log4net.ILog objLog = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Both values go to the base constructor, and the methods below read them back as
        /// mAuthentication and mCurrentUser to build LoggingService and to choose the save format.
        /// </summary>
        public QsLog(IWindowsAuthentication authentication, ILoggedInUser currentUser)
            : base(authentication, currentUser)
        {

        }

        public override System.Data.DataSet GetLogTable()
        {
            try
            {
                objLog.Debug("CENTRAL: Getting Qs Log Table Started");
                LoggingService objLogService = new LoggingService(mAuthentication);
                // Reads the log for the QuerySHUTTLE product id, whichever product the license
                // holds.
                var logTable = objLogService.ReadLog(ProductID.QuerySHUTTLE);
                objLog.Debug("CENTRAL: Getting Qs Log Table: Success");
                return logTable;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        public void Save(DataTable dtRunLog, DataTable dtUnAttendedLog, string pstrSystemUsageLevel)
        {
            try
            {
                objLog.Debug("CENTRAL: Write Query Run log on Server Started");
                // An empty IP makes the multi-tenant string end with the user name and a '$'. On
                // the other path it stores an empty SQLShuttleIP value.
                this.Save(dtRunLog, dtUnAttendedLog, pstrSystemUsageLevel, string.Empty);
                objLog.Debug("CENTRAL: Write Query Run log on Server: Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Save log for SQLShuttle using FTP related info.
        /// </summary>
        /// <param name="pstrSystemUsageLevel"></param>
        /// <param name="dtRunLog"></param>
        /// <param name="pstrSQLShuttleIP"></param>
        public void Save(DataTable dtRunLog, DataTable dtUnAttendedLog, string pstrSystemUsageLevel, string pstrSQLShuttleIP)
        {
            try
            {
                objLog.Debug("CENTRAL: Write Query Run log on Server for SQLSHUTTLE Started");

                // This format is applied only to the DateTimeOfRun column, giving a
                // year-month-day, 24-hour layout in place of the culture's default DateTime text.
                string strRecordsetType = "yyyy-MM-dd HH:mm:ss";
                string lstrDateTime = "DateTimeOfRun";

                LoggingService objLogService = new LoggingService(mAuthentication);
                if (mCurrentUser.ServerVersion == global::Talberen.Central.Client.Common.EnumServerVersion.MultiTenant)
                {
                    string strLogValues = string.Empty;
                    string strUnAttendedLogValues = string.Empty;
                    strLogValues = mAuthentication.ApplicationUrl.ToString() + "$";
                    // Only Rows[0] is read. An empty table throws and ends in BubbleUiException,
                    // and a DBNull in DateTimeOfRun fails the DateTime cast. Example: columns
                    // QueryName="Q1" and RowCount=5, with level "L" and user "u", give the URL,
                    // then $Q1$5$L$u$, then the IP.
                    for (int i = 0; i < dtRunLog.Columns.Count; i++)
                    {
                        if (dtRunLog.Columns[i].ColumnName == lstrDateTime)
                        {
                            strLogValues = strLogValues + ((DateTime)dtRunLog.Rows[0][i]).ToString(strRecordsetType) + "$";
                        }
                        else
                        {
                            strLogValues = strLogValues + dtRunLog.Rows[0][i].ToString() + "$";
                        }
                    }
                    strLogValues = strLogValues + pstrSystemUsageLevel + "$";
                    strLogValues = strLogValues + mAuthentication.UserName + "$";
                    strLogValues += pstrSQLShuttleIP;

                    // With no unattended table, the service receives an empty string as the second
                    // value.
                    if (dtUnAttendedLog != null)
                    {
                        objLog.Debug("CENTRAL: unattended log exists. ");
                        for (int i = 0; i < dtUnAttendedLog.Columns.Count; i++)
                        {
                            if (dtUnAttendedLog.Columns[i].ColumnName == lstrDateTime)
                            {
                                strUnAttendedLogValues = strUnAttendedLogValues + ((DateTime)dtUnAttendedLog.Rows[0][i]).ToString(strRecordsetType) + "$";
                            }
                            else
                            {
                                strUnAttendedLogValues = strUnAttendedLogValues + dtUnAttendedLog.Rows[0][i].ToString() + "$";
                            }
                        }
                    }

                    objLogService.WriteLog(strLogValues, strUnAttendedLogValues);
                }
                else
                {
                    // The caller's table gets three new columns in place. A table that already has
                    // them, such as one passed here before, makes Columns.Add throw.
                    dtRunLog.Columns.Add("SystemUsageLevel", typeof(string)); //SUL
                    dtRunLog.Columns.Add("ShuttleUserName", typeof(string));
                    dtRunLog.Columns.Add("SQLShuttleIP", typeof(string));
                    dtRunLog.Rows[0]["SystemUsageLevel"] = pstrSystemUsageLevel;
                    dtRunLog.Rows[0]["ShuttleUserName"] = mAuthentication.UserName;
                    dtRunLog.Rows[0]["SQLShuttleIP"] = pstrSQLShuttleIP;
                    DataSet dstLog = new DataSet();
                    // Adding the caller's own table ties it to this new DataSet. A table that
                    // already belongs to another DataSet makes Add throw.
                    dstLog.Tables.Add(dtRunLog);
                    if (dtUnAttendedLog != null)
                    {
                        dstLog.Tables.Add(dtUnAttendedLog);
                    }
                    // Writes on this path are tagged XSHUTTLE, not the license's product id.
                    objLogService.WriteLog_101(dstLog, ProductID.XSHUTTLE);
                }
                objLog.Debug("CENTRAL: Write Query Run log on Server for SQLSHUTTLE: Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }


        public ArrayList SyncLogs(DataTable dtRunLog, DataTable dtUnAttendedLog)
        {
            try
            {
                LoggingService objLogService = new LoggingService(mAuthentication);
                DataSet dstLog = new DataSet();
                // Copies leave the caller's tables unchanged and free of dstLog, so they may still
                // belong to another DataSet.
                dstLog.Tables.Add(dtRunLog.Copy());
                if (dtUnAttendedLog != null)
                {
                    dstLog.Tables.Add(dtUnAttendedLog.Copy());
                }

                // The product id comes from the License singleton, and the service's ArrayList is
                // handed to the caller as is.
                ArrayList arryPopUpDisplayedObjects = objLogService.WriteLog_101(dstLog, License.Instance.ProductId);
                return arryPopUpDisplayedObjects;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        public override ArrayList Write(DataSet pdsetLogValues)
        {
            return new ArrayList();
        }
    }
}
