namespace Talberen.Central.Client.WSWorkflow
{
    /// <summary>
    /// SOAP client of The site's workflow service (WSWorkflow.asmx).
    /// </summary>
    [System.Web.Services.WebServiceBinding(Name = "WSWorkflowSoap", Namespace = "http://tempuri.org/")]
    public partial class WSWorkflow : System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        /// <summary>
        /// The mixed case in "WorkFLow" is part of the operation name. Since XML names are
        /// case-sensitive, normalizing it breaks the match.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/GetItemWorkFLowAndTask", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet GetItemWorkFLowAndTask(string siteUrl, string fileUrl, string documentLibraryPath, string userName)
        {
            // Four string arguments in signature order, with userName last, unlike the
            // task-completion calls.
            object[] results = this.Invoke("GetItemWorkFLowAndTask", new object[] { siteUrl, fileUrl, documentLibraryPath, userName });
            return ((System.Data.DataSet)(results[0]));
        }

        /// <summary>
        /// SPDataReviewRunTaskComplete and SPDataReviewRunTaskInProgress share the same signature.
        /// Only the action URI decides which state is set.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/SPDataReviewRunTaskComplete", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool SPDataReviewRunTaskComplete(string siteUrl, string fileUrl, string comments)
        {
            object[] results = this.Invoke("SPDataReviewRunTaskComplete", new object[] { siteUrl, fileUrl, comments });
            return ((bool)(results[0]));
        }

        /// <summary>
        /// Same arguments as SPDataReviewRunTaskComplete; swapping the attributes would invert the
        /// outcome.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/SPDataReviewRunTaskInProgress", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool SPDataReviewRunTaskInProgress(string siteUrl, string fileUrl, string comments)
        {
            object[] results = this.Invoke("SPDataReviewRunTaskInProgress", new object[] { siteUrl, fileUrl, comments });
            return ((bool)(results[0]));
        }

        /// <summary>
        /// dataTemplateVersion is sent as a string, not a number, so its format passes through
        /// untouched.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/SPFileRepublish", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool SPFileRepublish(string siteUrl, string fileUrl, string dataTemplatePath, string dataTemplateVersion)
        {
            object[] results = this.Invoke("SPFileRepublish", new object[] { siteUrl, fileUrl, dataTemplatePath, dataTemplateVersion });
            return ((bool)(results[0]));
        }

        /// <summary>
        /// taskStatus goes as an XML boolean after comments. The _QS variant below adds one
        /// trailing argument.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/SPReviewTaskComplete", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool SPReviewTaskComplete(string siteUrl, string fileUrl, string comments, bool taskStatus)
        {
            object[] results = this.Invoke("SPReviewTaskComplete", new object[] { siteUrl, fileUrl, comments, taskStatus });
            return ((bool)(results[0]));
        }

        /// <summary>
        /// systemUsageLevel is a string here, while CanExecuteAction_Qs takes the level as an int.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/SPReviewTaskComplete_QS", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool SPReviewTaskComplete_QS(string siteUrl, string fileUrl, string comments, bool taskStatus, string systemUsageLevel)
        {
            object[] results = this.Invoke("SPReviewTaskComplete_QS", new object[] { siteUrl, fileUrl, comments, taskStatus, systemUsageLevel });
            return ((bool)(results[0]));
        }

        /// <summary>
        /// userName sits between fileUrl and comments here, unlike the other task calls, so the
        /// array order must follow.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethod("http://tempuri.org/SPReviewTaskReassign", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool SPReviewTaskReassign(string siteUrl, string fileUrl, string userName, string comments)
        {
            object[] results = this.Invoke("SPReviewTaskReassign", new object[] { siteUrl, fileUrl, userName, comments });
            return ((bool)(results[0]));
        }
    }
}
