/*
 * Runs a recurring job that copies offline workflow history into the SharePoint column and then
 * attaches form MHT files to list items, but only when the global key
 * WorkflowProcessAutoCopyEnable is affirmative. Every run asks to be run again one minute later.
 * On success this is done through the time-based return; on an exception it is an explicit
 * Reschedule that carries the error text.
 */
using System;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.Service
{
    public class CreateMhtFileExecutor : ExecutorCommon, IServiceExecutor
    {
        private static SVLogger logger =
            SVLogManager.GetLogger
                (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger =
            SVLogManager.GetLogger
                ("Trace." +
                 System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger =
            SVLogManager.GetLogger
                ("Timer." +
                 System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        public ServiceExecutorReturn Execute
            (ServiceExecutorConfig theConfig)
        {
            CreateMhtFileExecutor.trace_logger.Entering();

            ServiceExecutorReturn retVal = null;
            // Zero days, zero hours, one minute: both the success and the failure returns schedule
            // DateTime.Now plus this interval.
            TimeSpan timeSpan = new TimeSpan(0, 0, 1, 0, 0);

            try
            {
                IGlobalConfiguration configuration =
                    GlobalConfigurationFactory.GetInstance().
                        GetGlobalConfiguration
                        (theConfig.ConfigurationContext);

                // With the default "false", a missing key keeps both copy steps off; when enabled,
                // history is copied before the MHT files are attached.
                if (SVUtility.IsAffirmative
                        (configuration.GetValue
                            ("WorkflowProcessAutoCopyEnable", "false")) ==
                    true)
                {
                    CreateMhtFileExecutor.logger.Info
                        ("First copying history to sharepoint column.");

                    SVUtility.CopyOfflineHistory
                        (theConfig.ConfigurationContext);

                    CreateMhtFileExecutor.logger.Info
                        ("Going to copy form mhts.");

                    SVUtility.AttachMhtToListItems
                        (theConfig.ConfigurationContext);
                }
                else
                {
                    CreateMhtFileExecutor.logger.Info
                        ("WorkflowProcessAutoCopyEnable key is false.");
                }

                retVal = new
                    ServiceExecutorReturn
                    (DateTime.Now.Add(timeSpan));
            }
            catch (Exception e)
            {
                // Failures are never reported as errors; the job is rescheduled so it keeps
                // running at the same one-minute interval.
                CreateMhtFileExecutor.logger.Error
                    ("Exception thrown (sending reschedule): {0}",
                        e.ToString());
                DateTime dt = DateTime.Now;
                dt = dt.Add(timeSpan);
                retVal = new
                    ServiceExecutorReturn
                    (ServiceExecutorReturnResult.Reschedule, e.ToString(), dt);
            }

            CreateMhtFileExecutor.trace_logger.Exiting();
            return retVal;
        }
    }
}
