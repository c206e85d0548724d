using System;
using System.Collections;
using System.Text;
using System.Reflection;
using System.Resources;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using System.Web.Services;
using ZenteVex.PluginHelper;
using ZenteVex.Service;
using ZenteVex.WorkFlow.Eval;
using ZenteVex.SVCore;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Thinktecture.Tools.Web.Services.DynamicProxy; 

namespace ZenteVex.Plugin
{
    #region StartProcess Plugin

    public class StartProcessPlugin : PluginCommon, IWFPluginAction
    {
	    // Create the logger
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", System.Reflection.Assembly.GetExecutingAssembly());
        
       

        // The job of the "OnWorkFlowEvent" method is to return True if the action succeeds or False if
        // the action fails.  The result of the method will determine the conditional workflow transition
        // that will subsequently be executed.
        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site Url: " + this.relativeURL);
                logger.Debug("Host: " + this.hostName);
                logger.Debug("Web Guid: " + this.webId);
                logger.Debug("List Name: " + this.listName);
                logger.Debug("List Guid: " + this.listId);
                logger.Debug("Item Id: " + this.itemId);
            }

            // Declare local variables.
            logger.Info("About to process action parameters.");

            WFParms theParms = new WFParms();
            theParms.parse(this.arguments, false);
            string[] theKeys = theParms.getKeys();

            string theSiteArgument = null;
            string theProcessDefinitionName = null;
            string theDelayInDays = "0";
            string theColumnsToCopy = null;

            foreach (string key in theKeys)
            {
                switch (key.ToLower())
                {
                    case "delay":
                        theDelayInDays = theParms.getParm(key);
                        break;
                    case "site":
                        theSiteArgument = theParms.getParm(key);
                        break;
                    case "processname":
                        theProcessDefinitionName = theParms.getParm(key);
                        break;
                    case "columnstocopy":
                        theColumnsToCopy = theParms.getParm(key);
                        break;
                }
            }
            
            logger.Info("Processed action parameters.");

            // Site and process name must both be present and non-empty; missing delay means no
            // delay, and missing columns mean none are copied.
            if (theSiteArgument == null || theSiteArgument.Length == 0 || theProcessDefinitionName == null || theProcessDefinitionName.Length == 0)
            {
                logger.Info("Missing arguments.  Throwing an exception.");
                throw new Exception(rm.GetString("Plugin.StartProcessPlugin.InvalidParameters"));
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site: {0}", theSiteArgument);
                logger.Debug("Process Definition Name: {0}", theProcessDefinitionName);
                logger.Debug("Host Name: {0}", hostName);
                logger.Debug("List Id: {0}", listId);
                logger.Debug("List Name: {0}", listName);
                logger.Debug("Web Id: {0}", webId);
                logger.Debug("Item Id: {0}", itemId);
                logger.Debug("Relative Url: {0}", relativeURL);
                logger.Debug("Process Id: {0}", processId);
                logger.Debug("Assignment Id: {0}", assignmentId);
                logger.Debug("Columns To Copy: {0}", theColumnsToCopy);
            }
            
            // The reference ID is the list GUID and the item ID joined by a semicolon, for example
            // "<listGuid>;7", so the queued process can find its source item.
            string theReferenceId = this.listId.ToString() + ";" + this.itemId.ToString();
            string theProcessName = "";

            // Need to elevate privileges to build the process name with the file name.
            SVCoreUtility.RunWithElevatedPrivileges(delegate() {
                using (SiteWebPair theTempSiteWebPair = SVCoreUtility.GetSiteWebPair(this.hostName + this.relativeURL))
                {
                    SPSite theTempSPSite = theTempSiteWebPair.Site;
                    SPWeb theTempSPWeb = theTempSiteWebPair.Web;
                    SPList theTempSPList = theTempSPWeb.Lists[new Guid(this.listId)];
                    SPListItem theTempSPListItem = theTempSPList.GetItemById(Convert.ToInt32(this.itemId));
                    if (theTempSPListItem.File != null)
                    {
                        theProcessName = theProcessDefinitionName + " - " + theTempSPListItem.File.Url;
                    }
                } return;
            });

