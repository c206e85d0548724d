/*
 * Schedules a one-time SharePoint timer job on chosen front-end servers for every
 * workflow-configured web application that has a given feature activated, and lists the farm's
 * front ends to choose from. FetchAllFrontEnds supplies the server names. The public
 * ScheduleTimerJob walks the web applications, filters them through FeatureExists, and hands each
 * match to the private overload, which creates and saves one job per server. The scheduling
 * messages from all web applications are gathered into a single list for the caller. Errors are
 * logged and rethrown rather than handled.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ZenteVex.SharePoint.SPTimerJob;
using ZenteVex.SVCore;
using System;
using System.Collections;
using System.Collections.Generic;
using Resources;

namespace WFAdminWeb.Models
{
    public class FEConfigurationManager
    {
        //logging
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Its name carries a "Trace." prefix, which keeps the entering, exiting and trace error
        /// records apart from the main logger named after the class.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());


        public const string JOBNAME = "Talberen Workflow Timer Job- Feature activation";
        /// <summary>
        /// Compared against Guid.ToString() output in FeatureExists, which is lowercase with
        /// hyphens, so the value must keep that exact form to match.
        /// </summary>
        public const string FEATUREID = "b4fe549e-2a36-41fe-9de3-173e7d8edd0e";

        /// <summary>
        /// Fetches all the Sharepoint Servers in the farm.
        /// </summary>

        public ArrayList FetchAllFrontEnds()
        {
            trace_logger.Entering();

            ArrayList strServerNames = null;

            try {
                strServerNames = SVCoreUtility.GetSPFrontEndNames(false);

                // The names are logged only when info logging is on, but they are returned either
                // way and may be null or empty.
                if (logger.IsInfoEnabled)
                {
                    if (strServerNames != null && strServerNames.Count > 0)
                    {
                        logger.Info("{0} front end found.", strServerNames.Count);
                        foreach (object name in strServerNames) {
                            logger.Info("{0}", name);
                        }
                    }
                    else
                    {
                        logger.Info("No front ends found.");
                    }
                }
            }
            catch (Exception ex) {
                trace_logger.Error("Exception occured: {0}", ex.Message);
                throw ex;
            }

            trace_logger.Exiting();

            return strServerNames;
        }

        /// <summary>
        /// Schedule timer job
        /// </summary>
        /// <param name="strServerNames"></param>

        public List<string> ScheduleTimerJob(string[] strServerNames)
        {
            trace_logger.Entering();

            //Collection to store all the webapp that need to be update
            ArrayList WebApps = new ArrayList();

            //Collection to store the scheduling messages.
            List<string> configuranceResults = new List<string>();

            try
            {
                ArrayList webAppList = SVCoreUtility.GetWorkflowConfiguredWebAppsGuids();

                bool featureExists;

                // Web applications are resolved one by one from their GUID strings. Those without
                // the feature are logged and skipped, so the result holds messages only for web
                // applications that have it.
                foreach (string WebAppGuid in webAppList)
                {
                    featureExists = false;

                    SPWebApplication objWebApp = SVCoreUtility.GetWebAppByGuid(WebAppGuid);

                    featureExists = FeatureExists(objWebApp);
                    if (featureExists)
                    {
                        logger.Info("Feature found for web application name: {0}" + objWebApp.Name);
                        configuranceResults.AddRange(ScheduleTimerJob(strServerNames,  objWebApp));
                    }
                    else
                    {
                        logger.Info("Feature not activated for web application: " + objWebApp.Name);
                    }                  
                }
            }
            catch (Exception ex)
            {
                logger.Error("The following Exception occured: " + ex.StackTrace);
                throw ex;
            }
           
            trace_logger.Exiting();

            return configuranceResults;
        }

        private List<string> ScheduleTimerJob(string[] strServerNames, SPWebApplication objWebApp)
        {
            List<string> configuranceResults = new List<string>();
            SPServerCollection spServerCollection = new SPServerCollection(SPFarm.Local);

            foreach (string name in strServerNames)
            {
                logger.Info("Server name: " + name);
                logger.Info("Web App name: " + objWebApp.Name);
                SPServer spServer = spServerCollection[name];

                // Adding the server name as a suffix gives each server its own job; for example,
                // server FE1 gets the base job name plus "-FE1".
                String jobName = WFTimerJobActivation.JobName + "-" + name;
                logger.Info("About to schedule Timer job: " + jobName);
                WFTimerJobActivation WFTimerJobActivationInstance = new WFTimerJobActivation(jobName, objWebApp, spServer, SPJobLockType.ContentDatabase);
                // A one-time schedule set to now lets the job run as soon as the timer service
                // picks it up. Update saves the job definition, and only then is a message added
                // for it.
                WFTimerJobActivationInstance.Schedule = new SPOneTimeSchedule(DateTime.Now);
                WFTimerJobActivationInstance.Update();
                configuranceResults.Add(string.Format(Resource.WFAdminWeb_Page_FrontEndConfiguration_ScheduleTimerJobMessage, jobName, objWebApp.Name));
            }
            return configuranceResults;
        }

        private bool FeatureExists(SPWebApplication objWebApp) {

            trace_logger.Entering();

            SPFeatureCollection SPFeatures = objWebApp.Features;
            
            foreach (SPFeature feature in SPFeatures)
            {
                // Returns true on the first feature whose definition ID matches. For a web
                // application with no features the loop does not run and false is returned.
                if (feature.DefinitionId.ToString() == FEATUREID)
                {
                    return true;
                }
            }

            trace_logger.Exiting();

            return false;
        }

    }
}
