/*
 * Manages a user's session with a CENTRAL site, browses and opens workflow documents there, and
 * publishes transaction and query scripts as web services. The constructor stores the URL in the
 * shared Connection singleton. Login opens that connection, checks the server version, prepares a
 * local drafts folder and creates the WorkflowFileDoc that IsRunnable, BrowseCentral and
 * OpenFromCentral rely on. PublishTalberenScripts first gathers validation errors (name clashes,
 * unknown SAP systems, missing system post users) and only publishes when there are none, writing
 * each returned URL back onto its script. BrineRioHelper builds offline WSDL files from script
 * bytes and rewrites query scripts before they are uploaded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Talberen.Central;
using Talberen.Central.Components;
using Talberen.Central.Documents;
using Talberen.Central.Utilities;
using Talberen.Central.Client.Common;
using BrineRio.ClientTools.WcfProxies;
using System.Collections;
using Talberen.Central.WebProxy;
using System.Reflection;
using System.ComponentModel;
using BrineRio.ClientTools.WcfProxies.TransactionServiceReference;
using BrineRio.ClientTools.WcfProxies.QueryServiceReference;
using BrineRio.Description;
using Talberen.Solution;
using MetaServiceReference = BrineRio.ClientTools.WcfProxies.MetaServiceReference;


namespace SelleTec
{
    /// <summary>
    /// Holds one site's credentials and login state, and leans on the process-wide Connection and
    /// License singletons for the live session.
    /// </summary>
    public class CentralHelper
    {
        /// <summary>
        /// Chooses which overload of GetEshuttleCredentialString Login uses: the no-argument one
        /// when true, the username/password one when false.
        /// </summary>
        private bool _isWindowsAuthentication = false;
        /// <summary>
        /// Set true only by a Login that reaches a server of version SERVERV6 or later;
        /// WorkFlowDocLib and EndCentralSession check it.
        /// </summary>
        private bool _isLoggedIn = false;
        /// <summary>
        /// Created by Login and replaced by OpenFromCentral; it stays null until one of them runs,
        /// so IsRunnable throws and BrowseCentral dereferences null before then.
        /// </summary>
        WorkflowFileDoc _objWorkflowDoc = null;

        public bool IsLoggedIn
        {
            get { return _isLoggedIn; }
            set { _isLoggedIn = value; }
        }

        string _username = String.Empty;
        string _siteUrl = String.Empty;
        string _password = String.Empty;

        /// <summary>
        /// The per-user roaming application data folder plus a fixed subfolder; Login passes it,
        /// with a trailing backslash, as the root of the drafts folder.
        /// </summary>
        public static readonly string AppOptionsPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\TalbeRen\WORKFLOW";


        /// <summary>
        /// Normalises the URL once and stores the same value in both _siteUrl and
        /// Connection.Instance.SiteUrl, so they agree. It also registers product info with License
        /// before any connection is opened. No network call happens here; the connection is only
        /// opened in Login.
        /// </summary>
        public CentralHelper(string siteUrl, string username, string password, bool isWindowsAuthentication)
        {
            siteUrl = Talberen.Solution.SolutionUtility.UpdateCentralUrl(siteUrl);

            _siteUrl = siteUrl;
            _username = username;
            _password = password;
            _isWindowsAuthentication = isWindowsAuthentication;

            Talberen.Central.Components.License.Instance.SetProductInfo("Workflow",
                            Talberen.Central.Components.License.EnuCallingApp.Workflow, "10.8");

            Talberen.Central.Components.Connection.Instance.SiteUrl = siteUrl;
        }

        /// <summary>
        /// Throws rather than returning false when no workflow document is loaded, so callers must
        /// run Login or OpenFromCentral first.
        /// </summary>
        public bool IsRunnable
        {
            get
            {
                if (_objWorkflowDoc == null)
                    throw new Exception("Workflow File Not found.");
                else
                    return _objWorkflowDoc.Runable;
            }

        }

        public string SiteUrl
        {
            get 
            {
                return _siteUrl;
            }
        }

        /// <summary>
        /// Reads the workflow package path from the user defaults of the shared connection, and
        /// throws instead of returning an empty path when not logged in.
        /// </summary>
        public string WorkFlowDocLib
        {
            get
            {
                if (_isLoggedIn)
                    return Talberen.Central.Components.Connection.Instance.UserDefaultsInstance.WorkflowPkgPath.Path;
                else
                    throw new Exception("User is not logged in to CENTRAL.");
            }
        }
        #region "Connectivity Methods"
        /// <summary>
        /// Opens the shared connection with a credential string chosen by the authentication mode.
        /// When Open returns false, nothing is changed and the current _isLoggedIn value is
        /// returned, which is false on a fresh instance. When the server is older than SERVERV6,
        /// _isLoggedIn is set false and an exception reports both versions. Otherwise the drafts
        /// folder and workflow document are set up and true is returned.
        /// </summary>
        public bool Login()
        {
            String connectionString = String.Empty;

            if (_isWindowsAuthentication)
            {
                connectionString = Talberen.Central.Components.Connection.Instance.GetEshuttleCredentialString();
            }
            else
            {
                connectionString = Talberen.Central.Components.Connection.Instance.GetEshuttleCredentialString(_username, _password);
            }

            if (Talberen.Central.Components.Connection.Instance.Open(connectionString, true))
            {
                //If version is Greater then 5 then  Go Ahead.
                if (Talberen.Central.Components.License.Instance.ServerVersion >= EnumServerVersion.SERVERV6)
                {
                    // The drafts folder is initialised before the workflow document is created and
                    // before _isLoggedIn becomes true.
                    Talberen.Central.Components.DocLib.InitializeCurrentInstanceDraft(AppOptionsPath + "\\");
                    _isLoggedIn = true;
                    _objWorkflowDoc = new WorkflowFileDoc();
                }
                else
                {
                    _isLoggedIn = false;
                    // Both versions are shown through their Description attributes when present,
                    // falling back to the enum member names.
                    string serverVersion = GetEnumDescription(Talberen.Central.Components.License.Instance.ServerVersion);
                    string expectedVersion = GetEnumDescription(EnumServerVersion.SERVERV6);
                    throw new Exception("The Workflow Desginer is compatible with CENTRAL version " + expectedVersion + " but the current version of CENTRAL " + _siteUrl + "  is " + serverVersion);

                }
            }

            return _isLoggedIn;
        }

        /// <summary>
        /// Does nothing unless logged in. It closes the shared connection first and then deletes
        /// the drafts folder that Login created.
        /// </summary>
        public void EndCentralSession()
        {
            if (_isLoggedIn)
            {
                Talberen.Central.Components.Connection.Instance.Close();
                Talberen.Central.Components.DocLib.DeleteCurrentInstanceDraft();
            }
        }
        #endregion

        #region "Workflow Creating Methods"

        /// <summary>
        /// Uploads a file as a new WorkflowFileDoc, separate from the document held in
        /// _objWorkflowDoc. FileName and FilePath both receive the full path. The result is always
        /// true, so a failed upload can only surface as an exception from UploadDoc.
        /// </summary>
        public bool SubmitSolution(String filePath, String title, String description, String destinationPath)
        {
            WorkflowFileDoc workflowdoc = new WorkflowFileDoc();
            workflowdoc.Title = title;
            workflowdoc.FileDescription = description;
            workflowdoc.FileDestination = destinationPath;
            workflowdoc.FilePath = filePath;
            workflowdoc.FileName = filePath;
            workflowdoc.UploadDoc();

            return true;

        }


        /// <summary>
        /// Shows a library picker limited to workflow documents, starting from the parent library
        /// of the loaded document. It returns whatever path the picker writes into strFilePath, or
        /// an empty string if the picker leaves it unset.
        /// </summary>
        public string BrowseCentral()
        {
            string strFilePath = string.Empty;
            CommonFunctions objComFn = new CommonFunctions();
            objComFn.SelectFromDocLibrary(DocLib.EnuFileType.WorkflowDoc, true, true, ref strFilePath, _objWorkflowDoc.ParentLib);
            return strFilePath;
        }

        /// <summary>
        /// Result of ValidateVersionCreation; the choice between the two "exists" values comes from
        /// the document's content type.
        /// </summary>
        public enum VersionValidation
        {
            VersionDoesNotExist,
            VersionExists_SameUser,
            VersionExists_DifferentUser
        }

        /// <summary>
        /// Looks up the metadata of the document at strDocUrl. More than one metadata entry counts
        /// as "the document exists"; zero or one entry gives VersionDoesNotExist. For an existing
        /// document, ContentType "WorkflowFileDoc" gives VersionExists_SameUser and any other
        /// content type gives VersionExists_DifferentUser. Example: six entries with ContentType
        /// "WorkflowFileDoc" gives VersionExists_SameUser. A missing "vti_author" or "ContentType"
        /// key makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public VersionValidation ValidateVersionCreation(string strDocUrl)
        {
            FileService objFileService = null;
            Dictionary<string, object> dctFInfo = null;
            VersionValidation enuVersionvalidation = VersionValidation.VersionDoesNotExist;
            try
            {
                objFileService = new FileService();
                dctFInfo = new Dictionary<string, object>();
                dctFInfo = objFileService.GetDocumentMetaInfo(strDocUrl);
                if (dctFInfo.Count > 1)
                {
                    // Control characters in the author value are turned into visible backslash
                    // sequences by RemoveEscSeqs.
                    string strAuthor = RemoveEscSeqs(dctFInfo["vti_author"].ToString());
                    string strContentType = dctFInfo["ContentType"].ToString();
                    string strLoggedInUserName = Connection.Instance.UserName;
                    if (Connection.Instance.SpVersion == EnumSPVersion.SP2013)
                    {
                        SPClient objSPClient = new SPClient(SignedInAuthentication());
                        string spUserName = objSPClient.GetCurrentUserName();

                    }
                    // The comparison is ordinal and case-sensitive, so "workflowfiledoc" falls
                    // into the DifferentUser branch.
                    if (strContentType.Equals("WorkflowFileDoc"))
                    {
                        enuVersionvalidation = VersionValidation.VersionExists_SameUser;
                    }
                    else
                    {
                        enuVersionvalidation = VersionValidation.VersionExists_DifferentUser;
                    }
                }
                else
                {
                    enuVersionvalidation = VersionValidation.VersionDoesNotExist;
                }
            }
            catch (Exception objException)
            {
                throw objException;
            }
            return enuVersionvalidation;
        }

        /// <summary>
        /// Shows an open dialog filtered to ".wssln" workflow documents and downloads the chosen
        /// file into the drafts folder. It then opens it as the new shared _objWorkflowDoc. The
        /// returned value is the local draft path, not the server path.
        /// </summary>
        public string OpenFromCentral()
        {

            DocLib objDL = new DocLib();
            string ext = ".wssln";
            // ShowOpenFileDialog takes the file type as an int, so the enum is converted first.
            int nEnuFileType = Convert.ToInt32(DocLib.EnuFileType.WorkflowDoc);
            string filePath = objDL.ShowOpenFileDialog(nEnuFileType, ext);
            string _sourceFile = DocLib.DownloadFileToDraftsFolder(filePath);

            WorkflowFileDoc objNComp = new WorkflowFileDoc();
            objNComp.LocalPath = _sourceFile;
            // LocalPath is assigned before Open is called with the server path.
            objNComp.Open(filePath);
            _objWorkflowDoc = objNComp;
            return _sourceFile;
        }
        #endregion
        #region "Publishing Methods"


        #region "Internal Methods"
        /// <summary>
        /// For each script kind, asks the meta service which of the scripts' web service names are
        /// already published. When the server returns as many services as there are scripts, each
        /// returned ServiceUrl is copied onto the script with the same name as its WsdlUrl. When
        /// the counts differ, only the names the server did not return are added to the result, and
        /// no WsdlUrl is set for that kind. Example: transaction scripts A, B and C with A and C
        /// returned gives ["B"]. An empty result means every name was found.
        /// </summary>
        public List<string> GetAlreadyPublishedTalberenScripts(List<TransactionScript> pobjTalberenTransactionScripts, List<QueryScript> pobjTalberenQueryScripts)
        {
            bool blnIsError = false;
            List<string> objErrorList = new List<string>();
            List<MetaServiceReference.ServiceSearchInfo> lstServiceSearchInfo = new List<MetaServiceReference.ServiceSearchInfo>();
            ServerRunner objServerRunner = new ServerRunner(SignedInAuthentication());
            MetaService objTransactionMetaService = objServerRunner.GetMetaServiceObject(MetaServiceReference.ProductEnum.Transaction);
            // A missing meta service is only an error when there are scripts of that kind; with no
            // scripts, the lookup below is skipped because the search list stays empty.
            if (objTransactionMetaService == null && pobjTalberenTransactionScripts.Count > 0)
                throw new Exception("BrineRio not configured properly in TRANSACTION Services Configurations on Talberen CENTRAL.");
            foreach (TransactionScript objScript in pobjTalberenTransactionScripts)
            {
                MetaServiceReference.ServiceSearchInfo objServiceInfo = new MetaServiceReference.ServiceSearchInfo();
                objServiceInfo.ProductId = MetaServiceReference.ProductEnum.Transaction;
                objServiceInfo.ServiceName = objScript.WebServiceName;
                lstServiceSearchInfo.Add(objServiceInfo);
            }
            if (lstServiceSearchInfo.Count > 0)
            {
                MetaServiceReference.PublishedServiceData[] objServices = objTransactionMetaService.GetSpecificServices(lstServiceSearchInfo.ToArray());
                if (objServices != null)
                {
                    // The counts are compared rather than the names, so a server that returned a
                    // different set of the same size would go to the copying branch.
                    if (objServices.Length != pobjTalberenTransactionScripts.Count)
                    {
                        blnIsError = true;
                        bool blnIspresent = false;
                        foreach (TransactionScript item in pobjTalberenTransactionScripts)
                        {
                            blnIspresent = false;
                            foreach (MetaServiceReference.PublishedServiceData ServiceData in objServices)
                            {
                                // Matching uses string.Equals, which is ordinal and
                                // case-sensitive.
                                if (item.WebServiceName.Equals(ServiceData.ServiceName))
                                {
                                    blnIspresent = true;
                                    break;
                                }
                            }
                            if(!blnIspresent)
                                objErrorList.Add(item.WebServiceName);
                        }

                    }
                    else
                    {
                        foreach (MetaServiceReference.PublishedServiceData objPublishedTransaction in objServices)
                        {
                            if (objPublishedTransaction != null)
                            {
                                // Find returns the first script whose name matches with ==, so
                                // with duplicate names only the first one receives the URL.
                                TransactionScript objScript = pobjTalberenTransactionScripts.Find(delegate(TransactionScript script)
                                {// automatic attributes for each Transaction needs to be recorded for further process (addition to Task)
                                    return script.WebServiceName == objPublishedTransaction.ServiceName;
                                });
                                objScript.WsdlUrl = objPublishedTransaction.ServiceUrl;
                            }

                        }
                    }
                }
            }
            // The search list is reused for queries, so it is cleared first; otherwise the
            // transaction names would also be sent to the query meta service.
            lstServiceSearchInfo.Clear();
            MetaService objQueryMetaService = objServerRunner.GetMetaServiceObject(MetaServiceReference.ProductEnum.Query);
            if (objQueryMetaService == null && pobjTalberenQueryScripts.Count > 0)
                throw new Exception("BrineRio not configured properly in QUERY Services Configurations on Talberen CENTRAL");
            foreach (QueryScript objScript in pobjTalberenQueryScripts)
            {
                MetaServiceReference.ServiceSearchInfo objServiceInfo = new MetaServiceReference.ServiceSearchInfo();
                objServiceInfo.ProductId = MetaServiceReference.ProductEnum.Query;
                objServiceInfo.ServiceName = objScript.WebServiceName;
                lstServiceSearchInfo.Add(objServiceInfo);
            }
            if (lstServiceSearchInfo.Count > 0)
            {
                MetaServiceReference.PublishedServiceData[] objServices = objQueryMetaService.GetSpecificServices(lstServiceSearchInfo.ToArray());
                if (objServices != null)
                {
                    if (objServices.Length != pobjTalberenQueryScripts.Count)
                    {
                        blnIsError = true;
                        bool blnIsPresent = false;
                        foreach (QueryScript item in pobjTalberenQueryScripts)
                        {
                            blnIsPresent = false;
                            foreach (MetaServiceReference.PublishedServiceData ServiceData in objServices)
                            {
                                if (item.WebServiceName.Equals(ServiceData.ServiceName))
                                {
                                    blnIsPresent = true;
                                    break;
                                }
                            }
                            if (!blnIsPresent)
                                objErrorList.Add(item.WebServiceName);
                        }

                    }
                    else
                    {
                        foreach (MetaServiceReference.PublishedServiceData objPublishedQuery in objServices)
                        {
                            if (objPublishedQuery != null)
                            {
                                QueryScript objScript = pobjTalberenQueryScripts.Find(delegate(QueryScript script)
                                {// automatic attributes for each Query needs to be recorded for further process (addition to Task)
                                    return script.WebServiceName == objPublishedQuery.ServiceName;
                                });
                                objScript.WsdlUrl = objPublishedQuery.ServiceUrl;
                            }

                        }
                    }
                }
            }

            return objErrorList;
        }
        /// <summary>
        /// Collects errors in three passes: web service name clashes, SAP systems unknown to
        /// CENTRAL, and system post users missing from their server. Publishing starts only when
        /// that list is still empty. A publish failure for one script is added as an error and the
        /// loop goes on with the next script. Each successful publish stores the returned value in
        /// the script's WsdlUrl. An empty result means every script was published.
        /// </summary>
        public List<string> PublishTalberenScripts(List<TransactionScript> pobjTalberenTransactionScripts, List<QueryScript> pobjTalberenQueryScripts, string pstrSolutionPath)
        {
            List<string> objErrorList = new List<string>();

            // Only scripts with IsOverwriteAllowed false can produce a name clash here.
            List<string> lstTrxServiceNames = ValidateTransactionWebserviceNames(pobjTalberenTransactionScripts);
            if (lstTrxServiceNames != null && lstTrxServiceNames.Count > 0)
            {
                for (int i = 0; i < lstTrxServiceNames.Count; i++)
                {
                    objErrorList.Add("Another Talberen Transaction webservice exists with webservice name: " + lstTrxServiceNames[i]); ;
                }
            }

            List<string> lstQueryServiceNames = ValidateQueryWebserviceNames(pobjTalberenQueryScripts);
            if (lstQueryServiceNames != null && lstQueryServiceNames.Count > 0)
            {
                for (int i = 0; i < lstQueryServiceNames.Count; i++)
                {
                    objErrorList.Add("Another Talberen Query webservice exists with webservice name: " + lstQueryServiceNames[i]); ;
                }
            }


            //Getting SAP Servers in <SAPId> - <CLIENTID> format 
            List<string> lstSAPServerNames = new List<string>();
            // Scripts that post as a system user or delegate; each needs a matching user on its
            // server/client pair, which is checked after the user tables are loaded.
            List<Talberen.Solution.ITalberenScript> lstScriptsHavingSystemPostUser = new List<Talberen.Solution.ITalberenScript>();

            string strSAPServerName = string.Empty;

            foreach (TransactionScript script in pobjTalberenTransactionScripts)
            {
                // The key is the trimmed system and client joined with "-", for example " PRD "
                // and "100" become "PRD-100". The Contains check keeps each pair once, so the
                // later server lookups run once per pair.
                strSAPServerName = script.SapServer.Trim() + "-";
                strSAPServerName = strSAPServerName + script.SapClient.Trim();

                if (!lstSAPServerNames.Contains(strSAPServerName))
                    lstSAPServerNames.Add(strSAPServerName);

                if (script.SystemPostOrDelegate)
                {
                    lstScriptsHavingSystemPostUser.Add(script);
                }
            }

            foreach (QueryScript script in pobjTalberenQueryScripts)
            {
                strSAPServerName = script.SapServer.Trim() + "-";
                strSAPServerName = strSAPServerName + script.SapClient.Trim();

                if (!lstSAPServerNames.Contains(strSAPServerName))
                    lstSAPServerNames.Add(strSAPServerName);
                if (script.SystemPostOrDelegate)
                {
                    lstScriptsHavingSystemPostUser.Add(script);
                }
            }

            // Checks only the part of each key before the first "-" against the SYSTEMID column of
            // the server table.
            List<string> lstErrors = ValidateSAPServers(lstSAPServerNames);

            if (lstErrors != null && lstErrors.Count > 0)
            {
                foreach (string item in lstErrors)
                {
                    objErrorList.Add("SAP Server not found on Talberen Central :" + item);
                }
            }
            // Keyed by the same "system-client" strings built above; pairs whose user lookup
            // failed or returned null have no entry.
            Hashtable hstSAPServerUserInfo = GetSystemPostUsersInfo(lstSAPServerNames);


            foreach (Talberen.Solution.ITalberenScript script in lstScriptsHavingSystemPostUser)
            {

                strSAPServerName = script.SapServer.Trim() + "-";
                strSAPServerName = strSAPServerName + script.SapClient.Trim();

                // Hashtable returns null for a missing key, so such a pair skips the check below
                // and falls through to the error.
                DataTable objSAPServerUsersTable = (DataTable)hstSAPServerUserInfo[strSAPServerName];

                // Single quotes in the user name are doubled to keep the DataTable.Select filter
                // well formed; a null user name is matched as an empty string.
                string condition = string.Format("CREATEDBY='{0}'", (script.SystemPostUserName ?? string.Empty).Replace("'", "''"));

                if (objSAPServerUsersTable != null && objSAPServerUsersTable.Rows.Count > 0)
                {
                    // Any CREATEDBY row equal to the user name accepts the script, and continue
                    // skips the error that follows.
                    if (objSAPServerUsersTable.Select(condition) != null)
                    {
                        if (objSAPServerUsersTable.Select(condition).Length > 0)
                        {
                            continue;
                        }
                    }
                }

                // The message shows the untrimmed SapServer without the client, so two clients of
                // one system give messages that look the same.
                string strError = "System post user: " + script.SystemPostUserName;
                strError += " not found for SAP Server: ";
                strError += script.SapServer;
                objErrorList.Add(strError);
            }

            if (objErrorList.Count == 0)
            {
                // Reached only when every validation passed; one ServerRunner is shared for both
                // publish loops.
                ServerRunner objServerRunner = new ServerRunner(SignedInAuthentication());
                TransactionService objTransService = objServerRunner.GetTransactionServiceObject();


                foreach (TransactionScript script in pobjTalberenTransactionScripts)
                {
                    TransactionPublishParameters parmWinshutlleTrans = new TransactionPublishParameters();
                    parmWinshutlleTrans.CentralUrl = _siteUrl;
                    parmWinshutlleTrans.SapSystem = script.SapServer;
                    parmWinshutlleTrans.SapClient = script.SapClient;
                    if (script.SystemPostOrDelegate)
                    {
                        parmWinshutlleTrans.SapUser = script.SystemPostUserName;
                    }
                    parmWinshutlleTrans.ServiceName = script.WebServiceName;
                    parmWinshutlleTrans.ServiceDescription = script.WebServiceDescription;
                    // The script file is read from the "transaction" subfolder of the solution.
                    // The read happens outside the try, so a missing file throws out of the whole
                    // method instead of being added as an error.
                    parmWinshutlleTrans.TxRFile = File.ReadAllBytes(Path.Combine(Path.Combine(pstrSolutionPath, "transaction"), script.ScriptName));
                    parmWinshutlleTrans.TxrScriptName = script.ScriptName;
                    parmWinshutlleTrans.OverwriteEnabled = script.IsOverwriteAllowed;
                    // Async methods are always turned off for published services here, regardless
                    // of BrineRioHelper's flag.
                    parmWinshutlleTrans.GenerateAsyncMethods = false;
                    string strPublishFrom = "TalberenTransaction";
                    try
                    {
                        // The value returned by Publish becomes the script's WsdlUrl; on failure
                        // WsdlUrl is left as it was.
                        script.WsdlUrl = objTransService.Publish(parmWinshutlleTrans, strPublishFrom);
                    }
                    catch (Exception e)
                    {
                        string strErrorMessage = "Error occured while publishing Talberen Transaction Script " + script.ScriptName;
                        strErrorMessage += " : ";
                        strErrorMessage += e.Message;
                        objErrorList.Add(strErrorMessage);
                    }

                }

                QueryService objQueryService = objServerRunner.GetQueryServiceObject();
                // Used only to rewrite each query script before it is sent.
                BrineRioHelper objTalberenHelper = new BrineRioHelper();
                foreach (QueryScript script in pobjTalberenQueryScripts)
                {
                    QueryPublishParameters parmWinshutlleQuery = new QueryPublishParameters();
                    parmWinshutlleQuery.CentralSiteUrl = _siteUrl;
                    parmWinshutlleQuery.SapSystem = script.SapServer;
                    parmWinshutlleQuery.SapClient = script.SapClient;
                    if (script.SystemPostOrDelegate)
                    {
                        parmWinshutlleQuery.SapUser = script.SystemPostUserName;
                    }
                    parmWinshutlleQuery.ServiceName = script.WebServiceName;
                    parmWinshutlleQuery.ServiceDescription = script.WebServiceDescription;
                    // Query files come from the "query" subfolder and, like transaction files, are
                    // read outside the try. Their bytes are passed through ModifyQueryScript, and
                    // the rewritten bytes are what gets published.
                    byte[] scriptdata = File.ReadAllBytes(Path.Combine(Path.Combine(pstrSolutionPath, "query"), script.ScriptName));
                    parmWinshutlleQuery.QueryStream = objTalberenHelper.ReturnModifiedQuery(scriptdata);
                    parmWinshutlleQuery.EnableCache = script.EnableCache;
                    // The script's Timeout value is sent as the cache timeout next to EnableCache.
                    parmWinshutlleQuery.CacheTimeout = script.Timeout;
                    parmWinshutlleQuery.OverwriteEnabled = script.IsOverwriteAllowed;
                    parmWinshutlleQuery.GenerateAsyncMethods = false;
                    // The usage level is sent as the text from ToString, for an enum its member
                    // name.
                    parmWinshutlleQuery.SystemUsageLevel = script.SystemUsageLevel.ToString();

                    try
                    {
                        script.WsdlUrl = objQueryService.Publish(parmWinshutlleQuery);
                    }
                    catch (Exception e)
                    {
                        string strErrorMessage = "Error occured while publishing Talberen Query Script " + script.ScriptName;
                        strErrorMessage += " : ";
                        strErrorMessage += e.Message;
                        objErrorList.Add(strErrorMessage);
                    }
                }
            }

            return objErrorList;
        }

        /// <summary>
        /// Returns the SapServers table of the shared connection's credentials repository;
        /// ValidateSAPServers filters it on its SYSTEMID column.
        /// </summary>
        public DataTable GetSapServers()
        {
            DataTable dtSAPServers = new DataTable();
            dtSAPServers = Connection.Instance.SapCredentialsRepositoryInstance.SapServers;
            return dtSAPServers;
        }
        /// <summary>
        /// Fetches the user table for one system and client as the signed-in user;
        /// PublishTalberenScripts later looks for a CREATEDBY value in it.
        /// </summary>
        public DataTable GetUserList(string strServerId, string strClientId)
        {
            ServerRunner objServerRunner = new ServerRunner(SignedInAuthentication());
            DataTable dtUsers = objServerRunner.GetUsersOfRoleHavingRoleAndCredential(strServerId, strClientId);
            return dtUsers;
        }
        #region "Validations For SAP Servers"


        /// <summary>
        /// Each entry is expected as "system-client". Only the text before the first "-" is matched
        /// against SYSTEMID, and the whole entry is reported when no row matches. For example
        /// "PRD-100" is checked as SYSTEMID='PRD'. Null or empty entries are skipped. An entry with
        /// no "-" makes Substring throw ArgumentOutOfRangeException because IndexOf returns -1.
        /// </summary>
        public List<string> ValidateSAPServers(List<string> plstSapServers)
        {
            DataTable dtSAPServers = this.GetSapServers();
            List<string> lstErrors = new List<string>();
            foreach (String strServerName in plstSapServers)
            {
                DataRow[] objRows = null;
                if (!String.IsNullOrEmpty(strServerName))
                {
                    string condition = string.Format("SYSTEMID='{0}'", strServerName.Substring(0, strServerName.IndexOf("-")).Replace("'", "''"));
                    objRows = dtSAPServers.Select(condition);
                    if (objRows == null || objRows.Length == 0)
                    {
                        lstErrors.Add(strServerName);
                    }
                }
            }
            return lstErrors;
        }

        /// <summary>
        /// Splits each "system-client" entry at its first "-" and loads that pair's user table into
        /// the hashtable under the original entry. For example "PRD-100" gives system "PRD" and
        /// client "100". An exception from GetUserList is swallowed and a null table is not stored,
        /// so both leave the pair out. A duplicate entry would make Add throw inside the try; that
        /// is swallowed too and the first table is kept.
        /// </summary>
        public Hashtable GetSystemPostUsersInfo(List<string> plstSAPServerNames)
        {
            Hashtable hstSAPServerUserInfo = new Hashtable();
            if (plstSAPServerNames.Count > 0)
            {
                foreach (string serverName in plstSAPServerNames)
                {
                    if (!String.IsNullOrEmpty(serverName))
                    {
                        string strSAPServerSystemID = serverName.Substring(0, serverName.IndexOf("-"));
                        string strSAPClientId = serverName.Substring(serverName.IndexOf("-") + 1);
                        DataTable dtUsers;
                        try
                        {
                            dtUsers = GetUserList(strSAPServerSystemID, strSAPClientId);
                            if (dtUsers != null)
                            {
                                hstSAPServerUserInfo.Add(serverName, dtUsers);
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
            return hstSAPServerUserInfo;
        }
        #endregion
        #region "Validations For Webservice Name"

        /// <summary>
        /// Searches only the scripts that may not overwrite an existing service. Every non-null
        /// service the meta service returns counts as a clash and its name is returned. An empty
        /// list means no clash, or no script to check.
        /// </summary>
        public List<string> ValidateTransactionWebserviceNames(List<TransactionScript> pobjTalberenTransactionScripts)
        {
            List<string> objErrorList = new List<string>();

            List<MetaServiceReference.ServiceSearchInfo> lstServiceSearchInfo = new List<MetaServiceReference.ServiceSearchInfo>();
            ServerRunner objServerRunner = new ServerRunner(SignedInAuthentication());
            MetaService objTransactionMetaService = objServerRunner.GetMetaServiceObject(MetaServiceReference.ProductEnum.Transaction);

            // The meta service may be missing only when there are no transaction scripts; the
            // search list is then empty and the lookup is skipped.
            if (objTransactionMetaService == null && pobjTalberenTransactionScripts.Count > 0)
                throw new Exception("BrineRio not configured properly in Transaction Services Configurations on Talberen Central");
            foreach (TransactionScript objScript in pobjTalberenTransactionScripts)
            {
                if (!objScript.IsOverwriteAllowed)
                {
                    MetaServiceReference.ServiceSearchInfo objServiceInfo = new MetaServiceReference.ServiceSearchInfo();
                    objServiceInfo.ProductId = MetaServiceReference.ProductEnum.Transaction;
                    objServiceInfo.ServiceName = objScript.WebServiceName;
                    lstServiceSearchInfo.Add(objServiceInfo);
                }
            }
            if (lstServiceSearchInfo.Count > 0)
            {
                MetaServiceReference.PublishedServiceData[] objServices = objTransactionMetaService.GetSpecificServices(lstServiceSearchInfo.ToArray());
                if (objServices != null)
                {
                    foreach (MetaServiceReference.PublishedServiceData objPublishedTransaction in objServices)
                    {
                        if (objPublishedTransaction != null)
                        {
                            objErrorList.Add(objPublishedTransaction.ServiceName);
                        }
                    }
                }
            }

            return objErrorList;
        }

        /// <summary>
        /// Works like ValidateTransactionWebserviceNames, but searches the query meta service for
        /// query scripts that may not overwrite.
        /// </summary>
        public List<string> ValidateQueryWebserviceNames(List<QueryScript> pobjTalberenQueryScripts)
        {
            List<string> objErrorList = new List<string>();
            List<MetaServiceReference.ServiceSearchInfo> lstServiceSearchInfo = new List<MetaServiceReference.ServiceSearchInfo>();
            ServerRunner objServerRunner = new ServerRunner(SignedInAuthentication());
            MetaService objQueryMetaService = objServerRunner.GetMetaServiceObject(MetaServiceReference.ProductEnum.Query);

            if (objQueryMetaService == null && pobjTalberenQueryScripts.Count > 0)
                throw new Exception("BrineRio not configured properly in Query Services Configurations on Talberen Central");
            foreach (QueryScript objScript in pobjTalberenQueryScripts)
            {
                if (!objScript.IsOverwriteAllowed)
                {
                    MetaServiceReference.ServiceSearchInfo objServiceInfo = new MetaServiceReference.ServiceSearchInfo();
                    objServiceInfo.ProductId = MetaServiceReference.ProductEnum.Query;
                    objServiceInfo.ServiceName = objScript.WebServiceName;
                    lstServiceSearchInfo.Add(objServiceInfo);
                }
            }
            if (lstServiceSearchInfo.Count > 0)
            {
                MetaServiceReference.PublishedServiceData[] objServices = objQueryMetaService.GetSpecificServices(lstServiceSearchInfo.ToArray());
                if (objServices != null)
                {
                    foreach (MetaServiceReference.PublishedServiceData objPublishedQuery in objServices)
                    {
                        if (objPublishedQuery != null)
                        {
                            objErrorList.Add(objPublishedQuery.ServiceName);
                        }
                    }
                }
            }
            return objErrorList;
        }
        #endregion


        #endregion

        #region "Helper Methods"
        // The server runner and SharePoint client act for the user of the open connection.
        private IWindowsAuthentication SignedInAuthentication()
        {
            // Builds credentials from the open connection's URL, user name and credentials. The
            // cast throws InvalidCastException if the connection holds credentials of a type other
            // than NetworkCredential.
            return new Talberen.Central.Client.WindowsAuthentication
            {
                ApplicationUrl = new Uri(Connection.Instance.SiteUrl),
                UserName = Connection.Instance.UserName,
                ClientCredentials = (System.Net.NetworkCredential)Connection.Instance.Credentials
            };
        }
        /// <summary>
        /// Replaces each of seven control characters with its two-character backslash form. For
        /// example a tab between "a" and "b" becomes a, backslash, t, b. Backslashes already in the
        /// value are left as they are. A null argument throws at the first Replace.
        /// </summary>
        private string RemoveEscSeqs(string pstrValue)
        {
            pstrValue = pstrValue.Replace("\a", @"\a");
            pstrValue = pstrValue.Replace("\b", @"\b");
            pstrValue = pstrValue.Replace("\f", @"\f");
            pstrValue = pstrValue.Replace("\n", @"\n");
            pstrValue = pstrValue.Replace("\r", @"\r");
            pstrValue = pstrValue.Replace("\t", @"\t");
            pstrValue = pstrValue.Replace("\v", @"\v");
            return pstrValue;
        }
        /// <summary>
        /// Returns the text of the member's DescriptionAttribute, or the member name when there is
        /// none. A value that is not a named member of the enum makes GetField return null, and the
        /// next line then throws NullReferenceException.
        /// </summary>
        private String GetEnumDescription(EnumServerVersion value)
        {
            FieldInfo fi = value.GetType().GetField(value.ToString());
            DescriptionAttribute[] attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes != null && attributes.Length > 0)
                return attributes[0].Description;
            else
                return value.ToString();
        }

        #endregion

        #endregion

    }

    #region BrineRioHelper
    /// <summary>
    /// Carries three logon and async flags, all false by default, that GenerateOfflineWSDL copies
    /// into every WsdlInfo it builds.
    /// </summary>
    public class BrineRioHelper
    {
        bool blnIsIntegratedLogon = false;
        bool blnIsGenerateAsyncMethods = false;
        bool blnIsSSOCertLogon = false;

        public bool IsIntegratedLogon
        {
            get { return blnIsIntegratedLogon; }
            set { blnIsIntegratedLogon = value; }
        }
        public bool IsGenerateAsyncMethods
        {
            get { return blnIsGenerateAsyncMethods; }
            set { blnIsGenerateAsyncMethods = value; }
        }
        public bool IsSSOCertLogon
        {
            get { return blnIsSSOCertLogon; }
            set { blnIsSSOCertLogon = value; }
        }
        /// <summary>
        /// Method to Generate Offline WSDL file for the Talberen Script
        /// </summary>
        /// <param name="pstrScriptPath">Script Path of Talberen Script</param>
        /// <param name="pstrWebServiceName">WebService Name</param>
        /// <param name="pblnIsTransaction">Script is a Transaction</param>
        /// <returns>WSDL File path</returns>
        public string GenerateOfflineWSDL(string pstrScriptPath, string pstrWebServiceName, bool pblnIsTransaction)
        {
            // Reads the whole script file and hands the bytes to the byte-array overload, so file
            // errors surface before any WSDL work.
            return GenerateOfflineWSDL(File.ReadAllBytes(pstrScriptPath), pstrWebServiceName, pblnIsTransaction);
        }
        /// <summary>
        /// Method to Generate WSDL file for the Talberen Script
        /// </summary>
        /// <param name="pbAryScript">Script stream Talberen Script</param>
        /// <param name="pstrWebServiceName">WebService Name</param>
        /// <param name="pblnIsTransaction">Script is a Transaction</param>
        /// <returns>WSDL File path</returns>
        public string GenerateOfflineWSDL(byte[] pbAryScript, string pstrWebServiceName, bool pblnIsTransaction)
        {
            // Both branches fill WsdlInfo the same way. Only the query branch sets IsOfflineMode
            // to true, and the two use different ServiceDescription methods. The path returned by
            // that method is passed straight back to the caller.
            string lstrWsdlFilePath = string.Empty;

            BrineRio.Description.ServiceDescription objServiceDesc = new BrineRio.Description.ServiceDescription();
            if (pblnIsTransaction)
            {
                WsdlInfo objWSDLInfo = new WsdlInfo();
                objWSDLInfo.ScriptBlob = pbAryScript;
                objWSDLInfo.ServiceName = pstrWebServiceName;
                objWSDLInfo.IsGenerateAsyncMethods = this.blnIsGenerateAsyncMethods;
                objWSDLInfo.IsIntegratedLogon = this.blnIsIntegratedLogon;
                objWSDLInfo.IsCertSSO = this.blnIsSSOCertLogon;
                                    
                lstrWsdlFilePath = objServiceDesc.CreateTransactionWsdl(objWSDLInfo);
            }
            else
            {
                WsdlInfo objWSDLInfo = new WsdlInfo();
                objWSDLInfo.ScriptBlob = pbAryScript;
                objWSDLInfo.ServiceName = pstrWebServiceName;
                objWSDLInfo.IsGenerateAsyncMethods = this.blnIsGenerateAsyncMethods;
                objWSDLInfo.IsIntegratedLogon = this.blnIsIntegratedLogon;
                objWSDLInfo.IsCertSSO = this.blnIsSSOCertLogon;
                objWSDLInfo.IsOfflineMode = true;
                lstrWsdlFilePath = objServiceDesc.CreateQueryWsdl(objWSDLInfo);
            }

            return lstrWsdlFilePath;
        }


        /// <summary>
        /// Rewrites a query script's bytes with a new ServiceDescription each call;
        /// PublishTalberenScripts sends the result as the QueryStream of each query publish.
        /// </summary>
        public byte[] ReturnModifiedQuery(byte[] objInputArray)
        {
            BrineRio.Description.ServiceDescription objServiceDesc = new BrineRio.Description.ServiceDescription();
            return objServiceDesc.ModifyQueryScript(objInputArray);
        }
    }
    #endregion
}