            // if the file name was empty (no File on the list item, just use the current date)
            if (theProcessName.Length == 0)
            {
                theProcessName = theProcessDefinitionName + " - " + DateTime.Now.ToString();
            }


            // Start the process.
            using (SiteWebPair theSPSiteWebPair = SVCoreUtility.GetSiteWebPair(theSiteArgument))
            {
                SPSite theSPSite = theSPSiteWebPair.Site;
                SPWeb theSPWeb = theSPSiteWebPair.Web;
                // The delay is a day count that may be fractional, for example "1.5" schedules the
                // job 36 hours from now. Text that is not a number throws here, before any row is
                // written.
                DateTime theRunDate = DateTime.Now.AddDays(Convert.ToDouble(theDelayInDays));

                string theComments = String.Format("Process started by plugin at {0}.", DateTime.Now.ToString());
                // The requesting user is taken from the target site's web, not from the source
                // site.
                SPUser theSPUser = theSPWeb.CurrentUser;

                StringWriter theStringWriter = new StringWriter();
                XmlTextWriter theXmlTextWriter = new XmlTextWriter(theStringWriter);
                theXmlTextWriter.WriteStartDocument();
                theXmlTextWriter.WriteStartElement("StartProcessExecutor");
                theXmlTextWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                theXmlTextWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                theXmlTextWriter.WriteElementString("Site", theSiteArgument);
                theXmlTextWriter.WriteElementString("Id", theSPUser.ID.ToString());
                theXmlTextWriter.WriteElementString("LoginName", theSPUser.LoginName);
                theXmlTextWriter.WriteElementString("Email", theSPUser.Email);
                theXmlTextWriter.WriteElementString("Name", theSPUser.Name);
                theXmlTextWriter.WriteElementString("Comments", theComments);
                theXmlTextWriter.WriteElementString("ProcessDefinitionName", theProcessDefinitionName);
                theXmlTextWriter.WriteElementString("ReferenceId", theReferenceId);
                theXmlTextWriter.WriteElementString("ProcessName", theProcessName);
                theXmlTextWriter.WriteElementString("ParentProcessId", processId.ToString());
                theXmlTextWriter.WriteElementString("HostName", this.hostName.ToString());
                theXmlTextWriter.WriteElementString("RelativeUrl", this.relativeURL.ToString());

                // The column list is written only when it was given, so an absent argument leaves
                // no ColumnToCopy element in the XML.
                if (theColumnsToCopy != null)
                {
                    theXmlTextWriter.WriteElementString("ColumnToCopy", theColumnsToCopy);
                }
                theXmlTextWriter.WriteEndElement();
                theXmlTextWriter.WriteEndDocument();
                theXmlTextWriter.Close();
                string theXml = theStringWriter.ToString();

                SVConfigurationContext theSVConfigurationContext = new SVConfigurationContext(hostName + relativeURL);
                IGlobalConfiguration theGlobalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(theSVConfigurationContext);
                String theSqlConnection = theGlobalConfiguration.GetValue("SqlConnection");
                // Queuing happens by inserting a row into SVSERVICE. The StartDate column holds
                // when it should run, and AssemblyName and ClassName name the executor that will
                // run it.
                string theSqlCommand = @"insert into SVSERVICE (Type, Status, Xml, AssemblyName, ClassName, StartDate) VALUES(@Type, @Status, @Xml, @AssemblyName, @ClassName, @StartDate)";

                SqlConnection theSqlConnectionObject = null;
                SqlTransaction theSqlTransaction = null;
                using (ISVCoreImpersonator theSVCoreImpersonator = SVCoreUtility.GetDatabaseImpersonator(theGlobalConfiguration))
                {
                    try
                    {
                        theSqlConnectionObject = new SqlConnection(theSqlConnection);
                        theSqlConnectionObject.Open();
                        theSqlTransaction = theSqlConnectionObject.BeginTransaction();

                        SqlCommand theSqlCommandObject = new SqlCommand(theSqlCommand, theSqlConnectionObject);
                        theSqlCommandObject.Transaction = theSqlTransaction;
                        theSqlCommandObject.Parameters.Add("@Type", "startprocess");
                        // New rows get status 1.
                        theSqlCommandObject.Parameters.Add("@Status", 1);
                        theSqlCommandObject.Parameters.Add("@Xml", theXml);
                        theSqlCommandObject.Parameters.Add("@AssemblyName", SVCoreUtility.ZenteVexAssemblyName);
                        theSqlCommandObject.Parameters.Add("@ClassName", "ZenteVex.Service.StartProcessExecutor");
                        theSqlCommandObject.Parameters.Add("@StartDate", theRunDate);
                        theSqlCommandObject.ExecuteNonQuery();

                        theSqlTransaction.Commit();
                    }
                    catch (Exception theException)
                    {
                        if (theSqlTransaction != null)
                            theSqlTransaction.Rollback();
                        logger.Warn("Exception thrown: {0}", theException.ToString());
                        throw (theException);
                    }
                    finally
                    {
                        // Ensure the sqlconnection is closed to return it to the pool.
                        if (theSqlConnectionObject != null)
                            theSqlConnectionObject.Close();
                    }
                }
            }

