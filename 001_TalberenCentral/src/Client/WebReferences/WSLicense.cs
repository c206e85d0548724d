namespace Talberen.Central.Client
{
    using System.Collections;
    using System.Net;
    using Talberen.Central.Utilities;
    using Talberen.Central.WebProxy;

    /// <summary>
    /// SOAP client of the site's licence service (WSLicense.asmx): user check, seat check-out and
    /// check-in, connection check, site and folder checks.
    /// </summary>
    [System.Web.Services.WebServiceBinding(Name = "WSLicenseSoap", Namespace = "http://tempuri.org/")]
    public partial class LicenseService : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        /// <summary>
        /// One constant feeds every action and namespace, so changing it retargets all operations
        /// together.
        /// </summary>
        private const string Ns = "http://tempuri.org/";

        /// <summary>
        /// The endpoint comes from siteUrl plus WSUrl.LicenseService; the credentials set here go
        /// with every call.
        /// </summary>
        public LicenseService(string siteUrl, ICredentials credentials)
        {
            this.Url = siteUrl.CombineUrl(WSUrl.LicenseService);
            this.Credentials = credentials;
        }

        [System.Web.Services.Protocols.SoapDocumentMethod(Ns + "ShuttleUserExists", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet ShuttleUserExists(string userName, int productId)
        {
            // productId is the licensed product, for instance
            // (int)EnuLicenseType.RUNSHUTTLE_AUTOMATE, which is 1005.
            object[] results = this.Invoke("ShuttleUserExists", new object[] { userName, productId });
            return ((System.Data.DataSet)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod(Ns + "CheckedOut", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool CheckedOut(string userName, int productId)
        {
            object[] results = this.Invoke("CheckedOut", new object[] { userName, productId });
            return ((bool)(results[0]));
        }

        /// <summary>
        /// Each versioned name is a separate server operation; the name alone chooses which one
        /// runs, so it must be one the server offers.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod(Ns + "CheckedOutAfter103", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool CheckedOutAfter103(string userName, int productId, string clientVersion)
        {
            // clientVersion is sent as a string; the client does not check its format.
            object[] results = this.Invoke("CheckedOutAfter103", new object[] { userName, productId, clientVersion });
            return ((bool)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod(Ns + "CheckedOutAfter104", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool CheckedOutAfter104(string userName, int productId, string clientVersion)
        {
            object[] results = this.Invoke("CheckedOutAfter104", new object[] { userName, productId, clientVersion });
            return ((bool)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod(Ns + "CheckIn", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool CheckIn(string userName, string siteUrl, int productId)
        {
            // CheckIn takes siteUrl second and productId last, an order unlike CheckedOut.
            object[] results = this.Invoke("CheckIn", new object[] { userName, siteUrl, productId });
            return ((bool)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod(Ns + "CheckInAfterV104", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool CheckInAfterV104(string userName, string siteUrl, int productId)
        {
            object[] results = this.Invoke("CheckInAfterV104", new object[] { userName, siteUrl, productId });
            return ((bool)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethod(Ns + "CheckConnection", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ArrayList CheckConnection(string userName, int productId)
        {
            object[] results = this.Invoke("CheckConnection", new object[] { userName, productId });
            // A plain cast, so a null element comes back as null rather than throwing.
            return (ArrayList)results[0];
        }

        [System.Web.Services.Protocols.SoapDocumentMethod(Ns + "CheckConnectionAfterV104", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ArrayList CheckConnectionAfterV104(string userName, int productId)
        {
            object[] results = this.Invoke("CheckConnectionAfterV104", new object[] { userName, productId });
            return (ArrayList)results[0];
        }

        [System.Web.Services.Protocols.SoapDocumentMethod(Ns + "SiteExists", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ArrayList SiteExists()
        {
            // No arguments; an empty array sends a request with no parameters.
            object[] results = this.Invoke("SiteExists", new object[0]);
            return (ArrayList)results[0];
        }

        [System.Web.Services.Protocols.SoapDocumentMethod(Ns + "UrlOrFolderExist", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool UrlOrFolderExist(string url)
        {
            object[] results = this.Invoke("UrlOrFolderExist", new object[] { url });
            // A false result means the check failed on the server; it is not thrown.
            return ((bool)(results[0]));
        }
    }
}
