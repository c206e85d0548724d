/*
 * Wraps calls to a remote workflow web service and a script publishing service behind small client
 * classes, and supplies the data types, exception and helpers they use. WorkflowService takes its
 * site URL from the authentication object when it is built. Each of its methods creates a fresh
 * WSWorkflow proxy, sets credentials and an endpoint URL made from that site URL plus
 * WSUrl.WorkflowService, makes one remote call with the site URL as the first argument, logs, and
 * turns any exception into a BubbleUiException. BrineRioProxy looks up server configuration for a
 * product name, sends a script to a transaction or query publishing service, and returns the
 * published URL. The helpers namespace adds BusinessException, URL and stream utilities, a factory
 * that picks a service client by the exact authentication type, and a WCF endpoint behavior that
 * puts a cookie on outgoing HTTP requests.
 */
namespace Talberen.Central.WebProxy
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Talberen.Central.Client;
    using System.Net;
    using System.ServiceModel;
    using log4net;
    using System.Reflection;
    using Talberen.Central.Utilities;
    using Talberen.Central.Client.WSWorkflow;
    using Talberen.Central.Components;
    using Talberen.Central.Client.Common;
    /// <summary>
    /// Holds one site URL fixed at construction. Every method creates and disposes its own proxy,
    /// so no connection state carries over between calls and the methods can be called in any
    /// order.
    /// </summary>
    internal sealed class WorkflowService
    {
        /// <summary>
        /// One logger shared by all instances, named after the declaring type.
        /// </summary>
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// String form of authentication.ApplicationUrl. Every method reads it twice: to build the
        /// endpoint URL and as the first argument of the remote call.
        /// </summary>
        string _siteUrl;
        /// <summary>
        /// Only GetItemWorkflowAndTasks reads this, for its client credentials and user name; the
        /// other methods take credentials from Connection.Instance instead.
        /// </summary>
        private IWindowsAuthentication mAuthentication;

        internal WorkflowService(IWindowsAuthentication authentication)
        {
            mAuthentication = authentication;

            WorkflowService.objLog.Debug("CENTRAL: Constructor Started");

            // Reads ApplicationUrl directly with no guard, so a null authentication or a null
            // ApplicationUrl throws here, outside any try block, and the instance is never
            // created.
            _siteUrl = authentication.ApplicationUrl.ToString();

            WorkflowService.objLog.Debug("CENTRAL: Constructor Success");
        }

        /// <summary>
        /// Reports the review task for the file as complete, with the comments and the boolean
        /// status, and returns the boolean the service sends back. The other boolean methods below
        /// follow the same steps and differ only in the remote operation and its extra arguments.
        /// </summary>
        internal bool SPReviewTaskComplete(string pstrFileUrl, string pstrComments, bool pblnTaskStatus)
        {
            try
            {
                // The parameter values are concatenated into this message even when debug logging
                // is switched off.
                WorkflowService.objLog.Debug("CENTRAL: SPReview Task Complete Started. parameter pstrFileUrl: " + pstrFileUrl + ", pstrComments: " + pstrComments + ", pblnTaskStatus: " + pblnTaskStatus);

                // This false is never returned: the remote call either overwrites it or throws,
                // and a throw goes to the catch block.
                bool blnRetValue = false;
                // The using block disposes the proxy even when the remote call throws, before the
                // catch block runs.
                using (var proxy = new Talberen.Central.Client.WSWorkflow.WSWorkflow())
                {
                    // Credentials come from the shared Connection singleton, not from the
                    // authentication object given to the constructor.
                    proxy.Credentials = Talberen.Central.Components.Connection.Instance.Credentials;
                    // The endpoint is the site URL joined with WSUrl.WorkflowService by the
                    // Utilities helper, so it follows whatever site the authentication pointed at.
                    proxy.Url = Talberen.Central.Utilities.CommonFunctions.CombineUrl(_siteUrl, WSUrl.WorkflowService);
                    // The site URL is sent again as an argument, so the service receives the site
                    // together with the file URL.
                    blnRetValue = proxy.SPReviewTaskComplete(_siteUrl, pstrFileUrl, pstrComments, pblnTaskStatus);
                }

                WorkflowService.objLog.Debug("CENTRAL: SPReview Task Complete Success. Reurn blnRetValue: " + blnRetValue);
                return blnRetValue;
            }
            catch (Exception Ex)
            {
                // Every failure is logged with its stack and rethrown as BubbleUiException with
                // the same message and the original as inner exception, so callers never see the
                // original exception type. This includes failures in building the proxy or URL,
                // not only the remote call.
                objLog.Error("CENTRAL :" + Ex.Message, Ex);
                throw new BubbleUiException(Ex.Message, Ex);
            }
        }

        /// <summary>
        /// Same as SPReviewTaskComplete, plus pstrSystemUsageLevel, which is passed through as a
        /// string unchanged.
        /// </summary>
        internal bool SPReviewTaskComplete_QS(string pstrFileUrl, string pstrComments, bool pblnTaskStatus, string pstrSystemUsageLevel)
        {
            try
            {
                WorkflowService.objLog.Debug("CENTRAL: SPReview Task Complete for QS Started. parameter pstrFileUrl: " + pstrFileUrl + ", pstrComments: " + pstrComments + ", pblnTaskStatus: " + pblnTaskStatus + ", pstrSystemUsageLevel: " + pstrSystemUsageLevel);

                bool blnRetValue = false;
                using (var proxy = new Talberen.Central.Client.WSWorkflow.WSWorkflow())
                {
                    proxy.Credentials = Talberen.Central.Components.Connection.Instance.Credentials;
                    proxy.Url = Talberen.Central.Utilities.CommonFunctions.CombineUrl(_siteUrl, WSUrl.WorkflowService);
                    blnRetValue = proxy.SPReviewTaskComplete_QS(_siteUrl, pstrFileUrl, pstrComments, pblnTaskStatus, pstrSystemUsageLevel);
                }

                WorkflowService.objLog.Debug("CENTRAL: SPReview Task Complete for QS Success. Reurn blnRetValue: " + blnRetValue);
                return blnRetValue;
            }
            catch (Exception Ex)
            {
                objLog.Error("CENTRAL :" + Ex.Message, Ex);
                throw new BubbleUiException(Ex.Message, Ex);
            }
        }

        /// <summary>
        /// Marks the data review run task for the file as in progress, with comments. There is no
        /// status flag, and the service result is returned as is.
        /// </summary>
        internal bool SPDataReviewRunTaskInProgress(string pstrFileUrl, string pstrComments)
        {
            try
            {
                WorkflowService.objLog.Debug("CENTRAL: SP DataReview RunTask In Progress Started. parameter pstrFileUrl: " + pstrFileUrl + ", pstrComments: " + pstrComments);

                bool blnRetValue = false;
                using (var proxy = new Talberen.Central.Client.WSWorkflow.WSWorkflow())
                {
                    proxy.Credentials = Talberen.Central.Components.Connection.Instance.Credentials;
                    proxy.Url = Talberen.Central.Utilities.CommonFunctions.CombineUrl(_siteUrl, WSUrl.WorkflowService);
                    blnRetValue = proxy.SPDataReviewRunTaskInProgress(_siteUrl, pstrFileUrl, pstrComments);
                }

                WorkflowService.objLog.Debug("CENTRAL: SP DataReview RunTask In Progress Success. Reurn blnRetValue: " + blnRetValue);
                return blnRetValue;
            }
            catch (Exception Ex)
            {
                objLog.Error("CENTRAL :" + Ex.Message, Ex);
                throw new BubbleUiException(Ex.Message, Ex);
            }
        }

        /// <summary>
        /// Reassigns the review task to pstrUserName. The name is forwarded without any check or
        /// lookup here.
        /// </summary>
        internal bool SPReviewTaskReassign(string pstrFileUrl, string pstrUserName, string pstrComments)
        {
            try
            {
                WorkflowService.objLog.Debug("CENTRAL: SP Review Task Reassign Started. parameter pstrFileUrl: " + pstrFileUrl + ", pstrUserName: " + pstrUserName + ", pstrComments: " + pstrComments);

                bool blnRetValue = false;
                using (var proxy = new Talberen.Central.Client.WSWorkflow.WSWorkflow())
                {
                    proxy.Credentials = Talberen.Central.Components.Connection.Instance.Credentials;
                    proxy.Url = Talberen.Central.Utilities.CommonFunctions.CombineUrl(_siteUrl, WSUrl.WorkflowService);
                    blnRetValue = proxy.SPReviewTaskReassign(_siteUrl, pstrFileUrl, pstrUserName, pstrComments);
                }

                WorkflowService.objLog.Debug("CENTRAL: SP Review Task Reassign Success. Reurn blnRetValue: " + blnRetValue);
                return blnRetValue;
            }
            catch (Exception Ex)
            {
                objLog.Error("CENTRAL :" + Ex.Message, Ex);
                throw new BubbleUiException(Ex.Message, Ex);
            }
        }

        /// <summary>
        /// Marks the data review run task for the file as complete, with comments.
        /// </summary>
        internal bool SPDataReviewRunTaskComplete(string pstrFileUrl, string pstrComments)
        {
            try
            {
                WorkflowService.objLog.Debug("CENTRAL: SP DataReview Run Task Complete Started. parameter pstrFileUrl: " + pstrFileUrl + ", pstrComments: " + pstrComments);

                bool blnRetValue = false;
                using (var proxy = new Talberen.Central.Client.WSWorkflow.WSWorkflow())
                {
                   proxy.Credentials = Talberen.Central.Components.Connection.Instance.Credentials;
                    proxy.Url = Talberen.Central.Utilities.CommonFunctions.CombineUrl(_siteUrl, WSUrl.WorkflowService);
                    blnRetValue = proxy.SPDataReviewRunTaskComplete(_siteUrl, pstrFileUrl, pstrComments);
                }

                WorkflowService.objLog.Debug("CENTRAL: SP DataReview Run Task Complete Success. Reurn blnRetValue: " + blnRetValue);
                return blnRetValue;
            }
            catch (Exception Ex)
            {
                objLog.Error("CENTRAL :" + Ex.Message, Ex);
                throw new BubbleUiException(Ex.Message, Ex);
            }
        }

        /// <summary>
        /// Asks the service to republish the file against the given data template path and version.
        /// Both are forwarded as strings.
        /// </summary>
        internal bool SPFileRepublish(string pstrFileUrl, string pstrDataTemplatePath, string pstrDataTemplateVersion)
        {
            try
            {
                WorkflowService.objLog.Debug("CENTRAL: SP File Republish Started. parameter pstrFileUrl: " + pstrFileUrl + ", pstrDataTemplatePath: " + pstrDataTemplatePath + ", pstrDataTemplateVersion: " + pstrDataTemplateVersion);

                bool blnRetValue = false;
                using (var proxy = new Talberen.Central.Client.WSWorkflow.WSWorkflow())
                {
                   proxy.Credentials = Talberen.Central.Components.Connection.Instance.Credentials;
                    proxy.Url = Talberen.Central.Utilities.CommonFunctions.CombineUrl(_siteUrl, WSUrl.WorkflowService);
                    blnRetValue = proxy.SPFileRepublish(_siteUrl, pstrFileUrl, pstrDataTemplatePath, pstrDataTemplateVersion);
                }

                WorkflowService.objLog.Debug("CENTRAL:  SP File Republish Success. Reurn blnRetValue: " + blnRetValue);
                return blnRetValue;
            }
            catch (Exception Ex)
            {
                objLog.Error("CENTRAL :" + Ex.Message, Ex);
                throw new BubbleUiException(Ex.Message, Ex);
            }
        }

        /// <summary>
        /// Returns the DataSet of workflows and tasks for the file in the given library. Unlike the
        /// other methods, it uses the stored authentication for both credentials and user name.
        /// Whatever the service returns, including null, is passed back unchanged.
        /// </summary>
        internal System.Data.DataSet GetItemWorkflowAndTasks(string pstrFileUrl, string pstrDocumentLibraryPath)
        {
            try
            {
                WorkflowService.objLog.Debug("CENTRAL: get itemworkflow and tasks Started. parameter pstrFileUrl: " + pstrFileUrl + ", pstrDocumentLibraryPath: " + pstrDocumentLibraryPath);

                System.Data.DataSet dsItemWFTasks = null;
                using (var proxy = new Talberen.Central.Client.WSWorkflow.WSWorkflow())
                {
                    // Uses the authentication object's own client credentials here, rather than
                    // the Connection singleton used by the boolean methods.
                    proxy.Credentials = mAuthentication.ClientCredentials;
                    proxy.Url = Talberen.Central.Utilities.CommonFunctions.CombineUrl(_siteUrl, WSUrl.WorkflowService);
                    // The current user name is added as the last argument, so the result depends
                    // on who is signed in.
                    dsItemWFTasks = proxy.GetItemWorkFLowAndTask(_siteUrl, pstrFileUrl, pstrDocumentLibraryPath, mAuthentication.UserName);
                }

                // Only success is logged here; the contents of the DataSet are not written to the
                // log.
                objLog.Debug("CENTRAL: get itemworkflow and tasks Success");
                return dsItemWFTasks;
            }
            catch (Exception Ex)
            {
                objLog.Error("CENTRAL :" + Ex.Message, Ex);
                throw new BubbleUiException(Ex.Message, Ex);
            }
        }
    }
}

