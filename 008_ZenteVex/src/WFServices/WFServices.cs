/*
 * Wraps calls to a remote SOAP web service as typed methods on a SoapHttpClientProtocol subclass.
 * Each method hands its arguments to the base class's Invoke, which serializes them, posts the
 * request and deserializes the reply. The first element of the returned array is cast to the
 * method's return type. The base class's Url must be set before any call.
 */
using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;

namespace ZenteVex.WFServices
{
    /// <summary>
    /// SOAP client of the WFServices web service (029), with the methods its callers use.
    /// </summary>
    [WebServiceBinding(Name = "WFServicesSoap", Namespace = "http:/homeserver/WFServices/")]
    public class WFServices : SoapHttpClientProtocol
    {
        /// <summary>
        /// Used both in every SOAP action and as the request and response XML namespace, so it has
        /// to match the namespace the service expects.
        /// </summary>
        private const string NS = "http:/homeserver/WFServices/";

        /// <summary>
        /// The SOAP action is the namespace followed by the operation name, here NS +
        /// "getAllProcDef".
        /// </summary>
        [SoapDocumentMethod(NS + "getAllProcDef", RequestNamespace = NS, ResponseNamespace = NS)]
        public DataSet getAllProcDef(string context)
        {
            // Invoke finds this method's metadata by the string name, so the string must equal the
            // C# method name. Element 0 of the result array is the return value.
            return (DataSet)Invoke("getAllProcDef", new object[] { context })[0];
        }

        [SoapDocumentMethod(NS + "obsoleteDesign", RequestNamespace = NS, ResponseNamespace = NS)]
        public void obsoleteDesign(string context, long id)
        {
            // The reply carries no value, so Invoke's result is ignored. The call still blocks
            // until the service answers or faults.
            Invoke("obsoleteDesign", new object[] { context, id });
        }

        [SoapDocumentMethod(NS + "updateNameTemplate", RequestNamespace = NS, ResponseNamespace = NS)]
        public long updateNameTemplate(long id, string name, string template, string seedValue)
        {
            // If the deserialized return value is not a long, the unboxing cast throws
            // InvalidCastException.
            return (long)Invoke("updateNameTemplate", new object[] { id, name, template, seedValue })[0];
        }

        [SoapDocumentMethod(NS + "retrieveNameTemplates", RequestNamespace = NS, ResponseNamespace = NS)]
        public DataSet retrieveNameTemplates()
        {
            // An empty array matches the method's empty parameter list.
            return (DataSet)Invoke("retrieveNameTemplates", new object[0])[0];
        }

        [SoapDocumentMethod(NS + "uploadActorGroup", RequestNamespace = NS, ResponseNamespace = NS)]
        public void uploadActorGroup(XmlNode node)
        {
            Invoke("uploadActorGroup", new object[] { node });
        }

        [SoapDocumentMethod(NS + "uploadProcessDefinition", RequestNamespace = NS, ResponseNamespace = NS)]
        public string uploadProcessDefinition(string siteGuid, string webGuid, string listName, string procName, XmlNode node, string theWorkflowGraphicPackage)
        {
            // The objects in the array are matched to the method's parameters by position, so they
            // must keep the signature's order.
            return (string)Invoke("uploadProcessDefinition", new object[] { siteGuid, webGuid, listName, procName, node, theWorkflowGraphicPackage })[0];
        }

        /// <summary>
        /// The XmlElement DataType of base64Binary makes the byte array travel as base64 text
        /// inside the XML body.
        /// </summary>
        [SoapDocumentMethod(NS + "publishForm", RequestNamespace = NS, ResponseNamespace = NS)]
        public int publishForm(string context, string formName, [System.Xml.Serialization.XmlElement(DataType = "base64Binary")] byte[] xsnFile, bool readOnly, string[] formMapKeys, string[] formMapValues, bool asyncPreProcess)
        {
            return (int)Invoke("publishForm", new object[] { context, formName, xsnFile, readOnly, formMapKeys, formMapValues, asyncPreProcess })[0];
        }

        [SoapDocumentMethod(NS + "getContextSites", RequestNamespace = NS, ResponseNamespace = NS)]
        public DataSet getContextSites(string[] theAuxiliarySites)
        {
            return (DataSet)Invoke("getContextSites", new object[] { theAuxiliarySites })[0];
        }

        [SoapDocumentMethod(NS + "publishSolution", RequestNamespace = NS, ResponseNamespace = NS)]
        public int publishSolution(string context, string solutionName, [System.Xml.Serialization.XmlElement(DataType = "base64Binary")] byte[] solutionFile, bool readOnly, bool asyncPreProcess, string theWorkflowGraphicPackage)
        {
            return (int)Invoke("publishSolution", new object[] { context, solutionName, solutionFile, readOnly, asyncPreProcess, theWorkflowGraphicPackage })[0];
        }
    }
}
