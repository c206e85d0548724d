namespace Talberen.Central.Client.WSFiles
{
    /// <summary>
    /// SOAP client of The site's file service (WSFiles.asmx).
    /// </summary>
    [System.Web.Services.WebServiceBinding(Name = "WSFilesSoap", Namespace = "http://tempuri.org/")]
    public partial class WSFiles : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        /// <summary>
        /// The DataTable comes back as the service returns it; this client adds no filtering.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetDoclib", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataTable GetDoclib(string webUrl)
        {
            object[] results = this.Invoke("GetDoclib", new object[] { webUrl });
            return ((System.Data.DataTable)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetFileList", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Xml.XmlNode GetFileList(string listName, string folderUrl, string siteUrl)
        {
            object[] results = this.Invoke("GetFileList", new object[] { listName, folderUrl, siteUrl });
            return ((System.Xml.XmlNode)(results[0]));
        }

        /// <summary>
        /// The operation name is sent as the SOAP action and element name, so it must stay spelled
        /// exactly as it is.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetFileMataInfo", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataTable GetFileMataInfo(string siteUrl, string fileUrl)
        {
            object[] results = this.Invoke("GetFileMataInfo", new object[] { siteUrl, fileUrl });
            return ((System.Data.DataTable)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetTasksList", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataTable GetTasksList(string siteUrl, string userName)
        {
            object[] results = this.Invoke("GetTasksList", new object[] { siteUrl, userName });
            return ((System.Data.DataTable)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/UpdateUploadedFileAccessInformation", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool UpdateUploadedFileAccessInformation(string siteUrl, string userName, string fileUrl, bool canCheckOut, bool isFileCheckedOut)
        {
            // Arguments are written in this order, and the two bools are sent even when false.
            object[] results = this.Invoke("UpdateUploadedFileAccessInformation", new object[] { siteUrl, userName, fileUrl, canCheckOut, isFileCheckedOut });
            return ((bool)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/SaveUploadedFileInformation", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void SaveUploadedFileInformation(string siteUrl, string userName, string fileUrl)
        {
            // There is no return value; a SOAP fault still raises an exception from Invoke.
            this.Invoke("SaveUploadedFileInformation", new object[] { siteUrl, userName, fileUrl });
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/IsFileCheckedOutByUser", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool IsFileCheckedOutByUser(string siteUrl, string userName, string fileUrl)
        {
            // The answer is for the userName given, not the caller's own login.
            object[] results = this.Invoke("IsFileCheckedOutByUser", new object[] { siteUrl, userName, fileUrl });
            return ((bool)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/EnsureURL", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool EnsureURL(string siteUrl, string folderUrl)
        {
            // Both URLs are passed as given; any combining or normalising is the caller's job.
            object[] results = this.Invoke("EnsureURL", new object[] { siteUrl, folderUrl });
            return ((bool)(results[0]));
        }
    }
}