namespace Talberen.Central.Client
{
    using System;

    using Talberen.Central.Client.Common;
    using System.Net;
    using log4net;
    using System.Reflection;
    using BrineRio.ClientTools.WcfProxies;
    using System.Text;
    using Talberen.Central.Client.Helpers; 

    /// <summary>
    /// Publishes a script as a web service through the BrineRio WCF client tools, using the
    /// authentication given at construction.
    /// </summary>
    internal class BrineRioProxy
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private IAuthentication mauthentication;
        
        public BrineRioProxy(IAuthentication authentication)
        {
            this.mauthentication = authentication;
        }
        
        /// <summary>
        /// Looks up server configuration for scriptPublish.ProductName, builds a
        /// ServiceConfiguration from its ConfigurationUrl, and chooses the transaction or query
        /// service by product name. It returns the URL the service gives back. If the configuration
        /// is valid but the product name is neither TRANSACTION nor QUERY, it calls no service and
        /// returns string.Empty.
        /// </summary>
        public string PublishWebService(IScriptPublish scriptPublish)
        {
            // A new adapter is built on every call, so configuration is read again each time and
            // nothing is cached here.
            var siteConfigurationAdapter = new SiteConfigurationAdapter(mauthentication);
            IServerConfiguration serverConfiguration = siteConfigurationAdapter.GetServerConfiguration(scriptPublish.ProductName);

			// This stays empty unless one of the two product branches runs and assigns it.
			string publishedUrl = string.Empty;
            
            // A missing configuration and an empty configuration URL both end in the same
            // BusinessException with the message BrineRioNotConfigured.
            if (serverConfiguration != null)
            {                
                string serviceUrl = string.Empty;
                                

                serviceUrl = serverConfiguration.ConfigurationUrl;
                
               
                if (!string.IsNullOrEmpty(serviceUrl))
                {
                    // The configuration URL is used as the service address for either branch.
                    var serviceconfig = new ServiceConfiguration(serviceUrl);
                    // The cast requires the constructor's authentication to be a
                    // WindowsAuthentication or a subclass of it; any other type throws
                    // InvalidCastException here.
                    serviceconfig.UserCredentials = ((WindowsAuthentication)mauthentication).ClientCredentials;

                    // The match ignores case, so "transaction" and "Transaction" also take this
                    // branch. A null ProductName throws a NullReferenceException here.
                    if (scriptPublish.ProductName.Equals("TRANSACTION", StringComparison.InvariantCultureIgnoreCase))
                    {

                        var transactionpublishParameters = new BrineRio.ClientTools.WcfProxies.TransactionServiceReference.TransactionPublishParameters();
                        // The application URL goes into CentralUrl, so the published service
                        // points back at this site.
                        transactionpublishParameters.CentralUrl = mauthentication.ApplicationUrl.ToString();
                        transactionpublishParameters.SapSystem = scriptPublish.SapSystem;
                        transactionpublishParameters.SapClient = scriptPublish.SapClient;
                        transactionpublishParameters.SapUser = scriptPublish.SapUser;
                        transactionpublishParameters.ServiceName = scriptPublish.ServiceName;
                        transactionpublishParameters.ServiceDescription = scriptPublish.ServiceDescription;
                        // The script bytes are sent as TxRFile, and FilePath is sent as the script
                        // name.
                        transactionpublishParameters.TxRFile = scriptPublish.FileStream;
                        transactionpublishParameters.TxrScriptName = scriptPublish.FilePath;
                        transactionpublishParameters.OverwriteEnabled = scriptPublish.OverwriteEnabled;
                        transactionpublishParameters.GenerateAsyncMethods = scriptPublish.GenerateAsyncMethods;

                        var transactionservice = new BrineRio.ClientTools.WcfProxies.TransactionService(serviceconfig);
                        // A fixed server product name is passed along with the parameters, and
                        // only in this branch.
                        var serverProductName = "TalberenTransaction";
                        publishedUrl = transactionservice.Publish(transactionpublishParameters, serverProductName);
                    }

                    else if (scriptPublish.ProductName.Equals("QUERY", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The query branch uses different field names (CentralSiteUrl,
                        // QueryStream, QueryScriptUrl). It also sends cache settings and
                        // SystemUsageLevel, which the transaction branch does not send.
                        var queryPublishParameters = new BrineRio.ClientTools.WcfProxies.QueryServiceReference.QueryPublishParameters();
                        queryPublishParameters.CentralSiteUrl = mauthentication.ApplicationUrl.ToString();
                        queryPublishParameters.SapSystem = scriptPublish.SapSystem;
                        queryPublishParameters.SapClient = scriptPublish.SapClient;
                        queryPublishParameters.SapUser = scriptPublish.SapUser;
                        queryPublishParameters.ServiceName = scriptPublish.ServiceName;
                        queryPublishParameters.ServiceDescription = scriptPublish.ServiceDescription;
                        queryPublishParameters.QueryStream = scriptPublish.FileStream;
                        queryPublishParameters.EnableCache = scriptPublish.EnableCache;
                        queryPublishParameters.CacheTimeout = scriptPublish.CacheTimeout;
                        queryPublishParameters.OverwriteEnabled = scriptPublish.OverwriteEnabled;
                        queryPublishParameters.GenerateAsyncMethods = scriptPublish.GenerateAsyncMethods;
                        queryPublishParameters.QueryScriptUrl = scriptPublish.FilePath;
                        queryPublishParameters.SystemUsageLevel = scriptPublish.SystemUsageLevel;
                        var queryservice = new BrineRio.ClientTools.WcfProxies.QueryService(serviceconfig);
                        // Unlike the transaction branch, Publish is called here without a server
                        // product name.
                        publishedUrl = queryservice.Publish(queryPublishParameters);

                    }                   

                }
                else
                {
                    throw new BusinessException("BrineRioNotConfigured");
                }
            }
            else
            {
                throw new BusinessException("BrineRioNotConfigured");
            }



            return publishedUrl;
        }
    }
}

namespace Talberen.Central.Client
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.ServiceModel;
    using System.ComponentModel;
    using Talberen.Central.Utilities;
    using System.Net;
    using log4net;
    using System.Reflection;
    using Talberen.Central.Client.Helpers;
    using Talberen.Central.Client.Common;
    using Talberen.Central.Client.WSWorkflow;
    using System.Data.SqlClient;
    using System.Data;
    using BrineRio.ClientTools.WcfProxies;

