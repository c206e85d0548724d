using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.Form;
using ZenteVex.SharePoint.Impl;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;

namespace ZenteVex.SharePoint.Page
{
    /// <summary>
    /// This class renders the Talberen Web Service Lookup dialog.
    /// </summary>
    public class TalberenWebServiceLookupPage : System.Web.UI.Page
    {
        #region Private Constants

        /// <summary>
        /// The FIELD_RECORD_COUNT field is the maximum number of records that 
        /// should be displayed in the field lookup.
        /// </summary>
        private const int FIELDRECORDCOUNT = 500;

        /// <summary>
        /// The PAGE_RECORD_COUNT field is the maximum number of records that 
        /// should be displayed in the page lookup.
        /// </summary>
        private const int PAGERECORDCOUNT = 10;

        /// <summary>
        /// The DEFAULT_RECORD_COUNT field is the default maximum number of records that 
        /// should be displayed.
        /// </summary>
        private const int DEFAULTRECORDCOUNT = 100;

        /// <summary>
        /// The WEB_SERVICE_PAGE_LOOKUP_STRING constant variable stores the the page 
        /// lookup string that is written to the database.
        /// </summary>        
        private const string WEBSERVICEPAGELOOKUPSTRING = "page";

        /// <summary>
        /// The WEB_SERVICE_FIELD_LOOKUP_STRING constant variable stores the the field 
        /// lookup string that is written to the database.
        /// </summary>
        private const string WEBSERVICEFIELDLOOKUPSTRING = "field";

        /// <summary>
        /// The my: constant variable stores the namespace of the SP FormXML.
        /// </summary>
        private const string MYPREFIX = "my:";

        /// <summary>
        /// The MY_CURRENT_NODE_PREFIX constant variable stores the XPATH prefix 
        /// for current node of the SP FormXML.
        /// </summary>
        private const string MYCURRENTNODEPREFIX = ".//my:";

        /// <summary>
        /// The MY_ALL_NODE_PREFIX constant variable stores the XPATH prefix 
        /// for all nodes of the SP FormXML.
        /// </summary>
        private const string MYALLNODEPREFIX = "//my:";

        /// <summary>
        /// The LOV_FIELD constant variable stores the field whose lookup 
        /// is required.
        /// </summary>
        private const string LOVFIELD = "LOVFieldName";

        /// <summary>
        /// The SERVICE_NAME constant variable stores the service against which
        /// the lookup has to be performed.
        /// </summary>
        private const string SERVICENAME = "ServiceName";

        /// <summary>
        /// The LOOKUP_TYPE constant variable stores the type of lookup - field/page.
        /// </summary>
        private const string LOOKUPTYPE = "LookupType";

        /// <summary>
        /// The DEPENDENT_FIELDS constant variable stores the fields which are dependent
        /// on the Lookup Field.
        /// </summary>
        private const string DEPENDENTFIELDS = "DependentFields";

        /// <summary>
        /// The LOOKUP_WEBSERVICE_OBJECT constant variable stores the WebServiceObject against
        /// which the lookup has to be performed.
        /// </summary>
        private const string LOOKUPWEBSERVICEOBJECT = "LookupWebServiceObject";

        /// <summary>
        /// The HASH_CREDENTIALS constant variable stores the Credential Fields - User and Password.
        /// </summary>
        private const string HASHCREDENTIALS = "HashCredentials";

        /// <summary>
        /// The FIELD_BINDING constant variable stores the field whose Value has to be set.
        /// </summary>
        private const string FIELDBINDING = "FieldBinding";

        /// <summary>
        /// The FORM_ELEMENT_XPATH constant variable stores the control's form element name.
        /// </summary>
        private const string FORMELEMENTXPATH = "FormElementXPath";

        /// <summary>
        /// The SV_FORM_ELEMENT_ID constant variable stores the control's guid.
        /// </summary>
        private const string SVFORMELEMENTID = "SVFormElementId";

        /// <summary>
        /// The WEB_SERVICE_NAME constant variable stores the control's SharePoint 
        /// web service name.
        /// </summary>
        private const string WEBSERVICENAME = "WebServiceName";

        /// <summary>
        /// The PAGE_SIZE constant variable stores the number of records that are 
        /// needed to be displayed.
        /// </summary>
        private const string PAGESIZE = "PageSize";

        /// <summary>
        /// The SV_VIEW_NAME constant variable stores the name of the Control 
        /// reference in the collection of controls present in a form.
        /// </summary>
        private const string SVVIEWNAME = "SVViewName";

        /// <summary>
        /// The SV_FORM_REFERENCE constant variable stores the name of the 
        /// Form reference in the collection of forms present in a form.
        /// </summary>
        private const string SVFORMREFERENCE = "SVFormReference";

        /// <summary>
        /// The SV_FIELD constant variable stores the name of the web service 
        /// field.
        /// </summary>
        private const string SVFIELD = "SVField";

        /// <summary>
        /// The SV_XML constant variable stores the SharePoint form XML.
        /// </summary>
        private const string SVXML = "SVXml";

        /// <summary>
        /// The SV_FORM_LIBRARY_NAME constant variable stores the name of the
        /// form library in which the data is to be stored.
        /// </summary>
        private const string SVFORMLIBRARYNAME = "SVFormLibraryName";

        /// <summary>
        /// The GRIDVIEWLOOKUPDATASOURCE constant variable stores the Data Source 
        /// for the Gridview.
        /// </summary>
        private const string GRIDVIEWLOOKUPDATASOURCE = "GridViewPageLookupDataSource";

        /// <summary>
        /// The RECORDSET_GUID constant variable stores the Recordset Guid for 
        /// respective record.
        /// </summary>
        private const string RECORDSETGUID = "RecordSet_GUID";

        /// <summary>
        /// The PAGE_LOOKUP_RECORD_COUNT constant variable stores the name of the 
        /// AppSetting value of WebServicePageLookupRecordsLimit.
        /// </summary>
        private const string PAGELOOKUPRECORDCOUNT = "WebServicePageLookupRecordsLimit";

        /// <summary>
        /// The FIELD_LOOKUP_RECORD_COUNT constant variable stores the name of the 
        /// AppSetting value of SAPFieldLookupRecordsLimit.
        /// </summary>
        private const string FIELDLOOKUPRECORDCOUNT = "SAPFieldLookupRecordsLimit";

        /// <summary>
        /// The TABLE_HEADER_FIELD_LOOKUP constant variable stores the caption for the
        /// form which contains Dependency Fields.
        /// </summary>
        private const string TABLEHEADERFIELDLOOKUP = "Dependent Fields";

        /// <summary>
        /// The TABLE_HEADER_PAGE_LOOKUP constant variable stores the caption for the
        /// form which contains Search Fields.
        /// </summary>
        private const string TABLEHEADERPAGELOOKUP = "Search Input Fields";

        /// <summary>
        /// The FORM_XML constant variable stores the form xml of the required
        /// form being used in the web service page lookup.
        /// </summary>
        private const string FORMXML = "FormXML";

        /// <summary>
        /// The FORM_XMLS constant variable stores the all the form xml's of all the non-selected 
        /// records being used in the web service page lookup.
        /// </summary>
        private const string FORMXMLS = "FormXMLs";

        #endregion

        #region Private Static Members

        /// <summary>
        /// In a static initializer, GetCurrentMethod is the type initializer, so DeclaringType is
        /// this class. The three loggers share its full name, and two of them add "Trace." or
        /// "Timer." in front.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        #endregion Private Static Members

        #region Private String Variables

        /// <summary>
        /// The strException variable stores the Exception Messages.
        /// </summary>
        string strException = String.Empty;

        /// <summary>
        /// The fields variable stores the Array of field names that are used for the lookup.
        /// </summary>
        private string[] fields;

        /// <summary>
        /// The append variable is used to indicate whether the value entered in the result
        /// has to be appended in the textbox being used in SharePoint.
        /// </summary>
        private bool append;

        /// <summary>
        /// The formElementXPath variable stores the XPath of the 
        /// element to which the lookup data is set to in the SP FormXML.
        /// </summary>
        private string formElementXPath;

        /// <summary>
        /// The configurationContext variable stores the configuration context of the current web.
        /// </summary>
        private SVConfigurationContext configurationContext;

        #endregion Private String Variables

        #region Private Controls

        /// <summary>
        /// GridView1 control renders the returned content as GridView.
        /// </summary>
        protected System.Web.UI.WebControls.GridView GridView1;

        /// <summary>
        /// Panel1 control acts as a container for the controls rendered inside it.
        /// This control is used to render the TextBoxes used for the dependency fields.
        /// </summary>
        protected System.Web.UI.WebControls.Panel Panel1;

        /// <summary>
        /// Table1 control acts as a container for the controls required to render
        /// dependency fields.
        /// </summary>
        protected System.Web.UI.WebControls.Table Table1;

        /// <summary>
        /// lblMessage control renders the last user message to the user.
        /// </summary>
        protected System.Web.UI.WebControls.Label lblMessage;

        /// <summary>
        /// The hdnPageSize control stores the value of the PageSize control which is the 
        /// number of records to be displayed.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlInputHidden hdnPageSize;
        #endregion Private Controls

        #region Private ArrayList

        /// <summary>
        /// The dependentFields control stores Dependency Fields.
        /// </summary>
        private System.Collections.ArrayList dependentFields = new System.Collections.ArrayList();

        #endregion Private ArrayList

        #region Hashtable

        /// <summary>
        /// The hashCredFields control stores the Hashtable for the Credential Fields.
        /// The Credential Fields are User and Password fields.
        /// </summary>
        private System.Collections.Hashtable hashCredFields = new System.Collections.Hashtable();        

        #endregion Hashtable

        #region Private XMLDocument variable

        /// <summary>
        /// The resultXMLDocument variable stores the XML Document of the result obtained 
        /// from the Shepard Server.
        /// </summary>
        private XmlDocument theResultXMLDocument;

        #endregion Private XMLDocument variable

        #region Private variables for Formula [Page Lookup]

        /// <summary>
        /// The theLastGuid variable stores the guid of the last record which is required to
        /// change the Color of alternate records.
        /// </summary>
        private string theLastGUID = string.Empty;

