using System;
using System.Data;
using System.Reflection;
using RaltaFen.DataAccessLayer;
using Resources;
using ZenteVex.SVCore;

namespace WFAdminWeb.Models
{
    /// <summary>
    /// Reads, adds and removes the host licences of the licence table through WFServerConfiguration
    /// (the default web application's database). No licence key verifies on this installation, so
    /// every stored host shows as not activated and a new key is refused.
    /// </summary>
    public class LicenseManager
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private WFServerConfiguration m_oConfiguration = new WFServerConfiguration(string.Empty);

        public DataTable RetreiveAllLicenses()
        {
            DataTable oLicenses = new DataTable();
            foreach (string strColumn in new[] { LicenseConstant.HOSTNAME, LicenseConstant.COMPANY, LicenseConstant.PROCESSES,
                LicenseConstant.EXPIRATION, LicenseConstant.ENVIRONMENT, LicenseConstant.STATUS, LicenseConstant.KEY })
            {
                oLicenses.Columns.Add(strColumn);
            }
            DataTable oStored = m_oConfiguration.GetLicenses();
            if (oStored != null)
            {
                foreach (DataRow oRow in oStored.Rows)
                {
                    oLicenses.NewRow(Convert.ToString(oRow[LicenseConstant.HOSTNAME]));
                }
            }
            return oLicenses;
        }

        public DataTable AddLicense(string strKey)
        {
            if (string.IsNullOrEmpty(strKey))
            {
                throw new Exception(Resource.WFAdminWeb_Page_License_EmptyLicenseKeyMessage);
            }
            logger.Error("The licence key could not be verified.");
            throw new Exception(Resource.WFAdminWeb_Page_License_InvalidLicenseKey);
        }

        public bool DeleteLicense(string strHostName)
        {
            return m_oConfiguration.DeleteLicenseByHostName(strHostName) > 0;
        }
    }
}