    /// <summary>
    /// A plain property bag for authorization field data, with no validation; any property may be
    /// null.
    /// </summary>
    public class AuthorizationFields : IAuthorizationFields
    {
        public string TableName { get; set; }
        public string ObjectName { get; set; }
        public string FieldName { get; set; }
        public string FieldText { get; set; }
        public string AuthoText { get; set; }
    }
}

namespace Talberen.Central.Client
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Talberen.Central.Utilities;
    using Talberen.Central.Client.Common;

    /// <summary>
    /// Describes one client feature: its category, key and default value, and whether the server
    /// controls it. It holds data only.
    /// </summary>
    public class ClientFeature : IClientFeature
    {
        public int ClientFeatureMasterId { get; set; }
        public string Category { get; set; }
        public string FeatureKey { get; set; }
        public string DefaultValue { get; set; }
        public bool ControlledByServer { get; set; }
    }

    /// <summary>
    /// Pairs a content type title with its identifier, both as strings.
    /// </summary>
    public class ContentType
    {
        public string Title { get; set; }

        public string Id { get; set; }
    }

    /// <summary>
    /// Describes a default location by type and URL, together with its parent library's id and
    /// title.
    /// </summary>
    public class Default : IDefault
    {
        public string Type { get; set; }
        public string Url { get; set; }
        public string ParentLibId { get; set; }
        public string ParentLibTitle { get; set; }

    }

    /// <summary>
    /// Describes a document library. ContentTypes is a single string, not a collection.
    /// </summary>
    public class DocumentLibrary : IDocumentLibrary
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public string ServerRelativeUrl { get; set; }
        public string ContentTypes { get; set; }

    }

    /// <summary>
    /// Result of a sign-in. UserLoginName has an internal setter, so only code in this assembly can
    /// assign it; every other property can be set by any caller.
    /// </summary>
    public class LoggedInUser : ILoggedInUser
    {
        public string UserLoginName { get; internal set; }
        public bool Authenticated { get; set; }
        public EnumServerVersion ServerVersion { get; set; }
        public bool eShuttleLicenseOnly { get; set; }
        public IEnumerable<IRole> RoleCollection { get; set; }
        public string Error { get; set; }
        public ISPProxy MobjISPProxy { get; set; }
        public EnumSPVersion SPVersion { get; set; }
    }

    /// <summary>
    /// One schedule entry of a policy: access type, month, day and a time range, as the values are
    /// given.
    /// </summary>
    public class PolicySchedule : IPolicySchedule
    {
        public int AccessType { get; set; }
        public int Month { get; set; }
        public long Day { get; set; }
        public DateTime TimeFrom { get; set; }
        public DateTime TimeTo { get; set; }
    }

    public class Role : IRole
    {
        public string RoleName { get; set; }
    }

    /// <summary>
    /// Input to BrineRioProxy.PublishWebService. ProductName chooses the branch. EnableCache,
    /// CacheTimeout and SystemUsageLevel are read only for QUERY. FileStream holds the script
    /// bytes, sent as TxRFile or QueryStream.
    /// </summary>
    public class ScriptPublish : IScriptPublish
    {

        public string ProductName { get; set; }
        public string SapSystem { get; set; }
        public string SapClient { get; set; }
        public string SapUser { get; set; }
        public string ServiceName { get; set; }
        public string ServiceDescription { get; set; }
        public byte[] FileStream { get; set; }
        public string FilePath { get; set; }
        public bool OverwriteEnabled { get; set; }
        public bool GenerateAsyncMethods { get; set; }
        public bool EnableCache { get; set; }
        public int CacheTimeout { get; set; }

        public string SystemUsageLevel { get; set; }

    }

    /// <summary>
    /// Task data as returned for display. Every value is a string, including the date and percent
    /// complete, so callers must parse them themselves.
    /// </summary>
    public class Task : ITask
    {
        public string CreatedDate { get; set; }
        public string Id { get; set; }
        public string PercentComplete { get; set; }
        public string Priority { get; set; }
        public string Status { get; set; }
        public string UniqueId { get; set; }
        public string WorkflowLink { get; set; }
        public string Title { get; set; }

    }
}

