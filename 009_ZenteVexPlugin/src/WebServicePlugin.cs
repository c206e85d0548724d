/*
 * Lets a workflow action call a SOAP Web service described by a WSDL and, for synchronous calls,
 * write the result back to the list item that triggered it. OnWorkFlowEvent reads the item's
 * FormXml when the list is a forms list. It then builds the call settings from keyed arguments and
 * resolves the username, password and domain through the global configuration. It passes them to
 * InvokeWebServiceCall, either directly or through the thread pool via BackgroundInvokeWebService,
 * which reads them from instance fields set just before queueing. A synchronous result maps either
 * to comma-separated columns by position or, with output field pairs, from named members of the
 * returned object into columns or XPath nodes inside FormXml.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Security.Principal;
using System.IO;
using System.Web.Services.Protocols;
using System.Xml;
using Microsoft.SharePoint;
using PluginHelper = ZenteVex.PluginHelper;
using ZenteVex.SVCore;

namespace ZenteVex.Plugin
{
    /// <summary>
    /// Workflow action that inherits its context (hostName, relativeURL, listName, itemId,
    /// arguments) from PluginCommon and is entered through OnWorkFlowEvent.
    /// </summary>
    public class WebServicePlugin : PluginCommon, PluginHelper.IWFPluginAction
    {
        /// <summary>
        /// Loggers are named after the declaring type, found by reflection inside the static
        /// initializer; the "Trace." logger only records Entering/Exiting around the two main
        /// methods.
        /// </summary>
        static private SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        static private SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        static private SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// These fields are written only by an asynchronous OnWorkFlowEvent and read only by
        /// BackgroundInvokeWebService, so the queued work item sees whatever values the instance
        /// holds when it actually runs.
        /// </summary>
        private string wsdl;
        private string method;
        private string username;
        private string password;
        private string domain;
        private string tempDirectory;
        private string inputType;
        private string[] argumentArray;
        private string[] inputFields;

        /// <summary>
        /// WaitCallback target for asynchronous calls: o is the plugin instance queued by
        /// OnWorkFlowEvent, its result is discarded, and every exception is logged here because an
        /// unhandled exception on a thread pool thread would end the process.
        /// </summary>
        static private void BackgroundInvokeWebService( object o )
        {
            WebServicePlugin theThis = (WebServicePlugin)o;

            try
            {
                theThis.InvokeWebServiceCall( theThis.wsdl, theThis.method, theThis.inputType, theThis.inputFields, theThis.argumentArray, theThis.username, theThis.password, theThis.domain, theThis.tempDirectory );
            }
            catch (Exception e)
            {
                logger.Error( "Background Web service invocation failed: {0}", e );
            }
        }

        /// <summary>
        /// Builds a fresh dynamic proxy from the WSDL, adds either the positional arguments or one
        /// complex input object, sets credentials and invokes the method, returning whatever the
        /// call returns. Failures are logged and rethrown to the caller.
        /// </summary>
        private object InvokeWebServiceCall( string theWsdl, string theMethod, string theInputType, string[] theInputFields, string[] theArguments, string theUsername, string thePassword, string theDomain, string theTempDirectory )
        {
            trace_logger.Entering();
            if ( logger.IsDebugEnabled )
            {
                logger.Debug( "WSDL: " + theWsdl );
                logger.Debug( "Method: " + theMethod );
                logger.Debug( "Input Type: " + theInputType );
                logger.Debug( "Username: " + theUsername );
                logger.Debug( "Domain: " + theDomain );
                logger.Debug( "Temp Directory: " + theTempDirectory );
                // The debug loop walks theInputFields and indexes theArguments in parallel, so the
                // arguments must be at least as long as the field names.
                if ( theInputFields != null && theArguments != null )
                {
                    for ( int z = 0; z < theInputFields.Length; z++ )
                    {
                        logger.Debug( "Input field {0}: {1}", z, theInputFields[z] );
                        logger.Debug( "Argument {0}: {1}", z, theArguments[z] );
                    }
                }
            }

            try
            {
                if (logger.IsDebugEnabled)
                {
                    // Logs the account the code runs under, which decides what the default
                    // credentials below resolve to.
                    logger.Debug( "Windows Name: " + WindowsIdentity.GetCurrent().Name );
                    logger.Debug( "AppDomain.BaseDirectory: '{0}'", AppDomain.CurrentDomain.BaseDirectory );
                }

                // A new proxy per call; AssemblyTemporaryPath tells it where to put the assembly
                // it generates from the WSDL.
                Thinktecture.Tools.Web.Services.DynamicProxy.DynamicWebServiceProxy proxy = new Thinktecture.Tools.Web.Services.DynamicProxy.DynamicWebServiceProxy();
                proxy.ProxyModifier = new ProxyModifierRunResponseImpl();
                proxy.AssemblyTemporaryPath = theTempDirectory;
                // Explicit credentials require a non-empty username and domain and a non-null
                // password, which may be empty: username "svc", password "", domain "CORP" gives
                // explicit credentials, while domain "" falls back to the defaults.
                if ( theUsername != null && theUsername.Length > 0 && thePassword != null && theDomain != null && theDomain.Length > 0 )
                {
                    logger.Info( "About to set WSDL credentials." );
                    if ( logger.IsDebugEnabled )
                    {
                        logger.Debug("Username: {0}", theUsername);
                        logger.Debug("Domain: {0}", theDomain );
                    }
                    
                    System.Net.NetworkCredential networkCredentials = new System.Net.NetworkCredential( theUsername, thePassword, theDomain );
                    // WsdlCredentials is used to fetch the WSDL itself; the credentials for the
                    // method call are set separately further down.
                    proxy.WsdlCredentials = networkCredentials;
                }
                else
                {
                    logger.Info( "About to set DEFAULT WSDL credentials." );
                    proxy.WsdlCredentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                }
                proxy.Wsdl = theWsdl;
                proxy.MethodName = theMethod;

                // With no input type, each argument string becomes its own positional parameter in
                // order. OnWorkFlowEvent always supplies a non-null array, and an empty one calls
                // the method with no parameters.
                if ( theInputType == null )
                {
                    logger.Info( "BRANCH: Input type was null." );
                    for ( int currentArgument = 0; currentArgument < theArguments.Length; currentArgument++ )
                    {
                        if ( logger.IsDebugEnabled )
                        {
                            logger.Debug( "Argument " + currentArgument + ": " + theArguments[currentArgument] );
                        }

                        proxy.AddParameter( theArguments[currentArgument] );
                    }
                }
                else
                {
                    logger.Info( "BRANCH: Input type was non-null." );

                    //  Create an instance of the specialized complex input type ...
                    logger.Info( "About to create and configure input object." );

                    logger.Info( "About to create the input instance." );
                    // The input type is looked up by name among the types the proxy generated from
                    // the WSDL, so it must match a type declared there.
                    object inputObject = proxy.CreateInstance( theInputType );
                    logger.Info( "Created the input instance." );

                    //  ... and configure the instance fields with the appropriate data.
                    SVCore.ReflectionWrapper reflectedInputObject = new ReflectionWrapper(inputObject);
                    logger.Info( "About to set the field values." );
                    // Each named member of the input object is set from the argument at the same
                    // index through ReflectionWrapper.SetStringValue.
                    for( int z = 0; z < theInputFields.Length; z++ )
                    {
                        logger.Debug("Configuring field '{0}' with value '{1}'.", theInputFields[z], theArguments[z] );
                        reflectedInputObject.SetStringValue(theInputFields[z], theArguments[z]);
                    }

                    logger.Info( "About to add the parameter." );
                    // The configured object is passed as the single parameter of the call.
                    proxy.AddParameter( inputObject );
                    logger.Info( "Added the parameter." );
                    logger.Info( "Set the field values." );

                    logger.Info( "Created and configured input object." );
                }

                // Same test as for the WSDL credentials, applied to the credentials sent with the
                // actual call; otherwise DefaultCredentials is used.
                if (theUsername != null && theUsername.Length > 0 && thePassword != null && theDomain != null && theDomain.Length > 0)
                {
                    logger.Info( "About to set credentials." );
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Username: {0}", theUsername );
                        logger.Debug("Domain: {0}", theDomain );
                    }
                    System.Net.NetworkCredential networkCredentials = new System.Net.NetworkCredential(theUsername, thePassword, theDomain);
                    proxy.Credentials = networkCredentials;
                }
                else
                {
                    logger.Info( "About to set DEFAULT credentials." );
                    proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                }

                logger.Info( "About to invoke Web service." );
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Invoking method '{0}' on Web service at '{1}'.", theMethod, theWsdl );
                }
                // Performs the SOAP call; the returned object is null for a void method or a null
                // result.
                object returnObject = proxy.InvokeCall();
                logger.Info( "Invoked Web service." );

                if ( logger.IsDebugEnabled )
                {
                    logger.Debug( "Return: {0}", returnObject );
                }

                // Exiting is logged only on the success path; the catch blocks rethrow without it.
                trace_logger.Exiting();
                return returnObject;
            }
            catch (Thinktecture.Tools.Web.Services.DynamicCompilationException e)
            {
                // Compilation failures of the generated proxy get their message and inner
                // exception logged separately before being rethrown.
                logger.Error( "Exception thrown: {0}", e );
                logger.Error( "Dynamic Compilation Exception Message: {0}", e.Message );
                if ( e.InnerException != null )
                {
                    logger.Error( "Dynamic Compilation Exception Inner: {0}", e.InnerException );
                }
                throw e;
            }
            catch (Exception e)
            {
                logger.Error( "Exception thrown: {0}", e );
                throw e;
            }
        }

        /// <summary>
        /// Runs the configured call for the current list item. It returns true whenever it
        /// completes; an exception from a synchronous call propagates out, while failures while
        /// writing results are only logged.
        /// </summary>
        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();

            //  Declared up here so that it has the right scope to be used later outside the 
            //  RunWithElevatedPrivileges() function.
            string theFormXml = null;

            SVCoreUtility.RunWithElevatedPrivileges(
                delegate()
                {
                    // The site/web pair is disposed when the using block ends, so nothing from it
                    // is kept outside the delegate except the form XML string.
                    using ( SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair( hostName + relativeURL ) )
                    {
                        SPSite theSPSite = theSiteWebPair.Site;
                        SPWeb theSPWeb = theSiteWebPair.Web;

                        if ( logger.IsDebugEnabled )
                        {
                            logger.Debug( "List Name: " + listName );
                            logger.Debug( "Item ID: " + itemId.ToString() );
                        }
                        //  If we're dealing with an InfoPath list, then retrieve the form.
                        SPList currentList = theSPWeb.Lists[ listName ];
                        // Only forms lists yield FormXml; for any other list theFormXml stays null
                        // and is passed as null to every substitution below.
                        if ( (int)currentList.BaseTemplate == SVConstants.SPLISTTYPE_FORMS )
                        {
                            logger.Info( "List is a FormEx list." );
                            SPListItem sourceItem = currentList.GetItemById( itemId );
                            theFormXml = (string)sourceItem["FormXml"];
                        }
                    }

                }
            );

            // Settings are read from the parsed table by lowercase keys such as "wsdl", "method"
            // and "async"; a missing key yields null.
            Hashtable argumentTable = ParseArguments( arguments );

            // Every setting goes through ProcessArgumentSubstitutions with the form XML before
            // use.
            string theWsdl = ProcessArgumentSubstitutions( (string)argumentTable["wsdl"], theFormXml );
            string theMethod = ProcessArgumentSubstitutions( (string)argumentTable["method"], theFormXml );
            string theUsername = ProcessArgumentSubstitutions( (string)argumentTable["username"], theFormXml );
            string thePassword = ProcessArgumentSubstitutions( (string)argumentTable["password"], theFormXml );
            string theDomain = ProcessArgumentSubstitutions( (string)argumentTable["domain"], theFormXml );
            bool theAsync = false;
            // Asynchronous mode needs the "async" key to be present and its substituted value to
            // pass IsAffirmative; otherwise the call is synchronous.
            if ( argumentTable["async"] != null )
            {
                theAsync = IsAffirmative( ProcessArgumentSubstitutions( (string)argumentTable["async"], theFormXml ) );
            }

            // Configuration is looked up for the site URL, and supplies both credential values and
            // the temp directory.
            IGlobalConfiguration theGlobalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(new SVConfigurationContext(hostName + relativeURL));
            string theConfigurationValue = null;
            // The username is first tried as a configuration key: with username=X, a non-empty
            // config value "svc" replaces it, while a null or empty result keeps "X" as the
            // literal username.
            if ( theUsername != null && theUsername.Length > 0 )
            {
                logger.Info( "About to attempt to get the username from the config." );
                theConfigurationValue = theGlobalConfiguration.GetPValue( theUsername );
                if ( theConfigurationValue != null && theConfigurationValue.Length > 0 )
                {
                    logger.Info( "Got the username from the config." );
                    theUsername = theConfigurationValue;
                    if ( logger.IsDebugEnabled )
                    {
                        logger.Debug( "Username from config: {0}", theUsername );
                    }
                }
            }
            // Same lookup for the password, except the resolved value is never logged.
            if ( thePassword != null && thePassword.Length > 0 )
            {
                logger.Info( "About to attempt to get the password from the config." );
                theConfigurationValue = theGlobalConfiguration.GetPValue( thePassword );
                if ( theConfigurationValue != null && theConfigurationValue.Length > 0 )
                {
                    logger.Info( "Got the password from the config." );
                    thePassword = theConfigurationValue;
                }
            }
            // Same lookup for the domain, whose resolved value is logged at debug level.
            if ( theDomain != null && theDomain.Length > 0 )
            {
                logger.Info( "About to attempt to get the domain from the config." );
                theConfigurationValue = theGlobalConfiguration.GetPValue( theDomain );
                if ( theConfigurationValue != null && theConfigurationValue.Length > 0 )
                {
                    logger.Info( "Got the domain from the config." );
                    theDomain = theConfigurationValue;
                    if ( logger.IsDebugEnabled )
                    {
                        logger.Debug( "Domain from config: {0}", theDomain );
                    }
                }
            }

            //  If we have complex typing with more than two arguments, then have
            //  a complex type parameter.
            string theInputType = null;
            string[] theInputFieldArray = null;
            string[] theArgumentArray = null;
            // A plain "arguments" value takes precedence over any inputtype settings, which are
            // then ignored. It is split on commas without trimming, so "a, b" yields "a" and " b",
            // each substituted on its own.
            string theArguments = (string)argumentTable["arguments"];
            if ( theArguments != null )
            {
                logger.Info( "BRANCH: Arguments is non-null." );
                theArgumentArray = theArguments.Split( ',' );
                for ( int z = 0; z < theArgumentArray.Length; z++ )
                {
                    theArgumentArray[z] = ProcessArgumentSubstitutions( theArgumentArray[z], theFormXml );
                }
            }
            else
            {
                logger.Info( "BRANCH: Arguments is null." );
                ArrayList theInputFieldList = new ArrayList();
                ArrayList theArgumentList = new ArrayList();
                bool isInputTypeSpecified = false;
                // A complex input needs "inputtype" plus at least one of
                // inputfield/inputfield0/inputfield1 and at least one of
                // inputvalue/inputvalue0/inputvalue1.
                if ( argumentTable["inputtype"] != null )
                {
                    if ( argumentTable["inputfield"] != null || argumentTable["inputfield0"] != null || argumentTable["inputfield1"] != null )
                    {
                        if ( argumentTable["inputvalue"] != null || argumentTable["inputvalue0"] != null || argumentTable["inputvalue1"] != null )
                        {
                            logger.Info( "BRANCH: Complex input type is non-null." );
                            theInputType = (string)argumentTable["inputtype"];
                            // The unindexed inputfield/inputvalue pair, when both are present, is
                            // used alone and all indexed keys are ignored.
                            if ( argumentTable["inputfield"] != null && argumentTable["inputvalue"] != null )
                            {
                                logger.Info( "BRANCH: Unindexed field and value fields were used." );
                                theInputFieldList.Add( ProcessArgumentSubstitutions( (string)argumentTable["inputfield"], theFormXml ) );
                                theArgumentList.Add( ProcessArgumentSubstitutions( (string)argumentTable["inputvalue"], theFormXml ) );
                                isInputTypeSpecified = true;
                            }
                            else
                            {
                                // Index 0 is optional. Indexes from 1 must be contiguous with both
                                // halves present: fields and values 0, 1, 2 and 4 yield pairs 0, 1
                                // and 2, and 4 is never read.
                                if ( argumentTable["inputfield0"] != null && argumentTable["inputvalue0"] != null )
                                {
                                    logger.Info( "BRANCH: Zero index was specified." );
                                    theInputFieldList.Add( ProcessArgumentSubstitutions( (string)argumentTable["inputfield0"], theFormXml ) );
                                    theArgumentList.Add( ProcessArgumentSubstitutions( (string)argumentTable["inputvalue0"], theFormXml ) );
                                    isInputTypeSpecified = true;
                                }
                                int z = 1;
                                while ( argumentTable["inputfield" + z] != null && argumentTable["inputvalue" + z] != null )
                                {
                                    logger.Debug( "BRANCH: Index {0} was specified.", z );
                                    theInputFieldList.Add( ProcessArgumentSubstitutions( (string)argumentTable["inputfield" + z], theFormXml ) );
                                    theArgumentList.Add( ProcessArgumentSubstitutions( (string)argumentTable["inputvalue" + z], theFormXml ) );
                                    z++;
                                    isInputTypeSpecified = true;
                                }
                            }
                        }
                    }
                }

                // When no complete pair was collected, the argument array is empty and no field
                // names are set.
                if ( ! isInputTypeSpecified )
                {
                    logger.Info( "BRANCH: Complex input type was null or was malformed." );
                    theArgumentArray = new string[ 0 ];
                }
                else
                {
                    // ToArray with typeof(string) produces a real string[], which the cast
                    // requires.
                    theInputFieldArray = (string[])theInputFieldList.ToArray( typeof(string) );
                    theArgumentArray = (string[])theArgumentList.ToArray( typeof(string) );
                }
            }

            // Generated proxy assemblies go into a "ws" subfolder of the configured TempDirectory,
            // created on demand; "C:\Temp" becomes "C:\Temp\ws\" with the trailing separator
            // added.
            string theTempDirectory = theGlobalConfiguration.GetValue( "TempDirectory" );
            theTempDirectory = Path.Combine( theTempDirectory, "ws" );
            if ( ! Directory.Exists( theTempDirectory ) )
            {
                Directory.CreateDirectory( theTempDirectory );
            }
            theTempDirectory = theTempDirectory + "\\";

            object theReturnValue = null;
            // The call runs inside the elevated-privileges delegate in both modes; only the
            // synchronous path captures a return value.
            SVCoreUtility.RunWithElevatedPrivileges(
                delegate()
                {
                    if ( ! theAsync )
                    {
                        logger.Info( "Invocation of the Web Service is SYNCHRONOUS." );
                        theReturnValue = InvokeWebServiceCall( theWsdl, theMethod, theInputType, theInputFieldArray, theArgumentArray, theUsername, thePassword, theDomain, theTempDirectory );
                    }
                    else
                    {
                        logger.Info( "Invocation of the Web Service is ASYNCHRONOUS." );

                        // The settings are copied into instance fields because the WaitCallback
                        // receives only this instance.
                        wsdl = theWsdl;
                        method = theMethod;
                        inputType = theInputType;
                        inputFields = theInputFieldArray;
                        argumentArray = theArgumentArray;
                        username = theUsername;
                        password = thePassword;
                        domain = theDomain;
                        tempDirectory = theTempDirectory;
                        // Queueing returns at once, so theReturnValue stays null and the
                        // write-back below is skipped for asynchronous calls.
                        System.Threading.ThreadPool.QueueUserWorkItem( new System.Threading.WaitCallback( WebServicePlugin.BackgroundInvokeWebService ), this );
                    }

                }
            );

            // Results are written only for a synchronous call that returned something non-null.
            if ( ! theAsync && theReturnValue != null )
            {
                //  Handle the return value.
                logger.Info( "BRANCH: Async was false and return was non-null." );
                // With a non-empty "returncolumn", results map to columns by position; without it,
                // the output field pairs below are used instead.
                string theReturnColumn = ProcessArgumentSubstitutions( (string)argumentTable["returncolumn"], theFormXml );
                if ( theReturnColumn != null && theReturnColumn.Length > 0 )
                {
                    logger.Info( "BRANCH: Return column is non-null.  About to set value." );
                    if ( logger.IsDebugEnabled )
                    {
                        logger.Debug( "Return Column: {0}", theReturnColumn );
                        logger.Debug( "Value: {0}", theReturnValue );
                        logger.Debug( "WSDL: {0}", theWsdl );
                        logger.Debug( "Method: {0}", theMethod );
                    }
                    logger.Info( "About to split the return columns." );
                    // Column names are split on commas and trimmed, so "Title, Status" yields
                    // "Title" and "Status".
                    string[] theReturnColumns = theReturnColumn.Split( ',' );
                    for ( int z = 0; z < theReturnColumns.Length; z++ )
                    {
                        theReturnColumns[z] = theReturnColumns[z].Trim();
                    }
                    
                    SVCoreUtility.RunWithElevatedPrivileges(
                        delegate()
                        {
                            using ( SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair( hostName + relativeURL ) )
                            {
                                SPSite theSPSite = theSiteWebPair.Site;
                                SPWeb theSPWeb = theSiteWebPair.Web;

                                if ( logger.IsDebugEnabled )
                                {
                                    logger.Debug( "List Name: " + listName );
                                    logger.Debug( "Item ID: " + itemId.ToString() );
                                    logger.Debug( "Return Column: " + theReturnColumn );
                                }

                                // Set before the item is modified so that SharePoint accepts the
                                // update from this context.
                                theSPWeb.AllowUnsafeUpdates = true;
                                
                                SPList theSPList = theSPWeb.Lists[ listName ];
                                SPListItem theSPListItem = theSPList.GetItemById( itemId );

                                //  Determine if we need to break up the return value.
                                string[] theReturnValues;
                                // A string[] result is spread across the columns; any other result
                                // becomes a single value via ToString.
                                if ( theReturnValue is System.String[] )
                                {
                                    logger.Info( "Type is String[]." );
                                    theReturnValues = (string[])theReturnValue;
                                }
                                else
                                {
                                    logger.Info( "Type is NOT String[]." );
                                    theReturnValues = new string[1];
                                    theReturnValues[0] = theReturnValue.ToString();
                                }

                                // Only as many columns as there are values are written: values
                                // {"A","B","C"} with columns "X,Y" set X=A and Y=B and drop "C";
                                // one value with two columns sets only the first.
                                int theMinimum = Math.Min( theReturnValues.Length, theReturnColumns.Length );
                                for ( int z = 0; z < theMinimum; z++ )
                                {
                                    try
                                    {
                                        if ( logger.IsDebugEnabled )
                                        {
                                            logger.Debug( "Column: {0}", theReturnColumns[z] );
                                            logger.Debug( "Value: {0}", theReturnValues[z] );
                                        }
                                        // A failure on one column is logged and skipped so the
                                        // remaining columns are still set.
                                        theSPListItem[theReturnColumns[z]] = theReturnValues[z];
                                    }
                                    catch (Exception e)
                                    {
                                        logger.Warn( "Exception thrown (continuing): {0}", e );
                                    }
                                }
                                try
                                {
                                    logger.Info( "About to update the item." );
                                    // A failed Update is logged rather than thrown, so
                                    // OnWorkFlowEvent still returns true.
                                    theSPListItem.Update();
                                    logger.Info( "Updated the item." );
                                }
                                catch (Exception e)
                                {
                                    logger.Warn( "Exception thrown (continuing): {0}", e );
                                }
                            }

                        }
                    );
                }
                else
                {
                    //  If we're still here, then we 
                    //  must have formed the complex type
                    //  response to map into the field.
                    string theOutputType = ProcessArgumentSubstitutions( (string)argumentTable["outputtype"], theFormXml );

                    //  If we have complex typing with more than two arguments, then have
                    //  a complex type parameter.
                    if ( ( argumentTable["outputfield"] != null && argumentTable["outputvaluefield"] != null ) ||
                         ( argumentTable["outputfield0"] != null && argumentTable["outputvaluefield0"] != null ) ||
                         ( argumentTable["outputfield1"] != null && argumentTable["outputvaluefield1"] != null ) )
                    {
                        // Reached when at least one of outputfield/outputvaluefield,
                        // outputfield0/outputvaluefield0 or outputfield1/outputvaluefield1 is
                        // complete; otherwise nothing is written.
                        logger.Info( "BRANCH: Output fields and value fields were non-null." );
                        
                        ArrayList theOutputFields = new System.Collections.ArrayList();
                        ArrayList theOutputValueFields = new System.Collections.ArrayList();
                        // Unlike the input side, the unindexed pair and pair 0 can both be
                        // collected, followed by contiguous pairs from index 1 that stop at the
                        // first incomplete one.
                        if ( argumentTable["outputfield"] != null && argumentTable["outputvaluefield"] != null )
                        {
                            logger.Info( "BRANCH: Output field and output value field were specified." );
                            theOutputFields.Add( ProcessArgumentSubstitutions( (string)argumentTable["outputfield"], theFormXml ) );
                            theOutputValueFields.Add( ProcessArgumentSubstitutions( (string)argumentTable["outputvaluefield"], theFormXml ) );
                        }
                        if ( argumentTable["outputfield0"] != null && argumentTable["outputvaluefield0"] != null )
                        {
                            logger.Info( "BRANCH: Output field and output value field for index 0 were specified." );
                            theOutputFields.Add( ProcessArgumentSubstitutions( (string)argumentTable["outputfield0"], theFormXml ) );
                            theOutputValueFields.Add( ProcessArgumentSubstitutions( (string)argumentTable["outputvaluefield0"], theFormXml ) );
                        }

                        int z = 1;
                        while ( argumentTable["outputfield" + z] != null && argumentTable["outputvaluefield" + z] != null )
                        {
                            logger.Info( "BRANCH: Output field and output value field were specified." );
                            if ( logger.IsDebugEnabled ) logger.Debug( "Index: {0}", z );
                            theOutputFields.Add( ProcessArgumentSubstitutions( (string)argumentTable["outputfield" + z], theFormXml ) );
                            theOutputValueFields.Add( ProcessArgumentSubstitutions( (string)argumentTable["outputvaluefield" + z], theFormXml ) );
                            z++;
                        }

                        // Each output field names a member of the returned object, read as a
                        // string through ReflectionWrapper.GetStringValue.
                        SVCore.ReflectionWrapper reflectedReturnObject = new ReflectionWrapper(theReturnValue);
                        SVCoreUtility.RunWithElevatedPrivileges(
                            delegate()
                            {
                                using ( SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair( hostName + relativeURL ) )
                                {
                                    SPSite theSPSite = theSiteWebPair.Site;
                                    SPWeb theSPWeb = theSiteWebPair.Web;

                                    if ( logger.IsDebugEnabled )
                                    {
                                        logger.Debug( "List Name: " + listName );
                                        logger.Debug( "Item ID: " + itemId.ToString() );
                                        logger.Debug( "Return Column: " + theReturnColumn );
                                    }

                                    theSPWeb.AllowUnsafeUpdates = true;
                                    
                                    SPList theSPList = theSPWeb.Lists[ listName ];
                                    SPListItem theSPListItem = theSPList.GetItemById( itemId );
                                    XmlDocument theDocument = null;
                                    XmlNamespaceManager theNamespaceManager = null;
                                    bool isForm = false;
                                    bool isValueUpdated = false;
                                    // The loop reuses z from the enclosing scope, resetting it to
                                    // 0, to walk the two parallel lists.
                                    for ( z = 0; z < theOutputFields.Count; z++ )
                                    {
                                        string theOutputValue = reflectedReturnObject.GetStringValue((string)theOutputFields[z]);
                                        string theOutputValueField = (string)theOutputValueFields[z];
                                        if ( logger.IsDebugEnabled )
                                        {
                                            logger.Debug( "Value: {0}", theOutputValue );
                                            logger.Debug( "Field: {0}", theOutputValueField );
                                        }

                                        // A target starting with "/" is an XPath into the item's
                                        // FormXml; any other target is a column name.
                                        if ( theOutputValueField.StartsWith( "/" ) )
                                        {
                                            logger.Info( "BRANCH: Field specification was an XPath." );

                                            // FormXml is parsed once, on the first XPath target,
                                            // and the same document and namespace manager serve
                                            // all later XPath targets.
                                            if ( theDocument == null )
                                            {
                                                logger.Info( "BRANCH: XML document is null." );
                                                theDocument = new XmlDocument();
                                                theDocument.LoadXml( (string)theSPListItem["FormXml"] );
                                                theNamespaceManager = LoadXmlNamespace( theDocument );
                                            }

                                            XmlNode theNode = theDocument.SelectSingleNode( theOutputValueField, theNamespaceManager );
                                            // An XPath that matches no node is skipped silently
                                            // and does not count as an update.
                                            if ( theNode != null )
                                            {
                                                theNode.InnerText = theOutputValue;

                                                isForm = true;
                                                isValueUpdated = true;
                                            }
                                        }
                                        else
                                        {
                                            logger.Info( "BRANCH: Field specification was a SharePoint column." );

                                            theSPListItem[theOutputValueField] = theOutputValue;
                                            isValueUpdated = true;
                                        }
                                    }
                                    // The edited document is serialized back into FormXml only if
                                    // at least one node was changed.
                                    if ( isForm )
                                    {
                                        theSPListItem["FormXml"] = GetString( theDocument );
                                    }
                                    // Update runs only when a column or node actually changed, and
                                    // its failure is logged and not thrown.
                                    if ( isValueUpdated )
                                    {
                                        try
                                        {
                                            logger.Info( "About to update the item." );
                                            theSPListItem.Update();
                                            logger.Info( "Updated the item." );
                                        }
                                        catch (Exception e)
                                        {
                                            logger.Warn( "Exception thrown (continuing): {0}", e );
                                        }
                                    }
                                }

                            }
                        );
                    }
                }
            }

            // Returns true for every path that reaches here, whether synchronous or asynchronous
            // and whether or not results were written.
            trace_logger.Exiting();
            return true;
        }
    }
}
