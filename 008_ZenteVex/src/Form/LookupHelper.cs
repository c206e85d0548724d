/*
 * Serves lookup and search requests from form fields, reading each field's lookup settings from
 * the FormZombie that FormUtility returns for a view name and form reference. ProcessLookup turns
 * a field's stored command text, where clause, search settings and set-field mappings into one SQL
 * statement, runs it over ODBC or ADODB, and returns index-aligned display rows and set-field rows
 * as a LookupInfo. ProcessF4HelpClick reads the field's F4 help entry and finds the bound value in
 * the posted form XML. It then resolves the named web service from the first released process
 * definition for a library and asks it for one chunk of results. The remaining methods call a
 * remote DataService endpoint for result data or dependency info, fetch a web service definition
 * by name, and fill credential values from the form XML; the static loggers are the only state
 * they share.
 */
using System;
using System.Collections;
using System.Reflection;
using ZenteVex.Core;
using ADODB;
using System.IO;
using System.Xml;
using ZenteVex.SVCore;
using System.Data;
using System.Data.Odbc;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using Microsoft.SharePoint.WebControls;
using System.Web;
using Microsoft.SharePoint;
using System.Net;
using ZenteVex.SVRemotable;

namespace ZenteVex.Form
{
    /// <summary>
    /// Every member is static, and the only shared fields are the loggers. ProcessF4HelpClick and
    /// the four web service methods build a configuration context from HttpContext.Current, so they
    /// can only run inside an HTTP request.
    /// </summary>
    public class LookupHelper
    {
        /// <summary>
        /// The three loggers are named after the declaring type's full name, and the second and
        /// third add the prefixes Trace. and Timer. to it. trace_logger brackets the public methods
        /// with Entering and Exiting calls, but a method that throws never reaches its Exiting
        /// call.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// ProcessLookup calls this once. At that point the command text passed in is still only
        /// the stored CommandText with any trailing order by clause cut off, so no where clause or
        /// ordering is part of it yet.
        /// </summary>
        private static string ProcessConnectionString(string theConnectionString, string theCommand)
        {
            return FormUtility.ProcessConnectionString(theConnectionString, theCommand);
        } // ProcessConnectionString

        /// <summary>
        /// Rewrites the array in place, element by element, through FormUtility.StripBrackets, and
        /// returns nothing, so callers keep using the same array. In ProcessLookup that array also
        /// becomes aDisplayColumns, so both see the stripped names.
        /// </summary>
        private static void StripBrackets(String[] theColumns)
        {
            for (int i = 0; i < theColumns.Length; i++)
                theColumns[i] = FormUtility.StripBrackets(theColumns[i]);
        } // StripBrackets

        // Takes XML in the form of this type for Odbc's:
        //
        // <View Columns="columns" SearchColumn="search column" SearchOperator="search operator" Where="where statement" Display="display columns" Connection="connection string" Command="command text" Sets="set fields">
        //     <Set Field="field" Column="column" FixedValue="value" />
        //     <Set Field="field" Column="column" FixedValue="value" />
        // </View>
        //
        // columns - The column names that need to be returned separated by commas.  Field indexes from the XML's are used
        //     when sending back values.
        // searchcolumn - The column that is to be used when the search portion of the 'where' clause is created
        // searchoperator - The search operator (eg: like) that is to be used when the search portion of the 'where' clause is created
        // wherestatement - the custom where statement that gets used for one off tricks
        // display - The columns whose values should be shown in the drop down.  The is a comma seperated statement of column names.
        //     If no column names are specified, then the columns in the 'Columns' attribute will be used for the display
        // connection string - the connection string used to connect to the database
        // command text - the text to be placed before the 'where' statement for determining which rows are returned
        // sets - the comma delimited list of related fields to have their values set.  the set field will have doublequotes around it.
        // set - The 'Field' is the field name that should be set.  The 'Column' is the column name whose value to shortly send back
        //     and used to set the field specified.  The column specified is different from the columns capability of the View attribute
        //     as the column does not need to be displayed just so it can be sent back as a set field.  FixedValue is used for those
        //     cases where the field just needs to be set to a value.
        public static LookupInfo ProcessLookup(string theViewName, string theFormReference, string theField, string theSearchKey, SPListItem theListItem, string theFormElementId, string theXml)
        {
            // With false here, ProcessLookup uses ODBC only when the processed connection string
            // names a mysql or oracle driver, and ADODB otherwise.
            return ProcessLookup(theViewName, theFormReference, theField, theSearchKey, theListItem, theFormElementId, theXml, false);
        } // ProcessLookup