        /// <summary>
        /// The theColor1 variable stores the whether the current Record
        /// should be of particular color.
        /// </summary>
        private Boolean theColor1;

        /// <summary>
        /// theFieldMapTable variable stores the Mapping information
        /// </summary>
        private Hashtable theFieldMapTable = new Hashtable();

        /// <summary>
        /// theLoopsTable variable stores the Loop information
        /// </summary>
        private Hashtable theLoopsTable = new Hashtable();

        /// <summary>
        /// theUpdatedXPaths variable stores the XPaths which were updated.
        /// </summary>
        private Hashtable theUpdatedXPaths = new Hashtable();

        #endregion Private variables for Formula [Page Lookup]


        /// <summary>
        /// Gets dependency fields Input for LOV.
        /// </summary>
        private string GetDependencyFieldsInput()
        {
            trace_logger.Entering();

            string theDependencyFieldsInput = string.Empty;
            // The LOV field name keeps only the part after its last dot. Example:
            // "Order.Item.Material" becomes "Material", and a name without a dot is kept whole.
            string _theLOVFieldName = this.ViewState[LOVFIELD].ToString();

            logger.Info("LOV Field: {0}.", _theLOVFieldName);

            if (_theLOVFieldName.LastIndexOf(".") != -1)
            {
                _theLOVFieldName =
                    _theLOVFieldName.Substring(_theLOVFieldName.LastIndexOf(".") + 1);
            }

            theDependencyFieldsInput += "<root>";
            // Convert.ToString turns a missing service name into an empty string, so the element
            // is then present but empty.
            theDependencyFieldsInput = theDependencyFieldsInput +
                "<servicename>" + Convert.ToString(this.ViewState[SERVICENAME]) + "</servicename>";
            theDependencyFieldsInput = theDependencyFieldsInput +
                "<searchtype>" + this.ViewState[LOOKUPTYPE].ToString().ToLower() + "</searchtype>";
            theDependencyFieldsInput = theDependencyFieldsInput +
                "<lovfieldname>" + _theLOVFieldName + "</lovfieldname>";
            theDependencyFieldsInput += "</root>";

            logger.Info("Input 1 is '{0}'.", theDependencyFieldsInput);

            trace_logger.Exiting();
            return theDependencyFieldsInput;
        }//End of GetDependencyFieldsInput method.

        /// <summary>
        /// Parses the result of dependency fields that is obtained from Shepard Server.
        /// </summary>
        private bool ParseDependencyFieldsOutput(string strOutput1)
        {
            trace_logger.Entering();

            bool result = false;
            XmlDocument fieldsDoc = new XmlDocument();

            logger.Info("About to load XML output 1 in XMl document.");
            fieldsDoc.LoadXml(strOutput1);
            logger.Info("Loaded XML output 1 in XMl document.");

            XmlNodeList depFields = fieldsDoc.SelectNodes("/root/fields/field");

            if (depFields != null)
            {
                logger.Info("Count of dependency fields : {0}", depFields.Count);

                foreach (XmlNode nodeFieldDep in depFields)
                {

                    // True only when at least one field node was returned.
                    result = true;

                    Field theField = new Field();
                    theField.FieldWsdlName =
                        (null != nodeFieldDep["fieldname"] ? nodeFieldDep["fieldname"].InnerText : "");

                    logger.Debug("Field WSDL Name: {0}.", theField.FieldWsdlName);

                    theField.Description =
                        (null != nodeFieldDep["description"] ? nodeFieldDep["description"].InnerText : "");

                    logger.Debug("Field Description: {0}.", theField.Description);

                    theField.Type =
                        ((null != nodeFieldDep["type"]) ? nodeFieldDep["type"].InnerText : "");

                    logger.Debug("Field Type: {0}.", theField.Type);

                    // An empty or missing length becomes 0. A non-numeric length makes
                    // Convert.ToInt32 throw.
                    theField.Length =
                        (null != nodeFieldDep["length"] && nodeFieldDep["length"].InnerText != string.Empty ?
                            Convert.ToInt32(nodeFieldDep["length"].InnerText) :
                            0);

                    logger.Debug("Field Length: {0}.", theField.Length);

                    // A missing or empty flag counts as mandatory. Convert.ToBoolean accepts only
                    // "true" or "false", in any case, and throws on anything else.
                    theField.IsMandatory =
                        (null != nodeFieldDep["ismandatory"] && nodeFieldDep["ismandatory"].InnerText != string.Empty ?
                            Convert.ToBoolean(nodeFieldDep["ismandatory"].InnerText) :
                            true);

                    logger.Debug("Field Mandatory: {0}.", theField.IsMandatory.ToString());


                    // Only the first operator is used, in lower case. "between" later adds a
                    // second text box.
                    XmlNode operatorNode = nodeFieldDep.SelectSingleNode(".//operators/operator");
                    theField.Operator = (null != operatorNode ? operatorNode.InnerText.ToLower() : "");

                    logger.Debug("Field Operators: {0}.", theField.Operator);

                    dependentFields.Add(theField);

                }//End of Foreach nodeFieldDep in DepFields

                // The list is kept in ViewState so postbacks can rebuild the text boxes and the
                // search input without the first server call. Its contents must be serializable.
                ViewState[DEPENDENTFIELDS] = dependentFields;
                logger.Info("Dependent fields set into ViewState");
                XmlNodeList credFields = fieldsDoc.SelectNodes("/root/credfields/field");

                Hashtable hashTemp = new Hashtable();

                logger.Info("About to process Credentials fields.");

                foreach (XmlNode nodeCredFields in credFields)
                {
                    string fieldName = (null != nodeCredFields["fieldname"] ? nodeCredFields["fieldname"].InnerText : "");

                    logger.Info("Credential Field: {0}.", fieldName);

                    // Only the names are collected here, with the values filled in below. A
                    // repeated field name makes Hashtable.Add throw, and a field without a name is
                    // stored under an empty key.
                    hashTemp.Add(fieldName, null);
                }//End of Foreach nodeFieldDep in DepFields

                logger.Info("Processed Credentials fields.");

                logger.Info("About to get the values of Credential Fields.");

                hashCredFields =
                    LookupHelper.ProcessWebServiceLookupGetCredentialFields(
                                Request[SVFIELD],
                                Request[SVFORMELEMENTID],
                                (SVRemotable.TalberenWebServiceData)ViewState[LOOKUPWEBSERVICEOBJECT],
                                Request[SVXML],
                                hashTemp
                                );

                logger.Info("Got the values of Credential Fields.");

                // The credentials are kept for GetSearchResultInput and CleanXML on later
                // postbacks.
                ViewState[HASHCREDENTIALS] = hashCredFields;
            }//End of if loop for depFields != null.

            trace_logger.Exiting();

            return result;

        }//End of ParseDependencyFieldsOutput method.

