/*
 * Applies a web application's logging settings across the farm, stores them, and reads the stored
 * settings back. AddLogging looks up the web application by URL and queues a removelogging
 * command, then one addlogging command per selected target, on a single
 * FarmWrapperMultipleOperation. It runs the queue with HandleFarmExecution and only then records
 * the settings through WFServerConfiguration. Each farm call runs inside
 * SVCoreUtility.RunWithElevatedPrivileges. GetLogging reads the stored settings for the same web
 * application by its GUID.
 */
using System;
using System.Collections;
using System.Data;
using System.Reflection;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using SVAdmin.Admin.FarmOperationWrapper;
using RaltaFen.DataAccessLayer;

namespace WFAdminWeb.Models
{
    public class Logging
    {
        #region private variables

        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        
        #endregion private variables
        
        #region public methods
        
        /// <summary>
		/// Adds Logging to Process Server or client tools or both.
		/// </summary>
		/// <param name="webappUrl">Web Application Url</param>
		/// <param name="isCore">if set to <c>true</c> [is core].</param>
		/// <param name="isTimer">if set to <c>true</c> [is timer].</param>
		/// <param name="isSVService">if set to <c>true</c> [is SVService].</param>
        /// <param name="isSVAdm">if set to <c>true</c> [is SVAdm].</param>
        /// <param name="isCA">if set to <c>true</c> [is CA].</param>
		/// <param name="loggingLevel">The logging level.</param>
		/// <param name="logRetention">if set to <c>true</c> [append to prior logs].</param>
		/// <param name="stackTrace">if set to <c>true</c> [including stack trace].</param>
		/// <param name="asyncLogging">if set to <c>true</c> [Asynchronous Logging].</param>
		/// <param name="loggingClasses">Classes contains the list of class for logging.</param>
        /// <returns></returns>
        public string AddLogging(string webappUrl, bool isCore, bool isTimer, bool isSVService, bool isSVAdm, bool isCA, string loggingLevel, bool logRetention, bool stackTrace, bool asyncLogging, string loggingClasses)
        {
            trace_logger.Entering();
            logger.Info("About to get the web application object based on the web app url.");

            // Stays -1 unless the settings are saved. A -1 returned by the save call also counts
            // as failure and selects the failure message below.
            int nLoggingId = -1;

            SPWebApplication oWebApp = SharePointClient.GetWebApplication(webappUrl);

            // An unknown URL skips every farm command and the save, so the method returns the
            // failure message.
            if (oWebApp != null)
            {
                // This GUID string keys both the configuration object and the saved record.
                string StrWebAppGuid = oWebApp.Id.ToString();
                logger.Debug("WebApp Guid: {0}", StrWebAppGuid);
                logger.Debug("WebApp Url: {0}, logs on Core :{1}, Timer :{2}, SVService :{3}, SVAdm :{4}, Central Admin :{5}", webappUrl, isCore, isTimer, isSVService, isSVAdm, isCA);
                logger.Debug("logging Level: {0}, Append to Prior Logs :{1}, Include Stack Trace :{2}, Asynchronous Logging :{3}", loggingLevel, logRetention, stackTrace, asyncLogging);
                logger.Debug("Classes : {0}", loggingClasses);
                // theArguments is reused for every queued command and reassigned before each one.
                var theArguments = new string[] { };
                var settings = ZenteVex.SVCore.GlobalConfigurationFactory.GetInstance();
                var oConfig = settings.GetGlobalConfiguration();
                // LocalUrl from the global configuration is the address passed to the farm
                // wrapper.
                string strLocalURL = oConfig.GetValue("LocalUrl");
                logger.Debug("Local Url: {0}", strLocalURL);

                logger.Info("Setting theArguments variable for remove logging.");
                // Without retention, the remove command gets "-clear"; with retention it is queued
                // with no arguments.
                if (!logRetention)
                {
                    theArguments = new string[] { "-clear" };
                }

                SVDateTime svdatetime = new SVDateTime(strLocalURL);
                logger.Info("About to get the Farm Object.");
                // Commands are added to this one wrapper in order, removelogging first, and
                // HandleFarmExecution is called once after all of them.
                FarmWrapperMultipleOperation objMultiOperationWrapper = new FarmWrapperMultipleOperation("AdminCommand", strLocalURL, webappUrl, false);
                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    logger.Info("Removing logging.");
                    objMultiOperationWrapper.AddOperation("removelogging", theArguments);
                });