            trace_logger.Exiting();

            // Return True so that the workflow action conditional transition will be that of "Next If Success".
            return true;
        }
    }

    #endregion

    #region UpdateService Plugin

    public class UpdateServicePlugin : PluginCommon, IWFPluginAction
    {
        // Create the logger
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        // The job of the "OnWorkFlowEvent" method is to return True if the action succeeds or False if
        // the action fails.  The result of the method will determine the conditional workflow transition
        // that will subsequently be executed.
        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();

            // Extract the arguments.
            Hashtable theArguments = ParseArguments(arguments, true);
            string theServiceId = (string)theArguments["serviceid"];
            string theStartDate = (string)theArguments["startdate"];

            if (logger.IsDebugEnabled)
            {
                logger.Debug("serviceid: {0}", theServiceId);
                logger.Debug("startdate: {0}", theStartDate);
            }

            // Process the service update
            if (theServiceId != null && theServiceId.Length > 0 && theStartDate != null && theStartDate.Length > 0)
            {
                logger.Info("About to process.");

                // The service ID must be a whole number, such as "42"; text that is not one throws
                // before any update is made.
                long ServiceId = Convert.ToInt64(theServiceId);
                DateTime StartDate = DateTime.Parse(theStartDate);
                WFPluginUtil.UpdateServiceEntry(ServiceId, StartDate, hostName + relativeURL);
            }

            trace_logger.Exiting();

            // Return True so that the workflow action conditional transition will be that of "Next If Success".
            return true;
        }

    }

    #endregion

    #region UpdateSharePointList Plugin

    public class UpdateSharePointListPlugin : PluginCommon, IWFPluginAction
    {
        // Create the logger
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        // Returns the user names held in a user column value; values in ID-and-name form are
        // read as user values, and other values are split on ';'.
        private static string[] GetUserNames(SPWeb theSourceSPWeb, string theValueString)
        {
            if (!theValueString.Contains(";#"))
                return theValueString.Split(';');
            SPFieldUserValueCollection theValues = new SPFieldUserValueCollection(theSourceSPWeb, theValueString);
            string[] theNames = new string[theValues.Count];
            for (int i = 0; i < theValues.Count; i++)
                theNames[i] = theValues[i].User != null ? theValues[i].User.LoginName : theValues[i].LookupValue;
            return theNames;
        }

        /// <summary>
        /// Copies every editable destination column from the source item by title. It does not call
        /// Update on the destination item; the caller does that.
        /// </summary>
        void CopyFields(SPListItem theSourceListItem, SPListItem theDestinationListItem)
        {
            trace_logger.Entering();

            //Copy fields from old process data to new process data
            foreach (SPField theSPField in theDestinationListItem.Fields)
            {
                if (logger.IsDebugEnabled)
                    logger.Debug("Considering field: {0}", theSPField.Title);

                // Wrap this in a try catch because if the field is HTML and does not exist in our application then we get error (known microsoft issue)
                try
                {
                    // The destination's read-only and hidden fields and the Title field are never
                    // copied, so a Title set from the title argument is not overwritten here.
                    if (theSPField.ReadOnlyField == false && theSPField.Hidden == false && theSPField.Title != "Title")
                    {
                        // 1.  Copy/Paste
                        logger.Info("About to copy the field.");

                        bool theSkipFlag = false;

                        if (logger.IsDebugEnabled)
                            logger.Debug("Field Value: {0}", theSourceListItem[theSPField.Title]);

                        // Fields are looked up by display title on both items. A source item
                        // without a matching title throws, which is caught below and skips only
                        // that column.
                        SPField theDestinationSPField = theDestinationListItem.Fields[theSPField.Title];

                        // User columns are rebuilt from the source value with EnsureUser on the
                        // destination web, so that the stored value holds that web's user ID and
                        // login name.
                        if (theDestinationSPField.Type == SPFieldType.User)
                        {
                            // We want our users by ID not by last name...
                            string theValueString = theSourceListItem[theSPField.Title].ToString();

                            if (theDestinationSPField.TypeAsString.Equals("UserMulti"))
                            {
                                logger.Info("Destination is type User List.");

                                SPFieldUserValueCollection theSPFieldUserValueCollection = new SPFieldUserValueCollection();

                                // A multi-user value is split into user names, and each trimmed
                                // name is passed to EnsureUser. A name that cannot be resolved throws,
                                // and the catch below then skips the whole column.
                                foreach (String theUserFieldValueString in GetUserNames(theSourceListItem.Web, theValueString))
                                {
                                    SPUser theSPUser = theDestinationListItem.Web.EnsureUser(theUserFieldValueString.Trim());
                                    theSPFieldUserValueCollection.Add(new SPFieldUserValue(theDestinationListItem.Web, theSPUser.ID, theSPUser.LoginName));
                                }

                                theDestinationListItem[theSPField.Title] = theSPFieldUserValueCollection;
                            }
                            else
                            {
                                logger.Info("Destination is type User.");

                                SPUser theSPUser = theDestinationListItem.Web.EnsureUser(theValueString.Contains(";#") ? GetUserNames(theSourceListItem.Web, theValueString)[0] : theValueString);
                                SPFieldUserValue theSPFieldUserValue = new SPFieldUserValue(theDestinationListItem.Web, theSPUser.ID, theSPUser.LoginName);
                                theDestinationListItem[theSPField.Title] = theSPFieldUserValue;
                            }
                        }
                        else if (theDestinationSPField.Type == SPFieldType.Lookup && theSourceListItem.Fields[theSPField.Title].Type != SPFieldType.Lookup)
                        {
                            // If the field is Lookup and source is not Lookup this will throw error, so just skip it and continue
                            theSkipFlag = true;
                            logger.Warn("Destination is type Lookup but Source is not, skipping update and continuing.");
                        }
                        else
                            theDestinationListItem[theSPField.Title] = theSourceListItem[theSPField.Title];

                        if (!theSkipFlag)
                        {
                            logger.Info("Copied the field.");
                            if (logger.IsDebugEnabled)
                                logger.Debug("Set '{0}' to '{1}'.", theSPField.Title, theSourceListItem[theSPField.Title]);
                        }
                    }
                }
                catch (Exception theException)
                {
                    logger.Warn("Exception thrown (continuing): {0}", theException.ToString());
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Checks argument presence and values before any site is opened. The operation check
        /// ignores case, but onmultiple must be written exactly in lower case.
        /// </summary>
        void ValidateArguments(Hashtable theArgumentsHashtable)
        {
            // Ensure the operation argument is passed.
            if (theArgumentsHashtable["operation"] == null)
            {
                throw new Exception("The 'operation' argument is required in the Update SharePoint List Plugin.");
            }

            // Ensure the operation argument is valid.
            string theOperationArgument = (string)theArgumentsHashtable["operation"];
            theOperationArgument = theOperationArgument.ToLower();
            if (theOperationArgument != "insert" && theOperationArgument != "update" && theOperationArgument != "delete" && theOperationArgument != "upsert")
            {
                throw new Exception(String.Format("The operation '{0}' is not recognized by the Update SharePoint List Plugin.", theOperationArgument));
            }

            // Ensure the site argument is passed.
            if (theArgumentsHashtable["site"] == null)
            {
                throw new Exception("The 'site' argument is required in the Update SharePoint List Plugin.");
            }

            // Ensure the list argument is passed.
            if (theArgumentsHashtable["list"] == null)
            {
                throw new Exception("The 'list' argument is required in the Update SharePoint List Plugin.");
            }

            // Ensure the onmultiple argument is valid (if it is passed).
            if (theArgumentsHashtable["onmultiple"] != null)
            {
                string theOnMultipleArgument = (string)theArgumentsHashtable["onmultiple"];
                if (theOnMultipleArgument != "first" && theOnMultipleArgument != "all" && theOnMultipleArgument != "error")
                {
                    throw new Exception("The 'onmultiple' argument's valid values are 'first', 'all', and 'error'.");
                }
            }

            // Insert is the only operation that works without a query; update, delete and upsert
            // all need one to find their items.
            switch (((string)theArgumentsHashtable["operation"]).ToLower())
            {
                // Ensure that the query argument is passed for operations that require it.
                case "update":
                case "delete":
                case "upsert":
                    if (theArgumentsHashtable["query"] == null)
                    {
                        throw new Exception("The 'query' argument is required in the Update SharePoint List Plugin for operations 'update', 'delete', and 'upsert'.");
                    }
                    break;                
            }
        }

        // The job of the "OnWorkFlowEvent" method is to return True if the action succeeds or False if
        // the action fails.  The result of the method will determine the conditional workflow transition
        // that will subsequently be executed.
        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("AppDomain.BaseDirectory: '{0}'", AppDomain.CurrentDomain.BaseDirectory);
                logger.Debug("Site Url: " + this.relativeURL);
                logger.Debug("Host: " + this.hostName);
                logger.Debug("Web Guid: " + this.webId);
                logger.Debug("List Name: " + this.listName);
                logger.Debug("List Guid: " + this.listId);
                logger.Debug("Item Id: " + this.itemId);
                logger.Debug("Arguments: " + this.arguments);
            }

            // Extract the arguments.
            Hashtable theArgumentsHashtable = ParseArguments(this.arguments);

            // Validate the arguments
            ValidateArguments(theArgumentsHashtable);

            // Arguments common to all operations.
            string theSiteArgument = ProcessArgumentSubstitutions((string)theArgumentsHashtable["site"]);
            string theListArgument = ProcessArgumentSubstitutions((string)theArgumentsHashtable["list"]);

            // Optional arguments that have no defaults
            string theTitleArgument = null;
            bool theSkipCopyFlag = false;
            if (theArgumentsHashtable["title"] != null)
            {
                theTitleArgument = ProcessArgumentSubstitutions((string)theArgumentsHashtable["title"]);
            }
            if (theArgumentsHashtable["skipcopycolumns"] != null)
            {
                theSkipCopyFlag = SVCoreUtility.IsAffirmative((string)theArgumentsHashtable["skipcopycolumns"]);
            }
            
            // Arguments that may not exist for all operations
            string theQueryArgument = (string)theArgumentsHashtable["query"];


            // Optional arguments that have defaults if not provided
            string theOperationArgument = ((string)theArgumentsHashtable["operation"]).ToLower();
            string theOnMultipleArgument = (string)theArgumentsHashtable["onmultiple"];
            if (theOnMultipleArgument != null)
            {
                theOnMultipleArgument = ProcessArgumentSubstitutions(theOnMultipleArgument);
            }
            else
            {
                theOnMultipleArgument = "first";
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site: {0}", theSiteArgument);
                logger.Debug("List: {0}", theListArgument);
                logger.Debug("Title: {0}", theTitleArgument);
                logger.Debug("Skip copy: {0}", theSkipCopyFlag);
                logger.Debug("Query: {0}", theQueryArgument);
                logger.Debug("Operation: {0}", theOperationArgument);
                logger.Debug("On multiple: {0}", theOnMultipleArgument);
            }

            // To evaluate the "Query Title" and "Query Match Newest" fields we need an SVDateTime.
            SVDateTime theSVDateTime = new SVDateTime(hostName + relativeURL);
            
            // We need to elevate privileges to perform this operation.
            SVCoreUtility.RunWithElevatedPrivileges(delegate() {

                using (SiteWebPair theSourceSiteWebPair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
                {
                    SPSite theSourceSPSite = theSourceSiteWebPair.Site;
                    SPWeb theSourceSPWeb = theSourceSiteWebPair.Web;
                    SPList theSourceSPList = theSourceSPWeb.Lists[new Guid(listId)];

                    using (SiteWebPair theDestinationSiteWebPair = SVCoreUtility.GetSiteWebPair(theSiteArgument))
                    {
                        SPSite theDestinationSPSite = theDestinationSiteWebPair.Site;
                        SPWeb theDestinationSPWeb = theDestinationSiteWebPair.Web;
                        // Unsafe updates are allowed on the destination web because items are
                        // added, changed and deleted on it during this call.
                        theDestinationSPWeb.AllowUnsafeUpdates = true;
                        SPList theDestinationSPList = theDestinationSPWeb.Lists[theListArgument];

                        // The source item is read from the list the workflow runs on and acts as
                        // the source for every column copy.
                        SPListItem theSourceSPListItem = theSourceSPList.GetItemById(this.itemId);

                        ArrayList theListItemArrayList = new ArrayList();

                        switch (theOperationArgument)
                        {
                            case "insert":
                                // Create the new List Item.
                                SPListItem theListItem = theDestinationSPList.Items.Add();

                                // Add the this item to the list of destination list items.
                                theListItemArrayList.Add(theListItem);

                                // Set the titile.
                                if (theTitleArgument != null)
                                {
                                    SVCoreUtility.SetListItemValue(theListItem, "Title", theTitleArgument);
                                }
                                break;

                            case "upsert":
                            case "update":
                            case "delete":
                                // Parse the query.
                                var theEvaluator = new Evaluator(theSVDateTime);

                                // Convert the hashtable of Field Name, SPField pairs to a hashtable 
                                // of Field name, EvalSPField pairs.
                                var theEvalSPFieldHashtable = new Hashtable();

                                logger.Info("About to process the SPFields.");
                                foreach (SPField theSPField in theSourceSPList.Fields)
                                {
                                    logger.Info("About to get the type.");
                                    Type theConvertedFieldType = GetTypeFromFieldType(theSPField.Type);
                                    logger.Info("Got the type.");

                                    if (theConvertedFieldType != null)
                                    {
                                        logger.Info("Type is non-null.");
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("Type: {0}", theConvertedFieldType.ToString());
                                            logger.Debug("Title: {0}", theSPField.Title);
                                        }
                                        // Only field types that GetTypeFromFieldType maps to a
                                        // type are offered to the evaluator, keyed by display
                                        // title and holding the internal name. The fields come
                                        // from the source list even though the query runs against
                                        // the destination list.
                                        theEvalSPFieldHashtable[theSPField.Title] = new EvalSPField(theConvertedFieldType, theSPField.InternalName);
                                   
                                    }
                                }
                                logger.Info("Processed the SPFields.");

                                logger.Info("About to create the CAML.");
                                // The query may come with its double quotes escaped as &quot;, so
                                // they are turned back into quotes before the CAML is built. For
                                // example, Status = &quot;Open&quot; becomes Status = "Open".
                                theQueryArgument = theQueryArgument.Replace("&quot;", "\"");
                                
                                string theCamlString = theEvaluator.GenerateCAML(theQueryArgument, theEvalSPFieldHashtable);

                                // The Evaluator returns the string null if an empty string is input or the query results in an empty query.  
                                // SPQueries with zero length Query strings are treated as returning all items.  This is not the behavior for 
                                // the engine though -- if the query returns nothing it should be considered a valid query for the purposes 
                                // of this engine, just nothing returned from the query.  Thus, if we see null returned from the evaluator we'll 
                                // resolve it to a zero length string.
                                if (theCamlString == null)
                                {
                                    theCamlString = "";
                                }

                                // Substitutions run on the CAML the evaluator built, not on the
                                // raw query text, so substituted values are escaped as XML
                                // before they go into the generated CAML.
                                theCamlString = ProcessArgumentSubstitutions(theCamlString, null, false, false, true);
                                logger.Info("Created the CAML.");

                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("CAML: {0}", theCamlString);
                                }

                                // Make the query object.
                                SPQuery theQuery = new SPQuery();
                                theQuery.Query = theCamlString;

                                // Query the list.
                                logger.Info("About to query the SPList.");
                                SPListItemCollection theCollection = theDestinationSPList.GetItems(theQuery);
                                logger.Info("Queried the SPList.");

                                // Process the list of items.
                                logger.Info("About to check the returned collection.");
                                if (theCollection != null && theCollection.Count > 0)
                                {
                                    logger.Info("Returned collection is non-null and non-zero length.");
                                    // Count 1 and onmultiple "first" both keep only the first
                                    // item, and any other value falls into the else branch.
                                    // "error" throws only when two or more items match; the
                                    // default "first" is set above when the argument is absent.
                                    if (theCollection.Count == 1 || theOnMultipleArgument == "first")
                                    {
                                        logger.Info("Adding the first item.");
                                        theListItemArrayList.Add(theCollection[0]);
                                    }
                                    else if (theOnMultipleArgument == "error")
                                    {
                                        throw new Exception(String.Format("The query '{0}' returned multiple items.", theQueryArgument));
                                    }
                                    else
                                    {
                                        foreach (SPListItem theSPListItem in theCollection)
                                        {
                                            theListItemArrayList.Add(theSPListItem);
                                        }
                                    }
                                }
                                
                                logger.Info("About to break.");
                                break;
                        }

                        // If the existing item could not be found and the operation is an upsert then create the item.
                        if (theListItemArrayList.Count == 0 && theOperationArgument == "upsert")
                        {
                            logger.Info("About to add a new list item.");
                            SPListItem theDestinationListItem = theDestinationSPList.Items.Add();
                            logger.Info("Added a new list item.");

                            // Add this item to the list of destination list items.
                            theListItemArrayList.Add(theDestinationListItem);

                            // Set the title.
                            if (theTitleArgument != null)
                            {
                                logger.Info("About to set the list item's title.");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Title: {0}", theTitleArgument);
                                }
                                SVCoreUtility.SetListItemValue(theDestinationListItem, "Title", theTitleArgument);
                                logger.Info("Set the list item's title.");
                            }

                            //Copy fields from old process data to new process data
                            if (!theSkipCopyFlag)
                            {
                                CopyFields(theSourceSPListItem, theDestinationListItem);
                            }

                            // Update the item.
                            logger.Info("About to update the item.");
                            theDestinationListItem.Update();
                            logger.Info("Updated the item.");
                        }
                        else
                        {
                            logger.Info("About to process the existing item.");
                            for (int theIndex = 0; theIndex < theListItemArrayList.Count; theIndex++)
                            {
                                SPListItem theDestinationListItem = (SPListItem)theListItemArrayList[theIndex];

                                switch (theOperationArgument)
                                {
                                    case "upsert":
                                    case "update":
                                    // An insert reaches this loop with the one new item added
                                    // above, so its columns are copied here and it is saved by the
                                    // Update call below.
                                    case "insert":
                                        if (!theSkipCopyFlag)
                                        {
                                            CopyFields(theSourceSPListItem, theDestinationListItem);
                                        }
                                        break;
                                    case "delete":
                                        logger.Info("About to refresh the destination list.");
                                        // Before each delete the destination list is fetched again
                                        // by name from the web, and the delete goes by item ID
                                        // rather than through the queried item object.
                                        theDestinationSPList = theDestinationSPWeb.Lists[theListArgument];
                                        logger.Info("Refreshed the destination list.");
                                        theDestinationSPList.Items.DeleteItemById(theDestinationListItem.ID);
                                        logger.Info("About to update the list.");
                                        theDestinationSPList.Update();
                                        logger.Info("Updated the list.");
                                        break;                                    
                                }

                                // Deleted items are skipped here, because calling Update on an
                                // item that was just deleted from the list would fail.
                                if (theOperationArgument != "delete")
                                {
                                    logger.Info("About to update the item.");
                                    theDestinationListItem.Update();
                                    logger.Info("Updated the item.");
                                }
                            }                            
                        }
                    }
                } return;
            });

            trace_logger.Exiting();

            // Return True so that the workflow action conditional transition will be that of "Next If Success".
            return true;
        }
    }
    #endregion
}