        /// <summary>
        /// Dynamically creates Controls [TextBox and Label] for the Dependency Fields
        /// and displays them on the Lookup page.
        /// </summary>
        private void DisplayDependencyFieldsOutput()
        {
            trace_logger.Entering();

            Table theTable = null;
            theTable = (System.Web.UI.WebControls.Table)Page.FindControl("Table1");

            System.Collections.ArrayList theDependentFields = (System.Collections.ArrayList)ViewState[DEPENDENTFIELDS];

            foreach (Field tvar in theDependentFields)
            {

                System.Web.UI.WebControls.Label lbltemp = new System.Web.UI.WebControls.Label();

                if (tvar.IsMandatory)
                {
                    lbltemp.Text = tvar.Description + "* :";
                }
                else
                {
                    lbltemp.Text = tvar.Description + " :";
                }

                // These IDs, "Txt" plus the WSDL name and the same with "1" for the upper bound,
                // are what GetSearchResultInput and CheckMandatoryFields look up. They must stay
                // in step.
                lbltemp.ID = "Lbl" + tvar.FieldWsdlName;

                System.Web.UI.WebControls.TextBox txttemp1 = new System.Web.UI.WebControls.TextBox();
                txttemp1.ID = "Txt" + tvar.FieldWsdlName;

                System.Web.UI.WebControls.TableRow tr = new System.Web.UI.WebControls.TableRow();
                System.Web.UI.WebControls.TableCell tc1 = new System.Web.UI.WebControls.TableCell();

                tc1.CssClass = "dependentFieldsRow";
                tc1.Width = new System.Web.UI.WebControls.Unit("30%");
                tc1.Controls.Add(lbltemp);
                tc1.Attributes.Add("class", "dependentFieldsRow");
                tr.Cells.Add(tc1);

                tc1 = new System.Web.UI.WebControls.TableCell();
                tc1.CssClass = "dependentFieldsRow";
                tc1.Controls.Add(txttemp1);
                txttemp1.Width = new System.Web.UI.WebControls.Unit("100%");

                tr.Cells.Add(tc1);

                // A "between" field gets two 49% boxes joined by a dash, one for each bound.
                if (string.Compare(tvar.Operator, "between", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    txttemp1.Width = new System.Web.UI.WebControls.Unit("49%");

                    System.Web.UI.WebControls.TextBox txttemp2 = new System.Web.UI.WebControls.TextBox();
                    txttemp2.ID = "Txt" + tvar.FieldWsdlName + "1";

                    tc1.Controls.Add(new LiteralControl("-"));
                    txttemp2.Width = new System.Web.UI.WebControls.Unit("49%");
                    tc1.Controls.Add(txttemp2);
                    tr.Cells.Add(tc1);

                }//End of if loop for Between Operator.

                tc1.Attributes.Add("class", "dependentFieldsRow");
                theTable.Rows.Add(tr);
            }//End of Foreach loop for DependencyFields.

            trace_logger.Exiting();

        }//End of DisplayDependencyFieldsOutput method.

        /// <summary>
        /// Gets the output of the result from the Shepard Server.
        /// </summary>
        private string GetSearchResultInput()
        {
            trace_logger.Entering();

            // The text boxes are read back from Table1, so DisplayDependencyFieldsOutput must
            // already have run in this request.
            Table theTable = (System.Web.UI.WebControls.Table)Page.FindControl("Table1");

            string theSearchResultInput = string.Empty;
            string _theLOVFieldName = this.ViewState[LOVFIELD].ToString();

            if (_theLOVFieldName.LastIndexOf(".") != -1)
            {
                _theLOVFieldName =
                    _theLOVFieldName.Substring(_theLOVFieldName.LastIndexOf(".") + 1);
            }

            theSearchResultInput += "<root>";
            theSearchResultInput = theSearchResultInput +
                "<servicename>" + Convert.ToString(this.ViewState[SERVICENAME]) + "</servicename>";
            theSearchResultInput = theSearchResultInput +
                "<searchtype>" + this.ViewState[LOOKUPTYPE].ToString().ToLower() + "</searchtype>";
            theSearchResultInput = theSearchResultInput +
                "<lovfieldname>" + _theLOVFieldName + "</lovfieldname>";

            theSearchResultInput += "<fields>";

            //Building up the input string now.
            foreach (Field i in dependentFields)
            {
                theSearchResultInput = theSearchResultInput +
                "<field>" + "<fieldname>" + i.FieldWsdlName + "</fieldname>";

                TextBox tempTxt = (TextBox)theTable.FindControl("Txt" + i.FieldWsdlName);
                // SecurityElement.Escape replaces <, >, &, " and ' with entities so the typed text
                // stays element content.
                theSearchResultInput = theSearchResultInput + "<values>" +
                                    "<value>" + System.Security.SecurityElement.Escape(tempTxt.Text) + "</value>";

                if (string.Compare(i.Operator, "between", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    tempTxt = (TextBox)theTable.FindControl("Txt" + i.FieldWsdlName + "1");

                    theSearchResultInput = theSearchResultInput +
                       "<value>" + System.Security.SecurityElement.Escape(tempTxt.Text) + "</value>";

                }//End of if loop for Between Operator

                theSearchResultInput = theSearchResultInput + "</values>" +
                    "<operator>" + i.Operator + "</operator>" + "</field>";
            }//End of Foreach loop for DependencyFields.

            theSearchResultInput += "</fields>";

            // Always asks for page 1.
            theSearchResultInput += "<pagenumber>1</pagenumber>";

            // The limit defaults to 500 for field and 10 for page lookups, unless a global setting
            // overrides it. A setting such as " 250 " becomes 250, and a non-numeric one falls
            // back to the default. Other lookup types get 100. With no lookup type the limit stays
            // 0.
            int iRecordCount = 0;

            SVConfigurationContext configContext =
                    new SVConfigurationContext (SPControl.GetContextWeb(System.Web.HttpContext.Current));

            using (ContextWrapper wrapper = SVUtility.GetContextWrapper(configContext))
            {
                IGlobalConfiguration objGlobalConfiguration =
                    GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(configContext);

                if (null != ViewState[LOOKUPTYPE])
                {
                    switch (ViewState[LOOKUPTYPE].ToString().ToLower())
                    {//Start of Switch Condition for the Lookup Type.
                        case WEBSERVICEFIELDLOOKUPSTRING:
                            {
                                iRecordCount = FIELDRECORDCOUNT;

                                string strNumberOfRecords =
                                    objGlobalConfiguration.GetValue(FIELDLOOKUPRECORDCOUNT);

                                if (strNumberOfRecords != null)
                                {
                                    try
                                    {
                                        iRecordCount = Convert.ToInt32(strNumberOfRecords.Trim());
                                    }//Try
                                    catch (System.Exception)
                                    {
                                        iRecordCount = FIELDRECORDCOUNT;
                                    }//End of Catch

                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Info(String.Format("Talberen Webservice Field Lookup Record Limit={0}", iRecordCount));
                                    }
                                }//End of if loop for strNumberOfRecords != null.
                            }//End of case WEBSERVICEFIELDLOOKUPSTRING.
                            break;

                        case WEBSERVICEPAGELOOKUPSTRING:
                            {
                                iRecordCount = PAGERECORDCOUNT;

                                string strNumberOfRecords =
                                   objGlobalConfiguration.GetValue(PAGELOOKUPRECORDCOUNT);

                                if (strNumberOfRecords != null)
                                {
                                    try
                                    {
                                        iRecordCount = Convert.ToInt32(strNumberOfRecords.Trim());
                                    }//Try
                                    catch (System.Exception)
                                    {
                                        iRecordCount = PAGERECORDCOUNT;
                                    }//End of Catch

                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Info(String.Format("WebServicePageLookupRecordsLimit={0}", iRecordCount));
                                    }
                                }//End of if loop for strNumberOfRecords != null.
                            }//End of Case WEBSERVICEPAGELOOKUPSTRING.
                            break;

                        default:
                            iRecordCount = DEFAULTRECORDCOUNT;
                            break;

                    }//End of Switch Condition for the Lookup Type.
                }//End of if loop for ViewState[LOOKUPTYPE].ToString().ToLower() != null.
            }//End of using wrapper.

            theSearchResultInput = theSearchResultInput + "<pagesize>" + iRecordCount + "</pagesize>";

            theSearchResultInput += "<credfields>";

            // Credentials come from ViewState, each written as name and escaped value.
            hashCredFields = (Hashtable)ViewState[HASHCREDENTIALS];

            foreach (DictionaryEntry i in hashCredFields)
            {//Start of Foreach Loop for Credential Fields.
                theSearchResultInput += "<field>";

                theSearchResultInput = theSearchResultInput +
                    "<fieldname>" + i.Key.ToString() + "</fieldname>";

                theSearchResultInput = theSearchResultInput +
                    "<value>" + System.Security.SecurityElement.Escape(i.Value.ToString()) + "</value>";

                theSearchResultInput += "</field>";
            }//End of Foreach Loop for Credential Fields.

            theSearchResultInput += "</credfields></root>";

            logger.Debug("Input 2 to shepard server: {0}", theSearchResultInput);

            trace_logger.Exiting();
            return theSearchResultInput;
        }//End of GetSearchResultInput.

