/*
 * Reads and updates individual service entries of one web application. The constructor resolves
 * that application's global configuration once from its URL and keeps it in a field. Detail and
 * ChangeStatus each open a short-lived service context on that configuration. Detail returns the
 * entry as a ServiceInfo, and ChangeStatus sets its status code. Errors in those two methods are
 * logged and rethrown.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using ZenteVex.SVCore;
using ZenteVex.Service;

namespace WFAdminWeb.Models
{
    public class ServiceManager
    {
        private IGlobalConfiguration m_oConfiguration;
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        #region constructor
        /// <summary>
        /// A failure to resolve the configuration is only logged, so the object is still created
        /// with m_oConfiguration unset, and later calls run with that unset value.
        /// </summary>
        public ServiceManager(string strWebAppUrl)
        {
            try
            {
                m_oConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(SharePointClient.GetWebApplication(strWebAppUrl).Id.ToString());
            }
            catch (Exception exServiceConstructor)
            {
                logger.Error("Exception thrown: {0}", exServiceConstructor.ToString());
            }
        }
        #endregion


        #region Public Methods

        /// <summary>
        /// Returns the entry with the given id, or null when none matches; an empty id throws with
        /// a resource message. The id is parsed to a long before it is put into the query text, so
        /// a non-numeric id throws FormatException and only a number reaches the expression.
        /// </summary>
        public ServiceInfo Detail(string strId)
        {
            trace_logger.Entering();
            ServiceInfo result = null;
            logger.Info("Id: {0}", strId);
            try
            {
                if (string.IsNullOrEmpty(strId))
                {
                    throw new Exception(Resources.Resource.WFAdminWeb_Page_SVService_EmptyIdMessage);
                }

                // create condition for criteria
                string strCiteria = "id = " + Convert.ToInt64(strId);

                using (SVServiceContext m_Service = SVService.GetContext(m_oConfiguration))
                {
                    string pending = Resources.Resource.SVAdminWeb_Page_ManageSVService_Pending;
                    string completed = Resources.Resource.SVAdminWeb_Page_ManageSVService_Complete;
                    string failed = Resources.Resource.SVAdminWeb_Page_ManageSVService_Error;
                    string processing = Resources.Resource.SVAdminWeb_Page_ManageSVService_Processing;

                    // search database
                    logger.Debug("Querying svservice with expression: {0}", strCiteria);
                    DataTable svservices = SVService.Query(m_Service, strCiteria, null, pending, completed, failed, processing);
                    // FirstOrDefault yields null for an empty table, and only the first row is
                    // mapped. Name is left unset, and a DBNull in ID, StatusCode or TimeStamp
                    // makes Convert throw.
                    result = (from row in svservices.AsEnumerable()
                              select new ServiceInfo()
                              {
                                  ID = Convert.ToInt32(row["ID"]),
                                  Type = row["Type"].ToString(),
                                  AssemblyName = row["AssemblyName"].ToString(),
                                  ClassName = row["ClassName"].ToString(),
                                  Status = row["Status"].ToString(),
                                  Error = row["Error"].ToString(),
                                  StartDate = row["StartDate"].ToString(),
                                  CompletionDate = row["CompletionDate"].ToString(),
                                  ReferenceKey = row["ReferenceKey"].ToString(),
                                  Xml = row["Xml"].ToString(),
                                  StatusCode = Convert.ToInt32(row["StatusCode"]),
                                  TimeStamp = Convert.ToInt64(row["TimeStamp"])
                              }).FirstOrDefault();

                    if (logger.IsDebugEnabled && result != null)
                    {
                        logger.Debug(result.ToString());
                    }
                }


            }
            catch (Exception exServiceDetail)
            {
                logger.Error("Exception thrown: {0}", exServiceDetail.ToString());
                throw exServiceDetail;
            }
            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// Sets the status code of entry strId. The criteria string is built only for the debug
        /// log. The update itself takes the id parsed as a long, so a non-numeric id throws
        /// FormatException.
        /// </summary>
        public void ChangeStatus(string strId, int nStatus)
        {
            trace_logger.Entering();
            try
            {
                if (string.IsNullOrEmpty(strId))
                {
                    throw new Exception(Resources.Resource.WFAdminWeb_Page_SVService_EmptyIdMessage);
                }

                using (SVServiceContext m_Service = SVService.GetContext(m_oConfiguration))
                {
                    // change status
                    if (logger.IsDebugEnabled)
                    {
                        string strCiteria = "id = " + strId;
                        logger.Debug("Change status criteria - ID: {0}, Status: {1}", strCiteria, nStatus);
                    }
                    SVService.Update(m_Service, Convert.ToInt64(strId), nStatus);
                }
            }
            catch (Exception exServiceChangeStatus)
            {
                logger.Error("Exception thrown: {0}", exServiceChangeStatus.ToString());
                throw exServiceChangeStatus;
            }
            trace_logger.Exiting();
        }
        #endregion
    }

    /// <summary>
    /// Flat view of one service entry as Detail returns it, with dates kept as the strings read
    /// from the row.
    /// </summary>
    public class ServiceInfo
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string Type { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string StartDate { get; set; }
        public string CompletionDate { get; set; }
        public string Xml { get; set; }
        public string ReferenceKey { get; set; }
        public string Error { get; set; }
        public int StatusCode { get; set; }
        public long TimeStamp { get; set; }

        /// <summary>
        /// Lists every property except TimeStamp; Detail uses it for debug logging.
        /// </summary>
        public override string ToString()
        {
            return string.Format("ID: {0}, Name: {1}, Status: {2}, Type: {3}, AssemblyName: {4}, ClassName: {5}, StartDate: {6}, CompletionDate: {7}, Xml: {8}, ReferenceKey: {9}, Error: {10}, StatusCode: {11}", ID, Name, Status, Type, AssemblyName, ClassName, StartDate, CompletionDate, Xml, ReferenceKey, Error, StatusCode);
        }
    }
}