namespace Talberen.Central.Client
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Talberen.Central.WebProxy;
    using Talberen.Central.Client.Common;

    /// <summary>
    /// Policy settings as plain properties. Allowed and disallowed transactions and tables are
    /// single strings, and the schedule entries come as a sequence of IPolicySchedule.
    /// </summary>
    public class Policy : IPolicy
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int TransactionPerJob { get; set; }
        public string AllowedTransaction { get; set; }
        public string DisAllowedTransaction { get; set; }
        public string TimeZoneId { get; set; }
        public IEnumerable<IPolicySchedule> PolicySchedules { get; set; }
        public Int32 AllowedSystemUsageLevels { get; set; }
        public Int32 RecordsPerRun { get; set; }
        public string AllowedTable { get; set; }
        public string DisAllowedTable { get; set; }        
    }


}

namespace Talberen.Central.Client.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Reflection;
    using Talberen.Central.Utilities;
	using System.Runtime.Serialization;

    /// <summary>
    /// Exception for business rule failures, such as missing publish configuration. Every
    /// constructor, including the serialization one, sets HResult to the same constant, so callers
    /// can recognise it by HResult as well as by type.
    /// </summary>
    [Serializable]
    public class BusinessException : Exception
    {

        /// <summary>
        /// Used as the prefix in ToString, in place of the full type name.
        /// </summary>
        private const string ClassName = "BusinessException";
        private const int Hresult = unchecked((int)0x80131600);


        public BusinessException()
        {
            HResult = Hresult;
        }

        public BusinessException(string message)
            : base(message)
        {
            HResult = Hresult;
        }

        public BusinessException(string message, Exception innerException)
            : base(message, innerException)
        {
            HResult = Hresult;
        }

        protected BusinessException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            HResult = Hresult;
        }

        /// <summary>
        /// Lets an instance be assigned straight to a string through ToString. Converting a null
        /// reference throws a NullReferenceException.
        /// </summary>
        public static implicit operator string(BusinessException ex)
        {
            return ex.ToString();
        }

        /// <summary>
        /// Builds "BusinessException: message", adds " ---&gt; inner &lt;---" when there is an
        /// inner exception, and then adds a newline and the stack trace once the exception has been
        /// thrown. For example, new BusinessException("BrineRioNotConfigured") that has not been
        /// thrown yet gives just "BusinessException: BrineRioNotConfigured".
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("{0}: {1}", ClassName, Message);

            if (InnerException != null)
                sb.AppendFormat(" ---> {0} <---", InnerException.ToString());

            if (StackTrace != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(StackTrace);

            }

            return sb.ToString();
        }

        /// <summary>
        /// Stores the message under an extra key on top of the base data. The base call comes
        /// first, so the standard fields are written as usual.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
			base.GetObjectData(info, context);
			info.AddValue("BusinessException_Message", Message, typeof(string));
		}
    }
}