        /// <summary>
        /// Core function where Server calls happen to get Dependency Fields, 
        /// data rendering in the GridView based on data thus obtained.
        /// </summary>
        private void WebServiceLookup()
        {
            trace_logger.Entering();

            string theWebServiceResultInputXML = string.Empty;

            if (!Page.IsPostBack)
            {
                FormZombie theFormZombie = FormUtility.GetFormZombie(Request[SVVIEWNAME], Request[SVFORMREFERENCE]);
                Hashtable htControls = theFormZombie.TalberenWebServiceLookupControls;
                htControls = (Hashtable)htControls[Request[SVFIELD]];

                string theInput1XML = GetDependencyFieldsInput();

                SVRemotable.TalberenWebServiceData theWebService =
                    (SVRemotable.TalberenWebServiceData)ViewState[LOOKUPWEBSERVICEOBJECT];

                theWebServiceResultInputXML =
                    LookupHelper.GetWebServiceLookupDependencyFields(theWebService,
                                                                        theInput1XML,
                                                                        theWebService.ServerURL);

                logger.Info("XML Output of First call to get dependency fields: {0}.", theWebServiceResultInputXML);

                ParseDependencyFieldsOutput(theWebServiceResultInputXML);

            }//End of if loop for !Page.IsPostBack.

            // Reloaded from ViewState on every request. If ViewState lost the list, Count throws,
            // and Page_Load catches it and shows the error.
            dependentFields = (System.Collections.ArrayList)ViewState[DEPENDENTFIELDS];

            logger.Info("Dependency Fields Count: {0}", dependentFields.Count);

            // With dependency fields, the inputs are shown and searching waits for the button.
            // Without them, the panel is hidden and results are fetched at once.
            if (dependentFields.Count > 0)
            {//If dependency fields are required

                logger.Info("Dependency Fields Count is > 0.");

                logger.Info("About to display Dependency Fields.");

                DisplayDependencyFieldsOutput();

                logger.Info("Dependency Fields displayed.");

                Table1 = (System.Web.UI.WebControls.Table)Page.FindControl("Table1");

                if (Table1 != null)
                {
                    logger.Info("About to set the caption for the table.");

                    if (string.Compare(ViewState[LOOKUPTYPE].ToString().ToLower(),
                                        WEBSERVICEFIELDLOOKUPSTRING,
                                        StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        Table1.Caption = TABLEHEADERFIELDLOOKUP;
                    }//End of if loop for FieldLookup.
                    else
                    {
                        Table1.Caption = TABLEHEADERPAGELOOKUP;
                    }//End of else for FieldLoopkup.

                    logger.Info("The caption set for the table is '{0}'.", Table1.Caption);
                }//End of if loop for Table1 != null.
            }
            else
            {
                logger.Info("Dependency Fields Count is = 0.");

                Panel1 = (System.Web.UI.WebControls.Panel)Page.FindControl("Panel1");
                if (Panel1 != null)
                {
                    Panel1.Visible = false;
                    logger.Info("Visibility of the Panel to show dependency fields set to false.");
                }//End of if loop for Panel1 != null.

                //If no dependency fields required for the lookup perform the 
                //second Shepard server call to obtain the output.

                logger.Info("About to make second call to Shepard Server to get results.");

                GetResultOutput();

                logger.Info("Got the result of the second web service call.");
            }//End of if loop for DependentFields.Count > 0.

            trace_logger.Exiting();
        }//End of method WebServiceLookup().

        /// <summary>
        /// Is the EventHandler for the Search Button which calls the 
        /// GetResultOutput function if all mandatory fields are filled.
        /// </summary>
        protected void btnSearch_Click(object sender, System.EventArgs e)
        {
            trace_logger.Entering();

            // Page_Load has already recreated the text boxes, so their posted values can be read
            // here.
            bool blChkMandatory = CheckMandatoryFields();

            if (blChkMandatory)
            {
                GetResultOutput();
            }//End of if loop for CheckeMandatoryFields.

            trace_logger.Exiting();
        }//End of btnSearch_Click.

        /// <summary>
        /// Core function in which the Request to the Shepard Server is made to 
        /// get the results and data is populated in the GridView.
        /// </summary>
        private void GetResultOutput()
        {
            trace_logger.Entering();

            System.Data.DataTable dt = null;

            try
            {//Start of try...catch

                // On the first request results are fetched only when there are no dependency
                // fields. Otherwise the user must fill the fields and click Search, which is a
                // postback.
                if (Page.IsPostBack || dependentFields.Count == 0)
                {//Start of if Postback

                    string strInputXML = GetSearchResultInput();

                    SVRemotable.TalberenWebServiceData theWebService =
                        (SVRemotable.TalberenWebServiceData)ViewState[LOOKUPWEBSERVICEOBJECT];

                    GridView1 = (System.Web.UI.WebControls.GridView)Page.FindControl("GridViewRecords");

                    if (string.Compare(ViewState[LOOKUPTYPE].ToString().ToLower(),
                                       WEBSERVICEFIELDLOOKUPSTRING,
                                       StringComparison.InvariantCultureIgnoreCase) == 0)
                    {//Start of if loop for FieldLookup.

                        logger.Debug("LookupType: FIELD LOOKUP");

                        logger.Debug("About to get datatable from Shepard Server.");

                        dt = LookupHelper.GetWebServiceFieldLookupResults(theWebService,
                                                                            strInputXML,
                                                                            theWebService.ServerURL);

                        logger.Debug("Recieved datatable from Shepard Server.");

                        // With no rows, the grid is unbound and a message is shown. The stored
                        // data source is left as it was.
                        if (dt == null || dt.Rows.Count <= 0)
                        {
                            logger.Debug("Datatable row count = 0.");

                            lblMessage = (System.Web.UI.WebControls.Label)Page.FindControl("lblMessage");
                            lblMessage.Text = "No results found.";

                            GridView1.DataSource = null;
                            GridView1.DataBind();

                            return;
                        }//End of if loop for resultText.Length > 0.

                        logger.Debug("Datatable row count > 0.");

                        ViewState[GRIDVIEWLOOKUPDATASOURCE] = dt;

                        logger.Debug("No. of columns in the result: {0}, no. of rows: {1}.", dt.Columns.Count, dt.Rows.Count);

                        logger.Debug("About to add columns to gridview.");

                        // This must run before DataBind. For field lookups it calls
                        // SetFieldBinding, which sets the fields array that RowDataBound and the
                        // log line below read.
                        AddColumnsToGridView(dt);

                        logger.Debug("Added columns to gridview.");

                        logger.Debug("Field Binding: {0}", fields[0]);

                        if (ViewState[FORMELEMENTXPATH] != null)
                        {
                            formElementXPath =
                                ViewState[FORMELEMENTXPATH].ToString();

                            logger.Debug("FormElementXPath: {0}.", formElementXPath);
                        }//End of if loop for ViewState[FORMELEMENTXPATH] != null.

                        logger.Debug("About to bind datatable to the gridview.");

                        GridView1.DataSource = dt;
                        GridView1.DataBind();

                        logger.Debug("Bound datatable to the gridview.");

                    }//End of if loop for FieldLookup.
                    else if (string.Compare(ViewState[LOOKUPTYPE].ToString().ToLower(),
                                WEBSERVICEPAGELOOKUPSTRING,
                                StringComparison.InvariantCultureIgnoreCase) == 0)
                    {//Start of else if loop for PageLookup.
                        logger.Debug("LookupType: PAGE LOOKUP");

                        logger.Debug("About to get output XML from Shepard Server.");

                        string strXml = string.Empty;

                        strXml = LookupHelper.GetWebServicePageLookupResults(theWebService,
                                                                                strInputXML,
                                                                                theWebService.ServerURL);

                        theResultXMLDocument = new XmlDocument();

                        theResultXMLDocument.LoadXml(strXml);

                        // The result must contain a displaydata element. If it does not, the null
                        // reference is caught below and shown as an alert before the window
                        // closes.
                        XmlNode displayData = theResultXMLDocument.SelectSingleNode("//displaydata");
                        string theDisplayDataInnerXml = displayData.InnerXml;
                        logger.Debug("About to get datatable from output XML from Shepard Server.");

                        if (!string.IsNullOrEmpty(theDisplayDataInnerXml))
                        {
                            // The table XML is HTML-decoded before reading, so content carried as
                            // entity-encoded text inside displaydata becomes markup again.
                            // DataTable.ReadXml needs an inline schema in that payload, or it
                            // throws.
                            string theDisplayData =
                                System.Web.HttpUtility.HtmlDecode(displayData.InnerXml ?? string.Empty);

                            dt = new System.Data.DataTable();

                            System.IO.StringReader sr = new System.IO.StringReader(theDisplayData);
                            dt.ReadXml(sr);

                            logger.Debug("Created datatable from output XML from Shepard Server.");
                        }//End of if loop for !string.IsNullOrEmpty(theDisplayData.Length > 0

                        // Stored even when null or empty, which clears results kept from an
                        // earlier search.
                        ViewState[GRIDVIEWLOOKUPDATASOURCE] = dt;

                        if (dt != null && dt.Rows.Count > 0)
                        {
                            logger.Debug("DataTable row count: {0}", dt.Rows.Count);

                            // Seeding with the first row's GUID stops the first row from toggling
                            // the colour in RowDataBound. Rows with the same GUID share a band,
                            // and the colour flips only when the GUID changes. Example: GUIDs A,
                            // A, B, C give white, white, #F7F6F3, white.
                            theLastGUID = dt.Rows[0][RECORDSETGUID].ToString();

                            logger.Debug("About to add columns to gridview.");

                            AddColumnsToGridView(dt);

                            logger.Debug("Added columns to gridview.");

                            GridView1.DataSource = dt;
                            GridView1.DataBind();

                            logger.Debug("Datasource of gridview set, and gridview bound.");

                            // AddColumnsToGridView puts the Select column at index 0 for page
                            // lookups, so each DataTable column sits one place further right in
                            // the grid. The +1 maps a table ordinal to its grid column. For
                            // example, RecordSet_GUID at ordinal 2 is grid column 3. The GUID and
                            // Selection columns must exist in the table, or the indexer returns
                            // null and the exception is caught by the caller.
                            int ordinal = dt.Columns[RECORDSETGUID].Ordinal + 1;
                            GridView1.Columns[ordinal].Visible = false;

                            ordinal = dt.Columns["Selection"].Ordinal + 1;
                            GridView1.Columns[ordinal].Visible = false;

                        }//End of if loop for Datatable.
                        else
                        {
                            logger.Debug("DataTable row count = {0}");

                            lblMessage = (System.Web.UI.WebControls.Label)Page.FindControl("lblMessage");
                            lblMessage.Text = "No results found.";

                            GridView1.DataSource = null;
                            GridView1.DataBind();

                            logger.Debug("Datasource of gridview set to null, and gridview bound.");

                            return;
                        }//End of else from if loop for dt != null && dt.Rows.Count > 0.

                        logger.Debug("About to set formxmls in ViewState.");

                        // Only the formxmls fragment is kept, as text in ViewState, so postbacks
                        // can rebuild the document RowDataBound searches.
                        XmlNode formxmls = theResultXMLDocument.SelectSingleNode("//formxmls");
                        if (formxmls != null)
                        {
                            ViewState[FORMXMLS] = formxmls.OuterXml;

                            logger.Debug("Set formxmls in ViewState.");
                        }//End of if loop for formxmls != null.

                    }//End of else if loop for PageLookup.

                }//End of if Postback

            }//End of Try
            catch (System.Exception ex)
            {
                logger.Error("Exception thrown: {0} ", ex.ToString());

                // The message is script-encoded here and shown in an alert by GetJavaScript.
                // Response.Write puts the script ahead of the page markup.
                strException =
                    SPEncode.ScriptEncode(ex.Message);

                Response.Write(GetJavaScript(true));

            }//End of Catch

            trace_logger.Exiting();

        }//End of GetResultOutput.

        /// <summary>
        /// Gets the set Field Binding.
        /// </summary>
        private void SetFieldBinding()
        {
            trace_logger.Entering();

            if (ViewState[FIELDBINDING] != null)
            {
                string theFieldBinding = ViewState[FIELDBINDING].ToString();

                if (!string.IsNullOrEmpty(theFieldBinding))
                {
                    // The binding is turned into a document-wide path. Example: "Name" becomes
                    // "//my:Name".
                    theFieldBinding = MYALLNODEPREFIX + theFieldBinding;
                    fields = new string[] { theFieldBinding };
                }//End of if loop where theFieldBinding is not null or empty.
            }//End of if loop for ViewState[FIELDBINDING] != null.

            trace_logger.Exiting();
        }//End of SetFieldBinding.

        /// <summary>
        /// Inserts controls and columns dynamically into the GridView.
        /// </summary>
        private void AddColumnsToGridView(System.Data.DataTable theTable)
        {
            GridView1 = (System.Web.UI.WebControls.GridView)Page.FindControl("GridViewRecords");

            GridView1.Columns.Clear();

            if (string.Compare(ViewState[LOOKUPTYPE].ToString().ToLower(),
                               WEBSERVICEFIELDLOOKUPSTRING,
                               StringComparison.InvariantCultureIgnoreCase) == 0)
            {//Start of if loop for FieldLookup

                foreach (DataColumn daCol in theTable.Columns)
                {
                    System.Web.UI.WebControls.TemplateField theTemplateField
                        = new System.Web.UI.WebControls.TemplateField();

                    theTemplateField.HeaderTemplate =
                             new GridViewTemplate(TemplateType.FieldLookUpHeader, daCol.ColumnName);

                    theTemplateField.ItemTemplate =
                        new GridViewTemplate(TemplateType.FieldLookUpItem, daCol.ColumnName);

                    GridView1.Columns.Add(theTemplateField);

                }//Start of Foreach loop for Columns in Table.

                SetFieldBinding();
            }//End of if loop for FieldLookup
            else
            {//Else part for FieldLookup

                System.Web.UI.WebControls.TemplateField selectTemplateField =
                    new System.Web.UI.WebControls.TemplateField();

                selectTemplateField.HeaderTemplate
                    = new GridViewTemplate(TemplateType.PageLookUpHeader, "Select", "Select");

                selectTemplateField.ItemTemplate =
                        new GridViewTemplate(TemplateType.PageLookUpSelectLink, "Select", "Select");

                GridView1.Columns.Add(selectTemplateField);

                foreach (DataColumn daCol in theTable.Columns)
                {
                    System.Web.UI.WebControls.TemplateField theTemplateField
                        = new System.Web.UI.WebControls.TemplateField();

                    theTemplateField.HeaderTemplate =
                        new GridViewTemplate(TemplateType.PageLookUpHeader, daCol.ColumnName, daCol.Caption);

                    theTemplateField.HeaderStyle.HorizontalAlign = HorizontalAlign.Left;

                    theTemplateField.ItemTemplate =
                        new GridViewTemplate(TemplateType.PageLookUpItem, daCol.ColumnName, daCol.Caption);

                    theTemplateField.ItemStyle.HorizontalAlign = HorizontalAlign.Left;

                    GridView1.Columns.Add(theTemplateField);
                }//Start of Foreach loop for Columns in Table.
            }//End of Else part for FieldLookup
        }//End of AddColumnsToGridView

        #region Page Lookup related functions

        /// <summary>
        /// Populates the MapTables with the mapping information between Loops, Nodes
        /// and the webService Fields
        /// </summary>
        private void GetLoopsAndFieldMapTable(SVRemotable.TalberenWebServiceData theService)
        {
            trace_logger.Entering();

            try
            {//Start of try...catch

                foreach (SVRemotable.TalberenMappingData theMappingData in theService.InputMappingItems)
                {
                    string theWebServiceFieldName = theMappingData.WebServiceField;

                    int nDotIndex = theWebServiceFieldName.LastIndexOf(".");
                    if (-1 != nDotIndex)
                    {
                        theWebServiceFieldName = theWebServiceFieldName.Substring(nDotIndex + 1);
                    }//End of if loop for nDotIndex != -1.

                    //Getting the Loop Information.
                    if (theMappingData.Repeating)
                    {//Start of if loop
                        // A repeating mapping needs at least one dot in its web service field.
                        // With none, nDotIndex is -1 and Substring throws, which is logged and
                        // rethrown. Example: "Header.Items.Material" gives field "Material" and
                        // loop "Items".
                        string theRepeatingGroup =
                            theMappingData.WebServiceField.Substring(0, nDotIndex);

                        nDotIndex = theRepeatingGroup.LastIndexOf(".");
                        if (-1 != nDotIndex)
                        {
                            theRepeatingGroup = theRepeatingGroup.Substring(nDotIndex + 1);
                        }//End of if loop for nDotIndex != -1

                        // Only the first mapping seen for a loop sets its path. Later fields of
                        // the same loop are added to the field map only.
                        if (null == theLoopsTable[theRepeatingGroup])
                        {
                            theLoopsTable[theRepeatingGroup] =
                                (MYCURRENTNODEPREFIX + theMappingData.FormField);

                            logger.Debug("Added loop. Name of the loop is {0}.", theRepeatingGroup);
                        }//End of if loop for theLoopsTable[theRepeatingGroup] = null.

                    }//End of if loop for theMappingData.Repeating

                    // Keys are the short names after the last dot, so two mappings ending in the
                    // same name overwrite each other and the later one wins.
                    theFieldMapTable[theWebServiceFieldName] = (MYCURRENTNODEPREFIX + theMappingData.FormField);

                    logger.Debug("Added field to the maptable. Name of the field is {0}.", theWebServiceFieldName);

                }//End of Foreach
            }//End of try
            catch (System.Exception ex)
            {
                logger.Error("Error Occured: {0}", ex.Message);
                throw;
            }//End of Catch ex

            trace_logger.Exiting();
        }//End of GetLoopsAndFieldMapTable()

        /// <summary>
        /// Returns the Formfield for the corresponding wsField
        /// </summary>
        /// <param name="theWebServiceField"></param>
        /// <returns></returns>
        private string GetFormFieldForWebServiceField(string theWebServiceField)
        {
            trace_logger.Entering();

            string result = string.Empty;

            try
            {
                // A missing key gives null, and ToString then throws. The exception is logged and
                // rethrown, so every result leaf needs a mapping.
                result = theFieldMapTable[theWebServiceField].ToString();
                logger.Debug("Form field for webservice field '{0}' is '{1}'.", theWebServiceField, result);
            }//End of Try
            catch (System.Exception ex)
            {
                logger.Error("Error Occured: {0}", ex.Message);
                throw;
            }//End of Catch ex

            trace_logger.Exiting();

            return result;
        }//End of GetFormFieldForWebServiceField()

        /// <summary>
        /// Fills up the xml using the webService Result
        /// </summary>
        private void FillXML(XmlNode theNewNode,
                            XmlNode theResultXML,
                            XmlNamespaceManager theNameSpaceManager)
        {
            trace_logger.Entering();

            if ((null != theNewNode) && (null != theResultXML.ChildNodes))
            {
                Hashtable hashLoops = new Hashtable();

                foreach (XmlNode theCurrentNode in theResultXML.ChildNodes)
                {
                    // A node counts as a leaf when it has no children or exactly one text child.
                    // This test runs before the loop lookup, so a loop-named element holding only
                    // text is filled as a field.
                    if ((false == theCurrentNode.HasChildNodes)
                        ||
                        ((null != theCurrentNode.ChildNodes)
                        &&
                        (1 == theCurrentNode.ChildNodes.Count)
                        &&
                        (XmlNodeType.Text == theCurrentNode.ChildNodes[0].NodeType)))
                    {
                        //The CurrentNode is a Single (Text or Field) Node. For a text node we need to explicitly
                        //check if It HasSingle Child Node: the  Text Node.
                        logger.Debug("Current node, {0} is a single text node.", theCurrentNode.Name);

                        //User Single List Field Update
                        string theFormField = GetFormFieldForWebServiceField(theCurrentNode.Name);

                        XmlNode theFormXmlNode = theNewNode.SelectSingleNode(theFormField, theNameSpaceManager);

                        if (null != theFormXmlNode)
                        {
                            theFormXmlNode.InnerText = theCurrentNode.InnerText;

                            // Dropping the leading "." turns the relative ".//my:X" into the
                            // document-wide "//my:X". This is the form pushed to the opener's
                            // SVFormUpdatedXPaths, and each path is recorded only once.
                            string strMatchXPath = theFormField.Substring(1);

                            if (!string.IsNullOrEmpty(strMatchXPath) && null == theUpdatedXPaths[strMatchXPath])
                            {
                                theUpdatedXPaths.Add(strMatchXPath, 1);
                            }
                        }//End of if loop for theFormXmlNode != null.

                    }//End of if loop for !CurrentNode.HasChildNodes.
                    else if (theLoopsTable[theCurrentNode.Name] != null)
                    {                        
                        //The Current Node is the Repeating Node. Each Node which contains
                        //XmlNodetype == Element will be of this type.
                        logger.Debug("Current node, {0} is a loop node.", theCurrentNode.Name);

                        string theNodePath = theLoopsTable[theCurrentNode.Name].ToString();

                        XmlNode aNode = theNewNode.SelectSingleNode(theNodePath, theNameSpaceManager);

                        if (null != aNode)
                        {
                            // The parent of the mapped field node is the repeat element. Its
                            // prefixed name, such as "my:Row", is resolved through the namespace
                            // manager.
                            string xPathExpression = ".//" + aNode.ParentNode.Name;

                            XmlNodeList theMNodes = theNewNode.SelectNodes(xPathExpression, theNameSpaceManager);

                            if (theMNodes.Count > 0)
                            {
                                // The first existing repeat instance is the template. It is cloned
                                // once per result loop element, filled, and appended after the
                                // current last instance, so result rows keep their order.
                                XmlNode theFirstNode = theMNodes[0];
                                XmlNode theLastNode = theMNodes[theMNodes.Count - 1];
                                bool isInserted = false;

                                XmlNode clonedPageNode = theFirstNode.CloneNode(true);

                                FillXML(clonedPageNode, theCurrentNode, theNameSpaceManager);

                                theLastNode.ParentNode.InsertAfter(clonedPageNode, theLastNode);

                                isInserted = true;

                                if (isInserted)
                                {
                                    if (null == hashLoops[theFirstNode.Name])
                                    {
                                        hashLoops.Add(theFirstNode.Name, theFirstNode);
                                    }//End of if loop for hashLoops[theFirstNode.Name] = null

                                }//End of if loop for isInserted

                            }//End of if loop for theMNodes.Count > 0

                        }//End of if loop for aNode != null.
                    }
                    else
                    {
                        //The Node is the Group ID Node. It is processed.
                        logger.Debug("Current node, {0} is a group node.", theCurrentNode.Name);

                        // A group node is descended into through the first element of its name
                        // under the same parent, not necessarily theCurrentNode itself.
                        XmlNodeList aNodeList =
                            theCurrentNode.ParentNode.SelectNodes(".//" + theCurrentNode.Name);

                        FillXML(theNewNode, aNodeList[0], theNameSpaceManager);
                    }//End of else

                }//End of Foreach

                // Template instances are removed only after the loop over the result children has
                // finished. Each new clone still has to be copied from the template during the
                // loop. Keying by element name removes each template once, however many rows used
                // it. Example: one template and three result rows leave three filled rows.
                if (hashLoops.Count > 0)
                {
                    foreach (DictionaryEntry de in hashLoops)
                    {
                        XmlNode theLoopNode = (XmlNode)de.Value;
                        theLoopNode.ParentNode.RemoveChild(theLoopNode);
                    }//End of Foreach loop for hashLoops
                }//End of if loop for hashLoops.Count > 0

            }//End of if loop for theNewNode != null and theResultXML.ChildNodes != null
            trace_logger.Exiting();

        }//End of FillXML()

        /// <summary>
        /// Performs all the Cleaning up and XML Merging for the FORMXML and the WebService Result XML
        /// </summary>
        /// <returns></returns>
        private string GetNewFormXML(string theResultXML)
        {
            trace_logger.Entering();

            string theNewFormXML = String.Empty;

            // An empty result returns an empty string, not the original form XML.
            if (false == string.IsNullOrEmpty(theResultXML))
            {
                SVRemotable.TalberenWebServiceData theService =
                    (SVRemotable.TalberenWebServiceData)ViewState[LOOKUPWEBSERVICEOBJECT];

                //First see if grouppath is there...If it is then get the group node underneath that, otherwise..fail...
                XmlDocument origXmlDoc = new XmlDocument();
                // FORMXML holds the form XML from the first request and is never rewritten, so
                // each selection merges into that copy.
                origXmlDoc.LoadXml(ViewState[FORMXML].ToString());

                XmlNamespaceManager nm = SVCoreUtility.LoadXmlNamespace(origXmlDoc);

                XmlNode theNode = null;

                if (theService.IsRepeating)
                {
                    string theParentName = MYPREFIX + theService.GroupName + "_Repeat";
                    string repeatSVFormElementId = ViewState[SVFORMELEMENTID].ToString();

                    // Get the repeating group node and go up the SharePoint form xml tree till we find
                    // the node with the Repeating group node's name.
                    XmlNode repeatSVNode = origXmlDoc.SelectSingleNode("//*[@SVFormElementId=" + ToXPathLiteral(repeatSVFormElementId) + "]", nm);
                    if (null != repeatSVNode)
                    {
                        // Walks up the ancestors of the control's element, nearest first, to the
                        // enclosing repeat container. For GroupName "Items" the target is
                        // "my:Items_Repeat". If no such ancestor exists, theNode stays null and
                        // the form XML comes back unmerged.
                        for (XmlNode aNode = repeatSVNode.ParentNode; aNode != null; aNode = aNode.ParentNode)
                        {
                            if (aNode.Name.Equals(theParentName))
                            {
                                theNode = aNode;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    theNode = origXmlDoc.SelectSingleNode(MYALLNODEPREFIX + theService.GroupName, nm);
                }

                // If the group node is not found, no mapping happens and the original form XML is
                // returned as it was.
                if (null != theNode)
                {
                    logger.Debug("About to populate map tables for loops and fields.");

                    // The map tables must be filled before CleanXML and FillXML, which both
                    // iterate them.
                    GetLoopsAndFieldMapTable(theService);

                    logger.Debug("Populated map tables for loops and fields.");

                    logger.Debug("About to clean formxml.");

                    // Cleaning comes before filling, so extra repeat instances and old mapped
                    // values are removed before the selected record's values are written in.
                    CleanXML(theNode, nm);

                    logger.Debug("Cleaned formxml.");

                    XmlDocument xmlDocument = new XmlDocument();

                    xmlDocument.LoadXml(theResultXML);

                    logger.Debug("About to get resulting FORMXML.");

                    FillXML(theNode, xmlDocument.DocumentElement, nm);
                }//End of if loop for theNode != null.

                theNewFormXML = origXmlDoc.OuterXml;

                logger.Debug("New formXML formed is {0}.", theNewFormXML);

            }//End of if loop for theResultXML != null and theResultXML.Length>0

            trace_logger.Exiting();

            return theNewFormXML;
        }//End of GetNewFormXML()

        /// <summary>
        /// Cleans up the ChildNodes that are not really required
        /// </summary>
        /// <param name="theNode"></param>
        /// <param name="theNameSpaceManager"></param>
        private void CleanXML(XmlNode theNode, XmlNamespaceManager theNameSpaceManager)
        {
            trace_logger.Entering();

            if ((null != theNode.ChildNodes) && (theNode.ChildNodes.Count > 0))
            {
                foreach (DictionaryEntry de in theLoopsTable)
                {
                    string currentNode = de.Value.ToString();

                    XmlNodeList theSet = theNode.SelectNodes(currentNode, theNameSpaceManager);

                    if ((null != theSet) && (theSet.Count > 1))
                    {
                        // Keeps the first instance of each loop and removes the rest, leaving one
                        // template for FillXML. An instance is the parent of the matched field
                        // node.
                        for (int i = 1; i < theSet.Count; i++)
                        {
                            XmlNode theChild = theSet[i].ParentNode;
                            if (null != theChild.ParentNode)
                            {
                                theChild.ParentNode.RemoveChild(theChild);
                            }//End of if loop for the CurrentNode not null.
                        }//End of For Loop.
                    }//End of if loop for check if the set has more than one element.
                }//End of Foreach

                hashCredFields = (Hashtable)ViewState[HASHCREDENTIALS];

                foreach (DictionaryEntry de in theFieldMapTable)
                {
                    // Mapped fields are blanked unless their credential entry holds a value. Those
                    // entries keep their text, and a key present with a null value is blanked like
                    // any other field.
                    if (null == hashCredFields[de.Key.ToString()])
                    {
                        string currentNode = de.Value.ToString();
                        XmlNodeList theSet = theNode.SelectNodes(currentNode, theNameSpaceManager);

                        foreach (XmlNode currentXmlNode in theSet)
                        {
                            currentXmlNode.InnerText = string.Empty;
                        }
                    }//End of if loop for hashCredFields 
                }//End of Foreach
            }//End of if loop for theNode.ChildNodes != null and theNode.ChildNodes.Count > 0

            trace_logger.Exiting();
        }//End of CleanXML()

        #endregion Page Lookup related functions

        /// <summary>
        /// Checks if the Dependency Fields that are Mandatory are filled or not.
        /// </summary>
        private bool CheckMandatoryFields()
        {
            trace_logger.Entering();

            bool result = true;

            System.Web.UI.WebControls.Panel thePanel = (System.Web.UI.WebControls.Panel)Page.FindControl("Panel1");

            System.Collections.ArrayList theDependentFields = (System.Collections.ArrayList)ViewState[DEPENDENTFIELDS];

            foreach (Field tvar in theDependentFields)
            {//Start of foreach loop for DependentFields.

                // Only mandatory fields are checked, and only their first box. Whitespace alone
                // counts as empty.
                if (tvar.IsMandatory)
                {//Start of if loop for tvar.IsMandatory.
                    TextBox tempTxt = (TextBox)thePanel.FindControl("Txt" + tvar.FieldWsdlName);

                    if (tempTxt != null)
                    {
                        if (tempTxt.Text.Trim().Equals(string.Empty))
                        {
                            // The parent is a TableCell because DisplayDependencyFieldsOutput puts
                            // every box in a table cell. The message is added next to the box.
                            System.Web.UI.Control ctrl = tempTxt.Parent;

                            TableCell tc = (TableCell)ctrl;

                            Label lbl = new Label();
                            lbl.Text = tvar.Description + " is a mandatory field.";
                            lbl.ForeColor = Color.Red;

                            tc.Controls.Add(lbl);

                            result = false;

                            // Stops at the first empty mandatory field, so only one message is
                            // shown per search.
                            break;
                        }//End of if loop for Empty Text.
                    }//End of if loop tempTxt != null.
                }//End of if loop for tvar.IsMandatory.
            }//End of foreach loop for DependentFields

            trace_logger.Exiting();

            return result;
        }//End for CheckMandatoryFields.

        /// <summary>
        /// Event handler for Page_Load.
        /// </summary>
        private void Page_Load(object sender, System.EventArgs ev)
        {
            trace_logger.Entering();

            string _error = string.Empty;

            try
            {//Start of try

                Hashtable htControls = null;

                lblMessage = (System.Web.UI.WebControls.Label)Page.FindControl("lblMessage");
                // Cleared on every request so an earlier "No results found." does not remain.
                lblMessage.Text = String.Empty;

                if (!Page.IsPostBack)
                {//If Page Initializations and Controls Rendering..renderer only for PostBack.
                    IFormSourceFactory formSourceFactory =
                        (IFormSourceFactory)(InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory)));

                    SPWeb web = SPControl.GetContextWeb(Context);

                    IFormSource formSource = formSourceFactory.GetFormSource(web.Url);

                    string formReference = Request[SVFORMREFERENCE];
                    string fieldName = Request[SVFIELD];
                    string strXml = Request[SVXML];

                    string theFormElementId = Request[SVFORMELEMENTID];
                    ViewState[SVFORMELEMENTID] = theFormElementId;

                    // Backslashes in the form reference become semicolons for FormIdentifier.
                    // Example: "lib\form" becomes "lib;form". configurationContext was set in
                    // OnInit.
                    IForm form = formSource.GetForm(configurationContext,
                                                                    new FormIdentifier(formReference.Replace("\\", ";")),
                                                                true);

                    string controlReference = Request[SVVIEWNAME];

                    string theFormLibraryName = Request[SVFORMLIBRARYNAME];

                    FormZombie theFormZombie = form.GetFormZombie(controlReference);

                    htControls = theFormZombie.TalberenWebServiceLookupControls;

                    // From here on the entry for the requested field must exist, or the null
                    // reference is caught below.
                    htControls = (Hashtable)htControls[fieldName];

                    if (htControls[LOOKUPTYPE] != null)
                    {
                        ViewState[LOOKUPTYPE] = htControls[LOOKUPTYPE].ToString();
                    }//End of if loop for htControls[LOOKUPTYPE] != null

                    if (htControls[WEBSERVICENAME] != null)
                    {
                        ViewState[WEBSERVICENAME] = htControls[WEBSERVICENAME].ToString();
                    }//End of if loop for htControls[WEBSERVICENAME] != null

                    if (htControls[LOVFIELD] != null)
                    {
                        ViewState[LOVFIELD] = htControls[LOVFIELD].ToString();
                    }//End of if loop for htControls[LOVFIELD] != null.
                    else
                    {
                        // Both missing arguments are collected and thrown together, ending in an
                        // alert and window.close.
                        _error +=
                            "Web Service Field Argument missing..\n";
                    }//End of else from if loop for htControls[LOVFIELD] != null.

                    if (htControls[FIELDBINDING] != null)
                    {
                        ViewState[FIELDBINDING] = htControls[FIELDBINDING].ToString();
                    }//End of if loop for htControls[FIELDBINDING] != null.
                    else
                    {
                        _error +=
                            "Set Field Argument missing..\n";
                    }//End of else from if loop for htControls[FIELDBINDING] != null.

                    if (!string.IsNullOrEmpty(_error))
                    {
                        throw new System.Exception(_error);
                    }

                    int numOfRecords = DEFAULTRECORDCOUNT;
                    if (htControls[PAGESIZE] != null)
                    {
                        numOfRecords =
                            Convert.ToInt32(htControls[PAGESIZE]);
                    }//End of if loop for htControls[PAGESIZE] != null.

                    hdnPageSize.Value = numOfRecords.ToString();

                    XmlDocument origXmlDoc = new XmlDocument();
                    // Loading the XML checks it and makes it searchable. The original string is
                    // what FORMXML keeps.
                    origXmlDoc.LoadXml(strXml);

                    ViewState[FORMXML] = strXml;

                    XmlNode theFormElementNode = origXmlDoc.SelectSingleNode("//*[@SVFormElementId=" + ToXPathLiteral(theFormElementId) + "]");

                    // The element XPath is stored only when an element with this SVFormElementId
                    // exists, and field lookups pass it to SVFormSetLookupField.
                    if (theFormElementNode != null)
                    {
                        formElementXPath =
                            FormUtility.GetXPath(theFormElementNode, true);

                        ViewState[FORMELEMENTXPATH] = formElementXPath;
                    }//End of if loop for theFormElementNode != null.

                    SVRemotable.TalberenWebServiceData theDataService =
                        LookupHelper.GetWebServiceLookupWebServiceObject(ViewState[WEBSERVICENAME].ToString(),
                                                                        theFormLibraryName);

                    // ServiceName is set only for a non-empty third-party name, and otherwise
                    // stays unset.
                    if (!string.IsNullOrEmpty(theDataService.ThirdPartyServiceName))
                    {
                        ViewState[SERVICENAME] = theDataService.ThirdPartyServiceName;
                    }//End of if loop for !string.IsNullOrEmpty(theDataService.ThirdPartyServiceName)

                    ViewState[LOOKUPWEBSERVICEOBJECT] = theDataService;

                }//End of if loop for !Page.IsPostBack

                // Runs on every request, postbacks included, because the dependency text boxes are
                // created in code and must be recreated with the same IDs before the search
                // handler can read the typed values. ViewState must therefore still hold
                // DEPENDENTFIELDS after the first request.
                WebServiceLookup();

                // The GridView columns are template fields added in code and are not kept between
                // requests. So the columns are rebuilt and bound again from the stored DataTable,
                // which lets SelectedIndexChanged find the chosen row and its hidden form XML.
                // This also runs in the same request that first stored the table.
                if (ViewState[GRIDVIEWLOOKUPDATASOURCE] != null)
                {//Start of Post Back Handling.
                    if (string.Compare(ViewState[LOOKUPTYPE].ToString().ToLower(),
                                        WEBSERVICEFIELDLOOKUPSTRING,
                                        StringComparison.InvariantCultureIgnoreCase) == 0)
                    {//Start of if loop for Web Service Field Lookup
                        System.Data.DataTable theDataTable
                            = (System.Data.DataTable)ViewState[GRIDVIEWLOOKUPDATASOURCE];

                        if (theDataTable != null && theDataTable.Rows.Count > 0)
                        {//Start if loop for DataTable != null
                            AddColumnsToGridView(theDataTable);
                            GridView1.DataSource = theDataTable;
                            GridView1.DataBind();
                        }//End of If loop for DataTable != null
                    }//End of if loop for Web Service Field Lookup
                    else
                    {//Else part for Web Service Field Lookup
                        // RowDataBound looks up each row's formxml by GUID in
                        // theResultXMLDocument. On postbacks that document is rebuilt from the
                        // formxmls fragment saved in GetResultOutput. The "//formxml[@guid=...]"
                        // path matches both the full result and this fragment.
                        if (ViewState[FORMXMLS] != null)
                        {
                            theResultXMLDocument = new XmlDocument();
                            theResultXMLDocument.LoadXml(ViewState[FORMXMLS].ToString());
                        }//End of if loop for ViewState[FORMXMLS] != null

                        System.Data.DataTable dt =
                                (System.Data.DataTable)ViewState[GRIDVIEWLOOKUPDATASOURCE];

                        if (dt.Rows.Count > 0)
                        {
                            theLastGUID = dt.Rows[0][RECORDSETGUID].ToString();

                            AddColumnsToGridView(dt);

                            GridView1.DataSource = dt;
                            GridView1.DataBind();

                            // Same +1 offset as in GetResultOutput, because the Select column is
                            // added first. The hidden columns are not remembered between requests,
                            // so they are hidden again on every rebind.
                            int ordinal = dt.Columns[RECORDSETGUID].Ordinal + 1;
                            GridView1.Columns[ordinal].Visible = false;

                            ordinal = dt.Columns["Selection"].Ordinal + 1;
                            GridView1.Columns[ordinal].Visible = false;
                        }//End of If loop dt.Rows.Count > 0
                    }//End of else part for Web Service Field Lookup
                }//End of Post Back Handling.
            }//End of Try
            catch (System.Exception ex)
            {
                logger.Error("Exception thrown: {0} ", ex.ToString());

                strException =
                    SPEncode.ScriptEncode(ex.Message);

                Response.Write(GetJavaScript(true));

            }//End of Catch

            trace_logger.Exiting();

        }//End of Page_Load

        /// <summary>
        /// Returns the output in the form of javascript code to call the close function or to render
        /// the error message in the lookup page.
        /// </summary>
        protected string GetJavaScript(bool bCloseWindow)
        {
            return GetJavaScript(bCloseWindow, string.Empty);
        }

        /// <summary>
        /// Returns the output in the form of javascript code to call the close function or to render
        /// the error message in the lookup page, where the scriptletToRun is a script string which
        /// is run before close is called.
        /// </summary>
        /// <param name="bCloseWindow"></param>
        /// <param name="theScript"></param>
        protected string GetJavaScript(bool bCloseWindow, string theScript)
        {
            StringWriter oTemp = new StringWriter() ;
            string result = string.Empty; 

            trace_logger.Entering();
        
            try
            {
                oTemp.WriteLine("<script language=\"javascript\">");

                // With no exception message the result is an empty string, so Response.Write
                // outputs nothing.
                if (strException != null && strException.Length > 0)
                {
                    strException =
                        strException.Replace("'", "");
                    
                    // The message goes inside a single-quoted alert literal, which is why
                    // apostrophes are removed first.
                    oTemp.WriteLine(String.Format("alert('{0}');", strException));
                    oTemp.WriteLine(theScript);

                    // Closing the window ends the dialog after the user has seen the alert.
                    if (bCloseWindow)
                        oTemp.WriteLine("window.close();");

                    oTemp.Write("</script>");
                    oTemp.Close();

                    trace_logger.Exiting();

                    result = oTemp.ToString();

                }//End of If
            }
            catch (System.Exception theException)
            {
                logger.Error("Exception thrown: {0}", theException.ToString());
                throw;
            }//End of catch.

            return result;

        }//End of GetJavaScript
		
        #region Web Form Designer generated code
        /// <summary>
        /// Event handler for onInit.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            // Created before Load because Page_Load passes it to GetForm.
            configurationContext = 
                new SVConfigurationContext(SPControl.GetContextWeb(Context).Url);

            base.OnInit(e);
        }//End of OnInit

        /// <summary>
        /// Event handler for InitializeComponent.
        /// </summary>
        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);
        }//End of InitializeComponent.
        #endregion Web Form Designer generated code

