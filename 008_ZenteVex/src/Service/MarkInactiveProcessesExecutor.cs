using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Reflection;
using System.Resources;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using RaltaFen.SQL;

namespace ZenteVex.Service
{
    /// <summary>
    /// Finds processes whose SharePoint list item can no longer be read, marks them inactive, and
    /// optionally deletes their workflows. It can also report them only, as a dry run, and emails a
    /// summary.
    /// </summary>
    public class MarkInactiveProcessesExecutor : ExecutorCommon,
        IServiceExecutor
    {
        private static SVLogger logger =
            SVLogManager.GetLogger
                (MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVLogger trace_logger =
            SVLogManager.GetLogger
                ("Trace." +
                 MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVLogger timer_logger =
            SVLogManager.GetLogger
                ("Timer." +
                 MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private string strUsersToNotify;
        private bool blnIsDryRun;
        private bool blnIsDeleteProcesses;

        private static ResourceManager objResourceManager =
            new ResourceManager
            ("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        public string UsersToNotify
        {
            get { return this.strUsersToNotify; }
            set { this.strUsersToNotify = value; }
        }

        public bool IsDryRun
        {
            get { return this.blnIsDryRun; }
            set { this.blnIsDryRun = value; }
        }

        public bool IsDeleteProcesses
        {
            get { return this.blnIsDeleteProcesses; }
            set { this.blnIsDeleteProcesses = value; }
        }

        /// <summary>
        /// Everything runs in one workflow transaction. Any exception rolls back all marks and
        /// deletions and is rethrown to Execute.
        /// </summary>
        private string PerformMarkInactiveOperation
            (bool pblnIsDryRun, bool pblnIsDeleteWorkflow,
                SVConfigurationContext pobjConfigurationContext)
        {
            MarkInactiveProcessesExecutor.trace_logger.Entering();
            string strResult = string.Empty;
            WFContext wfContext = null;

            try
            {
                ArrayList alErrors = new ArrayList();

                using (ContextWrapper wrapper =
                    SVUtility.GetContextWrapper
                        (pobjConfigurationContext))
                {
                    wfContext = wrapper.GetContext();
                    wfContext.beginTransaction();

                    // Processes come from all sites. Each row must carry the columns read below,
                    // and Context2 and Context must be GUID strings.
                    DataTable dt = WFProcessHelper.QueryAllSites(wfContext, null);

                    //For each process, check if its item in the sharepoint list can be read. If not, store the process in the error list.
                    for (int dt_index = 0; dt_index < dt.Rows.Count; ++dt_index)
                    {
                        DataRow drowProcess = dt.Rows[dt_index];

                        try 
                        { 
                            // Any exception in opening the site, finding the item or reading its
                            // Created field counts as "item missing", including malformed GUIDs
                            // and permission errors.
                            using (SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(new Guid((string)drowProcess["Context2"]),
                                                                                    new Guid((string)drowProcess["Context"])))
                            {
                                SPSite site = swPair.Site;
                                SPWeb web = swPair.Web;
                                SPListItem workflowItem = SVUtility.GetListItem((string)(drowProcess["ReferenceId"]), web);
                                DateTime dtCreatedDate = (DateTime)workflowItem["Created"];
                            }
                        }
                        catch (Exception ex)
                        {
                            // The order of these entries is fixed. Index 2 (ProcessId) and index 5
                            // (ReferenceId) are read back by position below, and the dry-run CSV
                            // header follows this same order.
                            ArrayList alArray = new ArrayList();
                            alArray.Add(drowProcess["ProcessName"]);
                            alArray.Add(drowProcess["ProcessDefinitionName"]);
                            alArray.Add(drowProcess["ProcessId"]);
                            alArray.Add(drowProcess["CreationDate"]);
                            alArray.Add(drowProcess["CompletionDate"]);
                            alArray.Add(drowProcess["ReferenceId"]);
                            alArray.Add(drowProcess["ContextPath"]);
                            alArray.Add(drowProcess["Context2"]);
                            alArray.Add(drowProcess["Context"]);
                            alArray.Add(drowProcess["ProcessStatus"]);
                            alArray.Add(drowProcess["Originator"]);
                            alArray.Add(drowProcess["DocOrForm"]);
                            alArray.Add(ex.ToString());

                            //Add to alErrors only in case of exceptions. 
                            alErrors.Add(alArray);
                        }
                    }

                    // A dry run changes nothing but still commits the transaction. Its first line
                    // is the count, and Execute cuts the summary at the first newline.
                    if (pblnIsDryRun == true) //Contructing result log
                    {
                        //Write summary of processes
                        strResult = strResult + "Dry Run executed successfully. " + alErrors.Count.ToString() + " processes can be marked Inactive." + Environment.NewLine;
                        if (alErrors.Count > 0)
                        {
                            // Column header matching the order of entries in each error row, with
                            // the exception text as the last column.
                            strResult = strResult + "Process Name,Process Definition Name,Process Id,Creation Date,Completion Date,ReferenceId,Site Path,Site Guid,Web Guid,Process Status,Originator,List,Exception" ;
                        }

                        //Write log of  workflows with exceptions.  
                        for (int i = 0; i < alErrors.Count; ++i)
                        {
                            // Every value is wrapped in quotes with commas between, so an empty or
                            // minimal date shows as an empty quoted field.
                            ArrayList wf = (ArrayList)alErrors[i];
                            bool bNeedsSeperator = false;
                            for (int j = 0; j < wf.Count; j++)
                            {
                                if (bNeedsSeperator == true)
                                {
                                    strResult = strResult + ",";
                                }

                                strResult = strResult + "\"";
                                strResult = strResult + SafeToString(wf[j]);
                                strResult = strResult + "\"";
                                bNeedsSeperator = true;
                            }
                            strResult = strResult + "";
                        }
                    }
                    else 
                    {
                        //Actual Running Code
                        ArrayList lstWorkflow = new ArrayList();

                        //Mark processes as inactive, and store reference ID for processes that need to be deleted
                        for (int dt_index = 0; dt_index < alErrors.Count; ++dt_index)
                        {
                            DataRow drowProcess1 = dt.Rows[dt_index];
                            ArrayList alRow = (ArrayList)alErrors[dt_index];

                            //Mark all processes as inactive, and store needed information for deleting
                            long iProcessId = (long)alRow[2]; 
                            string sReferenceId = (string)alRow[5];

                            // Reference ids are collected so that deletion happens only after
                            // every process has been marked.
                            lstWorkflow.Add(sReferenceId);
                            WFProcess p = WFProcess.fetch(wfContext, iProcessId, pobjConfigurationContext.svDT);
                            p.setInactive(true);
                            p.store(wfContext);
                        }

                        strResult += alErrors.Count.ToString() + " processes marked as inactive.";

                        //Delete workflows
                        if (pblnIsDeleteWorkflow == true)
                        {
                            foreach (string siteUrl in lstWorkflow)
                            {
                                // Each collected reference id is passed to DeleteWorkflows, one
                                // call per process, duplicates included.
                                DeleteWorkflows(wfContext, siteUrl, null);
                            }

                            if (alErrors.Count == 0)
                            {
                                strResult += " No Workflow were deleted";
                            }
                            else
                            {
                                strResult += " Workflows for the items were deleted.";
                            }
                        }
                    }

                    wfContext.commitTransaction();
                }
            }
            catch (Exception ex)
            {
                wfContext.rollBackTransaction();
                throw ex;
            }

            MarkInactiveProcessesExecutor.logger.Info
                ("Summary of operation: {0}", strResult);
            MarkInactiveProcessesExecutor.trace_logger.Exiting();
            return strResult;
        }

        /// <summary>
        /// Formats a value for the CSV: null gives an empty string, and so does DateTime.MinValue,
        /// which stands for "no date".
        /// </summary>
        private string SafeToString(object o)
        {
            string strRes = "";
            if (o != null)
            {
                if (o is DateTime)
                {
                    if (((DateTime)(o)) != DateTime.MinValue)
                    {
                        strRes = o.ToString();
                    }
                }
                else
                {
                    strRes = o.ToString();
                }
            }

            return strRes;
        }

        /// <summary>
        /// Runs the operation, decides whether the job reschedules itself, emails the summary and
        /// records the job summary. Failures become a Failure result instead of an exception.
        /// </summary>
        public ServiceExecutorReturn Execute
            (ServiceExecutorConfig pobjConfiguration)
        {
            MarkInactiveProcessesExecutor.trace_logger.Entering();
            ServiceExecutorReturn retVal = null;
            string strResult = string.Empty;
            DateTime dtStartTime = DateTime.Now;

            try
            {
                string strRes = string.Empty;

                strResult = PerformMarkInactiveOperation(this.blnIsDryRun, this.blnIsDeleteProcesses,
                                                        pobjConfiguration.ConfigurationContext);
                
                if (this.blnIsDryRun)
                {
                    // Keeps only the count line for the job record, while the email receives the
                    // full CSV. A dry-run result always contains a newline, so IndexOf does not
                    // return -1 here.
                    strRes = strResult.Substring(0, strResult.IndexOf(Environment.NewLine));
                }
                else
                {
                    strRes = strResult;
                }

                // No schedule means a one-off Success. DateTime.MinValue means the next time could
                // not be computed, so the job succeeds with an error note. Any other value
                // reschedules the job.
                DateTime? nullableScheduleTime = this.GetScheduleTime();

                if (!nullableScheduleTime.HasValue)
                {
                    retVal = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK, null, null, DateTime.MinValue, null, "MarkInactiveProcesses", dtStartTime, DateTime.Now, strRes, pobjConfiguration.ID);
                }
                else if (nullableScheduleTime == DateTime.MinValue)
                {
                    retVal = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK, null, objResourceManager.GetString("Service.ScheduleJobReschedulingError"), DateTime.MinValue, null, "MarkInactiveProcesses", dtStartTime, DateTime.Now, strRes, pobjConfiguration.ID);
                }
                else
                {
                    MarkInactiveProcessesExecutor.logger.Info("Rescheduling archive list service at: {0}", nullableScheduleTime);
                    retVal = new ServiceExecutorReturn(ServiceExecutorReturnResult.Reschedule, null, null, nullableScheduleTime.Value, null, "MarkInactiveProcesses", dtStartTime, DateTime.Now, strRes, pobjConfiguration.ID);
                }
            }
            catch (Exception ex)
            {
                MarkInactiveProcessesExecutor.logger.Error(ex.ToString());
                strResult = "Error occurred while marking inactive processes.";
                retVal = new ServiceExecutorReturn(ServiceExecutorReturnResult.Error, null, ex.ToString(), DateTime.MinValue, null, "MarkInactiveProcesses", dtStartTime, DateTime.Now, strResult, pobjConfiguration.ID);
            }
            finally
            {
                // Runs even after a failure, because both branches have set retVal. The email is
                // skipped when UsersToNotify is empty or only whitespace.
                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(pobjConfiguration.ConfigurationContext))
                {
                    WFContext wfContext = contextWrapper.GetContext();
                    MarkInactiveProcessesExecutor.logger.Info("About to create send email svservice entry.");

                    if (!(string.IsNullOrEmpty(this.UsersToNotify.Trim()))) {
                        SVUtility.SendEmail(wfContext, this.UsersToNotify, "Mark Inactive Processes job summary", string.Format("Result: {0}{1}Comments: {2}", retVal.Type == ServiceExecutorReturnResult.Error ? "Failure" : "Success", Environment.NewLine, strResult));
                    }
                }

            }

            // Recorded after the email, so the stored summary matches the result that was mailed.
            this.InsertSchedulerJobSummary(retVal);

            MarkInactiveProcessesExecutor.trace_logger.Exiting();

            return retVal;
        }
    }
}
