using System.Web.Services;
using System.Web.Services.Protocols;

namespace ZenteVex.Edge
{
    /// <summary>
    /// SOAP client of an edge server's EdgeService.asmx, with the methods its callers use.
    /// </summary>
    [WebServiceBinding(Name = "EdgeServiceSoap", Namespace = "http://tempuri.org/")]
    public class EdgeService : SoapHttpClientProtocol
    {
        private const string NS = "http://tempuri.org/";

        /// <summary>
        /// True when the edge server could copy the version it already holds under that hash.
        /// </summary>
        [SoapDocumentMethod(NS + "CopyFile", RequestNamespace = NS, ResponseNamespace = NS)]
        public bool CopyFile(string theReferenceId, int theVersion, string theHash)
        {
            return (bool)Invoke("CopyFile", new object[] { theReferenceId, theVersion, theHash })[0];
        }

        [SoapDocumentMethod(NS + "AddFile", RequestNamespace = NS, ResponseNamespace = NS)]
        public bool AddFile(string theUrl, string theReferenceId, int theVersion, string theHash, [System.Xml.Serialization.XmlElement(DataType = "base64Binary")] byte[] theData, bool theCabinet)
        {
            return (bool)Invoke("AddFile", new object[] { theUrl, theReferenceId, theVersion, theHash, theData, theCabinet })[0];
        }

        [SoapDocumentMethod(NS + "SetObsolete", RequestNamespace = NS, ResponseNamespace = NS)]
        public void SetObsolete(string theReferenceId, int theVersion, bool theObsolete)
        {
            Invoke("SetObsolete", new object[] { theReferenceId, theVersion, theObsolete });
        }
    }
}
