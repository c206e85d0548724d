/*
 * Wraps a Talberen Central client session whose components come from a Castle Windsor container
 * configured by an XML file next to the assembly. Callers construct it, call InitAuth to set the
 * application URL and credentials, then call Login, which resolves the central context that the
 * query and publish methods use. The container is built once and held in a static field shared by
 * every instance. PublishTalberenScripts first validates web service names, SAP servers and system
 * post users, collecting messages in a list, and sends scripts to Central only when that list is
 * still empty.
 */
using System;
using System.Security.Principal;
using Castle.Windsor;
using Castle.Windsor.Configuration.Interpreters;
using System.IO;
using System.Net;
using System.Collections.Generic;
using Talberen.Solution; 
using Castle.Windsor.Configuration;
using BrineRio.ClientTools.WcfProxies.MetaServiceReference;
using System.Collections;
using BrineRio.ClientTools.WcfProxies;

namespace Talberen.Composer
{
    public class CentralWrapper
    {
        /// <summary>
        /// Holds the container configuration path, relative to the folder of the executing
        /// assembly.
        /// </summary>
        private struct GlobalStruct
        {
            public const string CastleConfigurationxml = "di/CastleConfiguration.xml";
        }
        /// <summary>
        /// Built by the first constructor call and reused by every later instance, so the XML
        /// configuration is read once per process.
        /// </summary>
        private static IWindsorContainer _container;

        /// <summary>
        /// Instance copy of the shared container; every Resolve in this class goes through it.
        /// </summary>
        private IWindsorContainer container;
        private Central.Client.Common.IWindowsAuthentication auth;
        /// <summary>
        /// Set by Login; the query and publish methods use it, so they need Login to have run
        /// first.
        /// </summary>
        private Central.Client.Common.ICentralContext CentralContext;
        /// <summary>
        /// Kept from InitAuth so the publish parameters can carry the Central URL.
        /// </summary>
        private string _siteUrl;

