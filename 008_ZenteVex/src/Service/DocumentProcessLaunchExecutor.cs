/*
 * Starts a workflow process from a named definition for a given reference id, on behalf of the
 * user described by LoginName, Email and Name, passing ParentProcessId along. Execute calls
 * StartProcess. StartProcess opens the web for Folder, builds a StartProcessContext with a subject
 * and comment stamped with the current time, and hands it to SVUtility.StartProcess. Errors are
 * logged and rethrown rather than returned, so Execute reports OK only once the start has
 * succeeded.
 */
using System;
using System.Resources;
using System.Threading;
using System.Web;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Reflection;

using System.Management.Automation;
using System.Management.Automation.Runspaces;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.View;
using ZenteVex.Crypto;

namespace ZenteVex.Service
{
	public class DocumentProcessLaunchExecutor : ExecutorCommon, IServiceExecutor
	{
		#region Static Variables

		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer."+MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

		#endregion

		#region Protected Variables

        /// <summary>
        /// URL used only to resolve the site and web whose URL and IDs go into the
        /// StartProcessContext.
        /// </summary>
        private string folder = null;
        private string processDefinitionName = null;
        private string referenceId = null;
        private string loginName = null;
        private string email = null;
        private string name = null;
        /// <summary>
        /// Passed unchanged to StartProcessContext as the parent process id.
        /// </summary>
        private long parentProcessId;

		#endregion

		#region Many-To-Many Variables

		#endregion

		public DocumentProcessLaunchExecutor()
		{
		}

		public DocumentProcessLaunchExecutor(string theFolder, string theProcessDefinitionName, string theReferenceId, string theLoginName, string theEmail, string theName, long theParentProcessId)
		{
			this.folder = theFolder;
			this.processDefinitionName = theProcessDefinitionName;
			this.referenceId = theReferenceId;
			this.loginName = theLoginName;
			this.email = theEmail;
			this.name = theName;
			this.parentProcessId = theParentProcessId;
		}

		#region Accessors

		public override string ToString()
		{
			return base.ToString() + ", Folder: "+Folder+", Login Name: "+LoginName+", Email: "+Email+", Name: "+Name+", Process Definition Name: "+ProcessDefinitionName+", Reference Id: "+ReferenceId+", Parent Process Id: "+ParentProcessId;
		}

		public string Folder
		{
			get { return folder; }
			set { folder = value; }
		}

		public string LoginName
		{
			get { return loginName; }
			set { loginName = value; }
		}

		public string Email
		{
			get { return email; }
			set { email = value; }
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public string ProcessDefinitionName
		{
			get { return processDefinitionName; }
			set { processDefinitionName = value; }
		}

		public string ReferenceId
		{
			get { return referenceId; }
			set { referenceId = value; }
		}

		public long ParentProcessId
		{
			get { return parentProcessId; }
			set { parentProcessId = value; }
		}

		#endregion

		#region Many To Many Collections

		#endregion

		#region Data Members

		#endregion

		/// <summary>
		/// Opens the site and web for Folder and builds the start request from the properties set
		/// on this executor. Exceptions are logged and rethrown, so Execute never reaches its OK
		/// return on failure.
		/// </summary>
		public void StartProcess()
		{
            trace_logger.Entering();
            try
            {
                using (SiteWebPair sitePair = SVCoreUtility.GetSiteWebPair(Folder))
                {
                    SPSite site = sitePair.Site;
                    SPWeb web = sitePair.Web;
                    SVDateTime svDT = new SVDateTime(web);
                    // DateTime.Now.ToString() follows the server's current culture, so the subject
                    // and comment text differ between locales. The subject is the definition name
                    // followed by this timestamp.
                    string currentDate = DateTime.Now.ToString();
                    string subject = ProcessDefinitionName + " " + currentDate;
                    string comment = "DocumentProcessLaunchExecutor started process on " + currentDate + ".";
                    // The web URL and IDs come from the opened pair; the reference id, user
                    // details and parent id come straight from the properties.
                    StartProcessContext context = new StartProcessContext(web.Url, ProcessDefinitionName, site.ID, web.ID, ReferenceId, LoginName, Email, Name, 0, subject, comment, ParentProcessId);
                    SVUtility.StartProcess(context);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception thrown: {0}", ex.ToString());
                throw ex;
            }
            trace_logger.Exiting();
		}

		/// <summary>
		/// Returns OK whenever StartProcess returns normally; failures leave this method as
		/// exceptions.
		/// </summary>
		public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
		{
			this.StartProcess();
            return new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
		}
	}
}
