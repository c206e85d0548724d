/*
 * Forwards scheduled-job requests to a scheduler web service: port lookup, listing and deleting
 * jobs, adding run-later jobs, and listing SAP servers. Each method creates a WSSchedulerService
 * proxy, points it at the site URL fixed at construction plus the scheduler path, makes one call
 * and disposes it. Most calls take credentials from the shared Connection.Instance. AddRunLaterJob
 * instead uses the authentication given to the constructor. Errors are logged and rethrown as
 * BubbleUiException.
 */
using System;
using System.Data;
using System.Reflection;
using log4net;
using Talberen.Central.Client.WSSchedulerService;
using Talberen.Central.Client.Common;
using System.Diagnostics;
using Talberen.Central.Utilities;
using Talberen.Central.Components;
using HubKey.Net.FrontPageRPC;

namespace Talberen.Central.WebProxy
{
    public class SchedulingService
    {
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string _siteUrl;
        /// <summary>
        /// Used only by AddRunLaterJob and the constructor; the other methods ignore it for
        /// credentials.
        /// </summary>
        private IWindowsAuthentication mAthentication;

        /// <summary>
        /// Initializes a new instance of the SchedulingService class.
        /// </summary>
        /// <param name="winAuth"></param>
        public SchedulingService(IWindowsAuthentication winAuth)
        {
            objLog.Debug("CENTRAL: Constructor Started" );
            this.mAthentication = winAuth;
            // The endpoint base for every call. The pstrSiteURL parameters on the methods are sent
            // to the service as data and do not change where the request goes.
            _siteUrl = winAuth.ApplicationUrl.ToString();
            objLog.Debug("CENTRAL: Constructor Success" );
        }

