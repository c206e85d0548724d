namespace Talberen.Central.Client.SPViewService
{
    /// <summary>
    /// SOAP client of SharePoint's Views web service (_vti_bin/Views.asmx).
    /// </summary>
    [System.Web.Services.WebServiceBinding(Name = "ViewsSoap", Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
    public partial class Views : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        [System.Web.Services.Protocols.SoapDocumentMethod("http://schemas.microsoft.com/sharepoint/soap/GetViewCollection", RequestNamespace = "http://schemas.microsoft.com/sharepoint/soap/", ResponseNamespace = "http://schemas.microsoft.com/sharepoint/soap/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Xml.XmlNode GetViewCollection(string listName)
        {
            // The raw response XML comes back as it is; no parsing happens here.
            object[] results = this.Invoke("GetViewCollection", new object[] { listName });
            return ((System.Xml.XmlNode)(results[0]));
        }
    }
}