namespace Talberen.Central.Client.Helpers
{
    using log4net;
    using System;
    using System.Reflection;
    using System.IO;
    using Talberen.Central.Client.Common;
    using Talberen.Central.Client;
    using System.ServiceModel.Description;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel;

    /// <summary>
    /// Static helpers shared across the client: URL joining, an HTTPS check, reading a whole
    /// stream, and choosing a service client.
    /// </summary>
    public static class CommonFunctions
    {
        private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string CombineUrl(string path1, string path2)
        {
            objLog.Debug("CENTRAL: Combine Url Started. Parameter path1: " + path1 + ", path2: " + path2);
            string url1 = path1.TrimEnd('/');
            return (url1 + '/' + path2.TrimStart('/'));
        }
		
		public static bool IsHttpsURL(string urlPath)
        {
            if(!urlPath.StartsWith("HTTPS://", StringComparison.InvariantCultureIgnoreCase))
            {
                return false;  
            }
            return true; 
        }

        /// <summary>
        /// Returns every byte of the stream as an array sized exactly to the data. A seekable
        /// stream is read from the start and then put back at its original position, even if
        /// reading fails. A stream that cannot seek is read from wherever it is, and is left at its
        /// end.
        /// </summary>
        public static byte[] ReadToEnd(Stream stream)
        {
            long originalPosition = 0;
    
            if (stream.CanSeek)
            {
                originalPosition = stream.Position;
                stream.Position = 0;
            }
            try
            {
                // The buffer starts at 4096 bytes and doubles only when it is full and more data
                // exists.
                byte[] readBuffer = new byte[4096];

                int totalBytesRead = 0;
                int bytesRead;

                while ((bytesRead = stream.Read(readBuffer, totalBytesRead, readBuffer.Length - totalBytesRead)) > 0)
                {
                    totalBytesRead += bytesRead;
                    if (totalBytesRead == readBuffer.Length)
                    {
                        // When the buffer is full, one extra byte is read to check for more data,
                        // so the buffer only grows when it must. For a 5000-byte stream, 4096
                        // bytes fill the buffer, the 4097th byte is found, the buffer grows to
                        // 8192 holding 4097 bytes, and the remaining 903 bytes are read after
                        // that.
                        var nextByte = stream.ReadByte();
                        if (nextByte != -1)
                        {
                             var  temp = new byte[readBuffer.Length * 2];
                            Buffer.BlockCopy(readBuffer, 0, temp, 0, readBuffer.Length);
                            // The probe byte has already been taken from the stream, so it is
                            // stored here and counted; otherwise it would be lost.
                            Buffer.SetByte(temp, totalBytesRead, (byte)nextByte);
                            readBuffer = temp;
                            totalBytesRead++;
                        }
                    }
                }

                // For exactly 4096 bytes, the probe returns -1, the next Read is asked for zero
                // bytes and returns 0, and the full buffer is returned without a copy. An empty
                // stream gives a zero-length array.
                byte[] buffer = readBuffer;
                if (readBuffer.Length != totalBytesRead)
                {
                    buffer = new byte[totalBytesRead];
                    Buffer.BlockCopy(readBuffer, 0, buffer, 0, totalBytesRead);
                }
                return buffer;
            }
            finally
            {
                if (stream.CanSeek)
                {
                    stream.Position = originalPosition;
                }
            }
        }

