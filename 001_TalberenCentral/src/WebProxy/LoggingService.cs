/*
 * Sends client log data to a server logging web service and reads it back for the current user.
 * Every method builds a fresh WSLogging proxy with the stored credentials and an endpoint formed
 * from the site URL, calls one service operation, and disposes the proxy. Failures are logged and
 * rethrown as BubbleUiException carrying the original exception.
 */
using System;
using System.Data;
using System.Reflection;
using System.Collections;
using log4net;
using Talberen.Central.Client.WSLogging;
using Talberen.Central.Client.Common;
using Talberen.Central.Utilities;

namespace Talberen.Central.WebProxy
{
    public class LoggingService
    {
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The endpoint base for each call, fixed at construction from the authentication's
        /// application URL.
        /// </summary>
        private string _siteUrl;
        private IWindowsAuthentication mAuthentication;

        /// <summary>
        /// Initializes a new instance of the LoggingService class.
        /// </summary>
        /// <param name="authentication"></param>
        public LoggingService(IWindowsAuthentication authentication)
        {
            mAuthentication = authentication;
            _siteUrl = authentication.ApplicationUrl.ToString();
        }
        
        /// <summary>
        /// Passes the whole DataSet to WriteLogList with no filtering or return value.
        /// </summary>
        public void WriteLog(DataSet pdsetLogValues)
        {
            try
            {
                objLog.Debug("CENTRAL: Write log on the server Started" );
                using (WSLogging objWsLogging = new WSLogging())
                {
                    objWsLogging.Credentials = this.mAuthentication.ClientCredentials;
                    objWsLogging.Url = _siteUrl.CombineUrl((WSUrl.LoggingService));
                    objWsLogging.WriteLogList(pdsetLogValues);
                }
                objLog.Debug("CENTRAL: Write log on the server Success" );
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Like WriteLog, but it also sends the site URL, product id and current user name. It
        /// returns the service's object array wrapped by ArrayList.Adapter. The adapter shares the
        /// array rather than copying it, and is fixed-size, so Add or Remove on the result throws.
        /// A null array makes Adapter throw, and that exception is wrapped.
        /// </summary>
        public ArrayList WriteLog_101(DataSet pdsetLogValues,int pintProductId)
        {
            ArrayList objArr = null;
            try
            {
                objLog.Debug("CENTRAL: Write log on the server Started" );

                object[] objArray = null;
                objArr = new ArrayList();
                using (WSLogging objWsLogging = new WSLogging())
                {
                    objWsLogging.Credentials = this.mAuthentication.ClientCredentials;
                    objWsLogging.Url = _siteUrl.CombineUrl((WSUrl.LoggingService));
                    objArray = objWsLogging.WriteLogList_101(pdsetLogValues, _siteUrl, pintProductId,this.mAuthentication.UserName);

                    objArr = ArrayList.Adapter(objArray);
                }
                objLog.Debug("CENTRAL: Write log on the server Success" );
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
            return objArr;
            
        }
        
        /// <summary>
        /// Reads the current user's log entries for a product. Each id is first normalised to one
        /// of the two ids the service is called with. Any id other than the four handled here
        /// returns an empty DataSet.
        /// </summary>
        public DataSet ReadLog(short productId)
        {
            try
            {
                objLog.Debug("CENTRAL: Read log from server based on currently logged on Username Started" );

                DataSet objDataSet = new DataSet();

                // RunSHUTTLE is read as TransactionSHUTTLE, and XSHUTTLE as QuerySHUTTLE. After
                // this step, only those two ids reach the service branches.
                if (productId == ProductID.RunSHUTTLE)
                    productId = ProductID.TransactionSHUTTLE;
                else if (productId == ProductID.XSHUTTLE)
                    productId = ProductID.QuerySHUTTLE;

                using (WSLogging objWsLogging = new WSLogging())
                {
                   
                        objWsLogging.Credentials = this.mAuthentication.ClientCredentials;
                    objWsLogging.Url = _siteUrl.CombineUrl((WSUrl.LoggingService));
                    if (productId == ProductID.TransactionSHUTTLE)
                        {
                            // Only this operation receives the product id; the query variant below
                            // takes only the site and user.
                            objDataSet = objWsLogging.ReadLogList(mAuthentication.ApplicationUrl.ToString(), mAuthentication.UserName, productId);
                        }
                        else if (productId == ProductID.QuerySHUTTLE)
                        {
                            objDataSet = objWsLogging.ReadLogList_Qs(mAuthentication.ApplicationUrl.ToString(), mAuthentication.UserName);
                        }
                    
                }
                objLog.Debug("CENTRAL: Read log from server based on currently logged on Username Success" );

                return objDataSet;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Overload for the query-product log, which takes two prebuilt strings and forwards them
        /// to WriteLogList_Qs unchanged.
        /// </summary>
        public void WriteLog(string pstrLogValues, string pstrUnattendedLogValues)
        {
            try
            {
                objLog.Debug("CENTRAL: Write Log for querySHUTTLE Started. parameter pstrLogValues: " + pstrLogValues + ", pstrUnattendedLogValues: " + pstrUnattendedLogValues );

                using (WSLogging objWsLogging = new WSLogging())
                {
                    objWsLogging.Credentials = this.mAuthentication.ClientCredentials;
                    objWsLogging.Url = _siteUrl.CombineUrl((WSUrl.LoggingService));
                    objWsLogging.WriteLogList_Qs(pstrLogValues, pstrUnattendedLogValues);
                }
                objLog.Debug("CENTRAL: Write Log for querySHUTTLE Success.");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }
    }
}
