/*
 * Collects a batch of admin operations and hands them to a one-time SharePoint timer job. Each
 * AddOperation call turns one operation's arguments into a string array, with four marker and
 * value pairs appended. HandleFarmExecution then creates a WFTimerJobMultiOperation on the chosen
 * web application, stores the batch and the operation type in it, and saves it. Operations must
 * therefore be added before HandleFarmExecution runs. When the job executes, it reads the markers
 * back out.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using System.Security.Principal;
using System.Runtime.InteropServices;
using ZenteVex.Admin.Operation;
using System.Collections;
using ZenteVex.SVCore;

namespace SVAdmin.Admin.FarmOperationWrapper
{
    public class FarmWrapperMultipleOperation
    {
        /// <summary>
        /// Copied into every operation's arguments as the invoke-all-web-applications flag.
        /// </summary>
        Boolean blnDoOnAllWebapps = false;
        static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        String strConfigUrl = String.Empty;
        String strOperationsType = String.Empty;
        String strLocalUrl = String.Empty;
        /// <summary>
        /// One argument array per AddOperation call, handed to the timer job as a batch.
        /// </summary>
        ArrayList lstArguments = new ArrayList();

        public FarmWrapperMultipleOperation(String pstrOperationsType, String pstrLocalUrl, String pstrConfigUrl, bool pblnInvokeAllWebapps)
        {
            this.strConfigUrl = pstrConfigUrl;
            this.blnDoOnAllWebapps = pblnInvokeAllWebapps;
            this.strOperationsType = pstrOperationsType;
            this.strLocalUrl = pstrLocalUrl;
        }

        //Following method is created to sched timer job
        public void HandleFarmExecution()
        {
            trace_logger.Entering();

            SPWebApplication webApp = null;
            // Without a configuration URL, the default web application reported by SVCoreUtility
            // owns the job. Otherwise the web application serving that URL owns it, and a
            // malformed URL makes the Uri constructor throw.
            if (String.IsNullOrEmpty(this.strConfigUrl))
            {
                webApp = SVCoreUtility.GetWebAppByGuid(SVCoreUtility.GetDefaultWebAppGuid());
            }
            else
            {
                webApp = SPWebApplication.Lookup(new System.Uri(this.strConfigUrl));
            }

            // The name is the prefix, an extra underscore and a new GUID, such as
            // WFMultiOperationJob__ followed by the GUID. Each call therefore creates a separate
            // job.
            WFTimerJobMultiOperation timerOperation = new WFTimerJobMultiOperation("WFMultiOperationJob_" + "_" + Guid.NewGuid().ToString(),
                webApp);
            timerOperation.OperationArguments = lstArguments;
            timerOperation.OperationType = this.strOperationsType;

            // A one-time schedule at the current time makes the job due at once. Update persists
            // the job definition, which is what puts it on the schedule.
            timerOperation.Schedule = new SPOneTimeSchedule(DateTime.Now);
            logger.Info("Scheduling timer job.");
            timerOperation.Update();
            logger.Info("Scheduled successfully.");
            
            trace_logger.Exiting();
        }

        /// <summary>
        /// This method will encapsulate operation name and its arguments together
        /// It accept operation name with Operation Arguments
        /// </summary>
        /// <param name="pstrOperationName"></param>
        /// <param name="parrOperationArguments"></param>
        public void AddOperation(String pstrOperationName, String[] parrOperationArguments)
        {
            trace_logger.Entering();
            // Copies the caller's array, so appending the markers leaves the original unchanged.
            // The appended pairs are what WFTimerJobMultiOperation.Execute scans for. The flag is
            // stored through ToString as "True" or "False", which Convert.ToBoolean reads back.
            ArrayList lstAgumentsList = new ArrayList(parrOperationArguments);
            //Add OperationName 
            lstAgumentsList.Add("-farmWrapperAdminOperationName");
            logger.Info("Adding operation name:" + pstrOperationName);
            lstAgumentsList.Add(pstrOperationName);

            //Add ConfigUrl
            lstAgumentsList.Add("-farmWrapperConfigUrl");
            logger.Info("Adding ConfigUrl:" + this.strConfigUrl);
            lstAgumentsList.Add(this.strConfigUrl);
            
            //Add FarmInvocation
            lstAgumentsList.Add("-farmWrapperInvokeAllWebapps");
            logger.Info("Adding InvokeAllWebapps:" + this.blnDoOnAllWebapps.ToString());
            lstAgumentsList.Add(this.blnDoOnAllWebapps.ToString());

            //Add LocalUrl
            lstAgumentsList.Add("-farmWrapperLocalUrl");
            logger.Info("Adding LocalUrl:" + this.strLocalUrl);
            lstAgumentsList.Add(this.strLocalUrl);

            //add if required
            string [] arrArguments =(string[]) lstAgumentsList.ToArray(typeof(string));
            // Whatever array the factory returns replaces the local one and is the array queued
            // below.
            arrArguments = OperationImplFactory.AddFarmSpecificArgumentsIfNeeded(pstrOperationName, arrArguments);
            
            // The final arguments are listed only when debug logging is on.
            if (logger.IsDebugEnabled)
            {
                logger.Info("Adding following arguments:");
                foreach (string s in arrArguments)
                {
                    logger.Info(s);
                }
            }
            this.lstArguments.Add(arrArguments);

            trace_logger.Exiting();
        }
    }
}