        /// <summary>
        /// Builds the shared container on first use only; later instances just copy the static
        /// reference.
        /// </summary>
        public CentralWrapper(System.Web.HttpContext context)
        {
            if (_container == null)
            {

                // Spaces are escaped so a folder name with a space still passes the well-formed
                // URI check below.
                string codebase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase.Replace(" ", "%20");
                if (System.Uri.IsWellFormedUriString(codebase, System.UriKind.RelativeOrAbsolute))
                {
                    System.Uri location = new System.Uri(codebase);
                    // LocalPath turns the file URI back into a local path with spaces decoded, and
                    // the configuration file is looked up in the di subfolder of that directory.
                    string fileName = System.IO.Path.Combine(new System.IO.FileInfo(location.LocalPath).DirectoryName, GlobalStruct.CastleConfigurationxml);

                    _container = new WindsorContainer(new XmlInterpreter(fileName));
                }
                else
                {
                    // Reached when the escaped code base still is not a well-formed URI, so no
                    // container exists and the instance cannot be used.
                    throw new Exception("Cannot initialize IOC container! bad URI: " + System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                }
            }

            container = _container;
        }
        /// <summary>
        /// Must be called before Login, which passes the authentication object built here to
        /// Central.
        /// </summary>
        public void InitAuth(string siteUrl, string loginName, string password, string domain)
        {
            // Resolves by the WindowsAuthentication key and casts the result, so the registered
            // component must implement IWindowsAuthentication or the cast throws.
            auth = (Central.Client.Common.IWindowsAuthentication)container.Resolve<Central.Client.Common.IAuthentication>(Key.WindowsAuthentication);
            auth.ApplicationUrl = new System.Uri(siteUrl);
            _siteUrl = siteUrl;

            // Explicit credentials are used only when login, password and domain are all
            // non-empty; if any one is empty, the call falls back to the identity the process runs
            // under.
            if (loginName.Length > 0 && password.Length > 0 && domain.Length > 0)
            {
                auth.UserName = loginName;
                auth.ClientCredentials = new NetworkCredential(loginName, password, domain);
            }
            else
            {
                // Uses the current Windows identity name and the default network credentials of
                // the process.
                auth.UserName = WindowsIdentity.GetCurrent().Name;
                auth.ClientCredentials = CredentialCache.DefaultNetworkCredentials;
            }
        }

        /// <summary>
        /// Returns the URL given to InitAuth, or null before InitAuth has run.
        /// </summary>
        public string SiteUrl
        {
            get
            {
                return _siteUrl;
            }
        }
        
        /// <summary>
        /// Resolves a central context by the name "CentralContext" and logs in with the
        /// authentication set by InitAuth.
        /// </summary>
        public void Login()
        {
            CentralContext = container.Resolve<Central.Client.Common.ICentralContext>("CentralContext");

            CentralContext.Login(auth, 1002);
        }
        /// <summary>
        /// Requires a prior Login, because CentralContext is only assigned there.
        /// </summary>
        public void Logout()
        {
            CentralContext.Logout();
        }

        /// <summary>
        /// Returns the server-relative URL of the first document library whose ContentTypes equals
        /// "WorkflowFileDoc" exactly (case-sensitive), or null when none matches.
        /// </summary>
        public string GetWorkflowDocLib()
        {
            var documentLibraries = CentralContext.GetDocumentLibraries();

            foreach (var doclib in documentLibraries)
            {
                if ("WorkflowFileDoc".Equals(doclib.ContentTypes))
                {
                    return doclib.ServerRelativeUrl;
                }
            }
            return null;
        }

        public bool SubmitSolution(string filePath, string title, string description, string destinationPath)
        {
            string result = "";
            CentralContext.UploadDocument(result);

            return true;

        }

        /// <summary>
        /// Get SAP Server For Publishing SAP scripts on the servers
        /// </summary>
        /// <returns>List of strings containing SAP servers with the surrounding format systemid+client</returns>
        public List<string> GetSAPServers()
        {
            // Each entry has the form "type:system-client", and ValidateSAPServers depends on that
            // format.
            var SapServers = CentralContext.GetSapServers();
            List<string> SAPServersList = new List<string>();
            foreach (var server in SapServers)
            {
                string scriptType;
                // A ServerTypeId of 1 is labelled Production and any other value Non Production.
                if (server.ServerTypeId == 1)
                {
                    scriptType = "Production";
                }
                else
                {
                    scriptType = "Non Production";
                }

                // Example: type 1, SystemId "ABC " and Client " 100" give "Production:ABC-100";
                // type 2 gives "Non Production:ABC-100".
                SAPServersList.Add(scriptType + ":" + server.SystemId.Trim() + "-" + server.Client.Trim());
            }
            return SAPServersList;
        }

        /// <summary>
        /// Get system post user list for SAP Server
        /// </summary>
        /// <param name="sapServer"></param>
        /// <param name="sapClient"></param>
        /// <returns></returns>
        public List<string> GetSAPUserList(string sapServer, string sapClient)
        {
            List<string> userList = new List<string>();
            // A new configuration object is resolved for each call, and only its system id and
            // client are filled in before it is sent.
            Central.Client.Common.ISapServerConfiguration sessobj = container.Resolve<Central.Client.Common.ISapServerConfiguration>("SapServerConfiguration");
            sessobj.SystemId = sapServer;
            sessobj.Client = sapClient; 
            // Central returns the system post users configured for that system and client, and
            // their names are copied in the order received.
            var systemPostUser = CentralContext.GetSystemPostUsers(sessobj);
            foreach (var user in systemPostUser)
            {
                userList.Add(user.Name);
            }
            return userList;
        }

        /// <summary>
        /// Sets the WSDL urls of the published scripts, or returns the web service names that are not published
        /// </summary>
        public List<string> GetAlreadyPublishedTalberenScripts(List<TransactionScript> pobjTalberenTransactionScripts, List<QueryScript> pobjTalberenQueryScripts)
        {
            // Works in two passes, transaction scripts and then query scripts, and collects the
            // web service names of both types in one list.
            List<string> lstUnpublishedScripts = new List<string>();
            List<ServiceSearchInfo> lstWebServices = new List<ServiceSearchInfo>();
            MetaService objMetaService = CentralContext.GetMetaServiceObject(ProductEnum.Talberen_Transaction);

            // Throws only when there are transaction scripts to look up; with none, a missing meta
            // service does no harm because no search is made.
            if(objMetaService == null && pobjTalberenTransactionScripts.Count > 0)
            {
                throw new Exception("Talberen SERVER not configured properly in TRANSACTION Services Configurations on Talberen CENTRAL.");
            }

            foreach (TransactionScript transScript in pobjTalberenTransactionScripts)
            {
                ServiceSearchInfo objTransWebService = new ServiceSearchInfo();
                objTransWebService.ProductId = ProductEnum.Talberen_Transaction;
                objTransWebService.ServiceName = transScript.WebServiceName;
                lstWebServices.Add(objTransWebService);
            }

            if (lstWebServices.Count > 0)
            {
                // Asks Central for the published services that match the requested names for the
                // transaction product.
                PublishedServiceData[] objWSList = objMetaService.GetSpecificServices(lstWebServices.ToArray());

                // A null reply skips this product entirely, so no names are reported and no WSDL
                // URLs are set.
                if (objWSList != null)
                {
                    // A count mismatch means some names were not found, so each script whose name
                    // matches no returned ServiceName (case-sensitive) is reported. No WsdlUrl is
                    // set in this branch. Example: three scripts and two records returned report
                    // the one name without a record.
                    if (objWSList.Length != pobjTalberenTransactionScripts.Count)
                    {
                        foreach (TransactionScript transScript in pobjTalberenTransactionScripts)
                        {
                            bool isPublished = false;
                            foreach (PublishedServiceData objPublishedTransaction in objWSList)
                            {
                                if (transScript.WebServiceName.Equals(objPublishedTransaction.ServiceName))
                                {
                                    isPublished = true;
                                    break;
                                }
                            }
                            if (!isPublished)
                            {
                                lstUnpublishedScripts.Add(transScript.WebServiceName);
                            }
                        }
                    }
                    else
                    {
                        // When the counts match, the ServiceUrl of each returned record is copied
                        // onto the script with the same WebServiceName.
                        foreach (PublishedServiceData objPublishedTransaction in objWSList)
                        {
                            if (objPublishedTransaction != null)
                            {
                                TransactionScript objPublishedScript = pobjTalberenTransactionScripts.Find((TransactionScript script) => script.WebServiceName == objPublishedTransaction.ServiceName);

                                objPublishedScript.WsdlUrl = objPublishedTransaction.ServiceUrl;
                            }
                        }
                    }
                }
            }

            // Starts a fresh list so the query search carries no transaction entries.
            lstWebServices = new List<ServiceSearchInfo>();
            // The query pass repeats the transaction logic against the meta service for the query
            // product.
            objMetaService = CentralContext.GetMetaServiceObject(ProductEnum.Talberen_Query);

            if(objMetaService == null && pobjTalberenQueryScripts.Count > 0)
            {
                throw new Exception("Talberen SERVER not configured properly in QUERY Services Configurations on Talberen CENTRAL");
            }

            foreach (QueryScript queryScript in pobjTalberenQueryScripts)
            {
                ServiceSearchInfo objQueryWebService = new ServiceSearchInfo();
                objQueryWebService.ProductId = ProductEnum.Talberen_Query;
                objQueryWebService.ServiceName = queryScript.WebServiceName;
                lstWebServices.Add(objQueryWebService);
            }

            if (lstWebServices.Count > 0)
            {
                PublishedServiceData[] objQueryWSList = objMetaService.GetSpecificServices(lstWebServices.ToArray());

                if (objQueryWSList != null)
                {
                    // A count mismatch reports the unmatched query names and leaves their WSDL
                    // URLs unset.
                    if (objQueryWSList.Length != pobjTalberenQueryScripts.Count)
                    {
                        foreach (QueryScript queryScript in pobjTalberenQueryScripts)
                        {
                            bool isPublished = false;
                            foreach (PublishedServiceData objPublishedQuery in objQueryWSList)
                            {
                                if (queryScript.WebServiceName.Equals(objPublishedQuery.ServiceName))
                                {
                                    isPublished = true;
                                    break;
                                }
                            }
                            if (!isPublished)
                            {
                                lstUnpublishedScripts.Add(queryScript.WebServiceName);
                            }
                        }
                    }
                    else
                    {
                        // Matching counts copy each returned ServiceUrl onto the query script with
                        // the same name.
                        foreach (PublishedServiceData objPublishedQuery in objQueryWSList)
                        {
                            if (objPublishedQuery != null)
                            {
                                QueryScript objPublishedScript = pobjTalberenQueryScripts.Find((QueryScript script) => script.WebServiceName == objPublishedQuery.ServiceName);

                                objPublishedScript.WsdlUrl = objPublishedQuery.ServiceUrl;
                            }
                        }
                    }
                }
            }

            // An empty list means either that every script was found or that a lookup returned
            // null.
            return lstUnpublishedScripts;
        }
        /// <summary>
        ///  Publish SAP scripts to servers which are selected from drop down
        /// </summary>
        /// <param name="pobjTalberenTransactionScripts"></param>
        /// <param name="pobjTalberenQueryScripts"></param>
        /// <param name="pstrSolutionPath"></param>
        /// <returns></returns>
        public List<string> PublishTalberenScripts(List<TransactionScript> pobjTalberenTransactionScripts, List<QueryScript> pobjTalberenQueryScripts, string pstrSolutionPath)
        {
            // Collects every validation and publish message, so an empty result means all checks
            // passed and every script was sent without error.
            List<string> result = new List<string>();

            #region "Validate Webservice Name"
            // Flags transaction scripts that do not allow overwrite but whose names already exist
            // on Central.
            var lstInvalidTransactionWebserviceNames = ValidateTransactionWebserviceNames(pobjTalberenTransactionScripts);

            if (lstInvalidTransactionWebserviceNames != null && lstInvalidTransactionWebserviceNames.Count > 0)
            {
                for (int i = 0; i < lstInvalidTransactionWebserviceNames.Count; i++)
                {
                    result.Add("Another Talberen Transaction webservice exists with webservice name: " + lstInvalidTransactionWebserviceNames[i]);
                }
            }

            // The same check for query scripts.
            var lstInvalidQueryWebserviceNames = ValidateQueryWebserviceNames(pobjTalberenQueryScripts);

            if (lstInvalidQueryWebserviceNames != null && lstInvalidQueryWebserviceNames.Count > 0)
            {
                for (int i = 0; i < lstInvalidQueryWebserviceNames.Count; i++)
                {
                    result.Add("Another Talberen Query webservice exists with webservice name: " + lstInvalidQueryWebserviceNames[i]);
                }
            }
            #endregion

            #region "Check SAP Servers, SPU on the Servers"
            // Builds a distinct list of "system-client" keys from both script lists. Example:
            // SapServer " ABC" and SapClient "100 " give "ABC-100". Scripts that use a system post
            // user or delegate are also gathered for the check below.
            List<string> lstSAPServerNames = new List<string>();
            List<ITalberenScript> lstscriptsWithSPU = new List<ITalberenScript>();
            foreach (TransactionScript script in pobjTalberenTransactionScripts)
            {
                string serverName = script.SapServer.Trim() + "-";
                serverName += script.SapClient.Trim();

                if (!lstSAPServerNames.Contains(serverName))
                {
                    lstSAPServerNames.Add(serverName);
                }
                if (script.SystemPostOrDelegate)
                {
                    lstscriptsWithSPU.Add(script);
                }
            }
            foreach (QueryScript script in pobjTalberenQueryScripts)
            {
                string serverName = script.SapServer.Trim() + "-";
                serverName += script.SapClient.Trim();

                if (!lstSAPServerNames.Contains(serverName))
                {
                    lstSAPServerNames.Add(serverName);
                }
                if (script.SystemPostOrDelegate)
                {
                    lstscriptsWithSPU.Add(script);
                }
            }

            // Reports each key that does not appear among the servers Central lists.
            var lstUnAvailableServers = ValidateSAPServers(lstSAPServerNames);

            if (lstUnAvailableServers != null && lstUnAvailableServers.Count > 0)
            {
                foreach (var serverName in lstUnAvailableServers)
                {
                    result.Add("SAP Server not found on Talberen Central :" + serverName);
                }
            }

            // Maps each server key to its system post user list. A server whose lookup failed has
            // no entry.
            var htSPU = GetSystemPostUsersInfo(lstSAPServerNames);

            foreach (ITalberenScript script in lstscriptsWithSPU)
            {
                string serverName = script.SapServer.Trim() + "-";
                serverName += script.SapClient.Trim();
                // The Hashtable indexer returns null for a missing key, which the next check
                // treats as no users.
                List<string> lstspu = (List<string>)htSPU[serverName];
                // A script passes when its server has a user list whose first entry is non-empty;
                // the script's own user name is not looked up in that list.
                if (lstspu == null || lstspu.Count <= 0 || lstspu[0] == null || lstspu[0].Length <= 0)
                {
                    string invalidSPU = "System post user: " + script.SystemPostUserName;
                    invalidSPU += " not found for SAP Server: ";
                    invalidSPU += script.SapServer;
                    result.Add(invalidSPU);
                }
            }
            #endregion

            // publish the scripts
            if (result.Count == 0)
            {
                // get the service refernece objects
                TransactionService publishObj = CentralContext.GetTransactionServiceObject();

                // loop all the transactions and publish them
                foreach (TransactionScript script in pobjTalberenTransactionScripts)
                {
                    // set up the parameter object
                    BrineRio.ClientTools.WcfProxies.TransactionServiceReference.TransactionPublishParameters pubParams = new BrineRio.ClientTools.WcfProxies.TransactionServiceReference.TransactionPublishParameters();
                    // The Central URL comes from InitAuth, so InitAuth must have run before
                    // publishing.
                    pubParams.CentralUrl = _siteUrl;
                    pubParams.SapSystem = script.SapServer;
                    pubParams.SapClient = script.SapClient;
                    // SapUser is set only for system post or delegate scripts; otherwise it keeps
                    // its default.
                    if (script.SystemPostOrDelegate)
                    {
                        pubParams.SapUser = script.SystemPostUserName;
                    }
                    pubParams.ServiceName = script.WebServiceName;
                    pubParams.ServiceDescription = script.WebServiceDescription;
                    // Reads the script from the transaction folder under the solution path. The
                    // read sits outside the try, so a missing file ends the whole call with an
                    // exception instead of adding a message.
                    pubParams.TxRFile = System.IO.File.ReadAllBytes(System.IO.Path.Combine(System.IO.Path.Combine(pstrSolutionPath,"transaction"), script.ScriptName));
                    pubParams.TxrScriptName = script.ScriptName;
                    pubParams.OverwriteEnabled = script.IsOverwriteAllowed;
                    // Publishing never requests async methods.
                    pubParams.GenerateAsyncMethods = false;

                    // Transaction publishing takes this service name as a second argument; query
                    // publishing below has no such argument.
                    var serviceName = "TalberenTransaction";
                    try
                    {
                        // publish to the central!!!!!
                        script.WsdlUrl = publishObj.Publish(pubParams, serviceName);
                    }
                    catch (Exception publishEx)
                    {
                        // A failure is recorded for this script and the loop moves on, so the
                        // remaining scripts are still published and this script's WsdlUrl stays as
                        // it was.
                        string publishErrMessage = "Error occured while publishing Talberen Transaction Script " + script.ScriptName;
                        publishErrMessage += " : ";
                        publishErrMessage += publishEx.Message;
                        result.Add(publishErrMessage);
                    }
                }
                // The query service object is fetched even when there are no query scripts.
                QueryService publishQueryObj = CentralContext.GetQueryServiceObject();
                // One helper instance is reused for every query script.
                SelleTec.BrineRioHelper wsHelper = new SelleTec.BrineRioHelper();
                // loop all the queries and publish them
                foreach (QueryScript script in pobjTalberenQueryScripts)
                {

                    // set up the parameter object
                    BrineRio.ClientTools.WcfProxies.QueryServiceReference.QueryPublishParameters pubParams = new BrineRio.ClientTools.WcfProxies.QueryServiceReference.QueryPublishParameters();
                    pubParams.CentralSiteUrl = _siteUrl;
                    pubParams.SapSystem = script.SapServer;
                    pubParams.SapClient = script.SapClient;
                    if (script.SystemPostOrDelegate)
                    {
                        pubParams.SapUser = script.SystemPostUserName;
                    }
                    pubParams.ServiceName = script.WebServiceName;
                    pubParams.ServiceDescription = script.WebServiceDescription;
                    // Query files are read from the query folder under the solution path, also
                    // outside the try.
                    byte[] queryFile = System.IO.File.ReadAllBytes(System.IO.Path.Combine(System.IO.Path.Combine(pstrSolutionPath,"query"), script.ScriptName));
                    // The raw query bytes pass through the helper's ReturnModifiedQuery before
                    // they are sent, so what Central receives is the helper's output.
                    pubParams.QueryStream = wsHelper.ReturnModifiedQuery(queryFile);
                    pubParams.EnableCache = script.EnableCache;
                    pubParams.CacheTimeout = script.Timeout;
                    pubParams.OverwriteEnabled = script.IsOverwriteAllowed;
                    pubParams.GenerateAsyncMethods = false;
                    // The usage level is sent as its ToString text.
                    pubParams.SystemUsageLevel = script.SystemUsageLevel.ToString();

                    try
                    {
                        // publish to the central!!!!!
                        script.WsdlUrl = publishQueryObj.Publish(pubParams);
                    }
                    catch (Exception publishEx)
                    {
                        // As with transactions, a failed query publish adds a message and the loop
                        // goes on.
                        string publishErrMessage = "Error occured while publishing Talberen Query Script " + script.ScriptName;
                        publishErrMessage += " : ";
                        publishErrMessage += publishEx.Message;
                        result.Add(publishErrMessage);
                    }
                } // loop query scripts
            }

            // On success, each published script also carries the WSDL URL that Central returned.
            return result;
        }

        #region "Private"

        /// <summary>
        /// Only scripts that do not allow overwrite are checked. Every non-null record Central
        /// returns means a service with that name already exists, and its ServiceName is returned.
        /// </summary>
        public List<string> ValidateTransactionWebserviceNames(List<TransactionScript> pobjTalberenTransactionScripts)
        {
            var ResObj = new List<string>();

            List<ServiceSearchInfo> objWebServicesToCheck = new List<ServiceSearchInfo>();
            MetaService objMetaService = CentralContext.GetMetaServiceObject(ProductEnum.Talberen_Transaction);

            // Throws only when there are scripts and no meta service is configured for
            // transactions.
            if (objMetaService == null && pobjTalberenTransactionScripts.Count > 0)
            {
                throw new Exception("Talberen Server not configured properly in Transaction Services Configurations on Talberen Central");
            }

            foreach (TransactionScript script in pobjTalberenTransactionScripts)
            {
                if (!script.IsOverwriteAllowed)
                {
                    ServiceSearchInfo objWebService = new ServiceSearchInfo();
                    objWebService.ProductId = ProductEnum.Talberen_Transaction;
                    objWebService.ServiceName = script.WebServiceName;
                    objWebServicesToCheck.Add(objWebService);
                }
            }

            if (objWebServicesToCheck.Count > 0)
            {
                // Called only when at least one script needs checking, so an empty list makes no
                // server call.
                PublishedServiceData[] objWebServices = objMetaService.GetSpecificServices(objWebServicesToCheck.ToArray());
                if (objWebServices != null)
                {
                    foreach (var objWebService in objWebServices)
                    {
                        // Null entries in the reply are skipped.
                        if (objWebService != null)
                        {
                            ResObj.Add(objWebService.ServiceName);
                        }
                    }
                }
            }
            
            return ResObj;
        }

        /// <summary>
        /// Mirrors the transaction check, using the query product and its meta service.
        /// </summary>
        public List<string> ValidateQueryWebserviceNames(List<QueryScript> pobjTalberenQueryScripts)
        {
            var ResObj = new List<string>();

            List<ServiceSearchInfo> objWebServicesToCheck = new List<ServiceSearchInfo>();
            MetaService objMetaService = CentralContext.GetMetaServiceObject(ProductEnum.Talberen_Query);

            // Throws only when query scripts exist and the query meta service is missing.
            if (objMetaService == null && pobjTalberenQueryScripts.Count > 0)
            {
                throw new Exception("Talberen Server not configured properly in Query Services Configurations on Talberen Central");
            }

            foreach (QueryScript script in pobjTalberenQueryScripts)
            {
                if (!script.IsOverwriteAllowed)
                {
                    ServiceSearchInfo objWebService = new ServiceSearchInfo();
                    objWebService.ProductId = ProductEnum.Talberen_Query;
                    objWebService.ServiceName = script.WebServiceName;
                    objWebServicesToCheck.Add(objWebService);
                }
            }

            if (objWebServicesToCheck.Count > 0)
            {
                // Each non-null record returned is a name already in use.
                PublishedServiceData[] objWebServices = objMetaService.GetSpecificServices(objWebServicesToCheck.ToArray());
                if (objWebServices != null)
                {
                    foreach (var objWebService in objWebServices)
                    {
                        if (objWebService != null)
                        {
                            ResObj.Add(objWebService.ServiceName);
                        }
                    }
                }
            }

            return ResObj;
        }

        /// <summary>
        /// Returns the requested "system-client" keys that Central does not list. It calls
        /// GetSAPServers each time, which means one round trip to Central.
        /// </summary>
        public List<string> ValidateSAPServers(List<string> plstSapServers)
        {
            List<string> lstAvailableServers = GetSAPServers();
            List<string> lstUnavailableServers = new List<string>();
            foreach (string serverName in plstSapServers)
            {
                // Null or empty keys are skipped, so they are never reported.
                if (!String.IsNullOrEmpty(serverName))
                {
                    bool serverFound = false;
                    foreach (string availableServerName in lstAvailableServers)
                    {
                        // The text before the first ':' is dropped and the rest is compared
                        // case-insensitively. Example: "Production:ABC-100" becomes "ABC-100" and
                        // matches the key "abc-100".
                        if (availableServerName.Substring((availableServerName.IndexOf(':') + 1)).Equals(serverName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            serverFound = true;
                            break;
                        }
                    }

                    if (!serverFound)
                    {
                        lstUnavailableServers.Add(serverName);
                    }
                }
            }


            return lstUnavailableServers;
        }

        /// <summary>
        /// Returns a Hashtable from each "system-client" key to its list of system post user names.
        /// An empty input gives an empty table.
        /// </summary>
        public Hashtable GetSystemPostUsersInfo(List<string> plstSAPServerNames)
        {
            Hashtable htSPU = new Hashtable();
            if (plstSAPServerNames.Count > 0)
            {
                string strSapServerName = "";
                string strSapClient = "";
                foreach (string sapServerInfo in plstSAPServerNames)
                {
                    if (!String.IsNullOrEmpty(sapServerInfo))
                    {
                        // Splits at the first '-'. Example: "ABC-100" gives system "ABC" and
                        // client "100". The keys built by PublishTalberenScripts always contain
                        // the '-'.
                        strSapServerName = sapServerInfo.Substring(0, sapServerInfo.IndexOf("-"));
                        strSapClient = sapServerInfo.Substring((sapServerInfo.IndexOf("-") + 1));
                        // Any lookup failure is swallowed, so that server gets no entry and
                        // PublishTalberenScripts reports its scripts as having no system post
                        // user.
                        try
                        {
                            List<string> lstUsers = GetSAPUserList(strSapServerName, strSapClient);
                            if (lstUsers != null)
                            {
                                // Add throws on a duplicate key, which the catch would swallow;
                                // the distinct list built by the caller keeps this from happening.
                                htSPU.Add(sapServerInfo, lstUsers);
                            }
                        }
                        catch (Exception)
                        { }
                    }
                }
            }
            return htSPU;
        }
        #endregion "Private"

        #region map keep
        /// <summary>
        /// Names of container components. InitAuth resolves by WindowsAuthentication, and the
        /// literals "CentralContext" and "SapServerConfiguration" used elsewhere have the same
        /// values as these constants.
        /// </summary>
        public struct Key
        {
            public const string CentralContext = "CentralContext";
            public const string FormsAuthentication = "FormsAuthentication";
            public const string ClaimsAuthentication = "ClaimsAuthentication";
            public const string WindowsAuthentication = "WindowsAuthentication";
            public const string Default = "Default";
            public const string Item = "Item";
            public const string File = "File";
            public const string DocumentLibrary = "DocumentLibrary";
            public const string ScriptPublish = "ScriptPublish";
            public const string SapServerConfiguration = "SapServerConfiguration";
        }
        #endregion

    }
}