        ///Function: GetSQLShuttleHostPortAsString
        ///Description: Get SqlShuttle hostport as string
        /// <summary>
        /// Get SqlShuttle hostport as string
        /// </summary>
        /// <param name="pstrSiteURL">Site URL</param>
        /// <returns>Returns Port of query shuttle installed</returns>
        public string GetSQLShuttleHostPortAsString(String pstrSiteURL)
        {
            try
            {
                objLog.Debug("CENTRAL: Get SQLShuttle Host Port As string Started. parameter pstrSiteURL: " + pstrSiteURL);

                using (WSSchedulerService objWsSchedulerService = new WSSchedulerService())
                {
                    // Credentials come from the process-wide Connection singleton, not from the
                    // object passed to the constructor.
                    objWsSchedulerService.Credentials = Connection.Instance.Credentials;
                    objWsSchedulerService.Url = this._siteUrl.CombineUrl((WSUrl.SchedulerService));
                    string strPort = objWsSchedulerService.GetSQLShuttleHostPortAsString(pstrSiteURL);
                    objLog.Debug("CENTRAL: Get SQLShuttle Host Port As string Success");
                    return strPort;
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        ///Function: DeleteScheduledJob
        ///Description: Deleting scheduled Job
        /// <summary>
        /// Deleting scheduled Job
        /// </summary>
        /// <param name="pstrJobID">Job Id</param>
        /// <returns>Returns whether the job was deleted</returns>
        public bool DeleteScheduledJob(String pstrJobID)
        {
            try
            {
                objLog.Debug("CENTRAL: Deleting scheduled Job Started. parameter  pstrJobID: " + pstrJobID );

                using (WSSchedulerService objWsSchedulerService = new WSSchedulerService())
                {
                    objWsSchedulerService.Credentials = Connection.Instance.Credentials;
                    objWsSchedulerService.Url = this._siteUrl.CombineUrl((WSUrl.SchedulerService));
                    // The service's boolean answer is returned as is; a false result is not logged
                    // or turned into an exception.
                    return objWsSchedulerService.DeleteScheduledTimerJob(pstrJobID);
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        ///Function: GetScheduledJobsForUser
        /// <summary>
        /// Get list of Jobs  for a user 
        /// </summary>
        /// <param name="pstrUserName">Username</param>
        /// <param name="pstrSiteURL">Siteurl</param>
        /// <returns>Datatable containing list of jobs for user</returns>
        public DataTable GetScheduledJobsForUser(String pstrUserName, string pstrSiteURL)
        {
            try
            {
                objLog.Debug("CENTRAL: Get list of Jobs  for a user Started. parameter  pstrUserName: " + pstrUserName + ", pstrSiteURL: " + pstrSiteURL );

                using (WSSchedulerService objWsSchedulerService = new WSSchedulerService())
                {
                    objWsSchedulerService.Credentials = Connection.Instance.Credentials;
                    objWsSchedulerService.Url = this._siteUrl.CombineUrl((WSUrl.SchedulerService));
                    DataSet objDataSet = objWsSchedulerService.GetScheduledTimerJobs(pstrSiteURL, pstrUserName);
                    // Returns the first table of the service's DataSet. A DataSet with no tables
                    // makes this indexer throw, and the exception is wrapped like any other
                    // failure.
                    return objDataSet.Tables[0];
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        ///Function: AddRunLaterJob
        /// <summary>
        /// Adds a run later job for a user 
        /// </summary>
        /// <param name="pstrUserName">Username</param>
        /// <param name="pstrSiteURL">Siteurl</param> 
        ///<param name="objRunLaterServerInfo">Object of type RunLaterServerInfo containints business logic arguments</param> 
        /// <returns>Returns whether the job was added</returns>
        public bool AddRunLaterJob(String pstrUserName, String pstrSiteURL, RunLaterServerInfo objRunLaterServerInfo)
        {
            try
            {
                objLog.Debug("CENTRAL: Get list of Jobs  for a user Started. parameter  pstrUserName: " + pstrUserName + ", pstrSiteURL: " + pstrSiteURL );
                using (WSSchedulerService objWsSchedulerService = new WSSchedulerService())
                {
                    // This is the only scheduler call that uses the constructor's authentication
                    // instead of Connection.Instance.
                    objWsSchedulerService.Credentials = mAthentication.ClientCredentials;
                    objWsSchedulerService.Url = this._siteUrl.CombineUrl((WSUrl.SchedulerService));
                    // Unpacks the RunLaterServerInfo into the service's flat parameter list. The
                    // site URL and user name are interleaved with its fields, and the UTC offset
                    // is sent as its string form.
                    return objWsSchedulerService.AddJobInDB(objRunLaterServerInfo.QueryFileUrl, pstrSiteURL, objRunLaterServerInfo.NextRunTimeInUtc, pstrUserName, objRunLaterServerInfo.CronString, objRunLaterServerInfo.SapServer, objRunLaterServerInfo.TriggerType, objRunLaterServerInfo.RunInfoXml, objRunLaterServerInfo.UTCOffSet.ToString());                    
                }

            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Get list of SAP servers available to a user for run later jobs 
        /// </summary>
        /// <param name="pstrUserName">Username</param>
        /// <param name="pstrSiteURL">Siteurl</param>
        /// <returns>Datatable containing list of SAP servers</returns>
        public DataTable GetSAPServersListForRunLater(String pstrUserName, string pstrSiteURL)
        {
            try
            {
                objLog.Debug("CENTRAL: Get list of Jobs  for a user Started. parameter  pstrUserName: " + pstrUserName + ", pstrSiteURL: "  + pstrSiteURL );
                using (WSSchedulerService objWsSchedulerService = new WSSchedulerService())
                {
                    objWsSchedulerService.Credentials = Connection.Instance.Credentials;
                    objWsSchedulerService.Url = this._siteUrl.CombineUrl((WSUrl.SchedulerService));
                    DataSet objDataSet = objWsSchedulerService.GetSAPServerListForRunLater(pstrSiteURL, pstrUserName);
                    // Same first-table rule as GetScheduledJobsForUser: a response with no tables
                    // throws, and the exception is wrapped.
                    return objDataSet.Tables[0];
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }
    }
}
