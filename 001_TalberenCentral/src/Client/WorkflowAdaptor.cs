/*
 * Reads workflow and list data from the application site for the current user. The constructor
 * adds a trailing '/' to the authentication's ApplicationUrl if it lacks one, and every later call
 * uses that authentication. Tasks, document-library items and query input files are read through
 * ListService; workflow state comes from WSWorkflowProxy, and its data contracts are converted
 * with AutoMapper. The task and input-file methods log service errors and return an empty or
 * partial list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Talberen.Central.Client.Common;
using Talberen.Central.WebProxy;

using AutoMapper;
using Talberen.Central.Documents;
using Talberen.Central.Utilities;
using Talberen.Central.Client.WSWorkflow;
using log4net;


namespace Talberen.Central.Client
{
    public class WorkflowAdaptor
    {
        #region Constructors

        private IWindowsAuthentication mauthentication;

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="authentication">
        /// An <see cref="IAuthentication"/> that holds the user name and password to be authenticated.
        /// </param>

        public WorkflowAdaptor(IAuthentication authentication)
        {
            mauthentication = (IWindowsAuthentication)authentication;

            if (!((IAuthentication)mauthentication).ApplicationUrl.ToString().EndsWith("/"))
            {
                string strurl = ((IAuthentication)mauthentication).ApplicationUrl.ToString() + "/";
                ((IAuthentication)mauthentication).ApplicationUrl = new Uri(strurl);
            }
        }
            
        #endregion



        #region Public API's

        /// <summary>
        /// Gets the tasks for the current users.
        /// </summary>
        /// <param name="serverVersion">The Current Version of the CENTRAL SERVER Site.</param>
        public IEnumerable<ITask> GetCurrentUserTasks(EnumServerVersion serverVersion)
        {
            log.Debug("Entering Workflow Adaptor.");
            log.Debug("Geting Current User's Tasks.");
            
            IEnumerable<Task> iEnumTask = new List<Task>();
            log.Debug("CENTRAL: Getting Tasks DataTable: Started");

            DataTable dt = null;
            ListService clientfeatureservice = new ListService(mauthentication);
            try
            {
                // Queries the "My Tasks" view of the "Tasks" list for the current user name. Any
                // exception is logged and swallowed, so a failure gives an empty task list.
                dt = clientfeatureservice.GetTaskList("Tasks", "My Tasks", serverVersion, ((IAuthentication)mauthentication).UserName);
            }
            catch (Exception e)
            {
                log.Error("CENTRAL :" + e.Message, e);
            }

            if (dt != null)
            {
                iEnumTask = Helpers.Global.MapRows<Task>(dt.CreateDataReader());
            }

            return iEnumTask;
        }

        public bool CheckWorkFlowInProgress(string fileUrl)
        {
            log.Debug("Checking if Workflow in Progress.");
            
            WSWorkflowProxy proxysp = new WSWorkflowProxy(mauthentication);
            return proxysp.CheckWorkFlowInProgress(fileUrl);
        }

        public IWorkflowTasks GetItemWorkflowAndTasks(String fileUrl)
        {
            log.Debug("Entering Workflow Adaptor.");

            WSWorkflowProxy proxysp = new WSWorkflowProxy(mauthentication);
            WorkflowTasks iworkFlowTask = new WorkflowTasks();
            // If the proxy returns null, the new WorkflowTasks is returned with its properties
            // unset.
            WorkflowTasksCollectionDC workFlowTaskCol = (proxysp.GetItemWorkflowAndTasks(fileUrl));

            if (workFlowTaskCol != null)
            {
                // This Mapper.Map overload maps into the destination passed as the second argument
                // and returns the result.
                iworkFlowTask.TaskCollection = Mapper.Map<IEnumerable<TaskDC>, IEnumerable<ITask>>(workFlowTaskCol.TaskCollection, iworkFlowTask.TaskCollection);
                iworkFlowTask.WorkFlow = Mapper.Map<WorkflowDC, IWorkflow>(workFlowTaskCol.WorkFlow, iworkFlowTask.WorkFlow);
            }
            log.Debug("Exiting.");
            return iworkFlowTask;
        }

        public IEnumerable<IItem> GetItems(string DocLibTitle, string folderUrl, ISPProxy spProxy)
        {
            log.Debug("Entering Workflow Adaptor.");
            log.Debug("Geting Current User's Tasks.");
            IEnumerable<Item> iEnumItem = new List<Item>();
            List<Item> listItem = new List<Item>();


            ListService clientfeatureservice = new ListService(mauthentication);
            // A null table gives an empty list below.
            DataTable dt = clientfeatureservice.GetListItems_101(DocLibTitle, folderUrl, mauthentication);


            Item titem = null;

            Dictionary<string, object> colList = null;
            if (dt != null)
            {
                // Each row becomes an Item whose Properties dictionary holds every column name
                // with the row's raw value; a database null stays DBNull.Value, not null.
                foreach (DataRow row in dt.Rows)
                {
                    colList = new Dictionary<string, object>();
                    titem = new Item();
                    foreach (DataColumn column in dt.Columns)
                    {
                        colList.Add(column.ColumnName, row[column.ColumnName]);
                    }
                    titem.Properties = colList;
                    listItem.Add(titem);

                }

            }

            iEnumItem = listItem;
            return iEnumItem;
        }

        public List<string> InputFilesList(string inputFolderPath)
        {
            List<string> executeList = new List<string>();
            try
            {
                // A value of "#" is treated as no folder. An empty result returns an empty list
                // without calling the service.
                inputFolderPath = "#" == inputFolderPath ? string.Empty : inputFolderPath;
                if (string.IsNullOrEmpty(inputFolderPath))
                {
                    return executeList;
                }
                ListService clientfeatureservice = new ListService(mauthentication);
                DataTable queryFilesdt = clientfeatureservice.GetFileList("Query Input Files", "All Documents", inputFolderPath);
                log.Debug("CENTRAL:  Gets the list of files from url of a folder and fills the server path in the datatable Started ");
                
                string fileUrl = string.Empty;
                if (queryFilesdt != null && queryFilesdt.Rows.Count > 0)
                {
                    foreach (DataRow dr in queryFilesdt.Rows)
                    {
                        // Keeps the file name after the last '/' of ows_FileRef. For example,
                        // "lib/in/a.sql" gives "a.sql", which is then combined with
                        // inputFolderPath.
                        fileUrl = dr["ows_FileRef"].ToString();
                        fileUrl = fileUrl.Substring(fileUrl.LastIndexOf("/") + 1);
                        fileUrl = Talberen.Central.Utilities.CommonFunctions.CombineUrl(inputFolderPath, fileUrl);
                        executeList.Add(fileUrl);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged, and the list is returned with whatever entries were added
                // before the failure.
                log.Error("Central: " + ex.ToString());
            }
            return executeList;
        }

        #endregion

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
