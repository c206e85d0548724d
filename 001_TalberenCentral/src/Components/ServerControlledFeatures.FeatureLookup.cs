using System;
using System.Collections;
using System.Reflection;
using System.Data;
using Talberen.Central.Utilities;
using Talberen.Central.Client.Common;
using Talberen.Central.WebProxy;

namespace Talberen.Central.Components
{
    //Part of constant is in the Constants.cs file
    public partial class ServerControlledFeatures
    {
        static readonly log4net.ILog objLog = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        //Static Datatable to get the data only on first call, there after everytime it will return the same data
        private static DataTable _serverControlledFeature = null;
        /// <summary>
        /// Static, so the feature table is fetched once for the whole application. If the fetch
        /// failed and left it null, the next read tries again. Setting null forces a reload.
        /// </summary>
        public static DataTable ServerControlledFeature
        {
            get
            {
                if (_serverControlledFeature == null)
                    _serverControlledFeature = FillControlledFeatures();
                return ServerControlledFeatures._serverControlledFeature;
            }
            set { ServerControlledFeatures._serverControlledFeature = value; }
        }

        /// <summary>
        /// This will get the value based on the boolean variable
        /// for the time being all are boolean , in future this can be modified
        /// </summary>
        /// <param name="pstrFeatureKey"></param>
        /// <returns></returns>
        public ArrayList CanUseFeature(string pstrFeatureKey)
        {
            // The result is [controlled by server, can use]. A key that is not found gives [false,
            // true].
            objLog.Debug("CENTRAL: Checking if client can use the feature Started, Parameters pstrFeatureKey: " + pstrFeatureKey);
            bool boolControlledByServer = false, boolCanUseFeature = false;
            // 0 - IsControlledByServer
            // 1 - DefaultValue
            ArrayList boolRtn = null;
            try
            {
                boolRtn = new ArrayList();
                //If the feature is controled by server then pick the Feature from the serversetting
                //Else it from the client settings
                //This is done only to avoid writing two methods one for server and one for client it is only for the convenience

                DataRow drControlledFeatures = GetFeatureDetailsByKey(pstrFeatureKey);
                if (drControlledFeatures != null)
                {
                    boolControlledByServer = Convert.ToBoolean(drControlledFeatures[Columns.CONTROLLEDBYSERVER]);
                }

                if (boolControlledByServer == true)
                {
                    objLog.Debug("CENTRAL: feature is controlled by server");
                    boolCanUseFeature = Convert.ToBoolean(drControlledFeatures[Columns.DEFAULTVALUE]);
                }
                else
                {
                    // A feature the server does not control is left to the client, so it is
                    // reported as usable.
                    boolCanUseFeature = true;// It is controlled by client so return true
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed and the flags keep the values they had reached. A failed
                // lookup gives [false, false]; a bad DEFAULTVALUE gives [true, false]. Either way
                // the feature is denied.
                objLog.Error("CENTRAL :" + ex.Message, ex);
            }
            boolRtn.Add(boolControlledByServer);
            boolRtn.Add(boolCanUseFeature);
            objLog.Debug("CENTRAL: Checking if client can use the feature: Success");
            return boolRtn;
        }

        /// <summary>
        /// This will fill the Controlled Features 
        /// </summary>
        /// <returns></returns>
        private static DataTable FillControlledFeatures()
        {
            objLog.Debug("CENTRAL: Filling Controlled Features Started");
            ClientFeatureService objFeatureService = null;
            DataSet dstAllControlledFeatures = null;
            DataTable dtblServerControlledFeatures = null;
            try
            {
                IWindowsAuthentication authentication = null;
                objFeatureService = new ClientFeatureService(authentication);
                // Only the first table is used. Disposing the DataSet in finally does not clear
                // the table data, so the returned table stays readable.
                dstAllControlledFeatures = objFeatureService.GetClientFeaturesListBySite();
                if (dstAllControlledFeatures.Tables.Count > 0)
                {
                    dtblServerControlledFeatures = dstAllControlledFeatures.Tables[0];
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
            }
            finally
            {
                objFeatureService = null;
                if (dstAllControlledFeatures != null)
                {
                    dstAllControlledFeatures.Dispose();
                }
            }
            objLog.Debug("CENTRAL: Filling Controlled Features Success");
            return dtblServerControlledFeatures;
        }

        private DataRow GetFeatureDetailsByKey(string pstrKey)
        {
            try
            {
                objLog.Debug("CENTRAL: Getting Feature Details By Key Started, Parameters,  pstrKey: " + pstrKey);
                System.Data.DataRow drRow = null;
                System.Data.DataTable dtTable =
                    ServerControlledFeature;
                // Quotes are doubled so the key matches literally: "O'Neil" becomes 'O''Neil'. A
                // null key is searched as empty. With duplicate keys, only the first row is used.
                System.Data.DataRow[] drRows = dtTable.Select("FeatureKey = '" + (pstrKey ?? string.Empty).Replace("'", "''") + "'");
                if (drRows.Length > 0)
                {
                    drRow = drRows[0];
                }
                objLog.Debug("CENTRAL: Getting Feature Details By Key Success");
                return drRow;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }
    }
}
