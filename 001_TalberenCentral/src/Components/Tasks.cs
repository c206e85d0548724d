/*
 * Builds a table of the current user's open tasks for display. GetTaskList delegates to
 * GetTasksDataTable, which asks a ListService for the "My Tasks" view of the "Tasks" list. It
 * keeps only the rows whose workflow link names a file type handled by the licensed edition and
 * whose completion is below 100 percent. It then copies selected ows_ fields into a fixed
 * ten-column table, with every column typed as string. GetFileNameOrLink splits a workflow link
 * into its link and its display file name, and GetDateFromString turns a list date into a short
 * local date-time string. If the service call fails, the method still returns the empty ten-column
 * table.
 */
using System;
using System.Data;
using log4net;

namespace Talberen.Central.Components
{
    public class Tasks
    {
        private static readonly ILog objLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #region Public Methods
        /// <summary>
        /// This method could be usefull to get Current Tasks for the user.
        /// </summary>
        /// <returns>Returns Task list data table.</returns>
        public DataTable GetTaskList()
        {
            return GetTasksDataTable();
        }

        /// <summary>
        /// Gets the tasks assigned to the user from WSS_TaskList.
        /// </summary>
        /// <returns></returns>
        private DataTable GetTasksDataTable()
        {
            try
            {
                objLog.Debug("CENTRAL: Getting Tasks DataTable: Started");
                DataTable objData = null;
                // The ListService is given a null credentials object.
                Central.Client.Common.IWindowsAuthentication windowCredentials = null;
                WebProxy.ListService objList = new WebProxy.ListService(windowCredentials);
                try
                {
                    // A failure in the service call is logged and swallowed, so objData stays null
                    // and the empty table below is returned.
                    objData = objList.GetTaskList("Tasks", "My Tasks", Client.Common.EnumServerVersion.SPNONE, "");
                }
                catch (Exception ex)
                {
                    objLog.Error("CENTRAL :" + ex.Message, ex);
                }
                // Columns are filled by index further down. Index 0 is ID and index 9 is Created
                // on, so adding, removing or reordering columns here shifts every drNew[n]
                // assignment.
                DataTable objEDataTable = new DataTable();
                objEDataTable.Columns.Add("ID");
                objEDataTable.Columns.Add("FileLink");
                objEDataTable.Columns.Add("FileName");
                objEDataTable.Columns.Add("UniqueID");
                objEDataTable.Columns.Add("Title");
                objEDataTable.Columns.Add("Status");
                objEDataTable.Columns.Add("Priority");
                objEDataTable.Columns.Add("Due Date");
                objEDataTable.Columns.Add("% Complete");
                objEDataTable.Columns.Add("Created on");

                if (objData == null)
                {
                    return objEDataTable;
                }

                // Without a workflow link column no task can be matched to a file, so the result
                // stays empty.
                if (objData.Columns.Contains("ows_WorkflowLink"))
                {
                    foreach (DataRow dr in objData.Rows)
                    {
                        // An empty result means the link does not match any extension for the
                        // current edition, and that task is skipped.
                        string fileName = GetFileNameOrLink(dr["ows_WorkflowLink"].ToString(), true);
                        if (fileName.Length > 0)
                        {
                            string strPercentCompete = dr["ows_PercentComplete"].ToString();
                            if (strPercentCompete.Length == 0)
                            {
                                strPercentCompete = "0";
                            }
                            // The value is parsed with the invariant culture, so a stored "0.5"
                            // reads as one half whatever the user's locale. It is then scaled by
                            // 100: "0.5" gives 50, shown as "50", and an empty value counts as 0.
                            double dblPercentCompete = Convert.ToDouble(strPercentCompete, System.Globalization.CultureInfo.InvariantCulture);
                            dblPercentCompete = dblPercentCompete * 100;
                            strPercentCompete = dblPercentCompete.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            // Tasks reported as exactly 100 percent complete are left out.
                            if (dblPercentCompete != 100)
                            {
                                objLog.Debug("CENTRAL: task is not 100 percent ");
                                DataRow drNew = objEDataTable.NewRow();
                                // Each copy checks that the column exists and is not null first.
                                // Missing fields leave that cell as DBNull.
                                if (dr.Table.Columns.Contains("ows_Id") && !dr.IsNull("ows_Id"))
                                {
                                    drNew[0] = dr["ows_Id"].ToString();
                                }
                                if (dr.Table.Columns.Contains("ows_WorkflowLink") && !dr.IsNull("ows_WorkflowLink"))
                                {
                                    drNew[1] = GetFileNameOrLink(dr["ows_WorkflowLink"].ToString(), false);
                                    drNew[2] = GetFileNameOrLink(dr["ows_WorkflowLink"].ToString(), true);
                                }
                                if (dr.Table.Columns.Contains("ows_UniqueId") && !dr.IsNull("ows_UniqueId"))
                                {
                                    drNew[3] = dr["ows_UniqueId"].ToString();
                                }
                                if (dr.Table.Columns.Contains("ows_Title") && !dr.IsNull("ows_Title"))
                                {
                                    drNew[4] = dr["ows_Title"].ToString();
                                }
                                if (dr.Table.Columns.Contains("ows_Status") && !dr.IsNull("ows_Status"))
                                {
                                    drNew[5] = dr["ows_Status"].ToString();
                                }
                                if (dr.Table.Columns.Contains("ows_Priority") && !dr.IsNull("ows_Priority"))
                                {
                                    drNew[6] = dr["ows_Priority"].ToString();
                                }
                                drNew[8] = strPercentCompete;

                                if (dr.Table.Columns.Contains("ows_Created Date") && !dr.IsNull("ows_Created Date"))
                                {
                                    drNew[9] = GetDateFromString(dr["ows_Created Date"].ToString());
                                }

                                objEDataTable.Rows.Add(drNew);
                            }
                        }
                    }
                }
                objLog.Debug("CENTRAL: Getting Tasks DataTable: Success");
                return objEDataTable;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the input unchanged when it cannot be parsed as a date. Otherwise it returns the
        /// current culture's short date, a space, and its short time.
        /// </summary>
        private string GetDateFromString(string pstrDateTime)
        {
            objLog.Debug("CENTRAL: Getting Date From String: Started");
            string returnValue = string.Empty;
            returnValue = pstrDateTime;
            //2007-08-03 12:59:50Z
            if (pstrDateTime.Length > 0)
            {
                // A "#" after the first character marks a prefix that is dropped with it:
                // "1;#value" becomes "value". A "#" at position 0 is kept.
                int iPos = pstrDateTime.IndexOf("#");
                if (iPos > 0)
                {
                    pstrDateTime = pstrDateTime.Substring(iPos + 1);
                }
            }
            try
            {
                // Convert.ToDateTime parses with the current culture, so the formats it accepts
                // depend on the machine's settings.
                DateTime convertedDate = System.Convert.ToDateTime(pstrDateTime);
                returnValue = convertedDate.ToShortDateString() + " " + convertedDate.ToShortTimeString();
            }
            catch
            {
                objLog.Debug("CENTRAL: cannot convert string to date time");
            }
            objLog.Debug("CENTRAL: Getting Date From String: Started");
            return returnValue;
        }

        /// <summary>
        /// Returns the link when pblnGetFileName is false and the display file name when it is
        /// true. An empty input gives an empty string, which callers treat as "no match".
        /// </summary>
        private string GetFileNameOrLink(string pstrValue, bool pblnGetFileName)
        {
            try
            {
                objLog.Debug("CENTRAL: Getting File Name Or Link: Started, parameter pstrValue: " + pstrValue + ", pblnGetFileName: " + pblnGetFileName);
                string strValue = string.Empty;
                if (pstrValue.Length > 0)
                {
                    string tagStr = string.Empty;

                    // The licensed edition decides which extensions count as task files. Each list
                    // is comma-separated and tried in order.
                    switch (License.Instance.Edition)
                    {
                        case License.EnuCallingApp.transactionSHUTTLE:
                        case License.EnuCallingApp.runSHUTTLE:
                            objLog.Debug("CENTRAL: Calling app TxShuttle or runshuttle");
                            tagStr = ".TxR,.TxR(link),.TxR(multi)";
                            break;
                        case License.EnuCallingApp.TxRunnerAddIn2000:
                        case License.EnuCallingApp.TxRunnerAddIn2002:
                        case License.EnuCallingApp.TxRunnerAddIn2003:
                        case License.EnuCallingApp.TxRunnerAddIn2007:
                        case License.EnuCallingApp.TxRunnerAddIn2010:
                            objLog.Debug("CENTRAL: Calling app runshuttle Addin");
                            tagStr = ".xls,.xlsb,.xlsm,.xlsx,.xlt,.xltb,.xltm,.xltx";
                            break;
                        case License.EnuCallingApp.querySHUTTLE:
                        case License.EnuCallingApp.xSHUTTLE:
                            objLog.Debug("CENTRAL: Calling app queryShuttle or xshuttle");
                            tagStr = ".qsq,.qsq(link)";
                            break;
                        case License.EnuCallingApp.QsRunnerAddIn2000:
                        case License.EnuCallingApp.QsRunnerAddIn2002:
                        case License.EnuCallingApp.QsRunnerAddIn2003:
                        case License.EnuCallingApp.QsRunnerAddIn2007:
                        case License.EnuCallingApp.QsRunnerAddIn2010:
                            objLog.Debug("CENTRAL: Calling app queryshuttle Addin");
                            tagStr = ".xls,.xlsb,.xlsm,.xlsx,.xlt,.xltb,.xltm,.xltx";
                            break;
                        case License.EnuCallingApp.others:
                            break;
                    }
                    string[] values = tagStr.Split(',');
                    foreach (String tag in values)
                    {
                        // A value with a comma is read as "link, description". A tag is matched
                        // only when it is immediately followed by the comma, and the first tag
                        // that matches wins.
                        if (pstrValue.Contains(","))
                        {
                            int pos = pstrValue.IndexOf(tag + ",", StringComparison.OrdinalIgnoreCase);
                            if (pos > -1)
                            {
                                if (pblnGetFileName)
                                {
                                    objLog.Debug("CENTRAL: get file name to be shown as link text");
                                    // For "a/Report.TxR, Report" and tag ".TxR", the text after
                                    // ".TxR," is " Report". The tag is added and the result
                                    // trimmed, giving "Report.TxR". The link branch gives
                                    // "a/Report.TxR". For "a/x.TxR(link), y", the tag ".TxR," does
                                    // not match, but ".TxR(link)," does.
                                    strValue = pstrValue.Substring(pos + tag.Length + 1) + tag;
                                    strValue = strValue.Trim();
                                    break;
                                }
                                else
                                {
                                    objLog.Debug("CENTRAL: get full http path of file");
                                    strValue = pstrValue.Substring(0, pos) + tag;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Without a comma the tag may appear anywhere in the value, ignoring
                            // case. The result is either the last path segment or the whole value.
                            int pos = pstrValue.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
                            if (pos > -1)
                            {
                                if (pblnGetFileName)
                                {
                                    strValue = System.IO.Path.GetFileName(pstrValue);
                                }
                                else
                                {
                                    strValue = pstrValue;
                                }

                            }
                        }
                    }
                }
                objLog.Debug("CENTRAL: Getting File Name Or Link: Started, return strValue: " + strValue);
                return strValue;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }
        #endregion
    }
}
