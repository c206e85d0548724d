namespace Talberen.Central.Client.WSSiteConfiguration
{
    /// <summary>
    /// SOAP client of The site's configuration service (WSSiteConfiguration.asmx).
    /// </summary>
    [System.Web.Services.WebServiceBinding(Name = "WSSiteConfigurationSoap", Namespace = "http://tempuri.org/")]
    public partial class WSSiteConfiguration : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        /// <summary>
        /// The lookup is by key alone, without the site URL most calls here send.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetConfigurationValue", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetConfigurationValue(string key)
        {
            object[] results = this.Invoke("GetConfigurationValue", new object[] { key });
            return ((string)(results[0]));
        }

        /// <summary>
        /// XmlSerializer maps the reply's child elements onto this type's public members by name.
        /// It ignores any element that has no matching member.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetSPListAccountSetting", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public SpListAccountSettingReturn GetSPListAccountSetting(string siteUrl)
        {
            object[] results = this.Invoke("GetSPListAccountSetting", new object[] { siteUrl });
            // The cast needs the deserialized object to be exactly this type. A different
            // namespace on the reply would not map to it.
            return ((SpListAccountSettingReturn)(results[0]));
        }

        /// <summary>
        /// This and GetServerRunnerConfigurationForQuery share one argument and return type. Only
        /// the action URI tells them apart, so keep each attribute with its own method.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetServerRunnerConfiguration", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet GetServerRunnerConfiguration(string siteUrl)
        {
            object[] results = this.Invoke("GetServerRunnerConfiguration", new object[] { siteUrl });
            return ((System.Data.DataSet)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetServerRunnerConfigurationForQuery", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet GetServerRunnerConfigurationForQuery(string siteUrl)
        {
            object[] results = this.Invoke("GetServerRunnerConfigurationForQuery", new object[] { siteUrl });
            return ((System.Data.DataSet)(results[0]));
        }

        /// <summary>
        /// The spelling "Prefrence" in the method and action names matches the service's operation
        /// names. XML names are case- and spelling-sensitive, so it must stay.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetSitePrefrencesByProductType", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet GetSitePrefrencesByProductType(string siteUrl, int productId)
        {
            object[] results = this.Invoke("GetSitePrefrencesByProductType", new object[] { siteUrl, productId });
            return ((System.Data.DataSet)(results[0]));
        }

        /// <summary>
        /// The levels come back as a DataSet keyed only by site.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetSystemUsageLevelsList", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet GetSystemUsageLevelsList(string siteUrl)
        {
            object[] results = this.Invoke("GetSystemUsageLevelsList", new object[] { siteUrl });
            return ((System.Data.DataSet)(results[0]));
        }

        /// <summary>
        /// userName comes before siteUrl, as in SaveUserDefaults. GetUserDefaults and
        /// SaveUserDefaults must agree on productId for the same defaults.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetUserDefaults", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet GetUserDefaults(string userName, string siteUrl, int productId)
        {
            object[] results = this.Invoke("GetUserDefaults", new object[] { userName, siteUrl, productId });
            return ((System.Data.DataSet)(results[0]));
        }

        /// <summary>
        /// "Prefrence" is kept here too, to match the operation name.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetWorkFlowPackageApprovalPrefrence", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetWorkFlowPackageApprovalPrefrence(string siteUrl)
        {
            object[] results = this.Invoke("GetWorkFlowPackageApprovalPrefrence", new object[] { siteUrl });
            return ((string)(results[0]));
        }

        /// <summary>
        /// The method is void, but Invoke still throws on a SOAP fault, so success shows only as
        /// the absence of an exception.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/SaveUserDefaults", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void SaveUserDefaults(string userName, string siteUrl, System.Data.DataSet usersDefaultPaths, int productId)
        {
            // The result array is discarded. usersDefaultPaths goes out as a whole DataSet, schema
            // included.
            this.Invoke("SaveUserDefaults", new object[] { userName, siteUrl, usersDefaultPaths, productId });
        }
    }

    /// <summary>
    /// The account settings of the site's SharePoint list writer.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace = "http://tempuri.org/")]
    public partial class SpListAccountSettingReturn
    {
    }
}