        /// <summary>
        /// This method is called only when F4 Help link is clicked. It returns field information and webservice name related to the F4 help lookup.
        /// It also returns the total number of records allowed at once.
        /// </summary>
        /// <param name="theViewName"></param>
        /// <param name="theFormReference"></param>
        /// <param name="theField"></param>
        /// <param name="theFormElementId"></param>
        /// <param name="theXml"></param>
        /// <returns>
        /// returns collection with resulting data that is to be used on the client side.
        /// </returns>
        public static Hashtable ProcessF4HelpClick(string theViewName, string theFormReference, string theField, string theFormElementId, string theXml, string pstrLibrary)
        {
            // The Exiting trace call at the end is reached only on success, because every failure
            // path below throws before it.
            trace_logger.Entering();
            Hashtable result = new Hashtable();
            
            FormZombie aZombie = FormUtility.GetFormZombie(theViewName, theFormReference);
            TalberenWebServiceData theWebservice = null;

            // TalberenF4Help maps field names to per-field Hashtables holding PageSize,
            // FieldBinding, WebserviceName and SAPField. The outer table is replaced by this
            // field's own entry, so a field with no entry leaves aLookup null and the PageSize
            // read below throws.
            Hashtable aLookup = aZombie.TalberenF4Help;
            aLookup = (Hashtable)aLookup[theField];
            if (logger.IsDebugEnabled)
            {
                logger.Info(String.Format("Got the field binding : {0}", aLookup["FieldBinding"]));
            }
            // PageSize and Binding go into the result as strings before anything is checked.
            // TotalRecords is added later as an int, so the client receives values of mixed types.
            result.Add("PageSize", aLookup["PageSize"].ToString());
            result.Add("Binding", aLookup["FieldBinding"].ToString());

            XmlDocument xmlDoc = new XmlDocument();
            // With a null XmlResolver, the loader resolves no external DTDs or entities that the
            // posted form XML references.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(theXml);

            XmlNamespaceManager aNamespaceMan = FormUtility.LoadXmlNamespace(xmlDoc);
            // Finds the clicked element by name and by its SVFormElementId attribute. For example,
            // field Item with id 7 gives the XPath //Item[@SVFormElementId='7']. Its parent is
            // needed next to pick the matching bound field, so if the element is not found,
            // reading ParentNode throws.
            XmlNode aField = xmlDoc.SelectSingleNode(String.Format("//{0}[@SVFormElementId='{1}']", theField, theFormElementId), aNamespaceMan);
            XmlNode parentNode = aField.ParentNode;
            XmlNode fieldFormXml = null;
            // A blank FieldBinding is rejected here, after the form XML has already been parsed.
            // The binding is the element name searched for in the my namespace.
            if (String.IsNullOrEmpty(result["Binding"].ToString().Trim()))
            {
                logger.Info("Set Field Argument missing.");
                throw new Exception("Set Field Argument missing.");
            }

            // In a repeating section, several nodes share the binding name. The one whose parent
            // is the same node object as the clicked field's parent is preferred, so the search
            // term comes from the same row; the object casts force a reference comparison. If no
            // node shares that parent, the first match in document order is used.
            XmlNodeList fieldCollection = xmlDoc.SelectNodes("//my:" + result["Binding"].ToString(), aNamespaceMan);
            foreach (XmlNode boundfield in fieldCollection)
            {
                XmlNode boundfieldParentNode = boundfield.ParentNode;
                if ((object)parentNode == (object)boundfieldParentNode)
                {
                    fieldFormXml = boundfield;
                    break;
                }
            }
            //If again not found bound field in same parent node then call it without parent node.
            if (fieldFormXml == null)
                fieldFormXml = xmlDoc.SelectSingleNode("//my:" + result["Binding"].ToString(), aNamespaceMan);

            // If no bound node is found, the else branch at the end throws with the binding name
            // in the message.
            if (fieldFormXml != null)
            {
                // The configuration context is built from the SharePoint web of the current HTTP
                // request, and it also supplies the workflow context used for the process
                // definition query.
                SVConfigurationContext aContext = new SVConfigurationContext(SPControl.GetContextWeb(HttpContext.Current));
                using (ContextWrapper cw = SVUtility.GetContextWrapper(aContext))
                {
                    // The record limit starts at 500 and is replaced by the
                    // SAPFieldLookupRecordsLimit setting when that exists and parses as an int
                    // after trimming. For example, ' 200 ' gives 200, while 'many' falls back to
                    // 500. The limit is returned to the client as TotalRecords and also sent as
                    // the chunk size.
                    int totalRecords = 500;
                    IGlobalConfiguration _globConfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(aContext);
                    String totalRecordsFromRegKey = _globConfig.GetValue("SAPFieldLookupRecordsLimit");
                    if (totalRecordsFromRegKey != null)
                    {
                        try
                        {
                            totalRecords = Convert.ToInt32(totalRecordsFromRegKey.Trim());
                        }
                        catch (Exception)
                        {
                            totalRecords = 500;
                        }
                        if (logger.IsDebugEnabled)
                        {
                            logger.Info(String.Format("TalberenF4HelpCount={0}", totalRecords));
                        }
                    }
                    result.Add("TotalRecords", totalRecords);
                    // get webservice details for the specified WebServiceName
                    WFContext aWFC = cw.GetContext();
                    Hashtable htArguments = new Hashtable();
                    // Process definitions are queried by Released status and the given library,
                    // and only the first one returned is used. If the query returns nothing, no
                    // exception is raised and the method returns only PageSize, Binding and
                    // TotalRecords, with no SearchResult entry.
                    htArguments["@Status"] = ((int)WFDefinitionState.Released).ToString();
                    htArguments["@DocOrForm"] = pstrLibrary;
                    Object[] resultSet = WFProcessDef.Query(aWFC, htArguments, aContext.svDT);
                    if (resultSet != null && resultSet.Length > 0)
                    {
                        logger.Info("BRANCH: Retrieved process definition(s).");
                        WFProcessDef aProcess = (WFProcessDef)resultSet[0];
                        // The web service definitions attached to that process supply the WSDL
                        // address, the credentials and the input mappings used below.
                        TalberenWebServiceDataCollection objTalberenWebServiceDataCollection = aProcess.getTalberenWebServices(aWFC);

                        if (objTalberenWebServiceDataCollection != null)
                        {
                            // The service is chosen by the WebserviceName stored in the field's F4
                            // entry. A missing collection and a missing name both throw the same
                            // No webservice found message in the else branches further down.
                            theWebservice = objTalberenWebServiceDataCollection.GetDataByName(aLookup["WebserviceName"].ToString());
                            if (theWebservice != null)
                            {
                                SPSecurity.CodeToRunElevated codeToElevate = null;
                                {
                                    F4HelpSearchParams objSearchParameters = new F4HelpSearchParams();
                                    // ServiceUrl carries the full WSDL address as configured,
                                    // while the endpoint that is actually called is rebuilt from
                                    // it below.
                                    objSearchParameters.ServiceUrl = theWebservice.Wsdl;

                                    // Only the text after the last dot is sent, so 'A.B.C' becomes
                                    // 'C'. A name without dots passes through unchanged.
                                    string SAPFieldName = aLookup["SAPField"].ToString();
                                    if (SAPFieldName.Contains("."))
                                    {
                                        SAPFieldName = SAPFieldName.Substring(SAPFieldName.LastIndexOf(".") + 1);
                                    }
                                    objSearchParameters.SAPFieldName = SAPFieldName;

                                    // The search term is the current text of the bound node, not
                                    // of the clicked field. An empty node searches with an empty
                                    // string.
                                    String searchTerm = fieldFormXml.InnerText;
                                    if (searchTerm == null)
                                    {
                                        searchTerm = "";
                                    }

                                // NOTE: Get Dynamic URL to call SAP Web Service


                                    String strURLSap = theWebservice.Wsdl.ToLower();
                                    // The endpoint is everything before the first '/brinerio' in
                                    // the lowercased WSDL, with a fixed path appended. For
                                    // example, 'X/BrineRio/Y.svc?wsdl' becomes
                                    // 'x/BrineRio/FormsService.svc/basic', and the prefix stays
                                    // lowercased. If the WSDL lacks '/brinerio', IndexOf returns
                                    // -1 and Substring throws.
                                    strURLSap = strURLSap.Substring(0, strURLSap.IndexOf("/brinerio"));
                                    strURLSap += "/BrineRio/FormsService.svc/basic";
                                
                                    objSearchParameters.SearchTerm = searchTerm;
                                    // Only the first chunk is requested, sized by the record
                                    // limit, so each click gets at most that many results.
                                    objSearchParameters.ChunkNumber = 1;
                                    objSearchParameters.ChunkSize = totalRecords;
                                

                                    // The Specified flags are set so that the generated proxy
                                    // serializes ChunkNumber and ChunkSize. Left false, those
                                    // values would be omitted from the request.
                                    objSearchParameters.ChunkSizeSpecified = true;
                                    objSearchParameters.ChunkNumberSpecified = true;

                                    // The bypass setting defaults to 'true' when it is not
                                    // configured. The call therefore runs through
                                    // SVCoreUtility.RunWithElevatedPrivileges unless configuration
                                    // turns that off or the explicit credentials below do.
                                    Boolean blnBypassDoubleHopSecurity = SVUtility.IsAffirmative(_globConfig.GetValue("BypassDoubleHopSecurity", "true"));

                                    BasicHttpBinding_ITransactionService objCaller = new BasicHttpBinding_ITransactionService();
	                                objCaller.Url = strURLSap;
                                    NetworkCredential credentialCache = null;
	                                // Explicit credentials are used only when the service is not
	                                // Windows-authenticated, has a non-empty username and domain,
	                                // and has a non-null password; an empty password is accepted.
	                                // Choosing them also turns off the elevated call and stores
	                                // false under DoNotAddLoggedInUserInHeader in the request's
	                                // Items, where other code in the same request can read it.
	                                if (!theWebservice.IsWindowsAuthentication
                                             && theWebservice.Username != null && theWebservice.Username.Length > 0
                                             && theWebservice.Password != null
                                             && theWebservice.Domain != null && theWebservice.Domain.Length > 0)
	                                {
		                                credentialCache  = new NetworkCredential(theWebservice.Username, theWebservice.Password, theWebservice.Domain);
		                                objCaller.Credentials = credentialCache;

		                                blnBypassDoubleHopSecurity = false;
                                        HttpContext.Current.Items["DoNotAddLoggedInUserInHeader"] = false;
	                                }
	                                else // Use windows authentication with impersonation or no impersonation
	                                {
                                        
		                                // Otherwise the proxy sends DefaultNetworkCredentials, the
		                                // credentials of the current security context.
		                                objCaller.Credentials = CredentialCache.DefaultNetworkCredentials; 
	                                }

                                    TalberenMappingDataCollection wsFormField = theWebservice.InputMappingItems;
                                    // With UseSAPCredentials, the input mappings must name the
                                    // form fields holding SAPUser and SAPPassword. Their values
                                    // are read from the form and sent with the search parameters,
                                    // and a blank value in either one stops the search with an
                                    // exception.
                                    if (theWebservice.UseSAPCredentials)
                                    {
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Info("Working in SAP Creds compulsory mode.");
                                        }

                                        String inputField_sapUser    = wsFormField.GetDataForWebServiceField("SAPUser").FormField;
                                        String inputField_sapPassword = wsFormField.GetDataForWebServiceField("SAPPassword").FormField;

                                        //Now get the field value
                                        XmlNode theFormField = xmlDoc.SelectSingleNode("//my:" + inputField_sapUser, aNamespaceMan);
                                        // Unlike the bound field, credential fields are searched
                                        // across the whole document and the first match is taken.
                                        // A missing field becomes an empty string, which then
                                        // triggers the blank-value exception below.
                                        if (theFormField != null)
                                        {
                                            inputField_sapUser = theFormField.InnerText.Trim();
                                        }
                                        else
                                        {
                                            logger.Info("SAP Username field not found on Form.");
                                            inputField_sapUser = string.Empty;
                                        }
                                        //Now get the field value
                                        theFormField = xmlDoc.SelectSingleNode("//my:" + inputField_sapPassword, aNamespaceMan);
                                        if (theFormField != null)
                                        {
                                            inputField_sapPassword = theFormField.InnerText.Trim();
                                        }
                                        else
                                        {
                                            logger.Info("SAP Password field not found on Form.");
                                            inputField_sapPassword = string.Empty;
                                        }
                                        SAPCredentials creds = new SAPCredentials();
                                        if (inputField_sapUser == null || inputField_sapUser.Length == 0
                                            || inputField_sapPassword == null || inputField_sapPassword.Length == 0)
                                        {
                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Info("SAP Username and Password fields cannot be left blank.");
                                            }
                                            throw new Exception("SAP Username and Password fields cannot be left blank.");
                                        }
                                        else
                                        {
                                            creds.SAPUser = inputField_sapUser;
                                            creds.SAPPassword = inputField_sapPassword;
                                        }
                                        objSearchParameters.SAPCredentials = creds;
                                    }
                                    else
                                    {
                                        // Without UseSAPCredentials, Windows credentials are added
                                        // only when both the WindowsUserName and WindowsPassword
                                        // mappings exist and have DataType 'WindowsCreds'. In any
                                        // other case, the search is sent without credentials taken
                                        // from the form.
                                        TalberenMappingData windowsUserNameData = wsFormField.GetDataForWebServiceField("WindowsUserName");
                                        TalberenMappingData windowsPasswordData = wsFormField.GetDataForWebServiceField("WindowsPassword");

                                        if (windowsUserNameData != null
                                            && windowsUserNameData.DataType.Equals("WindowsCreds")
                                            && windowsPasswordData != null
                                            && windowsPasswordData.DataType.Equals("WindowsCreds"))
                                        {
                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Info("Working in SSO mode.");
                                            }
                                            String wndow_username = windowsUserNameData.FormField;
                                            //Now get the field value
                                            XmlNode theFormField = xmlDoc.SelectSingleNode("//my:" + wndow_username, aNamespaceMan);
                                            if (theFormField != null)
                                            {
                                                wndow_username = theFormField.InnerText.Trim();
                                            }
                                            else
                                            {
                                                logger.Info("Windows Username field not found on Form.");
                                                wndow_username = string.Empty;
                                            }
                                            // for windows password
                                            String wndow_password = windowsPasswordData.FormField;
                                            //Now get the field value
                                            theFormField = xmlDoc.SelectSingleNode("//my:" + wndow_password, aNamespaceMan);
                                            if (theFormField != null)
                                            {
                                                wndow_password = theFormField.InnerText.Trim();
                                            }
                                            else
                                            {
                                                logger.Info("Windows Password field not found on Form.");
                                                wndow_password = string.Empty;
                                            }
                                            // Same rule as the SAP branch: both values are trimmed
                                            // form text, and if either is empty the method throws
                                            // rather than send partial credentials.
                                            WindowsCredentials wccreds = new WindowsCredentials();
                                            if (wndow_username == null || wndow_username.Length == 0
                                                || wndow_password == null || wndow_password.Length == 0)
                                            {
                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Info("Windows Username and Password fields cannot be left blank.");
                                                }
                                                throw new Exception("Windows Username and Password fields cannot be left blank.");
                                            }
                                            else
                                            {
                                                wccreds.WindowsUserName = wndow_username;
                                                wccreds.WindowsPassword = wndow_password;
                                            }
                                            objSearchParameters.WindowsCredentials = wccreds;
                                        }
                                    }

                                // objResult is a captured local. The anonymous method below
                                // assigns it, and the code after RunWithElevatedPrivileges reads
                                // that assignment.
                                F4HelpResult[] objResult = null;
                                    // Both branches make the same GetF4Help call with the same
                                    // parameters. The only difference is whether the call runs
                                    // inside SVCoreUtility.RunWithElevatedPrivileges.
                                    if (blnBypassDoubleHopSecurity)
                                    {
                                        if (codeToElevate == null)
                                        {
                                            codeToElevate = delegate()
                                            {

                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Info(string.Format("Going to call webservice with Bypassdouble hop security " + 
                                                                              "with following parameters: ChunkNumber={0},ChunkSize={1}," + 
                                                                              "ServiceURL={2},SearchTerm={3},SAPField={4} With Dynamic " + 
                                                                              "webservice URL={5}", objSearchParameters.ChunkNumber, 
                                                                              objSearchParameters.ChunkSize, objSearchParameters.ServiceUrl, 
                                                                              objSearchParameters.SearchTerm, 
                                                                              objSearchParameters.SAPFieldName, objCaller.Url));
                                                }
                                                
                                                objResult = objCaller.GetF4Help(objSearchParameters);
                                            };
                                        }
                                        SVCoreUtility.RunWithElevatedPrivileges(codeToElevate);
                                    }
                                    else
                                    {
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Info(string.Format("Going to call webservice without Bypassdouble hop security " +
                                                                      "with following parameters: ChunkNumber={0},ChunkSize={1}," +
                                                                      "ServiceURL={2},SearchTerm={3},SAPField={4} With Dynamic " + 
                                                                      "webservice URL={5}", objSearchParameters.ChunkNumber, 
                                                                      objSearchParameters.ChunkSize, objSearchParameters.ServiceUrl, 
                                                                      objSearchParameters.SearchTerm, objSearchParameters.SAPFieldName, 
                                                                      objCaller.Url));
                                        }
                                        
                                        objResult = objCaller.GetF4Help(objSearchParameters);
                                    }


                                    // A null result throws No Result Found, but an empty array
                                    // comes back as an empty SearchResult list, so the client has
                                    // to handle zero items as well.
                                    if (objResult != null)
                                    {
                                        ArrayList tempList = new ArrayList();
                                        foreach (F4HelpResult item in objResult)
                                        {
                                            tempList.Add(item);
                                        }
                                        result.Add("SearchResult", tempList);
                                    }
                                    else
                                    {
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Info("No result found");
                                        }
                                        throw new Exception("No Result Found");
                                    }
                                }
                            }
                            else
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Info("No webservice found");
                                }
                                throw new Exception("No webservice found");
                            }
                        }
                        else
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Info("No webservice found");
                            }
                            throw new Exception("No webservice found");
                        }
                    }
                }
            }
            else
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Info(String.Format("Bound Form field not found on form {0}", result["Binding"].ToString()));
                }
                throw new Exception(string.Format("Bound Form field {0} not found on form ", result["Binding"].ToString()));
            }
            trace_logger.Exiting();
            return result;
        } // ProcessF4HelpClick

        /// <summary>
        /// Turns the field's stored lookup settings into one SQL statement and runs it. ODBC is
        /// used when isOdbc is true or the processed connection string names a mysql or oracle
        /// driver; otherwise ADODB is used. Each result row produces one display array, ordered
        /// like the display columns, and one set-field array, ordered like aFields, so the two
        /// lists in the returned LookupInfo stay index-aligned.
        /// </summary>
        public static LookupInfo ProcessLookup(string theViewName, string theFormReference, string theField, string theSearchKey, SPListItem theListItem, string theFormElementId, string theXml, bool isOdbc)
        {
            trace_logger.Entering();

            ArrayList aRows;
            ArrayList aDisplayRows;

            if (logger.IsDebugEnabled)
            {
                logger.Debug("View Name: {0}", theViewName);
                logger.Debug("Form Reference: {0}", theFormReference);
                logger.Debug("Field: {0}", theField);
                logger.Debug("Search Key: {0}", theSearchKey);
                logger.Debug("List Item: {0}", theListItem);
                logger.Debug("Form Element ID: {0}", theFormElementId);
                logger.Debug("XML: {0}", theXml);
                logger.Debug("Odbc: {0}", isOdbc);
            }

            aRows = new ArrayList();
            aDisplayRows = new ArrayList();

            logger.Info("About to get the Form Zombie.");
            FormZombie aZombie = FormUtility.GetFormZombie(theViewName, theFormReference);
            logger.Info("Got the Form Zombie.");

            // LookupControls maps field names to Hashtables of settings. The keys read here are
            // CommandText, DisplayColumns, ClearWhenEmpty, SetFields, SearchColumn,
            // SearchOperator, ConnectionString, RawWhere and the two AutoWildcard flags.
            Hashtable aLookup = (Hashtable)aZombie.LookupControls[theField];

            string sCommandText = (string)aLookup["CommandText"];
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Command Text: {0}", sCommandText);
            }
            // Any existing order by is split off so that the where clause can go before it and the
            // ordering can be re-appended at the very end. For 'select a, b from t Order By b',
            // this leaves sCommandText as 'select a, b from t ' and sOrderBy as 'Order By b'. The
            // match ignores case and uses the first occurrence.
            bool blnOrderBy = SVUtility.SafeToString(sCommandText).ToLower().IndexOf("order by") != -1;

            String sOrderBy = "";
            if (blnOrderBy)
            {
                logger.Info("BRANCH: Order by is included.");
                int iOrderBy = sCommandText.ToLower().IndexOf("order by");
                sOrderBy = sCommandText.Substring(iOrderBy);
                sCommandText = sCommandText.Substring(0, iOrderBy);
            }


            string sDisplayColumns = SVUtility.SafeToString((string)aLookup["DisplayColumns"]);
            // ClearWhenEmpty decides whether an empty result still yields one row of blank
            // set-field values; see the read loops below.
            bool blnClearWhenEmpty = SVUtility.SafeToBool((string)aLookup["ClearWhenEmpty"]);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Display Columns: {0}", sDisplayColumns);
            }

            String[] aDatabaseColumns = null;
            string[] aFields = null;
            string[] aDisplayColumns = null;
            string[] aColumns = null;

            // When DisplayColumns is set, aColumns and aDisplayColumns point at the same array of
            // stripped names. When it is blank, both stay null until a result row supplies column
            // names.
            if (sDisplayColumns.Length > 0)
            {
                aColumns = sDisplayColumns.Split(',');
                StripBrackets(aColumns);
                aDisplayColumns = aColumns;
            }

            string sSetFields = SVUtility.SafeToString((string)aLookup["SetFields"]);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Set Fields: {0}", sSetFields);
            }
            // SetFields is a comma-separated list of Field=Column pairs, each split at the first
            // '=' and trimmed. For example, 'City = CITY_NAME, Zip=ZIP' gives aFields {City, Zip}
            // and aDatabaseColumns {CITY_NAME, ZIP}. Entries without '=' are dropped, and both
            // arrays keep the same length and order. A blank SetFields gives two empty arrays, so
            // every row array built later is empty too.
            if (sSetFields != null && sSetFields.Length > 0)
            {
                String[] aArray = sSetFields.Split(',');
                ArrayList aryFields = new ArrayList();
                ArrayList aryDatabaseColumns = new ArrayList();
                for (int i = 0; i < aArray.Length; i++)
                {
                    int iEquals = aArray[i].IndexOf("=");
                    if (iEquals != -1)
                    {
                        aryFields.Add(aArray[i].Substring(0, iEquals).Trim());
                        aryDatabaseColumns.Add(aArray[i].Substring(iEquals + 1).Trim());
                    }
                }
                aFields = (string[])aryFields.ToArray(typeof(string));
                aDatabaseColumns = (string[])aryDatabaseColumns.ToArray(typeof(string));
            }
            else
            {
                aFields = new string[0];
                aDatabaseColumns = new string[0];
            }


            if (logger.IsDebugEnabled)
            {
                logger.Debug("Fields: {0}", LogUtility.GetString(aFields));
                logger.Debug("Database Columns: {0}", LogUtility.GetString(aDatabaseColumns));
            }

            // sw builds the statement in this order: command text, where clause, default ordering,
            // then the split-off order by.
            StringWriter sw = new StringWriter();
            sw.Write(sCommandText);

            // the search value is passed to the query as a parameter
            string sSearchValue = null;

            // start building where clause
            string sSearchColumn = SVUtility.SafeToString((string)aLookup["SearchColumn"]);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Search Column: {0}", sSearchColumn);
            }
            string sSearchOperator = SVUtility.SafeToString((string)aLookup["SearchOperator"]);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Search Operator: {0}", sSearchOperator);
            }
            string sConnectionString = (string)aLookup["ConnectionString"];
            // NOTE: If user selects a connection string, which refers to an argument(s) that is Currency/date/time/datetime type, 
            // the Udl file in state folders,in some cases, could not contain actual currency keyword as argument value,
            // instead it would contain [%argumentNameWithDatatype%] type string. This leads to improper SQL query for Shepard connection tool.
            // So the code below replaces such argument with their corresponding arguments values.
            if (sConnectionString.StartsWith("[%"))
            {
                sConnectionString = SVUtility.ProcessArgumentSubstitutions(sConnectionString, null, false);
            }
            // The processed string returned here is used both for the driver check below and for
            // the actual connection.
            sConnectionString = ProcessConnectionString(sConnectionString, sw.ToString());
            // blnMySql is true for both mysql and oracle drivers, matched without regard to case.
            // It forces the ODBC path even when isOdbc is false.
            bool blnMySql = sConnectionString.ToLower().Contains("driver={mysql") || sConnectionString.ToLower().Contains("driver={oracle");
            string sWhere = SVUtility.SafeToString((string)aLookup["RawWhere"]);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Raw Where: {0}", sWhere);
            }
            // A non-empty RawWhere replaces the search clause entirely, so the typed search key is
            // ignored. ' where ' is added unless the text already begins with 'where'. Argument
            // references in the text are filled from the list item and form XML for this form
            // element, and the result is appended as literal SQL.
            if (sWhere.Length > 0)
            {
                if (!sWhere.Trim().ToLower().StartsWith("where"))
                    sw.Write(" where ");
                ArgumentProcessor argumentProcessor = new ArgumentProcessor(theListItem, theXml);
                sWhere = argumentProcessor.ProcessArgumentSubstitutions(sWhere, theFormElementId);
                sw.Write(sWhere);
            }
            else if (theSearchKey != null && theSearchKey.Length > 0 && sSearchColumn.Length > 0 && sSearchOperator.Length > 0)
            {
                // The search clause is built only when the key, column and operator are all
                // non-empty. With column Name, operator 'like', key 'ab' and neither AutoWildcard
                // flag set to '0', the SQL gets ' where Name like ?' and the parameter value is
                // '%ab%'. A flag that is missing or holds anything other than exactly '0' adds its
                // wildcard. Other operators get the key unchanged.
                sSearchOperator = sSearchOperator.Trim();

                sw.Write(" where ");
                sw.Write(sSearchColumn);
                sw.Write(" ");
                sw.Write(sSearchOperator);
                sw.Write(" ");

                //You cant use LIKE on a                                    
                //INT column
                sSearchValue = theSearchKey;
                if (sSearchOperator.ToLower() == "like")
                {
                    if (((string)aLookup["AutoWildcardStart"]) != "0")
                        sSearchValue = "%" + sSearchValue;
                    if (((string)aLookup["AutoWildcardEnd"]) != "0")
                        sSearchValue = sSearchValue + "%";
                }
                // The key itself is never written into the SQL. The '?' placeholder is bound
                // later, either as an ODBC parameter or as an ADODB Command parameter.
                sw.Write("?");
            }

            // A default ordering on the first display column is added only when DisplayColumns was
            // given and the command had no order by. ADODB queries quote the column as [col],
            // connection strings containing 'oracle' leave it bare, and other ODBC connections use
            // double quotes.
            if (aColumns != null)
            {
                if (!isOdbc && !blnMySql)
                {
                    if (!blnOrderBy) // If the query does not already contain 'order by'
                    {
                        sw.Write(" order by [");
                        sw.Write(aColumns[0]);
                        sw.Write("]");
                    }
                }
                else
                {
                    // The quoting choice re-reads the stored connection string, after argument
                    // substitution, rather than the processed one, and looks for 'oracle' anywhere
                    // in it.
                    string lcs = (string)aLookup["ConnectionString"];
                    if (lcs.StartsWith("[%"))
                        lcs = SVUtility.ProcessArgumentSubstitutions(lcs, null, false);
                    lcs = lcs.ToLower();

                    if (lcs.IndexOf("oracle") != -1)
                    {
                        if (!blnOrderBy) // If the query does not already contain 'order by'
                        {
                            sw.Write(" order by ");
                            sw.Write(aColumns[0]);
                        }
                    }
                    else
                    {
                        if (!blnOrderBy) // If the query does not already contain 'order by'
                        {
                            sw.Write(" order by \"");
                            sw.Write(aColumns[0]);
                            sw.Write("\"");
                        }
                    }
                }
            }
            // The split-off order by goes last, after a space. When there is none, only the space
            // is added.
            sw.Write(" ");
            sw.Write(sOrderBy); 

            // A StringWriter keeps its text after Close, so the later ToString calls still return
            // the full statement.
            sw.Close();

            if (logger.IsDebugEnabled)
            {
                // Passwords in the connection string are masked before it is written to the debug
                // log.
                logger.Debug("About to connect with the connection string '{0}'.",
                    SVLogUtility.SearchAndHidePasswords(sConnectionString, ";Persist Security Info", "Password=", "Password=XXXXXX"));
            }

            if (isOdbc || blnMySql)
            {
                logger.Info("ODBC connection is being used.");

                OdbcConnection odbcConn = null;
                OdbcDataReader rs = null;
                try
                {
                    odbcConn = new OdbcConnection(sConnectionString);
                    odbcConn.Open();

                    OdbcCommand cmd = odbcConn.CreateCommand();

                    String sql = sw.ToString();
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Lookup Query: {0}", sql);
                    }
                    cmd.CommandText = sql;
                    // ODBC binds '?' placeholders by position, so the parameter name has no
                    // effect. The parameter is added only when the search clause was written.
                    if (sSearchValue != null)
                        cmd.Parameters.AddWithValue("@SearchKey", sSearchValue);
                    rs = cmd.ExecuteReader();

                    // blnFirst starts false only when ClearWhenEmpty is set, which forces one pass
                    // through the loop even if Read returns false. With ClearWhenEmpty and zero
                    // rows, the result is one row whose set-field values are all empty strings.
                    // With one or more rows, or with ClearWhenEmpty off, the loop runs once per
                    // row.
                    bool blnFirst = !blnClearWhenEmpty;
                    while (rs.Read() || !blnFirst)
                    {
                        blnFirst = true;

                        // if neither display nor field names set then base display off of first row
                        if (aColumns == null && rs.HasRows)
                        {
                            aColumns = new string[rs.FieldCount];
                            for (int i = 0; i < rs.FieldCount; i++)
                                aColumns[i] = rs.GetName(i);
                            StripBrackets(aColumns);
                            aDisplayColumns = aColumns;
                        }


                        Hashtable aValues = new Hashtable();
                        if (rs.HasRows)
                        {
                            for (int i = 0; i < rs.FieldCount; i++)
                            {
                                String sValue = "";
                                if (!rs.IsDBNull(i))
                                {
                                    sValue = rs.GetValue(i).ToString();
                                }
                                // Values are keyed by lowercased column name, so lookups by
                                // configured names ignore case. DBNull becomes an empty string,
                                // and if a column name repeats, the last value wins.
                                aValues[rs.GetName(i).ToLower()] = sValue;
                            }
                        }
                        else
                        {
                            // In the forced empty pass, the display columns are replaced by the
                            // set-field columns and each gets an empty value, so the single
                            // display row is blank. aDisplayColumns is not changed here.
                            aColumns = new string[aDatabaseColumns.Length];
                            for (int i = 0; i < aDatabaseColumns.Length; i++)
                            {
                                aColumns[i] = aDatabaseColumns[i];
                                aValues[aDatabaseColumns[i].ToLower()] = "";
                            }
                        }

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Value Hashtable: {0}", LogUtility.GetString(aValues));
                        }

                        // rows[i] holds the value for aFields[i]. A set-field column missing from
                        // the result leaves null in that slot.
                        String[] rows = new String[aDatabaseColumns.Length];
                        for (int i = 0; i < aDatabaseColumns.Length; i++)
                        {
                            rows[i] = (String)aValues[aDatabaseColumns[i].ToLower()];
                        }

                        String[] displayRows = new string[aColumns.Length];
                        for (int i = 0; i < aColumns.Length; i++)
                        {
                            displayRows[i] = SVUtility.SafeToString(aValues[aColumns[i].ToLower()]);
                        }

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Display Rows: {0}", LogUtility.GetString(displayRows));
                            logger.Debug("Row Array: {0}", LogUtility.GetString(rows));
                        }

                        // The two lists grow together, one entry each per pass.
                        aDisplayRows.Add(displayRows);
                        aRows.Add(rows);
                    }

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Query resulted in {0} rows.", aDisplayRows.Count);
                    }
                }
                finally
                {
                    // cleanup ODBC environments
                    if (rs != null)
                        if (!rs.IsClosed)
                            rs.Close();
                    // ConnectionState is a flag enum, so the Open bit is tested with a mask before
                    // closing.
                    if (odbcConn != null && (odbcConn.State & ConnectionState.Open) == ConnectionState.Open)
                        odbcConn.Close();
                }
            }
            else
            {
                // The connection is opened with user and password left empty, so any credentials
                // come from the connection string alone.
                ADODB.Connection theConn = new ADODB.Connection();
                theConn.Errors.Clear();
                theConn.Open(sConnectionString, "", "", -1);


                Recordset lookupRS = new ADODB.Recordset();
                bool recordSetOpen = false;
                try
                {
                    string sql = sw.ToString();
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Lookup Query: {0}", sql);
                    }
                    // With a search value, the query runs through an ADODB Command with one
                    // adVarWChar input parameter. Its size is the value's length but at least 1;
                    // for example, '%ab%' gives size 4.
                    if (sSearchValue != null)
                    {
                        ADODB.Command lookupCmd = new ADODB.Command();
                        lookupCmd.ActiveConnection = theConn;
                        lookupCmd.CommandText = sql;
                        lookupCmd.CommandType = CommandTypeEnum.adCmdText;
                        lookupCmd.Parameters.Append(lookupCmd.CreateParameter("SearchKey", DataTypeEnum.adVarWChar,
                            ParameterDirectionEnum.adParamInput, Math.Max(sSearchValue.Length, 1), sSearchValue));
                        // Both opens use a static cursor with batch optimistic locking. The last
                        // argument is -1 for the prepared command and 1, adCmdText, for plain SQL
                        // text.
                        lookupRS.Open(lookupCmd, Type.Missing, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockBatchOptimistic, -1);
                    }
                    else
                    {
                        lookupRS.Open(sql, theConn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockBatchOptimistic, 1);
                    }
                    // This is set only after Open succeeds, so finally closes the recordset only
                    // if it was opened.
                    recordSetOpen = true;


                    // Same ClearWhenEmpty rule as the ODBC loop, but using EOF instead of Read.
                    // With ClearWhenEmpty and an empty recordset, the body runs once with blank
                    // set-field values.
                    bool blnFirst = !blnClearWhenEmpty;
                    while (!lookupRS.EOF || !blnFirst)
                    {
                        blnFirst = true;

                        // if neither display nor field names set then base display off of first row
                        if (aColumns == null && !lookupRS.EOF)
                        {
                            aColumns = new string[lookupRS.Fields.Count];
                            for (int i = 0; i < lookupRS.Fields.Count; i++)
                                aColumns[i] = lookupRS.Fields[i].Name;
                            StripBrackets(aColumns);
                            aDisplayColumns = aColumns;
                        }


                        Hashtable aValues = new Hashtable();
                        if (lookupRS.EOF == false)
                        {
                            for (int i = 0; i < lookupRS.Fields.Count; i++)
                            {
                                // Field values are converted with ToString, so a DBNull field
                                // gives an empty string, as in the ODBC branch.
                                string sValue = ((object)lookupRS.Fields[i].Value).ToString();
                                aValues[lookupRS.Fields[i].Name.ToLower()] = sValue;
                            }
                        }
                        else
                        {
                            aColumns = new string[aDatabaseColumns.Length];
                            for (int i = 0; i < aDatabaseColumns.Length; i++)
                            {
                                aColumns[i] = aDatabaseColumns[i];
                                aValues[aDatabaseColumns[i].ToLower()] = "";
                            }
                        }

                        String[] rows = new String[aDatabaseColumns.Length];
                        for (int i = 0; i < aDatabaseColumns.Length; i++)
                        {
                            rows[i] = (String)aValues[aDatabaseColumns[i].ToLower()];

                            // NOTE: Check whether the value is null or not, if null write a warning to the log
                            if (logger.IsWarnEnabled)
                            {
                                // A set-field column that the query did not return leaves null in
                                // its slot, and that is logged as a warning.
                                if (rows[i] == null)
                                    logger.Warn("Database column named '{0}' came back as null.", aDatabaseColumns[i]);
                            }
                        } // for (int i = 0; i < aDatabaseColumns.Length; i++)

                        String[] displayRows = new string[aColumns.Length];
                        for (int i = 0; i < aColumns.Length; i++)
                        {
                            displayRows[i] = SVUtility.SafeToString(aValues[aColumns[i].ToLower()]);
                        }

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Display Rows: {0}", LogUtility.GetString(displayRows));
                            logger.Debug("Row Array: {0}", LogUtility.GetString(rows));
                        }

                        aDisplayRows.Add(displayRows);
                        aRows.Add(rows);

                        // MoveNext is skipped in the forced empty pass, where EOF is already true,
                        // so the loop ends after that single pass.
                        if (lookupRS.EOF == false)
                            lookupRS.MoveNext();
                    }
                }
                catch (Exception theException)
                {
                    // The exception is logged along with every entry in the connection's ADO
                    // Errors collection, then rethrown to the caller.
                    logger.Error("Exception thrown: {0}", theException.ToString());
                    for (int i = 0; i < theConn.Errors.Count; i++)
                    {
                        logger.Error("ADO Error {0}: {1}", i.ToString(), theConn.Errors[i]);
                    } // for

                    throw theException;
                }
                finally
                {
                    // cleanup ADO environments
                    if (lookupRS != null)
                        if (recordSetOpen == true)
                            lookupRS.Close();

                    // Once opened, the connection is closed in every case, after the recordset.
                    if (theConn != null)
                        theConn.Close();
                }
            }

            // aDisplayColumns stays null when DisplayColumns is blank and no row supplied column
            // names, for example when the result is empty.
            LookupInfo result = new LookupInfo(aDisplayRows, aRows, aDisplayColumns, aFields, aDatabaseColumns);

            trace_logger.Exiting();
            return result;
        } // ProcessLookup

        /// <summary>
        /// Calls GetResultData on the DataService at theServerURL plus '/DataService.svc/basic',
        /// passing the service's ThirdPartyServiceName and theInput2. It then reads the encoded
        /// table XML inside the first datatablexml element of the reply into a DataTable. If that
        /// element is empty, the method returns null rather than throwing.
        /// </summary>
        public static DataTable GetWebServiceFieldLookupResults(TalberenWebServiceData theWebService, string theInput2, string theServerURL)
        {
            trace_logger.Entering();
            DataTable dataTable = null;
            ZenteVex.ShepardLookup.DataService theService = new ZenteVex.ShepardLookup.DataService();
            theService.Url = theServerURL + "/DataService.svc/basic";
            logger.Debug("Webservice Target URL: {0}", theService.Url);

            SVConfigurationContext aContext = new SVConfigurationContext(SPControl.GetContextWeb(HttpContext.Current));
            IGlobalConfiguration _globConfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(aContext);
            Boolean blnBypassDoubleHopSecurity = SVUtility.IsAffirmative(_globConfig.GetValue("BypassDoubleHopSecurity", "true"));
            logger.Debug("blnBypassDoubleHopSecurity is '{0}'.", blnBypassDoubleHopSecurity.ToString());

            NetworkCredential credentialCache = null;
            // Credentials follow the same rule as in ProcessF4HelpClick, but here explicit
            // credentials do not turn off the elevated call.
            if (!theWebService.IsWindowsAuthentication
                     && theWebService.Username != null && theWebService.Username.Length > 0
                     && theWebService.Password != null
                     && theWebService.Domain != null && theWebService.Domain.Length > 0)
            {
                credentialCache = new NetworkCredential(theWebService.Username, theWebService.Password, theWebService.Domain);
                theService.Credentials = credentialCache;
            }
            else
            {
                theService.Credentials = CredentialCache.DefaultNetworkCredentials;
            }

            logger.Debug("About to get the result data from Shepard Server.");
            SPSecurity.CodeToRunElevated codeToElevate = null;
            string theOutput = string.Empty;
            if (blnBypassDoubleHopSecurity)
            {
                logger.Debug("Going to make impersonated call");
                if (codeToElevate == null)
                {
                    codeToElevate = delegate()
                    {
                        // theOutput is a captured local that the delegate assigns; it is read
                        // after the elevated call returns.
                        theOutput = theService.GetResultData(theWebService.ThirdPartyServiceName, theInput2);
                    };
                }
                SVCoreUtility.RunWithElevatedPrivileges(codeToElevate);
            }
            else
            {
                logger.Debug("Going to make unimpersonated call");
                theOutput = theService.GetResultData(theWebService.ThirdPartyServiceName, theInput2);
            }
            
            logger.Debug("Received the result data from Shepard Server.");
            // The full reply XML is written to the debug log.
            logger.Debug("Result XML is {0}.", theOutput);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(theOutput);
            logger.Debug("About to convert datatable xml to a DataTable object.");
            XmlNode dataTableXmlNode = xmlDoc.SelectSingleNode("//datatablexml");
            string dataTableXmlNodeInnerXml = dataTableXmlNode.InnerXml;
            if (!string.IsNullOrEmpty(dataTableXmlNodeInnerXml))
            {
                // The element holds the table XML as encoded text, so '&lt;Row&gt;' decodes to
                // '<Row>'. It is HTML-decoded before parsing.
                string dataTableXml = System.Web.HttpUtility.HtmlDecode(dataTableXmlNode.InnerXml ?? string.Empty);
                dataTable = new DataTable();
                StringReader str = new StringReader(dataTableXml);
                // DataTable.ReadXml does not infer a schema, so the decoded XML must carry one for
                // the table to load.
                dataTable.ReadXml(str);
                logger.Debug("Converted datatable xml to a DataTable object.");
            }
            trace_logger.Exiting();
            return dataTable;
        }

        /// <summary>
        /// Uses the same endpoint, credential and elevation rules as
        /// GetWebServiceFieldLookupResults, but returns the reply string unparsed.
        /// </summary>
        public static string GetWebServicePageLookupResults(TalberenWebServiceData theWebService, string theInput2, string theServerURL)
        {
            trace_logger.Entering();
            string theResult = string.Empty;
            ZenteVex.ShepardLookup.DataService theService = new ZenteVex.ShepardLookup.DataService();
            theService.Url = theServerURL + "/DataService.svc/basic";

            SVConfigurationContext aContext = new SVConfigurationContext(SPControl.GetContextWeb(HttpContext.Current));
            IGlobalConfiguration _globConfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(aContext);
            Boolean blnBypassDoubleHopSecurity = SVUtility.IsAffirmative(_globConfig.GetValue("BypassDoubleHopSecurity", "true"));
            logger.Debug("blnBypassDoubleHopSecurity is '{0}'.", blnBypassDoubleHopSecurity.ToString());

            NetworkCredential credentialCache = null;
            if (!theWebService.IsWindowsAuthentication
                     && theWebService.Username != null && theWebService.Username.Length > 0
                     && theWebService.Password != null
                     && theWebService.Domain != null && theWebService.Domain.Length > 0)
            {
                credentialCache = new NetworkCredential(theWebService.Username, theWebService.Password, theWebService.Domain);
                theService.Credentials = credentialCache;
            }
            else // Use windows authentication with impersonation or no impersonation
            {

                theService.Credentials = CredentialCache.DefaultNetworkCredentials;
            }

            logger.Debug("About to get the result data from Shepard Server.");
            SPSecurity.CodeToRunElevated codeToElevate = null;
            if (blnBypassDoubleHopSecurity)
            {
                logger.Debug("Going to make impersonated call");
                if (codeToElevate == null)
                {
                    codeToElevate = delegate()
                    {
                        theResult = theService.GetResultData(theWebService.ThirdPartyServiceName, theInput2);
                    };
                }
                SVCoreUtility.RunWithElevatedPrivileges(codeToElevate);
            }
            else
            {
                logger.Debug("Going to make unimpersonated call");
                theResult = theService.GetResultData(theWebService.ThirdPartyServiceName, theInput2);
            }

            trace_logger.Exiting();
            return theResult;
        }

        /// <summary>
        /// Calls GetDependencyInfo instead of GetResultData, passing theInput1, and returns the
        /// reply string as received. The endpoint, credential and elevation setup is the same as in
        /// the two methods above.
        /// </summary>
        public static string GetWebServiceLookupDependencyFields(TalberenWebServiceData theWebService, string theInput1, string theServerURL)
        {
            trace_logger.Entering();
            string theReturn = string.Empty;

            ZenteVex.ShepardLookup.DataService theService = new ZenteVex.ShepardLookup.DataService();
            theService.Url = theServerURL + "/DataService.svc/basic";

            SVConfigurationContext aContext = new SVConfigurationContext(SPControl.GetContextWeb(HttpContext.Current));
            IGlobalConfiguration _globConfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(aContext);
            Boolean blnBypassDoubleHopSecurity = SVUtility.IsAffirmative(_globConfig.GetValue("BypassDoubleHopSecurity", "true"));
            logger.Debug("blnBypassDoubleHopSecurity is '{0}'.", blnBypassDoubleHopSecurity.ToString());

            NetworkCredential credentialCache = null;
            if (!theWebService.IsWindowsAuthentication
                     && theWebService.Username != null && theWebService.Username.Length > 0
                     && theWebService.Password != null
                     && theWebService.Domain != null && theWebService.Domain.Length > 0)
            {
                credentialCache = new NetworkCredential(theWebService.Username, theWebService.Password, theWebService.Domain);
                theService.Credentials = credentialCache;
            }
            else // Use windows authentication with impersonation or no impersonation
            {

                theService.Credentials = CredentialCache.DefaultNetworkCredentials;
            }


            logger.Debug("About to get the result data from Shepard Server.");
            SPSecurity.CodeToRunElevated codeToElevate = null;
            if (blnBypassDoubleHopSecurity)
            {
                logger.Debug("Going to make impersonated call");
                if (codeToElevate == null)
                {
                    codeToElevate = delegate()
                    {
                        theReturn = theService.GetDependencyInfo(theWebService.ThirdPartyServiceName, theInput1);
                    };
                }
                SVCoreUtility.RunWithElevatedPrivileges(codeToElevate);
            }
            else
            {
                logger.Debug("Going to make unimpersonated call");
                theReturn = theService.GetDependencyInfo(theWebService.ThirdPartyServiceName, theInput1);
            }
            trace_logger.Exiting();
            return theReturn;
        }



        /// <summary>
        /// Resolves a web service definition by name the same way ProcessF4HelpClick does: it takes
        /// the first Released process definition for the library, then looks up the name among that
        /// definition's web services. It returns null when there is no definition, no collection or
        /// no matching name, instead of throwing.
        /// </summary>
        public static TalberenWebServiceData GetWebServiceLookupWebServiceObject(string theWebServiceName, string pstrLibrary)
        {
            trace_logger.Entering();

            // get webservice details for the specified WebServiceName
            TalberenWebServiceData theWebservice = null;
            SVConfigurationContext aContext = new SVConfigurationContext(SPControl.GetContextWeb(HttpContext.Current));
            using (ContextWrapper cw = SVUtility.GetContextWrapper(aContext))
            {
                WFContext aWFC = cw.GetContext();
                Hashtable htArguments = new Hashtable();
                htArguments["@Status"] = ((int)WFDefinitionState.Released).ToString();
                htArguments["@DocOrForm"] = pstrLibrary;
                Object[] resultSet = WFProcessDef.Query(aWFC, htArguments, aContext.svDT);
                if (resultSet != null && resultSet.Length > 0)
                {
                    logger.Info("BRANCH: Retrieved process definition(s).");
                    WFProcessDef aProcess = (WFProcessDef)resultSet[0];
                    TalberenWebServiceDataCollection objTalberenWebServiceDataCollection = aProcess.getTalberenWebServices(aWFC);

                    if (objTalberenWebServiceDataCollection != null)
                    {
                        theWebservice = objTalberenWebServiceDataCollection.GetDataByName(theWebServiceName);
                    }
                }
            }

            trace_logger.Exiting();
            return theWebservice;
        }


        /// <summary>
        /// Fills the caller's Hashtable in place and returns that same table. The keys are
        /// credential names, and each gets the value of its matching form field. With zero entries
        /// or a null service, the table comes back unchanged.
        /// </summary>
        public static Hashtable ProcessWebServiceLookupGetCredentialFields(string theField, string theFormElementId, TalberenWebServiceData theService, string theXml, Hashtable theCredFieldCollection)
        {
            trace_logger.Entering();

            logger.Info("Credential Field Count: {0}", theCredFieldCollection.Count);
            if (theCredFieldCollection.Count > 0)
            {
                XmlNode theFormField = null;

                if (theService != null)
                {
                    // Each loop reads one table while writing the other, because changing a
                    // Hashtable during enumeration invalidates its enumerator. The first loop
                    // reads the caller's table and writes the copy; the second reads the copy and
                    // writes the caller's table.
                    Hashtable atempCredFieldCollection = new Hashtable(theCredFieldCollection);

                    logger.Info("About to find form fields for Credential Fields.");

                    foreach (DictionaryEntry aDict in theCredFieldCollection)
                    {
                        logger.Info("About to get FormField for the credential field {0}.", aDict.Key);

                        TalberenMappingDataCollection wsFormField = theService.InputMappingItems;
                        foreach (TalberenMappingData item in wsFormField)
                        {
                            // A mapping matches when its WebServiceField ends with the key,
                            // ignoring case; for example, key 'Password' matches 'Login.Password'.
                            // If several mappings match, the last one wins. A key with no match
                            // keeps the value it came in with.
                            if (item.WebServiceField.ToLower().EndsWith(aDict.Key.ToString().ToLower()))
                            {
                                logger.Info("Found FormField for the credential field {0}, and form field is {1}.", aDict.Key, item.FormField);
                                atempCredFieldCollection[aDict.Key.ToString()] = item.FormField;
                            }
                        }
                    } // foreach (DictionaryEntry aDict in theCredFieldCollection)

                    logger.Info("Found form fields for Credential Fields.");
                    logger.Info("About to find form fields values for Credential Fields.");

                    XmlDocument xmldoc1 = new XmlDocument();
                    xmldoc1.LoadXml(theXml);
                    XmlNamespaceManager namespaceMgr = FormUtility.LoadXmlNamespace(xmldoc1);

                    //Now get the field value
                    XmlNode theFormNode = xmldoc1.SelectSingleNode(String.Format("//{0}[@SVFormElementId='{1}']", theField, theFormElementId), namespaceMgr);
                    // The clicked element is located by name and SVFormElementId, as in
                    // ProcessF4HelpClick, and is the starting point of every credential search
                    // below.
                    XmlNode currentNode = theFormNode;

                    foreach (DictionaryEntry aDict in atempCredFieldCollection)
                    {
                        // Each credential field is searched for among the descendants of the
                        // clicked element's parent, then of each ancestor in turn, so the nearest
                        // enclosing section wins. The mapped form field name is used, or the key
                        // itself when the mapped value is empty. If the search passes the root
                        // without a match, an empty string is stored.
                        XmlNode currentNodeParent = currentNode.ParentNode;
                        while (currentNodeParent != null)
                        {
                            theFormField = currentNodeParent.SelectSingleNode(".//my:" + (String.IsNullOrEmpty(Convert.ToString(aDict.Value)) ? aDict.Key.ToString() : aDict.Value.ToString()), namespaceMgr);
                            if (theFormField != null)
                            {
                                theCredFieldCollection[aDict.Key.ToString()] = theFormField.InnerText;
                                break;
                            }
                            currentNodeParent = currentNodeParent.ParentNode;
                        }
                        if (currentNodeParent == null)
                        {
                            theCredFieldCollection[aDict.Key.ToString()] = string.Empty;
                        }
                    } // foreach (DictionaryEntry aDict in atempCredFieldCollection)

                    logger.Info("Found form fields values for Credential Fields.");

                } // if (theService != null)
            } // if (theCredFieldCollection.Count > 0)

            trace_logger.Exiting();
            return theCredFieldCollection;
        }

        /// <summary>
        /// Returns true for the seven ADO character and string types listed, and false for every
        /// other DataTypeEnum value.
        /// </summary>
        private static bool IsStringType(DataTypeEnum theType)
        {
            switch (theType)
            {
                case DataTypeEnum.adBSTR:
                case DataTypeEnum.adChar:
                case DataTypeEnum.adVarChar:
                case DataTypeEnum.adVarWChar:
                case DataTypeEnum.adWChar:
                case DataTypeEnum.adLongVarChar:
                case DataTypeEnum.adLongVarWChar:
                    return true;
                default:
                    return false;
            }
        } // IsStringType
    } // LookupHelper

} // ZenteVex.Form
