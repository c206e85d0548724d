namespace Talberen.Central.Client.WSClientFeatures
{
    /// <summary>
    /// SOAP client of The site's client feature service (WSClientFeatures.asmx).
    /// </summary>
    [System.Web.Services.WebServiceBinding(Name = "WSClientFeaturesSoap", Namespace = "http://tempuri.org/")]
    public partial class WSClientFeatures : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        /// <summary>
        /// The tempuri.org action and namespaces must match the service exactly, or the call is not
        /// routed.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetAuthorizationTable", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet GetAuthorizationTable(string siteUrl)
        {
            object[] results = this.Invoke("GetAuthorizationTable", new object[] { siteUrl });
            return ((System.Data.DataSet)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetClientFeaturesValueBySite", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet GetClientFeaturesValueBySite(string siteUrl)
        {
            object[] results = this.Invoke("GetClientFeaturesValueBySite", new object[] { siteUrl });
            return ((System.Data.DataSet)(results[0]));
        }

        /// <summary>
        /// The usage level is sent as a plain int, with no range check on this side.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetSystemUsageLevelSettings", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public object[] GetSystemUsageLevelSettings(string siteUrl, int querySystemUsageLevel)
        {
            // An untyped array comes back; the server's serializer decides what the elements are,
            // so callers must check before casting.
            object[] results = this.Invoke("GetSystemUsageLevelSettings", new object[] { siteUrl, querySystemUsageLevel });
            return ((object[])(results[0]));
        }
    }
}
