namespace Talberen.Central.Client.WSRoles
{
    /// <summary>
    /// SOAP client of The site's role service (WSRoles.asmx).
    /// </summary>
    [System.Web.Services.WebServiceBinding(Name = "WSRolesSoap", Namespace = "http://tempuri.org/")]
    public partial class WSRoles : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        /// <summary>
        /// productGroupId is a short and goes out typed as one. Widening it here alone would change
        /// the element type the client sends.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetRoleByProductType", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet GetRoleByProductType(string siteUrl, string userName, short productGroupId)
        {
            object[] results = this.Invoke("GetRoleByProductType", new object[] { siteUrl, userName, productGroupId });
            return ((System.Data.DataSet)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetUserHavingCredentialWithSpecificRole", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet GetUserHavingCredentialWithSpecificRole(string siteUrl, string serverId, string clientId, string roleDefinitionName)
        {
            // No user name is sent. The lookup is keyed by server, client and role definition.
            object[] results = this.Invoke("GetUserHavingCredentialWithSpecificRole", new object[] { siteUrl, serverId, clientId, roleDefinitionName });
            return ((System.Data.DataSet)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetUserIdByUserName", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int GetUserIdByUserName(string userName, string siteUrl)
        {
            // userName comes before siteUrl here, the reverse of most calls in this client. Keep
            // the array in the signature's order.
            object[] results = this.Invoke("GetUserIdByUserName", new object[] { userName, siteUrl });
            // The result is unboxed straight to int, so an empty result would throw
            // NullReferenceException here.
            return ((int)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetUserNameByID", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetUserNameByID(int userId, string siteUrl)
        {
            // The id also precedes siteUrl in this call.
            object[] results = this.Invoke("GetUserNameByID", new object[] { userId, siteUrl });
            // A string cast passes null through, so callers must allow for a null name.
            return ((string)(results[0]));
        }
    }
}
