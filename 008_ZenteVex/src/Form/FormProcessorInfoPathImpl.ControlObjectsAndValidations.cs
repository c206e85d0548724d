using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.Sql;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using ZenteVex.SharePoint.Impl;
using StructureMap;

namespace ZenteVex.Form {
    /// <summary>
    ///  The default implementation of IFormProcessor interface
    /// </summary>
    public partial class FormProcessorInfoPathImpl : IFormProcessor {

        /// <summary>
        ///  Removes any controls with the specified ClsId.
        ///  </summary>
        ///  <param name="theXmlDocument">The containing XmlDocument</param>
        ///  <param name="theManager">The containing XmlNamespaceManager</param>
        ///  <param name="theClsId">The class id to replace</param>
        private void RemoveCustomControlObjects(XmlDocument theXmlDocument,
                                                XmlNamespaceManager theManager,
                                                string theClsId) {

            trace_logger.Entering();

            //strip out any custom controls
            XmlNodeList objects = theXmlDocument.SelectNodes("//object[@classid='clsid:" + theClsId + "']", theManager);

            if (objects != null) {
                foreach(XmlNode theObject in objects) {
                    theObject.ParentNode.RemoveChild(theObject);
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        ///  Replaces any controls with the specified binding, replacing it with the supplied XmlNode
        ///  fragment.
        ///  </summary>
        ///  <param name="theXmlDocument">The containing XmlDocument</param>
        ///  <param name="theManager">The containing XmlNamespaceManager</param>
        ///  <param name="theBinding">The binding to replace</param>
        ///  <param name="theReplacementNode">The replacement XmlNode</param>
        private void ReplaceCustomControlObject(XmlDocument theXmlDocument,
                                                XmlNamespaceManager theManager,
                                                string theBinding,
                                                XmlNode theReplacementNode) {

            trace_logger.Entering();

            //get the custom control
            XmlNode theObject = theXmlDocument.SelectSingleNode("//object[@xd:binding='" + theBinding + "']", theManager);

            //if the node exists
            if (theObject != null) {
                //replace with the clone
                XmlNode theClone = theReplacementNode.CloneNode(true);
                theObject.ParentNode.ReplaceChild(theClone, theObject);
            }

            trace_logger.Exiting();
        }

        /// <summary>
        ///  Replaces any controls with the specified ClsId, replacing it with the replacement
        ///  XmlNode.  It optionally takes an ArrayList of items for testing purposes.  In
        ///  the event that a match is found but there are no items, the node is
        ///  replaced without any processing.
        ///  </summary>
        ///  <param name="theXmlDocument">The containing XmlDocument</param>
        ///  <param name="theManager">The containing XmlNamespaceManager</param>
        ///  <param name="theClsId">The class id to replace</param>
        ///  <param name="theReplacementNode">The replacement XmlNode</param>
        ///  <param name="theItems">The Items specifying which to replace, and the attributes</param>
        ///  <param name="theModifier">The CustomControlObjectReplacementModifier used to process the nodes before replacement</param>
        private void ReplaceCustomControlObjects(XmlDocument theXmlDocument,
                                                 XmlNamespaceManager theManager,
                                                 string theClsId,
                                                 XmlNode theReplacementNode,
                                                 ArrayList theItems,
                                                 CustomControlObjectReplacementModifier theModifier) {

            trace_logger.Entering();

            //get all custom controls
            XmlNodeList objects = theXmlDocument.SelectNodes("//object[@classid='clsid:" + theClsId + "']", theManager);

            if (objects != null) {
                //go through each custom control
                int newId = 0;
                int newIndex = 0;

                ArrayList theObjectList = new ArrayList();
                foreach (XmlNode theNode in objects) {
                    theObjectList.Add(theNode);
                }

                foreach (XmlNode theObject in theObjectList) {

                    XmlNode theClone = theReplacementNode.CloneNode(true);

                    //process the node clone if theModifier is not null
                    if (theModifier != null) {
                        Hashtable theItem = (Hashtable)theItems[newIndex];
                        theModifier.Modify(theClone, theItem);
                    }

                    newIndex++;

                    if (theClone.Attributes["id"] == null || theClone.Attributes["id"].Value.Length == 0) {
                        //add the id
                        if (theClsId == "6606da2d-bf4a-44fd-8dc5-30419cad4022") {
                            //the attachment control has special requirements, because of the label support
                            //which we place in the attachment div.

                            //add the ID
                            XmlAttribute theId = theXmlDocument.CreateAttribute("id");
                            string theXPathNum = newId.ToString() + "_{position()}";
                            theId.Value = "svattachmentcontainer_" + theXPathNum;
                            theClone.Attributes.Append(theId);

                            if (newId < attachmentControls.Count) {
                                Hashtable theAttachmentProperties = (Hashtable)attachmentControls[newId];
                                if (theAttachmentProperties != null) {
                                    string theAttachmentBinding = (string)theAttachmentProperties["xd:binding"];
                                    if (theAttachmentBinding != null && theAttachmentBinding.Length > 0) {
                                        XmlAttribute theAttachmentBinder = theXmlDocument.CreateAttribute("binding");
                                        theAttachmentBinder.Value = theAttachmentBinding;
                                        theClone.Attributes.Append(theAttachmentBinder);
                                    }
                                }
                            }

                            //add the XPATH statement
                            XmlAttribute theIndex = theXmlDocument.CreateAttribute("index");
                            theIndex.Value = theXPathNum;
                            theClone.Attributes.Append(theIndex);
                        }
                        else {
                            //add the modified ClsId back in for localization
                            XmlAttribute theId = theXmlDocument.CreateAttribute("id");
                            theId.Value = theClsId;
                            theClone.Attributes.Append(theId);

                            //add the index back in for localization
                            XmlAttribute theIndex = theXmlDocument.CreateAttribute("index");
                            theIndex.Value = newId.ToString();
                            theClone.Attributes.Append(theIndex);
                        }

                        newId++;
                    }

                    theObject.ParentNode.ReplaceChild(theClone, theObject);
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        ///  Takes a search command and returns the DataType of its search column
        ///  </summary>
        ///  <param name="theConnectionString">Where to search, type based on theDataObject</param>
        ///  <param name="theCommandText">Command text used to determine the table object to search, type based on theDataObject</param>
        ///  <param name="theSearchColumn">The column name to search on, type based on theDataObject</param>
        ///  <returns>Specific information about the search column</returns>
        private ADODB.DataTypeEnum GetSearchColumnType(string theConnectionString,
                                                       string theCommandText,
                                                       string theSearchColumn) {

            // assign defaults
            ADODB.DataTypeEnum theDataType = ADODB.DataTypeEnum.adVarWChar;

            // process the connection string
            theConnectionString = FormUtility.ProcessConnectionString(theConnectionString, theCommandText);

            // open a connection
            ADODB.Connection theConnection = new ADODB.Connection();
            theConnection.ConnectionString = theConnectionString;
            theConnection.Open(null, null, null, 0);

            // check the state so we can provide a descriptive error message
            if (theConnection.State != (int)ADODB.ObjectStateEnum.adStateOpen) {
                logger.Error("Could not connect to database.");
                throw new Exception(rm.GetString("Form.FormDefaultImpl.DatabaseConnectionError"));
            }

            // use the schema to retrieve table information
            String fromString = "from ";

            // find the from statement so we can get the table name
            ADODB.Recordset theRecordset = null;

            try {

            int fromIndex = theCommandText.ToLower().IndexOf(fromString);
            string tableName = theCommandText.Substring(fromIndex + fromString.Length);
            int nextIndex = tableName.IndexOf(" ");
            if (nextIndex == -1) {
                nextIndex = tableName.Length;
            }

            //get the table name
            tableName = FormUtility.StripBrackets(tableName.Substring(0, nextIndex));

            // Get the column list from the table
            object[] schemaParameters = { null, null, tableName };
            theRecordset = theConnection.OpenSchema(ADODB.SchemaEnum.adSchemaColumns, schemaParameters, Missing.Value);

                //loop through the results
                while (!theRecordset.EOF) {
                    if (FormUtility.StripBrackets(theRecordset.Fields["COLUMN_NAME"].Value.ToString().ToLower())
                        == FormUtility.StripBrackets(theSearchColumn.ToLower())) {
                        theDataType = (ADODB.DataTypeEnum)Enum.ToObject(typeof(ADODB.DataTypeEnum),
                                                                        Convert.ToInt32(theRecordset.Fields["DATA_TYPE"].Value.ToString()));
                        break;
                    }

                    theRecordset.MoveNext();
                }

            } finally {
                // close the recordset if we got it
                if (theRecordset != null)
                    theRecordset.Close();

                // close the connection
                theConnection.Close();
            }

            return theDataType;
        }

        /// <summary>
        ///  Takes a set values string and parses it into the actual node.
        ///  </summary>
        ///  <param name="theValue">The value to parse</param>
        ///  <param name="theXmlPrefix">The prefix to assign</param>
        ///  <returns>The processed set value</returns>
        private string ProcessFieldSetValues(string theValue, string theXmlPrefix) {
            string[] v = theValue.Split(new char[] { ',' });

            // loop through each child
            for (int i = 0; i < v.Length; i++) {
                // strip any spaces
                theValue = v[i];
                theValue = theValue.Trim();

                // if there is no beginning '/'  there is no XPath and we need to add it
                if (!theValue.StartsWith("/")) {
                    // check for prefix
                    if (theValue.IndexOf(":") == -1) {
                        theValue = theXmlPrefix + ":" + theValue;
                    }

                    // add the rest
                    theValue = "//" + theValue;
                }

                v[i] = theValue;
            }

            return String.Join(",", v);
        }

        /// <summary>
        ///  This pre-proccesses all the Form Zombie files to determine if there are Odbc Data Connections in use.
        ///  </summary>
        private void ProcessOdbcLookupControls() {

            // Load all files
            foreach (FormView theView in viewFiles) {
                //get the options from the zombie file (if it's not available then the view was not opened)
                try {
                    Stream stream = System.IO.File.OpenRead(FormUtility.FormZombieFileName(directory, theView.Viewname));
                    using (stream) {
                        System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                        FormZombie theZombie = (FormZombie)formatter.Deserialize(stream);

                        Hashtable theLookupControls = theZombie.LookupControls;
                        if (theLookupControls != null) {
                            foreach (string theKey in theLookupControls.Keys) {
                                Hashtable theLookupObject = (Hashtable)theLookupControls[theKey];
                                string theDataSourceName = (string)theLookupObject["DataSourceName"];
                                if (theDataSourceName.StartsWith("[%")) {
                                    theDataSourceName = SVUtility.ProcessArgumentSubstitutions(theDataSourceName, null, false);
                                }

                                //if it's an ODBC source
                                if (theDataSourceName.IndexOf("=") != -1) {
                                    string theConnectionString = (string)theLookupObject["ConnectionString"];
                                    if (theConnectionString.StartsWith("[%")) {
                                        theConnectionString = SVUtility.ProcessArgumentSubstitutions(theConnectionString, null, false);
                                    }
                                    string theCommandText = (string)theLookupObject["CommandText"];

                                    // See if we have this DataObject already defined
                                    if (formDataObjects.GetDataObject(theDataSourceName) == null) {
                                        //Odbc connections
                                        formDataObjects.Add(new FormDataObjectOdbcImpl(theDataSourceName,
                                                                                       theConnectionString,
                                                                                       theCommandText));
                                    }
                                }
                            }
                        }
                    }
                } catch (FileNotFoundException e) {
                    logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                }
            }
        }

        /// <summary>
        ///  Process the Workflow Participant controls with respect to the Field Pools
        ///  </summary>
        ///  <param name="theWorkflowParticipantControls">An ArrayList of Workflow Participant controls from ZenteVex definition</param>
        private void ProcessWorkflowParticipantControls(ArrayList theWorkflowParticipantControls) {

            trace_logger.Entering();

            //load the field pools
            StringWriter theStringWriter = new StringWriter();
            theStringWriter.WriteLine("var SVFormInternalFieldChangePools =");
            theStringWriter.WriteLine("[");

            //indicator of whether we need a comma or not
            bool needsComma = false;

            foreach (Hashtable theWorkflowParticipant in theWorkflowParticipantControls) {
                // get the control binging
                string controlBinding = (string)theWorkflowParticipant["xd:binding"];

                // if a pool was specified
                if (theWorkflowParticipant["Pool"] != null && ((string[])theWorkflowParticipant["Pool"]).Length > 0) {

                    foreach (string thePool in (string[])theWorkflowParticipant["Pool"]) {
                        String fullPath = thePool;
                        if (fullPath.StartsWith("//")) {
                            fullPath = fullPath.Substring(2);
                        }

                        if (needsComma) {
                            theStringWriter.WriteLine(",");
                        }

                        theStringWriter.Write("\t{ path: '" + fullPath + "', controlBinding: '" + controlBinding + "' }");
                        needsComma = true;
                    }
                }
            }

            theStringWriter.WriteLine("");
            theStringWriter.WriteLine("];");

            theStringWriter.Close();

            fieldChangePoolJavascript = theStringWriter.ToString();

            trace_logger.Exiting();
        }

        /// <summary>
        ///  Process the Attachment Validation controls to create Javascript
        ///  </summary>
        ///  <param name="theControls">An ArrayList of Attachment Validation controls from ZenteVex definition</param>
        private void ProcessAttachmentValidationJavascript(ArrayList theControls) {

            trace_logger.Entering();

            StringWriter theStringWriter = new StringWriter();

            if (theControls.Count > 0) {
                theStringWriter.WriteLine("var SVFormInternalAttachmentValidations =");
                theStringWriter.WriteLine("{");

                //indicator of whether we need a comma or not
                bool needsComma = false;

                foreach (Hashtable theControl in theControls) {
                    //check to see if we need to precede with a comma
                    if (needsComma) {
                        theStringWriter.Write(",");
                    }

                    //grab all the different values
                    string theFieldName = (string)theControl["xd:binding"];
                    string theMaximum = (string)theControl["Maximum"];
                    string theMinimum = (string)theControl["Minimum"];
                    string theMessage = (string)theControl["Message"];

                    //patch-up any missing values
                    if (theMaximum == null || theMaximum.Length == 0) {
                        theMaximum = int.MaxValue.ToString();
                    }

                    if (theMinimum == null || theMinimum.Length == 0) {
                        theMinimum = "0";
                    }

                    if (theMessage == null || theMessage.Length == 0) {
                        theMessage = rm.GetString("Form.FormProcessorInfoPathImpl.AttachmentControlValidationError");
                    }

                    //write out the javascript
                    theStringWriter.WriteLine("");
                    theStringWriter.WriteLine("'" + theFieldName + "':");
                    theStringWriter.Write("\t{ minimum: " + theMinimum + ", maximum: " + theMaximum + ", message: '" + SPEncode.ScriptEncode(theMessage) + "' }");

                    needsComma = true;
                }

                theStringWriter.WriteLine("");
                theStringWriter.WriteLine("};");
            }

            attachmentValidationJavascript = theStringWriter.ToString();

            trace_logger.Exiting();
        }

        /// <summary>
        ///  Process the Form Validation controls to create Javascript
        ///  </summary>
        ///  <param name="theControls">An ArrayList of Form Validation controls from ZenteVex definition</param>
        private void ProcessFormValidationControls(ArrayList theControls) {

            trace_logger.Entering();

            StringWriter theStringWriter = new StringWriter();

            theStringWriter.WriteLine("var SVFormInternalFormValidationControls =");
            theStringWriter.WriteLine("[");

            //indicator of whether we need a comma or not
            bool needsComma = false;

            foreach (Hashtable theControl in theControls) {
                //regular expression validations
                for (int i = 0; i < 3; i++) {
                    string theRegExp = (string)theControl["RegExp" + i];
                    string theField = (string)theControl["Field" + i];
                    string theMessage = (string)theControl["RegExpMessage" + i];

                    if (logger.IsDebugEnabled) {
                        logger.Debug("RegExp: {0}", theRegExp);
                        logger.Debug("Field: {0}", theField);
                        logger.Debug("Message: {0}", theMessage);
                    }

                    //if there is a regular expression, field, and error message
                    if (theRegExp != null && theRegExp.Length > 0 && theField != null && theField.Length > 0 && theMessage != null && theMessage.Length > 0) {

                        //check to see if we need to precede with a comma
                        if (needsComma) {
                            theStringWriter.Write(",");
                        }

                        //write them out
                        theStringWriter.WriteLine("");

                        //encode
                        string escapedRegExp = SPEncode.ScriptEncode(theRegExp);

                        //unescape braces
                        escapedRegExp = escapedRegExp.Replace("{{", "{");
                        escapedRegExp = escapedRegExp.Replace("}}", "}");

                        theStringWriter.Write("\t{ type: 'regexp', regexp: '" + escapedRegExp + "', field: '" + SPEncode.ScriptEncode(theField) + "', message: '" + SPEncode.ScriptEncode(theMessage) + "' }");

                        needsComma = true;
                    }
                }

                //comparison validations
                for (int i = 0; i < 3; i++) {
                    string theField1 = (string)theControl["Field1" + i];
                    string theField2 = (string)theControl["Field2" + i];
                    string theComparison = (string)theControl["Comparison" + i];
                    string theMessage = (string)theControl["ComparisonMessage" + i];

                    //if there is a two fields, comparison, and error message
                    if (theField1 != null && theField1.Length > 0 && theField2 != null && theField2.Length > 0 && theComparison != null && theComparison.Length > 0) {

                        //check to see if we need to precede with a comma
                        if (needsComma) {
                            theStringWriter.Write(",");
                        }

                        theStringWriter.WriteLine("");
                        theStringWriter.Write("\t{ type: 'comp', field0: '" + SPEncode.ScriptEncode(theField1) + "', field1: '" + SPEncode.ScriptEncode(theField2) + "', message: '" + SPEncode.ScriptEncode(theMessage) + "', comparison: '");

                        //write out the comparison operator
                        switch (theComparison) {
                            case "0":
                                theStringWriter.Write("<' }");
                                break;

                            case "1":
                                theStringWriter.Write(">' }");
                                break;

                            case "2":
                                theStringWriter.Write("<=' }");
                                break;

                            case "3":
                                theStringWriter.Write(">=' }");
                                break;

                            case "4":
                                theStringWriter.Write("==' }");
                                break;

                            case "5":
                                theStringWriter.Write("!=' }");
                                break;
                        }

                        needsComma = true;
                    }
                }

                //plugin type validation
                string theAssembly = (string)theControl["Assembly"];
                string theClass = (string)theControl["Class"];

                if (theAssembly != null && theAssembly.Length > 0 && theClass != null && theClass.Length > 0) {
                    //check to see if we need to precede with a comma
                    if (needsComma) {
                        theStringWriter.Write(",");
                    }

                    theStringWriter.WriteLine("");
                    theStringWriter.Write("\t{ type: 'plugin', assembly: '" + SPEncode.ScriptEncode(theAssembly) + "', classname: '" + SPEncode.ScriptEncode(theClass) + "' }");

                    needsComma = true;
                }
            }

            theStringWriter.WriteLine("");
            theStringWriter.WriteLine("];");

            theStringWriter.Close();

            formValidationJavascript = theStringWriter.ToString();

            trace_logger.Exiting();
        }

        /// <summary>
        ///  Methods that process the Talberen F4 Help controls
        ///  </summary>
        ///  <param name="theXmlDocument">The containing XmlDocument</param>
        ///  <param name="theManager">Xml Namespace Manager</param>
        ///  <param name="theFormView">The FormView containing the controls</param>
        ///  <param name="theXmlPrefix">The prefix used throughout the view</param>
        ///  <param name="theManifest">Reference to theXmlDocument</param>
        private void ProcessTalberenF4Help(XmlDocument theXmlDocument,
                                             XmlNamespaceManager theManager,
                                             FormView theFormView,
                                             string theXmlPrefix,
                                             XmlDocument theManifest) {

            trace_logger.Entering();

            objTalberenF4Help = new Hashtable();

            StringWriter theStringWriter = new StringWriter();
            StringWriter theStringWriterJS = new StringWriter();

            theStringWriterJS.WriteLine("var TalberenF4Help =");
            theStringWriterJS.WriteLine("[");

            //get all Lookup controls
            XmlNodeList theObjects = theXmlDocument.SelectNodes("//object[@classid='clsid:defebab5-c525-4eac-812b-fbfae7447a7c']", theManager);

            if (theObjects != null) {
                if (logger.IsDebugEnabled) {
                    logger.Info(String.Format("Found {0} Talberen F4 Help controls", theObjects.Count));
                }

                FileInfo fileInfo = new FileInfo(theFormView.Filename);
                string view = fileInfo.Directory.ToString();
                string viewDirectory = null;
                int lastBackslashIndex = view.LastIndexOf("\\");
                if (lastBackslashIndex != -1) {
                    lastBackslashIndex = view.LastIndexOf("\\", lastBackslashIndex - 1);
                    if (lastBackslashIndex != -1) {
                        lastBackslashIndex = view.LastIndexOf("\\", lastBackslashIndex - 1);
                        if (lastBackslashIndex != -1) {
                            lastBackslashIndex = view.LastIndexOf("\\", lastBackslashIndex - 1);
                            if (lastBackslashIndex != -1) {
                                viewDirectory = view.Substring(lastBackslashIndex + 1);
                            }
                        }
                    }
                }

                if (viewDirectory == null) {
                    throw new Exception(rm.GetString("Form.FormDefaultImpl.ViewDirectoryFormatError"));
                }
                foreach (XmlNode theDominoF4HelpObject in theObjects) {
                    //verify that the F4help node has what it needs
                    if (theDominoF4HelpObject.Attributes["xd:binding"] == null ||
                         theDominoF4HelpObject.Attributes["xd:binding"].Value == null ||
                         theDominoF4HelpObject.Attributes["xd:binding"].Value.Length == 0) {
                        throw new Exception(String.Format(rm.GetString("Form.FormDefaultImpl.LookupControlFormatError"), "SAP Field Lookup"));
                    }

                    //acquire the data we need from the node
                    if (theDominoF4HelpObject.Attributes["xd:bindingProperty"] != null) {
                        string theFieldSplitters = theDominoF4HelpObject.Attributes["xd:bindingProperty"].Value;
                    }

                    string theBinding = theDominoF4HelpObject.Attributes["xd:binding"].Value;

                    //get the parameters
                    Hashtable theParameters = new Hashtable();

                    ArrayList theParametersList = new ArrayList();

                    // Need these always to be available
                    theParametersList.Add("WebserviceName");
                    theParametersList.Add("SAPField");
                    theParametersList.Add("FieldBinding");
                    theParametersList.Add("WindowHeight");
                    theParametersList.Add("WindowWidth");
                    theParametersList.Add("PageSize");
                    foreach (String param in theParametersList) {
                        // find each parameter in the file config, to ensure that the parameters
                        // are taken from the form designer and not the original source
                        XmlNode theParam = theDominoF4HelpObject.SelectSingleNode("param[@NAME='" + param + "']", theManager);
                        if (theParam != null) {
                            string paramValue = theParam.Attributes["VALUE"].Value;
                            if (logger.IsDebugEnabled) {
                                logger.Debug("Key: {0}, Value: {1}", param, paramValue);
                            }
                            if (paramValue != null) {
                                theParameters.Add(param, paramValue);
                            }
                        }
                    }

                    // set up javascript to invoke popup lookup

                    string fieldIndex = "{" + theBinding + "/@SVFormElementId}";

                    //acquire the properties from the form definition

                    // Pass title into method but only used to set a window title, of
                    // which there is no visible title bar. Also one method was expecting
                    // a number where another expected a String
                    string jsMethod = "";
                    string jsTitle = "";
                    string jsParams = "";

                    jsMethod = "TalberenF4HelpPopLookup";
                    jsTitle = "RaltaFen";

                    String theWidth = "640";
                    String theHeight = "480";
                    String value = Convert.ToString(theParameters["WindowHeight"]);
                    if (value.Trim().Length != 0 && !value.Trim().Equals("0")) {
                        theHeight = value;
                    }
                    value = Convert.ToString(theParameters["WindowWidth"]);
                    if (value.Trim().Length != 0 && !value.Trim().Equals("0")) {
                        theWidth = value;
                    }
                    jsParams = "','" + SPEncode.ScriptEncode(jsTitle) + "'," + theWidth + ", " + theHeight;

                    string theJavascript =
                        jsMethod + "('"
                        + SVUtility.ScriptEncode(theBinding) + "', '"
                        + SVUtility.ScriptEncode(viewDirectory) + "', '"
                        + SVUtility.ScriptEncode(theFormView.Viewname) + "', '"
                        + fieldIndex
                        + jsParams
                        + ")";

                    //create the XmlNodes
                    XmlNode theNode = theXmlDocument.CreateElement("a");

                    //add the Lookup to the declaration element
                    XmlAttribute theId = theXmlDocument.CreateAttribute("SVType");
                    theId.Value = "SVLookup";
                    theNode.Attributes.Append(theId);

                    //add the href
                    XmlAttribute theHref = theXmlDocument.CreateAttribute("href");
                    theHref.Value = "javascript:" + theJavascript + ";";
                    theNode.Attributes.Append(theHref);

                    //add the id
                    XmlAttribute theIdAttr = theXmlDocument.CreateAttribute("id");
                    theIdAttr.Value = Guid.NewGuid().ToString();
                    theNode.Attributes.Append(theIdAttr);

                    //add the mouse down event
                    XmlAttribute theMouseDown = theXmlDocument.CreateAttribute("onmousedown");
                    theMouseDown.Value = "javascript:SVFormInternalOnMouseDown(this)";
                    theNode.Attributes.Append(theMouseDown);

                    //add the focus event
                    XmlAttribute theFocus = theXmlDocument.CreateAttribute("onfocus");
                    theFocus.Value = "javascript:SVFormInternalOnSetFocus(this)";
                    theNode.Attributes.Append(theFocus);

                    // add lookup image.
                    XmlNode theLookupImg = theXmlDocument.CreateElement("img");

                    // Image not specified, so use default image
                    XmlAttribute theImgSrc = theXmlDocument.CreateAttribute("src");
                    logger.Info("Using the default image.");
                    theImgSrc.Value = "/_layouts/images/zentevex_lookup.png";
                    theLookupImg.Attributes.Append(theImgSrc);
                    XmlAttribute theHrefBorder = theXmlDocument.CreateAttribute("border");
                    theHrefBorder.Value = "0";
                    theLookupImg.Attributes.Append(theHrefBorder);
                    theNode.AppendChild(theLookupImg);

                    theDominoF4HelpObject.ParentNode.ReplaceChild(theNode, theDominoF4HelpObject);

                    // Link this object as our lookup object
                    objTalberenF4Help.Add(theBinding, theParameters);
                }

                theStringWriterJS.WriteLine("");
                theStringWriterJS.WriteLine("];");

                theStringWriterJS.Close();

                theStringWriter.Close();

                strTalberenF4HelpJavascript = theStringWriterJS.ToString()
                    + "\n\n" + theStringWriter.ToString();

                if (logger.IsDebugEnabled) {
                    logger.Info(String.Format("Javascript created for Talberen F4 Help :{0}", strTalberenF4HelpJavascript));
                }

            } else {
                if (logger.IsDebugEnabled) {
                    logger.Info("No Talberen F4 lookup found");
                }
            }
            trace_logger.Exiting();
        }
    }
}
