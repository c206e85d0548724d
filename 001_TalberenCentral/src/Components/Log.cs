/*
 * Defines how the client reads and writes run logs. The abstract Log keeps the authentication and
 * current user passed in, and TxLog implements both operations through LoggingService built from
 * that authentication. Writing picks the service call by the current user's server version, and
 * reading always asks for TransactionSHUTTLE entries.
 */
using System;
using System.Collections;
using System.Data;
using System.Web.Services;

using Talberen.Central.Utilities;
using Talberen.Central.Client;
using Talberen.Central.WebProxy;
using Talberen.Central.Client.Common;
using log4net;
using System.Reflection;

namespace Talberen.Central.Components
{
    /// <summary>
    /// Handles logging (reading/writing) in CENTRAL 
    /// </summary>
    public abstract class Log
    {
        #region "Class members"

        /// <summary>
        /// Public fields that are set once in the constructor; TxLog reads them on every call, so
        /// null values only fail when a method runs.
        /// </summary>
        public IWindowsAuthentication mAuthentication;
        public ILoggedInUser mCurrentUser;

        #endregion

        #region "Constructor(s)"

        public Log(IWindowsAuthentication authentication, ILoggedInUser currentUser)
        {
            mAuthentication = authentication;
            mCurrentUser = currentUser;
        }


        #endregion

        #region "Member Functions"

        public abstract DataSet GetLogTable();
        public abstract ArrayList Write(DataSet pdsetLogValues);

        #endregion
    }

    /// <summary>
    /// Sub-class to handle specifics for TransactionShuttle 
    /// </summary>
    public class TxLog : Log
    {
        #region "Constructor(s)"

        public TxLog(IWindowsAuthentication authentication, ILoggedInUser currentUser) : base(authentication, currentUser)
        {
        }

        #endregion

        #region "Member Functions"

        public override ArrayList Write(DataSet pdsetLogValues)
        {
            try
            {
                objLog.Debug("CENTRAL: Tx Write log Started");
                LoggingService objLogFile = new LoggingService(mAuthentication);
                ArrayList result = null;
                // V100 servers use WriteLog, which returns nothing here, so a one-element list
                // holding true is built to give callers the same ArrayList shape as the newer
                // call.
                if (mCurrentUser.ServerVersion == EnumServerVersion.V100)
                {
                    result = new ArrayList();
                    objLogFile.WriteLog(pdsetLogValues);
                    result.Add(true);
                }
                else
                {
                    // Every other server version writes through WriteLog_101 tagged with
                    // ProductID.RunSHUTTLE and returns the service's list as is.
                    result = objLogFile.WriteLog_101(pdsetLogValues, ProductID.RunSHUTTLE);
                }
                objLog.Debug("CENTRAL: Tx Write log: Success");
                return result;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }


        public override DataSet GetLogTable()
        {
            try
            {
                objLog.Debug("CENTRAL: Getting Tx Log Table Started");
                LoggingService objLogFile = new LoggingService(mAuthentication);
                // Reads entries for ProductID.TransactionSHUTTLE regardless of server version.
                DataSet result = objLogFile.ReadLog(ProductID.TransactionSHUTTLE);
                objLog.Debug("CENTRAL: Getting Tx Log Table: Success");
                return result;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        #endregion
        /// <summary>
        /// Logger named after TxLog, since the initializer runs in TxLog's type initializer.
        /// </summary>
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
