namespace Talberen.Central.Client.WSSchedulerService
{
    /// <summary>
    /// SOAP client of The site's run-later scheduler service (WSSchedulerService.asmx).
    /// </summary>
    [System.Web.Services.WebServiceBinding(Name = "WSSchedulerServiceSoap", Namespace = "http://tempuri.org/")]
    public partial class WSSchedulerService : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        /// <summary>
        /// XmlSerializer writes a DateTime with its Kind. A local value would go out with a local
        /// offset, so pass UTC as the name requires. utcOffSet travels separately as a string.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/AddJobInDB", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AddJobInDB(string queryFileUrl, string siteUrl, System.DateTime nextRunTimeInUtc, string userName, string cronString, string sapServer, int triggerType, string runInfoXml, string utcOffSet)
        {
            // Nine arguments in signature order. runInfoXml is sent as ordinary string content, so
            // its XML is escaped rather than embedded.
            object[] results = this.Invoke("AddJobInDB", new object[] { queryFileUrl, siteUrl, nextRunTimeInUtc, userName, cronString, sapServer, triggerType, runInfoXml, utcOffSet });
            // A false reply raises nothing; only SOAP faults throw, so callers must check the
            // flag.
            return ((bool)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/DeleteScheduledTimerJob", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool DeleteScheduledTimerJob(string jobId)
        {
            // The job is named by its id alone, with no site URL.
            object[] results = this.Invoke("DeleteScheduledTimerJob", new object[] { jobId });
            return ((bool)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetSAPServerListForRunLater", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet GetSAPServerListForRunLater(string siteUrl, string userName)
        {
            // Same argument pair and order as GetScheduledTimerJobs; only the action differs.
            object[] results = this.Invoke("GetSAPServerListForRunLater", new object[] { siteUrl, userName });
            return ((System.Data.DataSet)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetSQLShuttleHostPortAsString", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetSQLShuttleHostPortAsString(string siteUrl)
        {
            // Host and port come back joined in one string. Splitting them is left to the caller.
            object[] results = this.Invoke("GetSQLShuttleHostPortAsString", new object[] { siteUrl });
            return ((string)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetScheduledTimerJobs", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet GetScheduledTimerJobs(string siteUrl, string userName)
        {
            object[] results = this.Invoke("GetScheduledTimerJobs", new object[] { siteUrl, userName });
            return ((System.Data.DataSet)(results[0]));
        }
    }
}
