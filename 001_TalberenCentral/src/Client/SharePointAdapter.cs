using Talberen.Central.Client.Common;
using Talberen.Central.Components;
using Talberen.Central.WebProxy;
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace Talberen.Central.Client
{
    /// <summary>
    /// Maps SharePoint proxy results and workflow data into client objects; every call is made with
    /// the authentication given to the constructor.
    /// </summary>
    public class SharePointAdapter
    {

        IWindowsAuthentication mauthentication;
        /// <summary>
        /// The authentication must be an IWindowsAuthentication or the cast throws; its
        /// ApplicationUrl is changed in place to end in "/", so callers sharing that object see the
        /// change.
        /// </summary>
        public SharePointAdapter(IAuthentication authentication)
        {
            mauthentication = (IWindowsAuthentication)authentication;
            if (!mauthentication.ApplicationUrl.ToString().EndsWith("/"))
            {
                string strUrl = mauthentication.ApplicationUrl.ToString() + "/";
                mauthentication.ApplicationUrl = new Uri(strUrl);
            }
        }

        /// <summary>
        /// Get Document from specified paramters
        /// </summary>
        /// <param name="documnetUrl">Source File</param>
        /// <param name="LocalDownloaPath">Local Folder where file Will be downloaded</param>
        /// <param name="spProxy">SPProxy Object (Client/RPC)</param>
        /// <returns>File Object (IFile)</returns>
        public IFile GetDocument(string documnetUrl, string LocalDownloaPath, ISPProxy spProxy)
        {
            Dictionary<string, object> dictDocumentProps = null;
            log.Debug("Geting Document.");

            // With no local path only metadata is fetched; otherwise the file is downloaded as
            // well and its properties are returned.
            if (string.IsNullOrEmpty(LocalDownloaPath))
            {
                dictDocumentProps = spProxy.GetDocumentMetaInfo(documnetUrl);
            }
            else
            {
                dictDocumentProps = spProxy.GetDocument(documnetUrl, LocalDownloaPath, string.Empty);
            }

            WorkflowService objWorkflowService = new WorkflowService(mauthentication);
            // The workflow query is made for every document, even when only metadata was asked
            // for.
            DataSet objWorkFlowDataSet = objWorkflowService.GetItemWorkflowAndTasks(documnetUrl, DocLib.GetDocumentLibPaths(Talberen.Central.Components.DocLib.EnuFileType.ShuttleFile, mauthentication.ApplicationUrl.ToString()));


            DataTable dtTasks = objWorkFlowDataSet.Tables["Tasks"];

            string strDestForwardingUrl = string.Empty;

            // The task link is added only when the item has at least one task row; a missing
            // "Tasks" table leaves it out.
            if (dtTasks != null && dtTasks.Rows.Count > 0)
            {
                strDestForwardingUrl = Client.Helpers.CommonFunctions.CombineUrl(mauthentication.ApplicationUrl.ToString(), "_layouts/Talberen.eShuttle/talberenitems.aspx");
                // The file URL is appended as it stands, without URL encoding.
                strDestForwardingUrl += "?fileURL=" + documnetUrl;

                if (!string.IsNullOrEmpty(strDestForwardingUrl))
                {
                    // Dictionary.Add throws if the proxy already returned a "WorkflowTaskLink"
                    // key.
                    dictDocumentProps.Add("WorkflowTaskLink", strDestForwardingUrl);
                }
            }

            IFile objFile = new File();
            objFile.DocumentProps = dictDocumentProps;
            // This makes a second workflow service call for the same URL.
            objFile.WorkflowInProgress = CheckWorkFlowInProgress(documnetUrl);
            log.Debug("Exiting.");
            return objFile;
        }


        /// <summary>
        ///This method is used to check if the checked out file has a workflow in progress associated to the 
        ///filename passed as a parameter to this method
        /// </summary>
        /// <param name="pstrFileName">Passed value in the web server style file URL</param>
        /// <returns>Boolean value indicating whether the file has in workflow in progress or not</returns>
        private bool CheckWorkFlowInProgress(string pstrFileName)
        {

            log.Debug("CENTRAL: Check WorkFlow In Progress started Parameter pstrFileName: " + pstrFileName);
            bool blnReturnValue = false;
            if (Talberen.Central.Utilities.CommonFunctions.IsServerFile(pstrFileName))
            {
                WorkflowService objWorkflowService = new WorkflowService(mauthentication);
                DataSet objWorkFlowDataSet = objWorkflowService.GetItemWorkflowAndTasks(pstrFileName, DocLib.GetDocumentLibPaths(Talberen.Central.Components.DocLib.EnuFileType.ShuttleFile, mauthentication.ApplicationUrl.ToString()));

                //Getting the tasks Table and Workflow table; for files that are not on the server the value stays false
                DataTable dtTasks = objWorkFlowDataSet.Tables["Tasks"];
                DataTable dtWorkFlow = objWorkFlowDataSet.Tables["WorkFlow"];
                string strWorkFlowStart = String.Empty;
                // Only the first workflow row is read; with no rows the file has no workflow in
                // progress.
                if (dtWorkFlow != null && dtWorkFlow.Rows.Count > 0)
                    strWorkFlowStart = dtWorkFlow.Rows[0]["WorkFlowStart"].ToString();

                if (dtWorkFlow != null && dtWorkFlow.Rows.Count > 0 && strWorkFlowStart.Equals(String.Empty))
                {
                    blnReturnValue = true;
                }
            }
            log.Debug("CENTRAL: Check WorkFlow In Progress Success Returns blnReturnValue: " + blnReturnValue);
            return blnReturnValue;
        }


        /// <summary>
        /// Used to get the DocumentLibaraties collection presnt in SharePoint respository 
        /// </summary>
        /// <param name="spProxy">Share Point Proxy Client/RPC</param>
        /// <returns>IDocumentLibararyCollection [Collection]</returns>
        public IEnumerable<IDocumentLibrary> GetDocumentLibararies(ISPProxy spProxy)
        {
            // Library rows are mapped by AutoMapper from a data reader, so column names must match
            // DocumentLibrary members.
            DataTable dtLibraries = spProxy.GetDocumentLibararies(mauthentication.ApplicationUrl.ToString());
            IEnumerable<DocumentLibrary> lstLibraryes = new List<DocumentLibrary>();
            lstLibraryes = Helpers.Global.MapRows<DocumentLibrary>(dtLibraries.CreateDataReader());
            return lstLibraryes;
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }



}
