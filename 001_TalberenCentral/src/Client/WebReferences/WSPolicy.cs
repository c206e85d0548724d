namespace Talberen.Central.Client.WSPolicy
{
    /// <summary>
    /// SOAP client of The site's policy service (WSPolicy.asmx).
    /// </summary>
    [System.Web.Services.WebServiceBinding(Name = "WSPolicySoap", Namespace = "http://tempuri.org/")]
    public partial class WSPolicy : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        /// <summary>
        /// The action URI and the wrapper namespaces must match what the service declares, or it
        /// cannot dispatch the call. Wrapped puts the arguments inside an element named after the
        /// method.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/CanExecuteAction1", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet CanExecuteAction1(string siteUrl, string userName, string systemId, string client, string sapObjectName, int fileStatus, int dataReviewProcess, int scriptStatus, int fileType, int userRoleOnFile)
        {
            // Invoke matches the array to the method's parameters by position, so it must keep the
            // signature's order. A SOAP fault from the service surfaces here as a SoapException.
            object[] results = this.Invoke("CanExecuteAction1", new object[] { siteUrl, userName, systemId, client, sapObjectName, fileStatus, dataReviewProcess, scriptStatus, fileType, userRoleOnFile });
            return ((System.Data.DataSet)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/CanExecuteAction_Qs", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet CanExecuteAction_Qs(string siteUrl, string userName, string systemId, string client, int querySystemUsageLevel, int fileStatus, int userRoleOnFile, string tablesUsed)
        {
            // tablesUsed goes last, after the two int arguments. Reordering the array without the
            // signature would send values under the wrong element names.
            object[] results = this.Invoke("CanExecuteAction_Qs", new object[] { siteUrl, userName, systemId, client, querySystemUsageLevel, fileStatus, userRoleOnFile, tablesUsed });
            return ((System.Data.DataSet)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetUserDetailBySiteByProductType", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet GetUserDetailBySiteByProductType(string siteUrl, string userName, int productId)
        {
            // The call blocks until the reply arrives or Timeout expires.
            object[] results = this.Invoke("GetUserDetailBySiteByProductType", new object[] { siteUrl, userName, productId });
            return ((System.Data.DataSet)(results[0]));
        }
    }
}
