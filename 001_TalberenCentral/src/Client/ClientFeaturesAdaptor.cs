/*
 * Turns the client-feature service's results into interface-typed objects for the client side.
 * Each public method builds its own ClientFeatureService from the Windows authentication stored by
 * the constructor, fetches a DataTable or an ArrayList, and converts it. Tables are converted by
 * handing a data reader over the table to Helpers.Global.MapRows. Usage-level settings are read by
 * position from the returned list. Calls share no state other than the stored authentication and
 * the static logger.
 */
using System.Collections.Generic;
using System;
using AutoMapper;
using System.Data;
using Talberen.Central.WebProxy;
using Talberen.Central.Client.Common;
using System.Reflection;
using log4net;

namespace Talberen.Central.Client
{
    public class ClientFeaturesAdaptor
    {
        #region "Constructors"
        private IWindowsAuthentication mauthentication;
        /// <summary>
        /// Casts the supplied authentication to IWindowsAuthentication, so any other implementation
        /// fails here with InvalidCastException.
        /// </summary>
        public ClientFeaturesAdaptor(IAuthentication authentication)
        {
            mauthentication = (IWindowsAuthentication)authentication;
        }
        #endregion
        #region GetClientFeatures

        public IEnumerable<IClientFeature> GetClientFeatures()
        {
            log.Debug("Entering Client Features Adaptor.");
            log.Debug("Geting Client Features.");

            WSClientFeaturesProxy proxysp = new WSClientFeaturesProxy(mauthentication);
            IEnumerable<ClientFeature> iEnumFeature = null;
            ClientFeatureService clientfeatureservice = new ClientFeatureService(mauthentication);

            // Only the first table of the returned DataSet is read; a DataSet with no tables
            // throws IndexOutOfRangeException here.
            DataTable dt = clientfeatureservice.GetClientFeaturesListBySite().Tables[0];


            // The rows are produced as ClientFeature objects and returned through the
            // IClientFeature sequence.
            iEnumFeature = Helpers.Global.MapRows<ClientFeature>(dt.CreateDataReader());
            return iEnumFeature;
        }

        #endregion
        #region GetAuthorizationFields

        public IEnumerable<IAuthorizationFields> GetAuthorizationFields()
        {
            log.Debug("Entering Client Features Adaptor.");
            log.Debug("Geting Authorizaton Fields.");

            WSClientFeaturesProxy proxysp = new WSClientFeaturesProxy(mauthentication);

            IEnumerable<AuthorizationFields> objAuthFields = new List<AuthorizationFields>();

            ClientFeatureService clientfeatureservice = new ClientFeatureService(mauthentication);

            // Unlike the feature list, this service call returns a single DataTable directly
            // rather than a DataSet.
            DataTable dt = clientfeatureservice.GetAuthorizationTable();

            objAuthFields = Helpers.Global.MapRows<AuthorizationFields>(dt.CreateDataReader());
            return objAuthFields;

        }

        #endregion
        #region GetSystemUsageLevelSettings

        public ISystemUsageSetting GetSystemUsageLevelSettings(EnuQuerySystemUsageLevel pintQuerySystemUsageLevel)
        {
            log.Debug("Entering Client Features Adaptor.");
            log.Debug("Geting Authorizaton Fields.");

            new WSClientFeaturesProxy(mauthentication);

            ClientFeatureService clientfeatureservice = new ClientFeatureService(mauthentication);

            // The service is passed the enum's integer value. The returned list is read by
            // position: index 0 is the maximum result rows and index 1 is the timeout. A list with
            // fewer than two entries throws ArgumentOutOfRangeException.
            System.Collections.ArrayList intarray = clientfeatureservice.GetSystemUsageLevelSettings((int)pintQuerySystemUsageLevel);

            ISystemUsageSetting objSettings = new SystemUsageSetting();
            // Convert.ToInt32 accepts boxed numbers or numeric strings; a null entry becomes 0.
            objSettings.MaxResultRows = Convert.ToInt32(intarray[0]);
            objSettings.TimeOut = Convert.ToInt32(intarray[1]);

            log.Debug("CENTRAL: Set System Usage Level Settings Success.");
            return objSettings;
        }

        #endregion

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