        #region Common web service page lookup related code

        /// <summary>
        /// Dynamically creates RowHeaders for the GridView.
        /// </summary>
        protected void GridView1_PreRender(object sender, EventArgs e)
        {
            if (GridView1 != null)
            {
                // Skipped after an error. Otherwise the header row renders inside a thead section.
                if (strException == null || strException.Length <= 0)
                {
                    GridView1.UseAccessibleHeader = false;

                    if (GridView1.HeaderRow != null)
                    {
                        GridView1.HeaderRow.TableSection = TableRowSection.TableHeader;
                    }
                }
            }
        }

        /// <summary>
        /// Event handler for GridView SelectedIndexChanged.
        /// For Field Lookup returns the values identified through the GridView.
        /// For Page Lookup returns the XML of the row selected through the GridView
        /// after the mapping is applied.
        /// </summary>
        protected void GridView1_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            trace_logger.Entering();

            try
            {//Start of try...catch

                GridView1 = (System.Web.UI.WebControls.GridView)Page.FindControl("GridViewRecords");

                GridViewRow theRow = GridView1.SelectedRow;

                // If the row has no hidden field, an empty result is merged, and GetNewFormXML
                // returns an empty string.
                HiddenField hidFormxml = (System.Web.UI.WebControls.HiddenField)theRow.FindControl("formxml");

                string theFormXmlFromResults = string.Empty;

                if (hidFormxml != null)
                {
                    theFormXmlFromResults = hidFormxml.Value;
                }//End of if loop for hidFormxml != null.

                string theFormXmlOriginal = ViewState[FORMXML].ToString();
                string theResultingXml = GetNewFormXML(theFormXmlFromResults);

                System.IO.StringWriter theOutStringWriter = new System.IO.StringWriter();
                theOutStringWriter.WriteLine("<script>");
                theOutStringWriter.WriteLine("window.opener.SVShowHideOverlayLookup('true');");

                // The merged form XML is script-encoded inside a single-quoted literal. The
                // changed-node list compares the form XML as it was when the dialog opened with
                // the merged result.
                theOutStringWriter.WriteLine("var SVNewFormXml = \'" + SPEncode.ScriptEncode(theResultingXml) + "\';");
                theOutStringWriter.WriteLine("var SVQueryChangedNodes = new Array();");
                theOutStringWriter.WriteLine(GetChangedNodeArray(theFormXmlOriginal, theResultingXml));
                theOutStringWriter.WriteLine("window.opener.SVFormSetQueryData(SVNewFormXml, SVQueryChangedNodes);");

                foreach (DictionaryEntry de in theUpdatedXPaths)
                {
                    theOutStringWriter.WriteLine("window.opener.SVFormUpdatedXPaths.push('" + SPEncode.ScriptEncode(de.Key.ToString()) + "');");
                }

                theOutStringWriter.WriteLine("window.close();");
                theOutStringWriter.WriteLine("window.opener.SVShowHideOverlayLookup('false');");
                theOutStringWriter.WriteLine("</script>");

                // The key "Close" allows one registration per type, so a second registration in
                // the same request is ignored.
                Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "Close", theOutStringWriter.ToString());
            }
            catch (System.Exception ex)
            {
                logger.Error("Exception thrown: {0} ", ex.ToString());

                strException =
                    SPEncode.ScriptEncode(ex.Message);

                // The extra script clears the opener's overlay before the popup closes on error.
                Response.Write(GetJavaScript(true, "window.opener.SVShowHideOverlayLookup('false');"));

            }//End of Catch

            trace_logger.Exiting();
        }

        /// <summary>
        /// Event handler for GridView1 RowDataBound.
        /// Makes the required controls in each row of the GridView visible.
        /// </summary>
        protected void GridView1_RowDataBound(object sender, System.Web.UI.WebControls.GridViewRowEventArgs e)
        {
            trace_logger.Entering();

            try
            {//Start of try...catch

                string value = string.Empty;
                StringWriter theTempStringWriter = new StringWriter();

                if (string.Compare(ViewState[LOOKUPTYPE].ToString().ToLower(),
                                    WEBSERVICEFIELDLOOKUPSTRING,
                                    StringComparison.InvariantCultureIgnoreCase) == 0)
                {//Start of if loop for FieldLookup

                    // Header and footer rows are skipped, and only data rows get a link.
                    if (e.Row.RowType == System.Web.UI.WebControls.DataControlRowType.DataRow)
                    {//Start of if loop for checking for DataRow.
                        DataRowView theDataRowView = (DataRowView)e.Row.DataItem;

                        DataRow theDataRow = theDataRowView.Row;

                        if (theDataRow[0] != null)
                        {
                            value = theDataRow[0].ToString();
                        }//End of if loop for theDataRow[0] != null.

                        theTempStringWriter.Write("javascript:var theFields = new Array(");

                        // The JavaScript array holds every bound field path, but theValues holds
                        // only the first column of the row. Each entry is script-encoded.
                        for (int i = 0; i < fields.Length; i++)
                        {
                            theTempStringWriter.Write("'" + SPEncode.ScriptEncode(fields[i]) + "'");

                            if (i < fields.Length - 1)
                            {
                                theTempStringWriter.Write(",");
                            }
                        }

                        theTempStringWriter.WriteLine(");");

                        theTempStringWriter.Write("javascript:var theValues= new Array(");
                        theTempStringWriter.Write("'" + SPEncode.ScriptEncode(value) + "'");

                        theTempStringWriter.WriteLine(");");

                        // The resulting javascript: URL hands the row to the opener's
                        // SVFormSetLookupField together with formElementXPath and append, then
                        // closes the popup. The append field is never assigned, so it is always
                        // false.
                        theTempStringWriter.WriteLine("javascript:var a = new Array();" +
                            "javascript:a.push(new sv_lookup_row(theFields,theValues)); " +
                            "javascript:window.opener.SVFormSetLookupField" +
                            "(a, theFields, '" + formElementXPath + "', " +
                            append.ToString().ToLower() + "); javascript:window.close();");

                        foreach (TableCell cell in e.Row.Cells)
                        {
                            foreach (System.Web.UI.Control ctrl in cell.Controls)
                            {
                                if (ctrl is HyperLink)
                                {
                                    HyperLink theTempLink = (HyperLink)ctrl;

                                    // The script is HTML-decoded before it becomes the link's
                                    // target. Only HyperLink controls in the row receive it.
                                    theTempLink.NavigateUrl =
                                        System.Web.HttpUtility.HtmlDecode(
                                                        theTempStringWriter.ToString()
                                                        );

                                }//End of if loop for ctrl is HyperLink type.
                            }//End of Foreach ctrl in cell.Controls
                        }//End of Foreach cell in e.Row.Cells
                    } //End of if loop for checking for DataRow type.
                }//End of if loop for FieldLookup
                else
                {//Else part for FieldLookup
                    if (string.Compare(ViewState[LOOKUPTYPE].ToString().ToLower(),
                                    WEBSERVICEPAGELOOKUPSTRING,
                                    StringComparison.InvariantCultureIgnoreCase) == 0)
                    {//Start of else if loop for PageLookup.
                        if (e.Row.RowType == System.Web.UI.WebControls.DataControlRowType.DataRow)
                        {//Start of if loop for checking for DataRow.
                            DataRowView theDataRowView = (DataRowView)e.Row.DataItem;
                            string strGuid = theDataRowView[RECORDSETGUID].ToString();

                            if (!string.IsNullOrEmpty(strGuid))
                            {
                                LinkButton theLinkButton =
                                    (LinkButton)e.Row.FindControl("link");

                                theLinkButton.Text = "Select";
                                theLinkButton.CommandName = "select";

                                HiddenField theHiddenField =
                                    (HiddenField)e.Row.FindControl("formXml");

                                // The matching formxml content is parked in the row's hidden
                                // field. GridView1_SelectedIndexChanged later reads it and merges
                                // it into the form. If no formxml has that GUID, the hidden field
                                // stays empty.
                                XmlNode theNode = theResultXMLDocument.SelectSingleNode(
                                                                    "//formxml[@guid=" + ToXPathLiteral(strGuid) + "]");
                                if (theNode != null)
                                {
                                    theHiddenField.Value = theNode.InnerXml;
                                }//End of if loop for theNode != null.

                                if (!string.Equals(theLastGUID, strGuid))
                                {
                                    theLastGUID = strGuid;

                                    // Toggles the band colour at each change of record set. Rows
                                    // with an empty GUID skip this block and take the current band
                                    // colour.
                                    theColor1 = !theColor1;
                                }//End of if loop for theLastGUID != strGuid.
                            }//End of if loop for string.IsNullOrEmpty(strGuid)

                            if (theColor1)
                            {
                                e.Row.BackColor =
                                    System.Drawing.ColorTranslator.FromHtml("#F7F6F3");
                            }//End of if loop for theColor1.
                            else
                            {
                                e.Row.BackColor =
                                     Color.White;
                            }//End of else from if loop for theColor1

                        }//End of if loop for checking for DataRow.
                    }//End of if loop for PageLookup.
                }//End of else part for FieldLookup.

            }//End of try
            catch (System.Exception ex)
            {
                logger.Error("Exception thrown: {0} ", ex.ToString());

                strException =
                    SPEncode.ScriptEncode(ex.Message);

                Response.Write(GetJavaScript(true));

            }//End of Catch

            trace_logger.Exiting();

        }//End of GridView1_RowDataBound

        /// <summary>
        /// Gives an array with the Xpath for which the value has changed so that we can 
        /// do Inter-Node Rules.
        /// </summary>
        /// <returns></returns>
        private string GetChangedNodeArray(string formXml_Original, string formXml)
        {
            trace_logger.Entering();

            string retVal = "";
            if (formXml_Original != null)
            {
                System.Xml.XmlDocument oldDoc = new System.Xml.XmlDocument();
                oldDoc.LoadXml(formXml_Original);
                System.Xml.XmlDocument newDoc = new System.Xml.XmlDocument();
                newDoc.LoadXml(formXml);

                // Each changed leaf arrives as an XPath on its own line. Duplicates are dropped,
                // and each remaining path becomes an SVQueryChangedNodes.push statement. When
                // nothing changed, the split yields one empty string, so one empty entry is
                // pushed.
                string theNodeStr = GetChangedNodes(oldDoc, newDoc);
                Hashtable hashtable = new Hashtable();

                // Only ones which are not present in the hashTable also..
                foreach (string theStr in theNodeStr.Split('\n'))
                {
                    if (null == hashtable[theStr])
                    {
                        retVal += "SVQueryChangedNodes.push('" + theStr + "')\n";
                        hashtable[theStr] = 1;
                    }//End of if loop for hashtable[theStr] == null.
                }
            }

            trace_logger.Exiting();

            return retVal;
        }

        /// <summary>
        /// For the particular node...gives the ChangedNodes..
        /// </summary>
        /// <returns></returns>
        private string GetChangedNodes(XmlNode theOldNode, XmlNode theNewNode)
        {
            trace_logger.Entering();

            System.Xml.XmlNodeList oldChildNodes = theOldNode.ChildNodes;
            System.Xml.XmlNodeList newChildNodes = theNewNode.ChildNodes;

            System.Text.StringBuilder theStrBuilder = new System.Text.StringBuilder();
            ArrayList matchedOldNodes = new ArrayList();

            // We will compare the child nodes (old and new) only if...
            foreach (XmlNode newNode in newChildNodes)
            {
                if (newNode.NodeType == XmlNodeType.Element)
                {
                    // Each new element is paired with the first old element of the same name that
                    // is not yet matched, in document order, so repeated siblings pair by
                    // position. New elements without an old partner are not reported.
                    foreach (XmlNode oldNode in oldChildNodes)
                    {
                        if ((oldNode.NodeType == XmlNodeType.Element) &&
                            (oldNode.Name == newNode.Name) && !matchedOldNodes.Contains(oldNode))
                        {
                            matchedOldNodes.Add(oldNode);
                            string childXml = GetChangedNodes(oldNode, newNode);
                            // If no descendant differs, the texts are compared at this level, so a
                            // node whose children match but whose text differs is still reported
                            // by its own XPath.
                            if (string.IsNullOrEmpty(childXml))
                            {
                                // Now to compare the InnerXML..
                                if (oldNode.InnerText != newNode.InnerText)
                                {
                                    theStrBuilder.Append(FormUtility.GetXPath(newNode, false) + "\n");
                                }
                                break;
                            }
                            else
                            {
                                theStrBuilder.Append(childXml + "\n");
                                break;
                            }
                        }
                    }
                }
            }

            trace_logger.Exiting();

            // Trim removes the trailing newline, so an unchanged subtree returns an empty string
            // to its caller.
            return theStrBuilder.ToString().Trim();

        }

        /// <summary>
        /// Builds an XPath string literal that matches the given value exactly.
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            if (value == null)
            {
                value = string.Empty;
            }

            // With no apostrophe, a single-quoted literal can hold the value as it stands. A null
            // value is treated as empty.
            if (value.IndexOf('\'') == -1)
            {
                return "'" + value + "'";
            }

            if (value.IndexOf('"') == -1)
            {
                return "\"" + value + "\"";
            }

            // When the value has both quote kinds, it is split at each apostrophe and rejoined
            // with concat. Example: a'b"c becomes concat('a',"'",'b"c').
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }
        #endregion Common web service page lookup related code

    }//End of TalberenWebServiceLookupPage class.
}//End of namespace
