namespace Talberen.Central.Client.WSLogging
{
    /// <summary>
    /// SOAP client of The site's run log service (WSLogging.asmx).
    /// </summary>
    [System.Web.Services.WebServiceBinding(Name = "WSLoggingSoap", Namespace = "http://tempuri.org/")]
    public partial class WSLogging : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/ReadLogList", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet ReadLogList(string siteUrl, string userName, int productId)
        {
            // productId narrows the log to one product; ReadLogList_Qs takes no product.
            object[] results = this.Invoke("ReadLogList", new object[] { siteUrl, userName, productId });
            return ((System.Data.DataSet)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/ReadLogList_Qs", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet ReadLogList_Qs(string siteUrl, string userName)
        {
            object[] results = this.Invoke("ReadLogList_Qs", new object[] { siteUrl, userName });
            return ((System.Data.DataSet)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/WriteLogList", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void WriteLogList(System.Data.DataSet logValues)
        {
            // No result comes back, so success is known only by the absence of an exception.
            this.Invoke("WriteLogList", new object[] { logValues });
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/WriteLogList_101", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public object[] WriteLogList_101(System.Data.DataSet logValues, string siteUrl, int productId, string userName)
        {
            // Unlike WriteLogList this returns an untyped array whose contents the server decides.
            object[] results = this.Invoke("WriteLogList_101", new object[] { logValues, siteUrl, productId, userName });
            return ((object[])(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/WriteLogList_Qs", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void WriteLogList_Qs(string logValues, string unattendedLogValues)
        {
            // The log values travel as strings here, not as a DataSet, so callers serialise them
            // before the call.
            this.Invoke("WriteLogList_Qs", new object[] { logValues, unattendedLogValues });
        }
    }
}
