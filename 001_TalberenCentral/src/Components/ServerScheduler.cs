/*
 * Wraps SchedulingService calls for scheduled and run-later jobs on the current Central site:
 * reading the SQL host and port as a string, listing a user's jobs and the SAP servers available
 * for run-later jobs, adding and deleting jobs. User name and site URL come from
 * Connection.Instance on each call, so the connection must be set up first. Every method logs its
 * start, and any exception is logged and rethrown as BubbleUiException with the same message and
 * the original as inner exception.
 */
using System;
using System.Web.Services.Protocols;
using System.Data;
using log4net;
using System.Reflection;
using Talberen.Central.Client.Common;
using Talberen.Central.Utilities;
using Talberen.Central.WebProxy;


namespace Talberen.Central.Components
{
    public class ServerScheduler
    {
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Authentication handed to SchedulingService by the run-later, server-list and delete
        /// methods; the first two methods pass a local null variable instead.
        /// </summary>
        IWindowsAuthentication winAuth;
        public string GetSQLShuttleHostPortAsString()
        {
            try
            {
                IWindowsAuthentication winAuth = null;
                objLog.Debug("CENTRAL:  Getting SQLShuttle HostPort As String :Started");
                var objService=new SchedulingService(winAuth);
                // Only the site URL is passed; the returned string is also written to the debug
                // log.
                string strHostPort=objService.GetSQLShuttleHostPortAsString(Connection.Instance.SiteUrl);
                objLog.Debug("CENTRAL:  Getting SQLShuttle HostPort As String :Success Return : "+ strHostPort);
                return strHostPort;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }
        public DataTable GetScheduledJobs()
        {
            try
            {
                IWindowsAuthentication winAuth = null;
                objLog.Debug("CENTRAL: Getting scheduled Job Started. ");
                var objService=new SchedulingService(winAuth);
                return objService.GetScheduledJobsForUser(Connection.Instance.UserName, Connection.Instance.SiteUrl);
                
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }
        public bool AddRunLaterJobToCentral(RunLaterServerInfo objRunLaterServerInfo)
        {
            try
            {
                objLog.Debug("CENTRAL: Getting scheduled Job Started. ");
                // The client's current UTC offset is stamped onto the job info before sending, so
                // the server receives the local time zone with the job; the caller's object is
                // changed in place.
                objRunLaterServerInfo.UTCOffSet = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
                var objService = new SchedulingService(winAuth);
                return objService.AddRunLaterJob(Connection.Instance.UserName, Connection.Instance.SiteUrl, objRunLaterServerInfo);
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }
       public DataTable GetSAPServersListForRunLater()
        {
            try
            {
                objLog.Debug("CENTRAL: Getting scheduled Job Started. ");
                var objService = new SchedulingService(winAuth);
                // The server list is scoped to the connection's user name and site URL, the same
                // pair used when adding a run-later job.
                return objService.GetSAPServersListForRunLater(Connection.Instance.UserName, Connection.Instance.SiteUrl);
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the service's result for the job ID; the ID is passed as given, without the Guid
        /// parsing that EditJob applies.
        /// </summary>
        public bool DeleteJob(string pstrJobID)
        {
            try
            {
                objLog.Debug("CENTRAL: Deleting scheduled Job Started. parameter  pstrJobID: " + pstrJobID);
                bool blnResult = false;
                var objService = new SchedulingService(winAuth);
                blnResult = objService.DeleteScheduledJob(pstrJobID);
                return blnResult;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }
        /// <summary>
        /// Checks the job ID by parsing it as a Guid, so a malformed ID throws FormatException,
        /// which is logged and rethrown as BubbleUiException; it then builds the job edit page URL
        /// with the ID as the JobID query parameter.
        /// </summary>
        public void EditJob(string pstrJobID)
        {
            try
            {
                objLog.Debug("CENTRAL: Editing scheduled Job Started. parameter  pstrJobID: " + pstrJobID);
                //Check if guid is valide
                Guid objJobID = new Guid(pstrJobID);
                string strTargetUrl = CommonFunctions.CombineUrl(Connection.Instance.SiteUrl, "_layouts/Talberen.eShuttle/jobedit.aspx");
                strTargetUrl = strTargetUrl + "?JobID=" + pstrJobID;
                
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }
    }
}
