using System.Web.Services;
using System.Web.Services.Protocols;

namespace ZenteVex.ShepardLookup
{
    /// <summary>
    /// SOAP client of the ERP lookup DataService (its basic HTTP endpoint), with the methods its
    /// callers use.
    /// </summary>
    [WebServiceBinding(Name = "BasicHttpBinding_IDataService", Namespace = "http://tempuri.org/")]
    public class DataService : SoapHttpClientProtocol
    {
        private const string NS = "http://tempuri.org/";

        /// <summary>
        /// The SOAPAction is NS, then "IDataService/", then the method name. It must match the
        /// service contract exactly.
        /// </summary>
        [SoapDocumentMethod(NS + "IDataService/GetResultData", RequestNamespace = NS, ResponseNamespace = NS)]
        public string GetResultData(string serviceName, string inputXml)
        {
            // Element 0 of Invoke's result is the reply's return value. A null reply stays null,
            // and a non-string reply throws InvalidCastException.
            return (string)Invoke("GetResultData", new object[] { serviceName, inputXml })[0];
        }

        [SoapDocumentMethod(NS + "IDataService/GetDependencyInfo", RequestNamespace = NS, ResponseNamespace = NS)]
        public string GetDependencyInfo(string serviceName, string inputXml)
        {
            return (string)Invoke("GetDependencyInfo", new object[] { serviceName, inputXml })[0];
        }
    }
}