        /// <summary>
        /// Chooses the GetServiceClient of Windows, Forms or Claims authentication by exact runtime
        /// type. A subclass of any of these, or any other type, matches nothing and gives null. A
        /// null authentication throws at GetType.
        /// </summary>
        internal static TClient GetWebProxyObject<TClient, TInterface>(string address, IAuthentication authentication) where TClient : class where TInterface : class
        {
            TClient result;
            result = null;

            if (authentication.GetType() == typeof(WindowsAuthentication))
            {
                result = ((WindowsAuthentication)authentication).GetServiceClient<TClient, TInterface>(address);
            }
            else if (authentication.GetType() == typeof(FormsAuthentication))
            {
                result = ((FormsAuthentication)authentication).GetServiceClient<TClient, TInterface>(address);
            }
            else if (authentication.GetType() == typeof(ClaimsAuthentication))
            {
                result = ((ClaimsAuthentication)authentication).GetServiceClient<TClient, TInterface>(address);
            }
            return result;
        }

    }
}

namespace Talberen.Central.Client.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Web;
    using System.Runtime.Serialization;
    using System.ServiceModel.Description;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Dispatcher;

    /// <summary>
    /// WCF endpoint behavior whose only effect is on the client side: it adds an inspector that
    /// carries the cookie string. The other three members do nothing.
    /// </summary>
    class CookieBehavior : IEndpointBehavior
    {
        string cookie;

        public CookieBehavior(String cookie)
        {
            this.cookie = cookie;
        }

        public void AddBindingParameters(ServiceEndpoint serviceEndpoint, BindingParameterCollection bindingParameters)
        {

        }

        public void ApplyClientBehavior(ServiceEndpoint serviceEndpoint, ClientRuntime behavior)
        {
            // Each client runtime this behavior is applied to gets its own inspector holding the
            // same cookie value.
            behavior.MessageInspectors.Add(new CookieMessageInspector(cookie));
        }

        public void ApplyDispatchBehavior(ServiceEndpoint serviceEndpoint, EndpointDispatcher endpointDispatcher)
        {

        }

        public void Validate(ServiceEndpoint serviceEndpoint)
        {

        }
    }

    /// <summary>
    /// Puts the stored cookie string on outgoing requests. Replies are not inspected.
    /// </summary>
    class CookieMessageInspector : IClientMessageInspector
    {
        string cookie;

        public CookieMessageInspector(String cookie)
        {
            this.cookie = cookie;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {

        }

        /// <summary>
        /// If the request already has an HTTP property, the cookie is set only when its Cookie
        /// header is empty, so a cookie already present is kept. Otherwise a new HTTP property is
        /// created with the cookie and attached to the request. It returns null because
        /// AfterReceiveReply does nothing and needs no correlation state.
        /// </summary>
        public object BeforeSendRequest(ref Message request, System.ServiceModel.IClientChannel channel)
        {
            HttpRequestMessageProperty prop;
            object httpRequestMessageObject;

            if (request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out httpRequestMessageObject))
            {
                prop = httpRequestMessageObject as HttpRequestMessageProperty;
                if (String.IsNullOrEmpty(prop.Headers["Cookie"]))
                    prop.Headers["Cookie"] = cookie;
            }
            else
            {
                prop = new HttpRequestMessageProperty();
                prop.Headers.Add("Cookie", cookie);
                request.Properties.Add(HttpRequestMessageProperty.Name, prop);
            }
            return null;
        }
    }
}
