namespace Talberen.Central.Client.WSServer
{
    /// <summary>
    /// SOAP client of The site's SAP server service (WSServer.asmx).
    /// </summary>
    [System.Web.Services.WebServiceBinding(Name = "WSServerSoap", Namespace = "http://tempuri.org/")]
    public partial class WSServer : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        /// <summary>
        /// The DataTable is serialized together with its schema. A DataTable with no TableName
        /// cannot be serialized, so the call fails before anything is sent.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/AddSAPServer", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AddSAPServer(string siteUrl, System.Data.DataTable servers)
        {
            // Both arguments go in signature order; servers is the table itself, not a DataSet.
            object[] results = this.Invoke("AddSAPServer", new object[] { siteUrl, servers });
            return ((bool)(results[0]));
        }

        /// <summary>
        /// sapSystemId and client together pick one system entry. The same pair recurs in the
        /// credential calls below.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/CheckServerType", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet CheckServerType(string siteUrl, string sapSystemId, string client)
        {
            object[] results = this.Invoke("CheckServerType", new object[] { siteUrl, sapSystemId, client });
            return ((System.Data.DataSet)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/DeleteSAPServer", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool DeleteSAPServer(int sapServerConfigId)
        {
            // Deletion goes by configuration id alone, without the site URL the other calls send.
            object[] results = this.Invoke("DeleteSAPServer", new object[] { sapServerConfigId });
            return ((bool)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetSapServers", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet GetSapServers(string siteUrl)
        {
            // The service returns the site's servers as a DataSet. Callers read its tables, not a
            // single table.
            object[] results = this.Invoke("GetSapServers", new object[] { siteUrl });
            return ((System.Data.DataSet)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetUserSapCredentials", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataTable GetUserSapCredentials(string siteUrl, string userName)
        {
            // Unlike the other lookups, this reply is a bare DataTable, so the cast must stay
            // DataTable.
            object[] results = this.Invoke("GetUserSapCredentials", new object[] { siteUrl, userName });
            return ((System.Data.DataTable)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/SAPCredentialsExists", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool SAPCredentialsExists(string siteUrl, string userName, string sapSystemId, string client)
        {
            // Four arguments in signature order. The bool answers existence only; a fault throws
            // instead.
            object[] results = this.Invoke("SAPCredentialsExists", new object[] { siteUrl, userName, sapSystemId, client });
            return ((bool)(results[0]));
        }

        /// <summary>
        /// SetSAPCredentials and UpdateSAPCredentials take the same five arguments in the same
        /// order. Only this action URI tells them apart, so a wrong attribute would quietly run the
        /// other operation.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/SetSAPCredentials", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool SetSAPCredentials(string siteUrl, string userName, string sapSystemId, string client, string connectionString)
        {
            // connectionString is sent as plain element text inside the SOAP body.
            object[] results = this.Invoke("SetSAPCredentials", new object[] { siteUrl, userName, sapSystemId, client, connectionString });
            return ((bool)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/UpdateSAPCredentials", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool UpdateSAPCredentials(string siteUrl, string userName, string sapSystemId, string client, string connectionString)
        {
            // The array order must match SetSAPCredentials exactly, as described above.
            object[] results = this.Invoke("UpdateSAPCredentials", new object[] { siteUrl, userName, sapSystemId, client, connectionString });
            return ((bool)(results[0]));
        }
    }
}
