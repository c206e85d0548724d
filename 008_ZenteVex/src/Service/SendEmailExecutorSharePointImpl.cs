/*
 * Sends the inherited To, Subject and Body as an e-mail through SharePoint's SPUtility.SendEmail,
 * using the web found at the global configuration value LocalUrl. The result starts as an error
 * and becomes OK only when a send is attempted and SharePoint reports success. Exceptions are not
 * caught here and reach the caller.
 */
using System;
using ZenteVex.SVCore;
using System.Reflection;
using Microsoft.SharePoint.Utilities;

namespace ZenteVex.Service
{
    public class SendEmailExecutorSharePointImpl : SendEmailExecutor, IServiceExecutor
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        public SendEmailExecutorSharePointImpl()
            : base()
        {

        }

        public override ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {
            trace_logger.Entering();

            // Stays the result when To or Body is null or empty, so nothing is sent.
            ServiceExecutorReturn theReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.Error, "SharePoint email send not attempted.");

            if (this.To != null && this.To.Length > 0 && this.Body != null && this.Body.Length > 0)
            {
                logger.Info("BRANCH: Required items exist.");

                string bodyToUse = this.Body;

                // When the body holds the separator marker, only the text after it is sent: a body
                // of "A", then the marker, then "B" sends just "B".
                int altIndex = this.Body.IndexOf(">>>>>Alternative Seperator<<<<<");

                if (altIndex >= 0)
                {
                    bodyToUse = this.Body.Substring(altIndex + ">>>>>Alternative Seperator<<<<<".Length);
                }

                IGlobalConfiguration theConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();

                String theUrl = theConfiguration.GetValue("LocalUrl");

                using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theUrl))
                {
                    Microsoft.SharePoint.SPSite theSite = theSiteWebPair.Site;
                    Microsoft.SharePoint.SPWeb theWeb = theSiteWebPair.Web;

                    // The flags ask for no HTML tag wrapping, no HTML encoding and no footer; the
                    // boolean result decides between OK and an error.
                    bool sendSuccessful = SPUtility.SendEmail(theWeb, false, false, this.To, this.Subject, bodyToUse, false);
                    if (sendSuccessful)
                    {
                        logger.Info("BRANCH: SharePoint email send succeeded.");
                        theReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
                    }
                    else
                    {
                        logger.Info("BRANCH: SharePoint email send failed.");
                        theReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.Error, "SharePoint send email failed.");
                    }
                }
            }

            logger.Info("Return: {}", theReturn);

            trace_logger.Exiting();

            return theReturn;
        }
    }
}
