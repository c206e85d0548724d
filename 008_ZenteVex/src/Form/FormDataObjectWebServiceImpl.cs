/*
 * Fills form XML from a call to a web service described by a WSDL, and answers lookup requests
 * with rows built from the same kind of call. Both paths build a dynamic proxy, set its WSDL and
 * method name, add arguments in order and invoke it. The generated assembly goes under a "ws"
 * folder of the configured temporary directory. Retrieve runs InternalRetrieve with one
 * impersonation key set from the current configuration and, if that fails, with a second set,
 * writing results under dfs:dataFields of the data connection node. ProcessLookup reads the
 * field's lookup settings and retries WSDL loading and invocation with credentials from the global
 * configuration. It then turns a string, string array, DataSet, XmlNode or plain object result
 * into LookupInfo rows, using the name, WSDL, method name, parameter names and defaults fixed by
 * the constructor.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.XPath;

using Microsoft.SharePoint;

using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

using Thinktecture.Tools.Web.Services.DynamicProxy;

namespace ZenteVex.Form
{
    /// <summary>
    /// This data object returns a value based on a Web Service.
    /// </summary>
    [Serializable]
    public class FormDataObjectWebServiceImpl : FormDataObjectCommon, IFormDataObject
    {
        /// <summary>
        /// The initial constructor.  This sets the preliminary data.
        /// </summary>
        /// <param name="theName">The name of the data object.</param>
        /// <param name="theWsdl">The WSDL for the Web Service.</param>
        /// <param name="theMethodName">The name of the method to call.</param>
        /// <param name="theParameters">The name of the parameters.</param>
        /// <param name="theParameterValues">The parameter values.</param>
        public FormDataObjectWebServiceImpl(string theName, string theWsdl,
            string theMethodName, object[] theParameters, object[] theParameterValues)
        {
            trace_logger.Entering();

            // The five settings are stored as given, with no checks. The two arrays are kept by
            // reference, so the caller's arrays are the ones InternalRetrieve later reads, pairing
            // parameters[i] with parameterValues[i] by index.
            this.name = theName;
            this.wsdl = theWsdl;
            this.methodName = theMethodName;
            this.parameters = theParameters;
            this.parameterValues = theParameterValues;

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Name: {0}", this.name);
                logger.Debug("Wsdl: {0}", this.wsdl);
                logger.Debug("Method Name: {0}", this.methodName);
                // The debug loop reads parameterValues at every index of parameters, so with debug
                // logging on both arrays must be non-null and parameterValues at least as long as
                // parameters. Defaults go through SVUtility.SafeToString, but each name is
                // converted with ToString directly, so a null name throws here when debug logging
                // is enabled.
                for (int i = 0; i < this.parameters.Length; i++)
                {
                    logger.Debug("Parameter {0}: {1}", i.ToString(), this.parameters[i].ToString());
                    logger.Debug("Parameter Value {0}: {1}", i.ToString(), SVUtility.SafeToString(this.parameterValues[i]));
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Retrieves the name of the data object.
        /// </summary>
        /// <value>The name of the data object.</value>
        public string Name
        {
            get
            {
                // Returns the name stored by the constructor. InternalRetrieve also uses this name
                // as the element name under dfs:queryFields when it looks up parameter values in
                // the form XML.
                return name;
            }
        }

        /// <summary>
        /// This method retrieves data based on a Web Service.
        /// </summary>
        /// <param name="theXmlDocument">The XML document to store the data.</param>
        /// <param name="theDataConnectionNode">The XML node for the data connection.</param>
        /// <param name="theNamespaceManager">The XML namespace manager object.</param>
        /// <param name="theCurrentConfiguration">The current configuration used for the data object.</param>
        public void Retrieve(XmlDocument theXmlDocument,
            XmlNode theDataConnectionNode,
            XmlNamespaceManager theNamespaceManager,
            IConfiguration theCurrentConfiguration)
        {
            trace_logger.Entering();

            // Try doing the retrieval by SharePoint impersonation.
            bool success = false;
            // The first attempt uses the SharePoint impersonation keys of the current
            // configuration. InternalRetrieve returns false without calling the service when any
            // of the three values is null or empty, and an exception from it is logged and treated
            // the same as false.
            try
            {
                success = InternalRetrieve(theXmlDocument, theDataConnectionNode,
                    theNamespaceManager, theCurrentConfiguration,
                    "SharePointImpersonationUsername", "SharePointImpersonationPassword",
                    "SharePointImpersonationDomain");
            }
            catch (Exception e)
            {
                // Catching here is what lets the fallback run: without it, a failure while loading
                // the WSDL, building arguments or calling the service with the first account would
                // skip the second attempt and escape Retrieve.
                logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                success = false;
            }

            // The second key set is tried only when the first attempt did not succeed. Its
            // failure, whether a false result or an exception, is only logged as an error and
            // never rethrown, so Retrieve gives its caller no failure signal. Both attempts work
            // on the same XmlDocument, including any changes the first made before it threw.
            if (!success)
            {
                logger.Info("BRANCH: Retrieval not completed with SharePoint impersonation.");
                // Otherwise, try doing the login as the "Talberen" user.
                try
                {
                    success = InternalRetrieve(theXmlDocument, theDataConnectionNode,
                    theNamespaceManager, theCurrentConfiguration,
                    "TalberenImpersonationUsername", "TalberenImpersonationPassword",
                    "TalberenImpersonationDomain");
                    if (!success)
                    {
                        logger.Error("Talberen retrieval failed.");
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Exception thrown: {0}", e.ToString());
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// This method returns an internal retrieval based on the specified impersonation.
        /// </summary>
        /// <param name="theXmlDocument">The XML document to store the data.</param>
        /// <param name="theDataConnectionNode">The XML node for the data connection.</param>
        /// <param name="theNamespaceManager">The XML namespace manager object.</param>
        /// <param name="theCurrentConfiguration">The current configuration used for the data object.</param>
        /// <param name="theUsernameKey">The username key.</param>
        /// <param name="thePasswordKey">The password key.</param>
        /// <param name="theDomainKey">The domain key.</param>
        /// <returns>Whether or not the operation was successful.</returns>
        private bool InternalRetrieve(XmlDocument theXmlDocument,
            XmlNode theDataConnectionNode,
            XmlNamespaceManager theNamespaceManager,
            IConfiguration theCurrentConfiguration,
            string theUsernameKey, string thePasswordKey,
            string theDomainKey)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("User name key: {0}", theUsernameKey);
                logger.Debug("Password key: {0}", thePasswordKey);
                logger.Debug("Domain key: {0}", theDomainKey);
            }

            // retVal becomes true only when all three credential values are present and the call
            // and the document update finish. An exception from proxy setup, argument building,
            // the call or the XML work is not caught here and reaches Retrieve instead of
            // producing false.
            bool retVal = false;
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Data Connection Node: {0}", SVUtility.GetString(theDataConnectionNode, true));
            }

            // Create the dynamic Web Service class.
            IGlobalConfiguration globalConfiguration =
                GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
            // The temporary path is the configured TempDirectory value plus a "ws" subfolder,
            // created when missing. The backslash is appended after Path.Combine, so the proxy's
            // assembly path ends in a separator; for example C:\Temp becomes C:\Temp\ws\.
            string tempPath = globalConfiguration.GetValue("TempDirectory");
            tempPath = Path.Combine(tempPath, "ws");
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }
            tempPath += "\\";
            // A new proxy is built on every call, so arguments added by an earlier attempt never
            // carry over into the retry with the second key set.
            DynamicWebServiceProxy proxy = new DynamicWebServiceProxy();
            proxy.ProxyModifier = new ProxyModifierRunResponseImpl();
            proxy.AssemblyTemporaryPath = tempPath;
            // The three values are read from the current configuration under the key names
            // Retrieve passes in. The password goes through GetPValue while the user name and
            // domain use GetValue.
            string impersonationUsername = theCurrentConfiguration.GetValue(
                theUsernameKey);
            string impersonationPassword = theCurrentConfiguration.GetPValue(
                thePasswordKey);
            string impersonationDomain = theCurrentConfiguration.GetValue(
                theDomainKey);

            // All three values must be non-null and non-empty. Otherwise everything below is
            // skipped and the method returns false, which is the signal Retrieve uses to move on
            // to its second key set.
            if (impersonationUsername != null && impersonationUsername.Length > 0 &&
                impersonationPassword != null && impersonationPassword.Length > 0 &&
                impersonationDomain != null && impersonationDomain.Length > 0)
            {
                logger.Info("BRANCH: User name, password, and domain are non-null.");

                // One NetworkCredential object serves both for loading the WSDL here and, later,
                // for the service call itself.
                NetworkCredential impersonationCredentials = new NetworkCredential(
                    impersonationUsername, impersonationPassword, impersonationDomain);
                proxy.WsdlCredentials = impersonationCredentials;

                // WsdlCredentials is assigned first, so it is already in place when Wsdl is
                // assigned. MethodName selects the operation that InvokeCall will run.
                proxy.Wsdl = wsdl;
                proxy.MethodName = methodName;

                // myFields is the dfs:myFields element under the data connection node. Both the
                // parameter lookup and the writing of results below are relative to this element.
                XmlNode myFields = theDataConnectionNode.SelectSingleNode(
                    "dfs:myFields", theNamespaceManager);
                // Go through each of the arguments.
                if (parameters != null && parameters.Length > 0)
                {
                    // The tns and ns1 prefixes used below are resolved with a namespace manager
                    // built by FormUtility.LoadXmlNamespace from myFields, not with the manager
                    // the caller passed in.
                    XmlNamespaceManager localNamespaceManager = FormUtility.LoadXmlNamespace(myFields);
                    // parameterValue is declared outside the loop, but each pass assigns it before
                    // use, from node text or an empty string, so no value carries over from the
                    // previous parameter.
                    string parameterValue = null;
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        // Example: with name "GetItems" and parameter "id", the path is
                        // dfs:queryFields/tns:GetItems/id, evaluated relative to myFields.
                        string parameterField = "dfs:queryFields/tns:" +
                            name + "/" + parameters[i];
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Field: {0}", parameterField);
                        }
                        XmlNode parameterNode = myFields.SelectSingleNode(parameterField,
                            localNamespaceManager);
                        if (parameterNode != null)
                        {
                            parameterValue = parameterNode.InnerText;
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Node Value: {0}", parameterValue);
                            }
                        }
                        else
                        {
                            // When the tns path finds no node, the same path is tried with the ns1
                            // prefix. Only when both miss is the value set to an empty string.
                            logger.Warn("No argument for the field '{0}' was found in the XML.  About to check other namespace.", parameterField);

                            parameterField = "dfs:queryFields/ns1:" +
                            name + "/" + parameters[i];
                            parameterNode = myFields.SelectSingleNode(parameterField,
                                localNamespaceManager);
                            if (parameterNode != null)
                            {
                                parameterValue = parameterNode.InnerText;
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Node Value: {0}", parameterValue);
                                }
                            }
                            else
                            {
                                logger.Warn("No argument for the field '{0}' was found in the XML.  Adding a blank string.", parameterField);

                                parameterValue = "";
                            }
                        }

                        // If the parameter value is blank, check the parameter values instead.
                        if (parameterValue == null || parameterValue.Length == 0)
                        {
                            // An empty value, from an empty node or a missing one, falls back to
                            // the constructor's default at the same index, and a null default
                            // keeps the empty string. The default is cast to string, so a default
                            // of another type throws InvalidCastException, which Retrieve catches.
                            if (parameterValues[i] != null)
                            {
                                parameterValue = (string)parameterValues[i];
                            }
                        }

                        // Resubstitute any variables in this value.
                        logger.Info("About to run through the Argument Processor.");
                        // A new ArgumentProcessor is built for each parameter from the whole
                        // document serialized by SVUtility.GetString. The document has not yet
                        // been changed by this call, because results are written only after
                        // InvokeCall.
                        ArgumentProcessor argumentProcessor = new ArgumentProcessor(
                            SVUtility.GetString(theXmlDocument));
                        parameterValue = argumentProcessor.ProcessArgumentSubstitutions(parameterValue);
                        logger.Info("Ran through the Argument Processor.");

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("About to add as Web Service parameter: {0}", parameterValue);
                        }
                        // Values are added in the order of the parameters array, one string per
                        // name, so the position in that array is the position of the argument in
                        // the call.
                        proxy.AddParameter(parameterValue);
                    }
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Current User: {0}", WindowsIdentity.GetCurrent().Name);
                }
                // The call credentials are set separately from WsdlCredentials, and to the same
                // impersonation account, just before invoking.
                proxy.Credentials = impersonationCredentials;

                // InvokeCall runs the named method with the added arguments. If it throws, the
                // form XML is still unchanged, because the template handling below has not run
                // yet.
                object retObject = proxy.InvokeCall();

                // Determine whether values were returned.
                theNamespaceManager = FormUtility.LoadXmlNamespace(myFields);
                // The namespace manager is rebuilt from myFields and replaces the caller's manager
                // in this local parameter. The layout expected is dfs:dataFields, then a response
                // element, then the parent that receives the data.
                XmlNode dataFields = myFields.SelectSingleNode("dfs:dataFields",
                    theNamespaceManager);
                // Example: for dataFields > Response > Result > Item, the parent is Result and the
                // template is Item. If Result has no child node, Result itself becomes the
                // template and Response becomes the parent.
                XmlNode dataParentNode = dataFields.FirstChild.FirstChild;
                XmlNode dataNode = null;
                if (dataParentNode.FirstChild != null)
                {
                    dataNode = dataParentNode.FirstChild;
                }
                else
                {
                    dataNode = dataParentNode;
                    dataParentNode = dataFields.FirstChild;
                }
                // The template is detached before any result is added and is used only as a source
                // for copies. When the call returned null, the template is simply removed and
                // nothing replaces it.
                dataNode.ParentNode.RemoveChild(dataNode);

                if (retObject != null)
                {
                    // A single string is wrapped as a one-element string[]. That is not a
                    // string[][], so it falls to the array branch below and yields one copy of the
                    // template with the string as its text.
                    if (typeof(string).IsInstanceOfType(retObject))
                    {
                        logger.Info("Native Web Service return type was String.");

                        retObject = new string[1] { (string)retObject };
                    }
                    if (typeof(string[][]).IsInstanceOfType(retObject))
                    {
                        logger.Info("Web Service return type was a String[][].");

                        // Now add item(s) from the Web Service.
                        string[][] items = (string[][])retObject;
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Array array length: {0}", items.Length);
                        }
                        // Each inner array becomes one copy of the template. Example:
                        // [["a","b"],["c"]] yields two data nodes, the first holding two value
                        // nodes with texts a and b, the second one value node with text c.
                        for (int i = 0; i < items.Length; i++)
                        {
                            logger.Info("About to get the new data node.");
                            // ImportNode with deep set to true on the node's own document gives an
                            // independent deep copy, which is why the detached template can be
                            // copied again for every item.
                            XmlNode newDataNode = dataParentNode.OwnerDocument.ImportNode(dataNode, true);
                            logger.Info("Got the new data node.");
                            logger.Info("About to get the string node.");
                            XmlNode stringNode = newDataNode.FirstChild;
                            logger.Info("Got the string node.");

                            logger.Info("About to remove the string node.");
                            // The copy's first child serves as the per-value template. It is
                            // removed so that the copy ends up holding only the values appended
                            // below, in array order.
                            stringNode.ParentNode.RemoveChild(stringNode);
                            logger.Info("Removed the string node.");

                            logger.Info("About to get the String[].");
                            string[] item = items[i];
                            logger.Info("Got the String[].");
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("String array length: {0}", item.Length);
                            }
                            for (int j = 0; j < item.Length; j++)
                            {
                                string itemValue = item[j];
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Value: {0}", itemValue);
                                }

                                logger.Info("About to get the new string node.");
                                // Each value node is copied from the detached stringNode, so every
                                // copy starts from the template's original content before its text
                                // is replaced.
                                XmlNode newStringNode = dataParentNode.OwnerDocument.ImportNode(stringNode, true);
                                logger.Info("Got the new string node.");

                                logger.Info("About to set the inner text.");
                                newStringNode.InnerText = itemValue;
                                logger.Info("Set the inner text.");

                                logger.Info("About to append the child.");
                                newDataNode.AppendChild(newStringNode);
                                logger.Info("Appended the child.");
                            }

                            logger.Info("About to append the new data node.");
                            // Each filled copy is appended after the earlier ones, so the order of
                            // data nodes follows the order of the outer array.
                            dataParentNode.AppendChild(newDataNode);
                            logger.Info("Appended the new data node.");
                        }
                    }
                    else if (retObject.GetType().BaseType != null &&
                        retObject.GetType().BaseType == typeof(System.Array))
                    {
                        // Any other array whose base type is System.Array reaches here, including
                        // the wrapped single string. The cast to object[] works for arrays of
                        // reference types; an array of a value type throws InvalidCastException,
                        // which Retrieve catches and logs.
                        logger.Info("Web Service return type was an array.");

                        object[] objArray = (object[])retObject;
                        for (int i = 0; i < objArray.Length; i++)
                        {
                            // Each element becomes one copy of the template, with its ToString
                            // text as the whole inner text. A null element yields a copy with
                            // empty text, so the number of copies equals the array length.
                            string itemValue = "";
                            if (objArray[i] != null)
                            {
                                itemValue = objArray[i].ToString();
                            }
                            XmlNode newDataNode = dataParentNode.OwnerDocument.ImportNode(dataNode, true);
                            newDataNode.InnerText = itemValue;
                            dataParentNode.AppendChild(newDataNode);
                        }
                    }
                    else if (typeof(XmlNode).IsInstanceOfType(retObject))
                    {
                        logger.Info("Web Service return type was an XmlNode.");

                        // Import the XML node.
                        XmlNode node = (XmlNode)retObject;
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Web Service Return: {0}", SVUtility.GetString(node));
                        }
                        // An XmlNode result is deep-copied into the form document and appended
                        // once under the parent. No template copy is made for it, so the
                        // template's structure is not applied.
                        XmlNode newNode = dataParentNode.OwnerDocument.ImportNode(node, true);
                        dataParentNode.AppendChild(newNode);
                    }
                    else
                    {
                        // Any other result type only logs a warning. The template has already been
                        // removed, and the method still returns true.
                        logger.Warn("The return type from the Web Service was not an array or an XML document.  It had type " + retObject.GetType().ToString() + ".");
                    }
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Data Connection Node after incorporating data: {0}",
                         SVUtility.GetString(theDataConnectionNode, true));
                }
                // Reaching this point means the call returned and its result was written or
                // skipped. retVal becomes true whatever the result type was, null included.
                retVal = true;
            }

            logger.Debug("Return: {0}", retVal);

            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// This method returns lookup information.
        /// </summary>
        /// <param name="theViewName">The name of the view.</param>
        /// <param name="theFormReference">The form reference.</param>
        /// <param name="theField">The field name.</param>
        /// <param name="theSearchKey">The search key.</param>
        /// <param name="theListItem">The list item the form information is bound to.</param>
        /// <param name="theFormElementId">The element ID for the form item calling the lookup.</param>
        /// <param name="theXml">The XML representation of the form data.</param>
        /// <param name="theCurrentConfiguration">The current configuration.</param>
        /// <returns>The lookup information.</returns>
        public LookupInfo ProcessLookup(string theViewName, string theFormReference,
            string theField, string theSearchKey, SPListItem theListItem, string theFormElementId, string theXml,
            IConfiguration theCurrentConfiguration)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("View Name: {0}", theViewName);
                logger.Debug("Form Reference: {0}", theFormReference);
                logger.Debug("Field: {0}", theField);
                logger.Debug("Search Key: {0}", theSearchKey);
                logger.Debug("Form Element ID: {0}", theFormElementId);
                logger.Debug("XML: {0}", theXml);
            }

            // retVal stays null unless one of the result branches below builds a LookupInfo. For
            // example, a DataSet with no tables, or a string[][] of null, leaves it null and the
            // method returns null without throwing.
            LookupInfo retVal = null;

            // Get the zombie.
            FormZombie formZombie = GetFormZombie(theViewName, theFormReference);

            // Get the configuration for the lookup.
            Hashtable lookupConfiguration = (Hashtable)formZombie.LookupControls[theField];

            // Create the dynamic Web Service class.
            IGlobalConfiguration globalConfiguration =
                GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
            // The lookup settings come from the hashtable stored for theField in the
            // LookupControls of the FormZombie fetched just above. SearchColumn, SearchOperator,
            // RawWhere, DisplayColumns and SetFields are read from it later. The temporary path
            // and the proxy are set up the same way as in InternalRetrieve.
            string tempPath = globalConfiguration.GetValue("TempDirectory");
            tempPath = Path.Combine(tempPath, "ws");
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }
            tempPath += "\\";
            DynamicWebServiceProxy proxy = new DynamicWebServiceProxy();
            proxy.ProxyModifier = new ProxyModifierRunResponseImpl();
            proxy.AssemblyTemporaryPath = tempPath;
            // Loading the WSDL is tried up to three times: first with no WSDL credentials, then
            // with the SharePoint impersonation values, then with the second key set. Unlike
            // InternalRetrieve, these values come from the global configuration, not from
            // theCurrentConfiguration.
            try
            {
                logger.Info("About to try setting the WSDL.");
                proxy.Wsdl = wsdl;
                logger.Info("Retrieved the WSDL.");
            }
            catch (Exception e)
            {
                logger.Warn("Exception was thrown (continuing): {0}", e.ToString());

                logger.Info("About to set the credentials to ZenteVex Admin before retrieving the WSDL.");
                // This retry builds its credential from the three values as read, without testing
                // them for emptiness, and sets only WsdlCredentials before assigning Wsdl again.
                string username = globalConfiguration.GetValue("SharePointImpersonationUsername");
                string password = globalConfiguration.GetPValue("SharePointImpersonationPassword");
                string domain = globalConfiguration.GetValue("SharePointImpersonationDomain");

                NetworkCredential nc = new NetworkCredential(username, password, domain);
                proxy.WsdlCredentials = nc;
                try
                {
                    logger.Info("About to try setting the WSDL.");
                    proxy.Wsdl = wsdl;
                    logger.Info("Retrieved the WSDL.");
                }
                catch (Exception e2)
                {
                    logger.Warn("Exception was thrown (continuing): {0}", e2.ToString());

                    logger.Info("About to set the credentials to Talberen before retrieving the WSDL.");
                    username = globalConfiguration.GetValue("TalberenImpersonationUsername");
                    password = globalConfiguration.GetPValue("TalberenImpersonationPassword");
                    domain = globalConfiguration.GetValue("TalberenImpersonationDomain");

                    // Only the last attempt checks that all three values are non-empty. If any is
                    // missing, the exception from the second attempt is rethrown. An exception
                    // from the third attempt itself also propagates to the caller.
                    if (username != null && username.Length > 0 &&
                        password != null && password.Length > 0 &&
                        domain != null && domain.Length > 0)
                    {
                        logger.Info("BRANCH: Credentials were valid.");
                        nc = new NetworkCredential(username, password, domain);
                        proxy.WsdlCredentials = nc;

                        logger.Info("About to try setting the WSDL.");
                        proxy.Wsdl = wsdl;
                        logger.Info("Retrieved the WSDL.");
                    }
                    else
                    {
                        // Rethrow the exception.
                        throw e2;
                    }
                }
            }
            // MethodName is set only once a WSDL load has succeeded, since every path above that
            // failed all its attempts has thrown by now.
            proxy.MethodName = methodName;

            // Determine the lookup arguments.
            string searchColumn = SVUtility.SafeToString(
                (string)lookupConfiguration["SearchColumn"]);
            string searchOperator = SVUtility.SafeToString(
                (string)lookupConfiguration["SearchOperator"]);
            string rawWhere = SVUtility.SafeToString(
                (string)lookupConfiguration["RawWhere"]);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Search Column: {0}", searchColumn);
                logger.Debug("Search Operator: {0}", searchOperator);
                logger.Debug("Raw Where: {0}", rawWhere);
            }
            // A non-empty RawWhere replaces the default arguments entirely. When it is empty, the
            // call gets three string arguments in this order: SearchColumn, SearchOperator and the
            // search key.
            if (rawWhere.Length > 0)
            {
                logger.Info("Raw Where was non-zero length, so passing the results as arguments.");

                // See if any arguments are of this form:
                // ObjectType(Field1=Value1, Field2=Value2)
                //
                // Check to make sure parenthesis are in the string, are in the
                // correct order, and are not the beginning of the string.
                if (rawWhere.IndexOf("(") != -1 && rawWhere.IndexOf(")") != -1)
                {
                    // The object form needs an opening parenthesis after at least one character
                    // and a closing one after it; only the first of each is used. Example:
                    // "Query(Title=abc, Id=5)" gives type Query and the text "Title=abc, Id=5",
                    // which is split on commas into two pairs.
                    int startIndex = rawWhere.IndexOf("(");
                    int endIndex = rawWhere.IndexOf(")");
                    if (startIndex < endIndex && startIndex > 0)
                    {
                        logger.Info("BRANCH: () found in the correct order.");

                        // Get the object type.
                        string objectType = rawWhere.Substring(0, startIndex);
                        // Spaces around the type name are trimmed. The text inside the parentheses
                        // is not trimmed as a whole, but each key and value is trimmed when its
                        // pair is processed.
                        objectType = objectType.Trim();

                        // Get the other parameters.
                        string otherParameters = rawWhere.Substring(startIndex + 1,
                            endIndex - startIndex - 1);

                        // Split the other parameters.
                        string[] otherParameterValues = otherParameters.Split(new char[] { ',' });

                        // Create the argument instance.
                        logger.Debug("About to create the argument type: {0}", objectType);
                        // The proxy creates an instance of the type named before the parenthesis.
                        // Its fields are then set by name through a ReflectionWrapper, one pair at
                        // a time.
                        object argumentInstance = proxy.CreateInstance(objectType);
                        logger.Debug("Created the argument type.");

                        // Attach a reflection wrapper.
                        ReflectionWrapper wrapper = new ReflectionWrapper(argumentInstance);

                        // Loop through the keys.
                        for (int i = 0; i < otherParameterValues.Length; i++)
                        {
                            string otherParameterValue = otherParameterValues[i];
                            // Each pair must split on '=' into exactly two parts. A pair with no
                            // '=' or with a second '=' throws with the "Missing =" message, and
                            // the pairs before it have already been applied to the instance.
                            string[] keyParts = otherParameterValue.Split(new char[] { '=' });
                            if (keyParts != null && keyParts.Length == 2 &&
                                keyParts[0] != null && keyParts[1] != null)
                            {
                                // A new ArgumentProcessor is built for each pair from the list
                                // item and the form XML. The key and the value are substituted
                                // separately, each receiving the calling element's id.
                                ArgumentProcessor argumentProcessor = new ArgumentProcessor(theListItem, theXml);
                                string key = argumentProcessor.ProcessArgumentSubstitutions(
                                    keyParts[0].Trim(), theFormElementId);
                                string value = argumentProcessor.ProcessArgumentSubstitutions(
                                    keyParts[1].Trim(), theFormElementId);
                                logger.Debug("About to set the field '{0}' to the value '{1}'.",
                                    key, value);
                                wrapper.SetStringValue(key, value);
                            }
                            else
                            {
                                string exceptionString = "Raw Where in view '" + theViewName +
                                "' bound to field '" + theField +
                                "' has an incorrect format.  Missing =.";
                                logger.Error(exceptionString);

                                throw new Exception(exceptionString);
                            }
                        }
                        logger.Info("About to set the Web Service argument.");
                        // The filled object is passed as the single argument of the web method. No
                        // other argument is added on this path.
                        proxy.AddParameter(argumentInstance);
                        logger.Info("Set the Web Service argument.");
                    }
                    else
                    {
                        // A parenthesis at position 0, or a closing parenthesis before the opening
                        // one, throws here. Text with no parentheses at all takes the plain branch
                        // below instead.
                        string exceptionString = "Raw Where in view '" + theViewName +
                            "' bound to field '" + theField +
                            "' has an incorrect format.";
                        logger.Error(exceptionString);

                        throw new Exception(exceptionString);
                    }
                }
                else
                {
                    // Get the argument form the "parameters" field.
                    ArgumentProcessor argumentProcessor = new ArgumentProcessor(theListItem, theXml);

                    // Argument processor here.
                    string[] parameters = SVUtility.SplitQuoted(rawWhere);
                    // Without parentheses, RawWhere is split by SVUtility.SplitQuoted, and each
                    // piece, after substitution, is passed as its own string argument in order.
                    // This local parameters array hides the field of the same name.
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        string currentParameter = argumentProcessor.ProcessArgumentSubstitutions(
                            parameters[i], theFormElementId);
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Argument {0}: {1}", i, currentParameter);
                        }
                        proxy.AddParameter(currentParameter);
                    }
                }
            }
            else
            {
                logger.Info("Raw Where was zero length, so passing search column, operator, and key.");

                proxy.AddParameter(searchColumn);
                proxy.AddParameter(searchOperator);
                proxy.AddParameter(theSearchKey);
            }

            // Invoke the Web Service.
            object objectReturned = null;
            // Invocation uses the same three-step fallback as WSDL loading, but assigns
            // proxy.Credentials instead of WsdlCredentials. The first try assigns no Credentials
            // at all.
            try
            {
                logger.Info("About to invoke the Web Service.");
                objectReturned = proxy.InvokeCall();
                logger.Info("Invoked the Web Service.");
            }
            catch (Exception e)
            {
                logger.Warn("Exception was thrown (continuing): {0}", e.ToString());

                logger.Info("About to set the credentials to ZenteVex Admin before invoking.");
                string username = globalConfiguration.GetValue("SharePointImpersonationUsername");
                string password = globalConfiguration.GetPValue("SharePointImpersonationPassword");
                string domain = globalConfiguration.GetValue("SharePointImpersonationDomain");

                NetworkCredential nc = new NetworkCredential(username, password, domain);
                proxy.Credentials = nc;
                try
                {
                    logger.Info("About to invoke the Web Service.");
                    objectReturned = proxy.InvokeCall();
                    logger.Info("Invoked the Web Service.");
                }
                catch (Exception e2)
                {
                    logger.Warn("Exception was thrown (continuing): {0}", e2.ToString());

                    logger.Info("About to set the credentials to ZenteVex Admin before invoking.");
                    username = globalConfiguration.GetValue("TalberenImpersonationUsername");
                    password = globalConfiguration.GetPValue("TalberenImpersonationPassword");
                    domain = globalConfiguration.GetValue("TalberenImpersonationDomain");

                    // As with the WSDL, only this last step checks its values. Missing values
                    // rethrow the second exception, and a failure of the third call propagates,
                    // ending the lookup with an exception.
                    if (username != null && username.Length > 0 &&
                        password != null && password.Length > 0 &&
                        domain != null && domain.Length > 0)
                    {
                        logger.Info("BRANCH: About to set the credentials to Talberen before invoking.");
                        nc = new NetworkCredential(username, password, domain);
                        proxy.Credentials = nc;

                        logger.Info("About to invoke the Web Service.");
                        objectReturned = proxy.InvokeCall();
                        logger.Info("Invoked the Web Service.");
                    }
                    else
                    {
                        // Rethrow the exception.
                        throw e2;
                    }
                }
            }

            // Convert the object returned by the Web Service into a set of rows.
            bool notWsdlMethodParameters = false;
            // rows collects one string[] per result for the SetFields sources, and displayRows one
            // string[] per result for the visible columns. notWsdlMethodParameters marks a result
            // that could not be mapped; it turns into an exception at the end.
            ArrayList rows = new ArrayList();
            ArrayList displayRows = new ArrayList();

            // Create the display columns array by splitting the columns.
            string displayColumnString = SVUtility.SafeToString(
                (string)lookupConfiguration["DisplayColumns"]);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Display Columns: {0}", displayColumnString);
            }
            // displayColumns stays null when DisplayColumns is empty, and the XmlNode branch tests
            // for that. fieldColumns and databaseColumns are always set below, as empty arrays
            // when SetFields is empty.
            string[] displayColumns = null;
            string[] fieldColumns = null;
            string[] databaseColumns = null;
            string[] displayColumnsPieces = null;
            Hashtable nonStarHash = new Hashtable();
            if (displayColumnString.Length > 0)
            {
                logger.Info("Display columns length is non-zero.");

                displayColumnsPieces = displayColumnString.Split(new char[] { ',' });
                StripBrackets(displayColumnsPieces);
                displayColumns = displayColumnsPieces;
                // After StripBrackets has processed the pieces, a trailing * marks a column that
                // is used for data but hidden from display. nonStarHash maps each name, without
                // its star, to its position. Example: "Title,Id*" gives {Title: 0, Id: 1}, and
                // only Title is shown.
                for (int i = 0; i < displayColumns.Length; i++)
                {
                    if (displayColumns[i].EndsWith("*"))
                    {
                        nonStarHash[displayColumns[i].Substring(0, displayColumns[i].Length - 1)] = i;
                    }
                    else
                    {
                        nonStarHash[displayColumns[i]] = i;
                    }
                }
            }
            string setFieldString = SVUtility.SafeToString(
                (string)lookupConfiguration["SetFields"]);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Set Fields: {0}", setFieldString);
            }
            if (setFieldString != null && setFieldString.Length > 0)
            {
                // SetFields holds comma-separated target=source pairs, split at the first '='. A
                // piece without '=' is dropped from both lists, so fieldColumns and
                // databaseColumns stay aligned by index. Example: Code=Id,Note="X" gives targets
                // [Code, Note] and sources [Id, "X"].
                string[] setFieldStringPieces = setFieldString.Split(new char[] { ',' });
                ArrayList databaseFields = new ArrayList();
                ArrayList fields = new ArrayList();
                for (int i = 0; i < setFieldStringPieces.Length; i++)
                {
                    int indexOfEquals = setFieldStringPieces[i].IndexOf("=");
                    if (indexOfEquals != -1)
                    {
                        fields.Add(setFieldStringPieces[i].Substring(0, indexOfEquals));
                        databaseFields.Add(setFieldStringPieces[i].Substring(indexOfEquals + 1));
                    }
                }
                // The two arrays are built from the same accepted pieces, so fieldColumns[j] is
                // always the target for databaseColumns[j].
                fieldColumns = (string[])fields.ToArray(typeof(string));
                databaseColumns = (string[])databaseFields.ToArray(typeof(string));
            }
            else
            {
                fieldColumns = new string[0];
                databaseColumns = new string[0];
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Fields: {0}", LogUtility.GetString(fieldColumns));
                logger.Debug("Database Columns: {0}", LogUtility.GetString(databaseColumns));
            }

            // Determine whether to wrap a string result, a string array, a string array array,
            // an XmlNode.
            try
            {
                // A single string becomes one row holding one value, and a string[] becomes one
                // row holding all its values, so both are handled by the string[][] branch.
                if (objectReturned is string)
                {
                    objectReturned = new string[1][] { new string[1] { (string)objectReturned } };
                }
                else if (objectReturned is string[])
                {
                    objectReturned = new string[1][] { (string[])objectReturned };
                }
                if (objectReturned is string[][])
                {
                    string[][] objectReturnedArray = (string[][])objectReturned;
                    if (objectReturnedArray != null)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("String array array:");
                            logger.Debug(LogUtility.GetString(objectReturnedArray));
                        }
                        for (int i = 0; i < objectReturnedArray.Length; i++)
                        {
                            string[] currentArray = objectReturnedArray[i];
                            ArrayList row = new ArrayList();

                            // Populate the display columns.
                            for (int j = 0; j < displayColumns.Length; j++)
                            {
                                // In this branch values are matched to display columns by
                                // position: the j-th value of an inner array belongs to the j-th
                                // display column. Starred positions are skipped for display but
                                // still counted. Example: "Title,Id*" with row ["Report","42"]
                                // gives the display row ["Report"].
                                if (!displayColumns[j].EndsWith("*"))
                                {
                                    row.Add(currentArray[j]);
                                }
                            }
                            displayRows.Add((string[])row.ToArray(typeof(string)));

                            // Populate the database columns.
                            string[] databaseRow = new string[databaseColumns.Length];
                            for (int j = 0; j < databaseColumns.Length; j++)
                            {
                                // A source that names a display column takes the value at that
                                // column's position, so Id in the example yields "42". Any other
                                // source is a literal: a quote is stripped at each end where
                                // present, and an unquoted name is copied as it is.
                                if (nonStarHash[databaseColumns[j]] != null)
                                {
                                    // This varname is one of the non-wildcard columns.
                                    // Get the column from this row.
                                    int column = (int)nonStarHash[databaseColumns[j]];
                                    // The value is read at the display position of the named
                                    // column, so each inner array must have at least as many
                                    // values as that position plus one.
                                    databaseRow[j] = SVUtility.SafeToString(currentArray[column]);
                                }
                                else
                                {
                                    // Arbitrary string value.
                                    string columnValue = databaseColumns[j];
                                    if (columnValue.StartsWith("\""))
                                    {
                                        columnValue = columnValue.Substring(1);
                                    }
                                    if (columnValue.EndsWith("\""))
                                    {
                                        columnValue = columnValue.Substring(0, columnValue.Length - 1);
                                    }
                                    databaseRow[j] = columnValue;
                                }
                            }
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("About to add the row:");
                                logger.Debug(LogUtility.GetString(databaseRow));
                            }
                            rows.Add(databaseRow);

                        }

                        // Create the display column names.
                        ArrayList displayColumnNames = new ArrayList();
                        // Display column names are the non-starred entries in their original
                        // order, matching the positions filled in each display row.
                        for (int j = 0; j < displayColumns.Length; j++)
                        {
                            if (!displayColumns[j].EndsWith("*"))
                            {
                                displayColumnNames.Add(displayColumns[j]);
                            }
                        }

                        retVal = new LookupInfo(rows,
                            displayRows, (string[])displayColumnNames.ToArray(typeof(string)),
                            fieldColumns, databaseColumns);
                    }
                }
                else if (objectReturned is DataSet)
                {
                    logger.Info("Result is a DataSet.");

                    DataSet objectReturnedDataSet = (DataSet)objectReturned;
                    // Only the first table of the DataSet is read, producing one result row per
                    // DataRow. A DataSet without tables leaves retVal null.
                    if (objectReturnedDataSet.Tables != null && objectReturnedDataSet.Tables.Count > 0)
                    {
                        logger.Info("There are tables in the DataSet.");
                        DataTable dataTable = objectReturnedDataSet.Tables[0];
                        for (int i = 0; i < dataTable.Rows.Count; i++)
                        {
                            logger.Info("About to process a DataRow.");
                            DataRow dataRow = dataTable.Rows[i];
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Data Row: {0}", dataRow);
                            }

                            // Populate the display columns.
                            ArrayList displayRow = new ArrayList();
                            for (int j = 0; j < displayColumns.Length; j++)
                            {
                                logger.Info("About to process a column.");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Column: {0}", displayColumns[j]);
                                }
                                // Unlike the string[][] branch, values here are found by column
                                // name rather than by position. An entry starting with a quote is
                                // a constant; any other entry names a DataTable column.
                                if (!displayColumns[j].EndsWith("*"))
                                {
                                    string columnValue = displayColumns[j];
                                    // Quotes may arrive encoded as &quot; in the configuration.
                                    // They are decoded before the constant test, so
                                    // "&quot;Yes&quot;" becomes the constant Yes.
                                    columnValue = columnValue.Replace("&quot;", "\"");
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("Value: {0}", columnValue);
                                    }
                                    if (columnValue.StartsWith("\""))
                                    {
                                        logger.Info("Value is a constant.");
                                        columnValue = columnValue.Substring(1);
                                        if (columnValue.EndsWith("\""))
                                        {
                                            columnValue = columnValue.Substring(0, columnValue.Length - 1);
                                        }
                                        displayRow.Add(columnValue);
                                    }
                                    else
                                    {
                                        logger.Info("Value is a column name.");
                                        // A DBNull value adds nothing to the display row, so that
                                        // row has fewer entries than there are display column
                                        // names.
                                        if (!dataRow.IsNull(columnValue))
                                        {
                                            logger.Info("DataRow value is non-null.");
                                            columnValue = SVUtility.SafeToString(dataRow[columnValue]);
                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Debug("DataRow column value: {0}", columnValue);
                                            }
                                            displayRow.Add(columnValue);
                                        }
                                    }
                                }
                            }
                            logger.Info("About to add to the display rows.");
                            displayRows.Add((string[])displayRow.ToArray(typeof(string)));

                            // Populate the database columns.
                            string[] databaseRow = new string[databaseColumns.Length];
                            for (int j = 0; j < databaseColumns.Length; j++)
                            {
                                logger.Info("About to process a database column.");
                                // Database sources follow the same constant-or-column rule, but a
                                // DBNull value leaves its slot null, so positions stay aligned
                                // with fieldColumns.
                                string columnValue = databaseColumns[j];
                                columnValue = columnValue.Replace("&quot;", "\"");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Value: {0}", columnValue);
                                }
                                if (columnValue.StartsWith("\""))
                                {
                                    logger.Info("Value is a constant.");
                                    columnValue = columnValue.Substring(1);
                                    if (columnValue.EndsWith("\""))
                                    {
                                        columnValue = columnValue.Substring(0, columnValue.Length - 1);
                                    }
                                    databaseRow[j] = columnValue;
                                }
                                else
                                {
                                    logger.Info("Value is a column name.");
                                    if (!dataRow.IsNull(columnValue))
                                    {
                                        logger.Info("DataRow value is non-null.");
                                        columnValue = SVUtility.SafeToString(dataRow[columnValue]);
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("DataRow column value: {0}", columnValue);
                                        }
                                        databaseRow[j] = columnValue;
                                    }
                                }
                            }
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("About to add the row:");
                                logger.Debug(LogUtility.GetString(databaseRow));
                            }
                            rows.Add(databaseRow);
                        }

                        // Create the display column names.
                        ArrayList displayColumnNames = new ArrayList();
                        for (int j = 0; j < displayColumns.Length; j++)
                        {
                            if (!displayColumns[j].EndsWith("*"))
                            {
                                displayColumnNames.Add(displayColumns[j]);
                            }
                        }

                        retVal = new LookupInfo(rows,
                            displayRows, (string[])displayColumnNames.ToArray(typeof(string)),
                            fieldColumns, databaseColumns);
                    }
                }
                else if (objectReturned is XmlNode)
                {
                    logger.Info("Result is an XmlNode.");

                    // Convert this to rows.
                    XmlNode objectReturnedNode = (XmlNode)objectReturned;
                    // xpathResults caches one XmlNodeList per column, keyed by the name without
                    // its star. count becomes the size of the largest list, which sets how many
                    // rows are produced.
                    Hashtable xpathResults = new Hashtable();
                    int count = 0;

                    // Populate the display columns.
                    if (displayColumns != null)
                    {
                        logger.Info("BRANCH: Display columns were non-null.");

                        for (int j = 0; j < displayColumns.Length; j++)
                        {
                            logger.Info("About to query a column.");

                            string xpath = displayColumns[j];
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Column: {0}", xpath);
                            }
                            if (xpath.EndsWith("*"))
                            {
                                xpath = xpath.Substring(0, xpath.Length - 1);
                            }
                            // Each name is searched anywhere under the returned node with "//"
                            // plus the name, so elements of that name at any depth are collected,
                            // in document order.
                            XmlNodeList nodes = objectReturnedNode.SelectNodes("//" + xpath);
                            xpathResults[xpath] = nodes;
                            if (nodes != null)
                            {
                                count = Math.Max(count, nodes.Count);
                            }
                        }
                    }
                    else if (databaseColumns != null)
                    {
                        // Database sources are queried only when there are no display columns.
                        // Otherwise a source finds a cached list only if it equals a display
                        // column name without its star, and any other non-constant source leaves
                        // its slot null.
                        logger.Info("BRANCH: Database columns were non-null.");

                        // Go through each database column and perform an XPath to get the value.
                        for (int j = 0; j < databaseColumns.Length; j++)
                        {
                            logger.Info("About to query a database column.");
                            string xpath = databaseColumns[j];
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Database Column: {0}", xpath);
                            }

                            if (xpathResults[xpath] == null)
                            {
                                XmlNodeList nodes = objectReturnedNode.SelectNodes("//" + xpath);
                                xpathResults[xpath] = nodes;
                                if (nodes != null)
                                {
                                    count = Math.Max(count, nodes.Count);
                                }
                            }
                        }
                    }
                    else
                    {
                        logger.Warn("Neither display nor database columns were non-null.");
                    }
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Count: {0}", count);
                    }
                    // Row i takes the i-th node of each list, and a shorter list reuses its last
                    // node. Example: if Title finds 3 nodes and Region finds 1, three rows are
                    // produced and each carries that single Region value.
                    for (int i = 0; i < count; i++)
                    {
                        logger.Info("About to process a 'row' in the XML.");

                        // Populate the display columns.
                        ArrayList displayRow = new ArrayList();
                        for (int j = 0; displayColumns != null && j < displayColumns.Length; j++)
                        {
                            logger.Info("About to process a column.");
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Column: {0}", displayColumns[j]);
                            }
                            if (!displayColumns[j].EndsWith("*"))
                            {
                                string xpathValue = displayColumns[j];
                                xpathValue = xpathValue.Replace("&quot;", "\"");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Value: {0}", xpathValue);
                                }
                                if (xpathValue.StartsWith("\""))
                                {
                                    logger.Info("Value is a constant.");
                                    xpathValue = xpathValue.Substring(1);
                                    if (xpathValue.EndsWith("\""))
                                    {
                                        xpathValue = xpathValue.Substring(0, xpathValue.Length - 1);
                                    }
                                    displayRow.Add(xpathValue);
                                }
                                else
                                {
                                    logger.Info("Value is an XML field name.");

                                    XmlNodeList nodeList = (XmlNodeList)xpathResults[xpathValue];
                                    if (nodeList != null)
                                    {
                                        int nodeIndex = i;
                                        if (nodeList.Count <= i)
                                        {
                                            nodeIndex = nodeList.Count - 1;
                                        }
                                        XmlNode xpathResult = nodeList[nodeIndex];
                                        if (xpathResult != null)
                                        {
                                            logger.Info("XmlNode is non-null.");
                                            // The node's InnerText, which joins the text of all
                                            // its descendant nodes, becomes the display value.
                                            xpathValue = SVUtility.SafeToString(xpathResult.InnerText);
                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Debug("DataRow column value: {0}", xpathValue);
                                            }
                                            displayRow.Add(xpathValue);
                                        }
                                    }
                                }
                            }
                        }
                        logger.Info("About to add to the display rows.");
                        displayRows.Add((string[])displayRow.ToArray(typeof(string)));

                        // Populate the database columns.
                        string[] databaseRow = new string[databaseColumns.Length];
                        // The database row reads the same cached lists with the same index rule,
                        // so a display column and a SetFields source naming the same element give
                        // the same value on each row.
                        for (int j = 0; j < databaseColumns.Length; j++)
                        {
                            logger.Info("About to process a database column.");
                            string xpathValue = databaseColumns[j];
                            xpathValue = xpathValue.Replace("&quot;", "\"");
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Value: {0}", xpathValue);
                            }
                            if (xpathValue.StartsWith("\""))
                            {
                                logger.Info("Value is a constant.");
                                xpathValue = xpathValue.Substring(1);
                                if (xpathValue.EndsWith("\""))
                                {
                                    xpathValue = xpathValue.Substring(0, xpathValue.Length - 1);
                                }
                                databaseRow[j] = xpathValue;
                            }
                            else
                            {
                                logger.Info("Value is an XML field name.");
                                XmlNodeList nodeList = (XmlNodeList)xpathResults[xpathValue];
                                if (nodeList != null)
                                {
                                    int nodeIndex = i;
                                    if (nodeList.Count <= i)
                                    {
                                        nodeIndex = nodeList.Count - 1;
                                    }
                                    XmlNode xpathResult = nodeList[nodeIndex];
                                    if (xpathResult != null)
                                    {
                                        logger.Info("XmlNode is non-null.");
                                        xpathValue = SVUtility.SafeToString(xpathResult.InnerText);
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("DataRow column value: {0}", xpathValue);
                                        }
                                        databaseRow[j] = xpathValue;
                                    }
                                }
                            }
                        }
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("About to add the row:");
                            logger.Debug(LogUtility.GetString(databaseRow));
                        }
                        rows.Add(databaseRow);
                    }

                    // Create the display column names.
                    ArrayList displayColumnNames = new ArrayList();
                    for (int j = 0; displayColumns != null && j < displayColumns.Length; j++)
                    {
                        if (!displayColumns[j].EndsWith("*"))
                        {
                            displayColumnNames.Add(displayColumns[j]);
                        }
                    }

                    retVal = new LookupInfo(rows,
                        displayRows, (string[])displayColumnNames.ToArray(typeof(string)),
                        fieldColumns, databaseColumns);
                }
                else
                {
                    logger.Info("Result is something else.");

                    // Determine whether the return object has one or more of the specified fields.
                    logger.Info("About to see if any fields specified are contained in the return object.");

                    // Any other result is handled by reflection: null gives an empty list, a
                    // single object is wrapped, and an array is cast to object[]. An array of a
                    // value type fails that cast, and the InvalidCastException catch below turns
                    // it into the lookup error.
                    object[] objectReturnedArray = null;
                    if (objectReturned == null)
                    {
                        objectReturnedArray = new object[0];
                    }
                    else if (!objectReturned.GetType().IsArray)
                    {
                        // Build an array of the same type and put the object into the first position.
                        objectReturnedArray = new object[] { objectReturned };
                    }
                    else
                    {
                        objectReturnedArray = (object[])objectReturned;
                    }
                    // With no objects, the lookup returns an empty LookupInfo at once. It has no
                    // display column names but keeps the SetFields columns.
                    if (objectReturnedArray.Length == 0)
                    {
                        trace_logger.Exiting();
                        return new LookupInfo(rows, displayRows, new string[0],
                            fieldColumns, databaseColumns);
                    }
                    object objectToRetrieveFrom = objectReturnedArray[0];

                    // Loop over the database columns.
                    bool lookForField = false;
                    // Only the first object is inspected. If none of the SetFields sources is a
                    // field on it, the result is taken as not matching the expected shape, and the
                    // lookup fails with the resource message. Constant sources are checked as
                    // field names too.
                    ReflectionWrapper wrapper = new ReflectionWrapper(objectToRetrieveFrom);
                    for (int j = 0; j < databaseColumns.Length; j++)
                    {
                        logger.Debug("About to look for column {0}.", databaseColumns[j]);
                        if (wrapper.DoesFieldExist(databaseColumns[j]))
                        {
                            lookForField = true;
                            break;
                        }
                    }

                    if (lookForField)
                    {
                        // At this point, we know at least one specified field is
                        // contained in the return object.

                        logger.Debug("At least one specified field exists.");
                        // Each object yields one display row and one database row. Constants are
                        // stripped of their quotes, and any other entry is read as the string
                        // value of the named field through the wrapper.
                        for (int i = 0; i < objectReturnedArray.Length; i++)
                        {
                            ArrayList row = new ArrayList();
                            wrapper = new ReflectionWrapper(objectReturnedArray[i]);

                            // Populate the display columns.
                            for (int j = 0; j < displayColumns.Length; j++)
                            {
                                if (displayColumns[j].EndsWith("*"))
                                {
                                    continue;
                                }
                                logger.Info("About to process column '{0}'.", displayColumns[j]);

                                string columnValue = displayColumns[j];
                                columnValue = columnValue.Replace("&quot;", "\"");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Value: {0}", columnValue);
                                }
                                if (columnValue.StartsWith("\""))
                                {
                                    logger.Info("Value is a constant.");
                                    columnValue = columnValue.Substring(1);
                                    if (columnValue.EndsWith("\""))
                                    {
                                        columnValue = columnValue.Substring(0, columnValue.Length - 1);
                                    }
                                    row.Add(columnValue);
                                }
                                else
                                {
                                    logger.Info("Value is a field name.");
                                    columnValue = SVUtility.SafeToString(wrapper.GetStringValue(columnValue));
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("DataRow column value: {0}", columnValue);
                                    }
                                    row.Add(columnValue);
                                }
                            }
                            logger.Info("About to add to the display rows.");
                            displayRows.Add((string[])row.ToArray(typeof(string)));
                            logger.Info("Added to the display rows.");

                            // Populate the database columns.
                            string[] databaseRow = new string[databaseColumns.Length];
                            for (int j = 0; j < databaseColumns.Length; j++)
                            {
                                logger.Info("About to process database column '{0}'.", databaseColumns[j]);
                                string columnValue = databaseColumns[j];
                                columnValue = columnValue.Replace("&quot;", "\"");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Value: {0}", columnValue);
                                }
                                if (columnValue.StartsWith("\""))
                                {
                                    logger.Info("Value is a constant.");
                                    columnValue = columnValue.Substring(1);
                                    if (columnValue.EndsWith("\""))
                                    {
                                        columnValue = columnValue.Substring(0, columnValue.Length - 1);
                                    }
                                    databaseRow[j] = columnValue;
                                }
                                else
                                {
                                    logger.Info("Value is a field name.");
                                    columnValue = SVUtility.SafeToString(wrapper.GetStringValue(columnValue));
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("DataRow column value: {0}", columnValue);
                                    }
                                    databaseRow[j] = columnValue;
                                }
                            }
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("About to add the row:");
                                logger.Debug(LogUtility.GetString(databaseRow));
                            }
                            rows.Add(databaseRow);

                            // Create the display column names.
                            ArrayList displayColumnNames = new ArrayList();
                            // The LookupInfo is rebuilt on every pass over the same rows and
                            // displayRows lists, so the one left after the last object holds all
                            // rows.
                            for (int j = 0; j < displayColumns.Length; j++)
                            {
                                if (!displayColumns[j].EndsWith("*"))
                                {
                                    displayColumnNames.Add(displayColumns[j]);
                                }
                            }
                            retVal = new LookupInfo(rows,
                                displayRows, (string[])displayColumnNames.ToArray(typeof(string)),
                                fieldColumns, databaseColumns);
                        }
                    }
                    else
                    {
                        // The object returned did not have any of the fields attached to it.
                        notWsdlMethodParameters = true;
                    }
                }
            }
            catch (InvalidCastException)
            {
                // An InvalidCastException anywhere in the mapping, such as the array cast above,
                // ends in the same lookup error as a result that has none of the expected fields.
                notWsdlMethodParameters = true;
            }

            if (notWsdlMethodParameters)
            {
                // The message text comes from the resource entry
                // Form.FormDataObjectWebServiceImpl.Exception, formatted with the WSDL as {0} and
                // the method name as {1}.
                string errorString = String.Format(rm.GetString(
                    "Form.FormDataObjectWebServiceImpl.Exception"), wsdl, methodName);
                throw new Exception(errorString);
            }

            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// The name of the data object.
        /// </summary>
        private string name;
        /// <summary>
        /// The WSDL for the Web Service.
        /// </summary>
        private string wsdl;
        /// <summary>
        /// The name of the method to invoke.
        /// </summary>
        private string methodName;
        /// <summary>
        /// The array of parameters for the method.
        /// </summary>
        private object[] parameters;
        /// <summary>
        /// The array of parameter values.
        /// </summary>
        private object[] parameterValues;
        /// <summary>
        /// The logger.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(
        MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// The trace logger.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." +
            MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// The timer logger.
        /// </summary>
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." +
            MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// The <code>ResourceManager</code> used to retrieve strings out of the resource bundle.
        /// </summary>
        private static ResourceManager rm =
            new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
    }
}
