/*
 * Stops this feature from being activated on a site collection that belongs to the Central
 * Administration web application by removing the feature again and throwing, which aborts
 * activation.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Reflection;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Features
{
    [Guid("dcc3dd0d-79fc-48f9-b5ea-d82e2c5c12e4")]
    public class RaltaFenFeatureEventReceiver : SPFeatureReceiver
    {
        #region private ZenteVex: attributes

        /// <summary>
        /// Three loggers are named after the declaring type, and the "Trace." and "Timer." prefixes
        /// keep their output separate from the main logger.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

        #endregion
        
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webApp = null;
            // The cast assumes the feature is scoped to a site collection, and any other parent
            // type throws InvalidCastException.
            SPSite site = (SPSite)properties.Feature.Parent;
            if ( null != site )
                webApp = site.WebApplication;

            //to make sure the feature can no be activiated by Central Administration site
            if ( webApp != null &&  webApp.IsAdministrationWebApplication)
            {
                // The feature is removed by the GUID constant from SVCoreUtility, not by
                // properties.Feature's own id, with force set to true, before the exception is
                // thrown.
                site.Features.Remove(new Guid(SVCoreUtility.WORKFLOWSITECOLLECTIONFEATUREGUID), true);

                //then give up activation with throwing an exception
                throw new Exception("Talberen Workflow Site Collection Feature can not be activated on a site collection in Sharepoint Central Administration site.");
            }
        }
    }
}