                // With no target selected, only the removelogging command is queued, yet the
                // settings are still saved.
                if (isCore || isTimer || isSVService || isSVAdm || isCA)
                {
                    // Shared options, in order: optional -clear, -async and -stacktrace, then
                    // -level and its value. Each target appends its own "-t" pair to this list.
                    ArrayList arrayProps = new ArrayList();

                    if (!logRetention)
                    {
                        arrayProps.Add("-clear");
                    }

                    if (asyncLogging)
                    {
                        arrayProps.Add("-async");
                    }

                    if (stackTrace)
                    {
                        arrayProps.Add("-stacktrace");
                    }

                    arrayProps.Add("-level");
                    arrayProps.Add(loggingLevel);

                    // Execute for core
                    if (isCore || isTimer)
                    {
                        // Core and timer share one command: selecting both sends "-t both",
                        // otherwise "timer" or "core" is sent.
                        if (isCore && isTimer)
                        {
                            logger.Info("About to add the logging on Core and Timer.");
                            arrayProps.Add("-t");
                            arrayProps.Add("both");
                        }
                        else if (isTimer)
                        {
                            logger.Info("About to add the logging on Timer.");
                            arrayProps.Add("-t");
                            arrayProps.Add("timer");
                        }
                        else
                        {
                            logger.Info("About to add the logging on Core.");
                            arrayProps.Add("-t");
                            arrayProps.Add("core");
                        }

                        // Classes are passed only on the core/timer command, never to svservice,
                        // svadm or ca.
                        if (loggingClasses != null && loggingClasses.Length > 0)
                        {
                            arrayProps.Add("-classes");
                            arrayProps.Add(loggingClasses);
                        }

                        // Example: level Debug, no retention, async on, core only, classes A. The
                        // command is -clear -async -level Debug -t core -classes A, and removing
                        // the last four entries leaves -clear -async -level Debug.
                        theArguments = (string[])arrayProps.ToArray(typeof(string));

                        SVCoreUtility.RunWithElevatedPrivileges(delegate()
                        {
                            objMultiOperationWrapper.AddOperation("addlogging", theArguments);
                        });

                        // Drops the "-t" pair and, when classes were given, the "-classes <list>"
                        // pair, so the targets below start from the shared options only.
                        arrayProps.RemoveRange(arrayProps.Count - ((loggingClasses != null && loggingClasses.Length > 0) ? 4 : 2), (loggingClasses != null && loggingClasses.Length > 0) ? 4 : 2);
                    }

                    // Execute for SVService
                    if (isSVService)
                    {
                        // Each "-t" pair is removed after its command is queued, so every
                        // command carries only its own target.
                        arrayProps.Add("-t");
                        arrayProps.Add("svservice");
                        logger.Info("About to add the logging on SVService.");
                        // Example: with retention kept, async on, level Info and core not
                        // selected, svservice gets -async -level Info -t svservice.
                        theArguments = (string[])arrayProps.ToArray(typeof(string));

                        SVCoreUtility.RunWithElevatedPrivileges(delegate()
                        {
                            objMultiOperationWrapper.AddOperation("addlogging", theArguments);
                        });
                        arrayProps.RemoveRange(arrayProps.Count - 2, 2);
                    }

                    // Execute for SVAdm
                    if (isSVAdm)
                    {
                        arrayProps.Add("-t");
                        arrayProps.Add("svadm");
                        logger.Info("About to add the logging on SVAdm.");
                        theArguments = (string[])arrayProps.ToArray(typeof(string));

                        SVCoreUtility.RunWithElevatedPrivileges(delegate()
                        {
                            objMultiOperationWrapper.AddOperation("addlogging", theArguments);
                        });
                        arrayProps.RemoveRange(arrayProps.Count - 2, 2);
                    }

                    // Execute for Central Admin
                    if (isCA)
                    {
                        // Central Admin is the last target, so its "-t ca" pair is left in the
                        // list, which is not used again.
                        arrayProps.Add("-t");
                        arrayProps.Add("ca");
                        logger.Info("About to add the logging on Central Admin.");
                        theArguments = (string[])arrayProps.ToArray(typeof(string));

                        SVCoreUtility.RunWithElevatedPrivileges(delegate()
                        {
                            objMultiOperationWrapper.AddOperation("addlogging", theArguments);
                        });
                    }
                }

                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    // Executes the queued commands in one call after all targets have been added.
                    objMultiOperationWrapper.HandleFarmExecution();
                });
                logger.Info("About to save  the logging setting in DB.");
                // The settings are saved only after HandleFarmExecution returns; an exception
                // there skips the save.
                WFServerConfiguration config = new WFServerConfiguration(StrWebAppGuid);
                // The ten settings passed in are stored with the GUID instead of the URL, and the
                // returned id decides success.
                nLoggingId = config.AddLogging(StrWebAppGuid, isCore, isTimer, isSVService, isSVAdm, isCA, loggingLevel, logRetention, stackTrace, asyncLogging, loggingClasses);
            }

            // The exit trace is written before the result message is logged.
            trace_logger.Exiting();

			// Both outcomes return a plain message instead of throwing. string.Format with no
			// arguments returns its text unchanged.
			if (nLoggingId!= -1)
			{
				logger.Info("Logging added successfully.");
                return string.Format("Logging added successfully");
			}
			else
			{
				logger.Info("Failed to add logging.");
                return string.Format("Failed to add logging.");
			}
        }

        /// <summary>
        /// Gets the logging.
        /// </summary>
        /// <param name="webappUrl">Web Application Url</param>
        /// <returns></returns>
        public DataTable GetLogging(string webappUrl)
        {
            trace_logger.Entering();
            DataTable dtResultTable = null; 
            // Returns null when no web application matches the URL. Otherwise, the table comes
            // from the stored settings keyed by the application's GUID.
            SPWebApplication oWebApp = SharePointClient.GetWebApplication(webappUrl);

            if (oWebApp != null)
            {
                string StrWebAppGuid = oWebApp.Id.ToString();

                WFServerConfiguration config = new WFServerConfiguration(StrWebAppGuid);
                logger.Debug("WebApp Url: {0}", webappUrl);
                logger.Info("About to retrieve the logging setting from DB.");
                dtResultTable = config.GetLoggingByGuid(oWebApp.Id.ToString());
            }

            trace_logger.Exiting();
            return dtResultTable;
        }

        #endregion public methods
    }
}
