/*
 * Defines the SharePoint timer job that runs a batch of admin operations queued by
 * FarmWrapperMultipleOperation. The operation type and the list of argument arrays live in the
 * job's persisted Properties, so they survive from scheduling to execution. When the job fires,
 * Execute runs under a SharePoint impersonator. For the AdminCommand type it pulls the operation
 * name, configuration URL, all-web-applications flag and local URL out of each array. It then
 * builds the operation through OperationImplFactory and executes it, logging each failure instead
 * of propagating it.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using ZenteVex.Admin.Operation;
using System.Collections;
using ZenteVex.SVCore;

namespace SVAdmin.Admin.FarmOperationWrapper
{
    [Guid("e5b27d08-197f-43ef-9e79-08a357c574ae")]
    public class WFTimerJobMultiOperation : SPJobDefinition
    {
        static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Same prefix as the literal FarmWrapperMultipleOperation uses when it names its jobs.
        /// </summary>
        public const string JOBNAME = "WFMultiOperationJob_";

        #region Constructors
        /// <summary>
        /// SharePoint needs a parameterless constructor to rebuild persisted job definitions.
        /// </summary>
        public WFTimerJobMultiOperation()
        {
        }

        /// <summary>
        /// Uses the job name as the title, attaches the job to the web application with a null
        /// server, and requests SPJobLockType.None.
        /// </summary>
        public WFTimerJobMultiOperation(string pstrJobName, SPWebApplication pobjWebApplication)
            : base(pstrJobName, pobjWebApplication, null, SPJobLockType.None)
        {
           this.Title = pstrJobName;
        }
        #endregion
        #region Method

        /// <summary>
        /// Both values are kept in the persisted Properties table under fixed keys. They must be
        /// set before Update for the job to see them at run time.
        /// </summary>
        public string OperationType
        {
            get { return this.Properties["TimerOperationType"].ToString(); }
            set { this.Properties["TimerOperationType"] = value; }
        }

        public ArrayList OperationArguments
        {
            // Holds the ArrayList of string arrays built by AddOperation, and the cast assumes
            // that type.
            get { return (ArrayList)this.Properties["TimerOperationArguments"]; }
            set { this.Properties["TimerOperationArguments"] = value; }
        }

        public override void Execute(Guid pobjTargetInstanceId)
        {
            trace_logger.Entering();
            using (ISVCoreImpersonator objImpersonator = SVCoreUtility.GetSharePointImpersonator())
            {

                // Any other operation type makes the job do nothing inside the impersonation
                // scope.
                if (this.OperationType.Equals("AdminCommand")) { 
                    logger.Info("Its an admin command.");
                    for (int i = 0; i < this.OperationArguments.Count; i++)
                    {
                        String operationName = String.Empty;
                        String configUrl = String.Empty;
                        String strFarmInvocation = String.Empty;
                        String strSPLocalUrl = String.Empty;
                        Boolean argsSet1 = false;
                        Boolean argsSet2 = false;
                        Boolean argsSet3 = false;
                        Boolean argsSet4 = false;

                        String[] operationArguments = (String[])this.OperationArguments[i];

                        //Take out operationName,configUrl, FarmInvocationFlag
                        for (int count = 0; count < operationArguments.Length; count++)
                        {
                            if (operationArguments[count].Equals("-farmWrapperAdminOperationName"))
                            {
                                operationName = operationArguments[++count].ToString();
                                logger.Info("OperationName is" + operationName);
                                argsSet1=true;
                            }
                            else if (operationArguments[count].Equals("-farmWrapperConfigUrl"))
                            {
                                // Only the configuration URL is checked for null; a null value
                                // leaves it empty.
                                Object var = operationArguments[++count];
                                if (var != null)
                                    configUrl = var.ToString();

                                logger.Info("ConfigUrl is" + configUrl);
                                argsSet2 = true;
                            }
                            else if (operationArguments[count].Equals("-farmWrapperInvokeAllWebapps"))
                            {
                                strFarmInvocation = operationArguments[++count].ToString();
                                logger.Info("InvokeAllWebapps is" + strFarmInvocation);
                                argsSet3 = true;
                            }
                            else if (operationArguments[count].Equals("-farmWrapperLocalUrl"))
                            {
                                strSPLocalUrl = operationArguments[++count].ToString();
                                logger.Info("LocalUrl is" + strSPLocalUrl);
                                argsSet4 = true;
                            }


                            if (argsSet1 && argsSet2 && argsSet3 && argsSet4)
                                break;
                        }

                        logger.Info("Going to invoke.");
                        //Perform Operation
                        try
                        {
                            // The full array, markers included, goes to the factory along with the
                            // extracted values. If the flag marker was absent, Convert.ToBoolean
                            // receives an empty string and throws FormatException, which the catch
                            // below logs.
                            IOperation operation = OperationImplFactory.GetOperation(operationName, operationArguments, strSPLocalUrl,configUrl,Convert.ToBoolean(strFarmInvocation),new SVDateTime(configUrl));
                            operation.Execute();
                            logger.Info("Invoked succcessfully.");
                        }
                        catch (Exception ex)
                        {
                            // Each failure is logged for its own operation, so the loop goes on
                            // with the rest of the batch.
                            logger.Error("Error during invoke:" + ex.Message, ex);
                        }
                        trace_logger.Exiting();
                    }
                }
            }
        }
        #endregion
    }
}
