using System.Web.Services;
using System.Web.Services.Protocols;

namespace ZenteVex.WSAutoPost_2010
{
    /// <summary>
    /// How far a posted file has come on the Central site.
    /// </summary>
    public enum FileStatus
    {
        Pending,
        Completed,
        ErrorOccurred
    }

    /// <summary>
    /// SOAP client of the Central site's server runner (wsserverrunner.asmx), which posts a
    /// transaction or query file to SAP in the background: the Async calls hand back the job's
    /// id, CheckCallBackSuccess tells how it stands.
    /// </summary>
    [WebServiceBinding(Name = "WSServerRunnerSoap", Namespace = "http://tempuri.org/")]
    public class WSServerRunner : SoapHttpClientProtocol
    {
        private const string NS = "http://tempuri.org/";

        [SoapDocumentMethod(NS + "TransactionAutoPostAsync", RequestNamespace = NS, ResponseNamespace = NS)]
        public int TransactionAutoPostAsync(string centralSiteUrl, string fileUrl, bool validate)
        {
            return (int)Invoke("TransactionAutoPostAsync", new object[] { centralSiteUrl, fileUrl, validate })[0];
        }

        [SoapDocumentMethod(NS + "QueryAutoPostAsync", RequestNamespace = NS, ResponseNamespace = NS)]
        public int QueryAutoPostAsync(string centralSiteUrl, string fileUrl, string sapServer, string sapClient)
        {
            return (int)Invoke("QueryAutoPostAsync", new object[] { centralSiteUrl, fileUrl, sapServer, sapClient })[0];
        }

        [SoapDocumentMethod(NS + "CheckCallBackSuccess", RequestNamespace = NS, ResponseNamespace = NS)]
        public FileStatus CheckCallBackSuccess(string jobId)
        {
            return (FileStatus)Invoke("CheckCallBackSuccess", new object[] { jobId })[0];
        }
    }
}
