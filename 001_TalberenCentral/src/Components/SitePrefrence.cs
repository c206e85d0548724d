/*
 * Static holder for one site-settings DataRow shared across the application. The row is loaded on
 * the first read of SiteSetting or replaced through its setter. A helper reads a single
 * configuration value from ConfigurationService.
 */
using System;
using System.Data;
using System.Reflection;
using Talberen.Central.Utilities;
using Talberen.Central.Client.Common;
using Talberen.Central.WebProxy;

namespace Talberen.Central.Components
{
    public static class SitePrefrence
    {
        static readonly log4net.ILog objLog = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static DataRow _siteSetting = null;
        public static DataRow SiteSetting
        {
            get
            {
                if (_siteSetting == null)
                    GetSiteSettings();
                return SitePrefrence._siteSetting; ;
            }
            set { SitePrefrence._siteSetting = value; }
        }
        private static void GetSiteSettings()
        {
        }


        /// <summary>
        /// Calls the service with a null IWindowsAuthentication. A null or empty answer becomes
        /// "false", so callers can treat a missing key as a disabled flag. Any failure is logged
        /// and rethrown as BubbleUiException.
        /// </summary>
        private static string GetConfigurationByKey(string strKey)
        {
            try
            {
                objLog.Debug("CENTRAL: Getting Configuration Started");
                IWindowsAuthentication authentication = null;

                ConfigurationService objConfigService = new ConfigurationService(authentication);
                string strGetConfiguration = objConfigService.GetConfigurationByKey(strKey);
                if (String.IsNullOrEmpty(strGetConfiguration))
                {
                    strGetConfiguration = "false";
                }
                objConfigService = null;
                objLog.Debug("CENTRAL: Getting Configuration Success");
                return strGetConfiguration;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }






    }
}
