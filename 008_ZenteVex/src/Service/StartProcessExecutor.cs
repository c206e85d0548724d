/*
 * Starts workflow processes from a request whose fields are set through the constructor or by XML
 * deserialization. Execute takes one of two paths. If FormName or SwimLane is empty, it hands the
 * request to SVUtility.StartProcess. Otherwise StartFormProcesses finds the released process
 * definition and the swimlane's role, and then, for each user in that role, creates a form list
 * item from the form template, the reference item and the exported form fields. For each such item
 * it also creates, stores and starts a new process with that user as the swimlane performer. Setup
 * failures are rethrown, and failures inside the workflow context are rolled back first if a
 * transaction is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZenteVex.Core;
using System.Reflection;
using System.Collections;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Diagnostics;
using ZenteVex.SVCore;
using System.Resources;

namespace ZenteVex.Service
{
    public class StartProcessExecutor : ExecutorCommon, IServiceExecutor
    {
        /// <summary>
        /// A public parameterless constructor lets XmlSerializer build the object and then fill it
        /// from the attributes and elements declared below.
        /// </summary>
        public StartProcessExecutor()
        {
        }

        /// <summary>
        /// Copies each argument into its backing field unchanged; there are no checks, so null
        /// strings and arrays are kept as given.
        /// </summary>
        public StartProcessExecutor(string theSite, int theId, string theLoginName, string theEmail, string theName, string theProcessName, string theComments, string theProcessDefinitionName, 
            string theReferenceId, long theParentProcessId, string theType, string theFormName, string theSwimLane, string theColumnsToCopy, string[] theSourceSwimlanes, string[] theDestinationSwimlanes)
		{
			this.site = theSite;
			this.id = theId;
            this.loginName = theLoginName;
            this.email = theEmail;
            this.name = theName;
			this.comments = theComments;
			this.processName = theProcessName;
            this.processDefinitionName = theProcessDefinitionName;
            this.referenceId = theReferenceId;
            this.parentProcessId = theParentProcessId;
            this.type = theType;
            this.formName = theFormName;
            this.swimLane = theSwimLane;
            this.columnsToCopy = theColumnsToCopy;
            this.sourceSwimlanes = theSourceSwimlanes;
            this.destinationSwimlanes = theDestinationSwimlanes;
		}

        public override string ToString()
        {
            // Null fields are joined in as empty text; the two swimlane arrays are not part of the
            // string.
            return base.ToString() + ", Form Name: " + this.FormName + ", Swimlane: " + this.SwimLane + ", Columns To Copy: " + this.ColumnsToCopy + ", Type: " + this.Type + ", Site: " + this.Site + ", Id: " + this.Id
                + ", Login Name: " + this.LoginName + ", Email: " + this.Email + ", Name: " + this.Name + ", Comments: " +
                this.Comments + ", Process Name: " + this.ProcessName + ", Process Definition Name: " + this.ProcessDefinitionName + ", Reference ID: " + this.ReferenceId + ", Parent Process Id: " + this.ParentProcessId;
        }

		#region Variables

        private string site = null;

        private string loginName = null;
        
        private string email = null;

        private string name = null;

		private string comments = null;

		private string processName = null;

        private string referenceId = null;

        private string processDefinitionName = null;

        private string formName = null;

        private string swimLane = null;

        private string type = null;

        private string columnsToCopy = null;
        
        private string[] sourceSwimlanes = null;
        
        private string[] destinationSwimlanes = null;

        /// <summary>
        /// Zero when no parent is given; StartFormProcesses and the StartProcessContext path both
        /// pass the value on as it is.
        /// </summary>
        private long parentProcessId = 0;

		private int id = 0;
		#endregion


        /// <summary>
        /// As an element with IsNullable, a null value is written as an element marked xsi:nil
        /// rather than left out; the same holds for SwimLane and ColumnsToCopy.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public string FormName
        {
            get
            {
                return formName;
            }
            set
            {
                this.formName = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public string SwimLane
        {
            get
            {
                return swimLane;
            }
            set
            {
                this.swimLane = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public string ColumnsToCopy
        {
            // Holds a comma-separated list of column names; StartFormProcesses splits it and trims
            // each name before copying values from the reference item.
            get
            {
                return columnsToCopy;
            }
            set
            {
                this.columnsToCopy = value;
            }
        }

        /// <summary>
        /// Mapped to an XML attribute, so a null value leaves the attribute out; this is true of
        /// every attribute-mapped property here.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "type")]
        public string Type
        {
            get
            {
                return this.type;
            }
            set
            {
                this.type = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName="site")]
        public string Site
        {
            get
            {
                return this.site;
            }
            set
            {
                this.site = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "id")]
        public int Id
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "login-name")]
        public string LoginName
        {
            get
            {
                return this.loginName;
            }
            set
            {
                this.loginName = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "email")]
        public string Email
        {
            get
            {
                return this.email;
            }
            set
            {
                this.email = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "name")]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "comments")]
        public string Comments
        {
            get
            {
                return this.comments;
            }
            set
            {
                this.comments = value;
            }
        }

		[System.Xml.Serialization.XmlAttributeAttribute(AttributeName="process-name")]
		public string ProcessName
		{
			get
			{
				return this.processName;
			}
			set
			{
				this.processName = value;
			}
		}

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "process-definition-name")]
        public string ProcessDefinitionName
        {
            get
            {
                return this.processDefinitionName;
            }
            set
            {
                this.processDefinitionName = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "reference-id")]
        public string ReferenceId
        {
            get
            {
                return this.referenceId;
            }
            set
            {
                this.referenceId = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "parent-process-id")]
        public long ParentProcessId
        {
            get
            {
                return this.parentProcessId;
            }
            set
            {
                this.parentProcessId = value;
            }
        }

        /// <summary>
        /// Putting XmlElement on an array makes each entry a repeated source-swimlane element with
        /// no wrapper element around them.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("source-swimlane", IsNullable = true)]
        public string[] SourceSwimlanes
        {
            get
            {
                return this.sourceSwimlanes;
            }
            set
            {
                this.sourceSwimlanes = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("destination-swimlane", IsNullable = true)]
        public string[] DestinationSwimlanes
        {
            get
            {
                return this.destinationSwimlanes;
            }
            set
            {
                this.destinationSwimlanes = value;
            }
        }



        /// <summary>
        /// Finds the template file in the forms library from the form name, e.g. "Expense" gives
        /// FORMSLIBRARY_NAME + "/Expense.xsn". It returns the file's UIVersion as text, which is
        /// stored in the SVVersion column of each new form item.
        /// </summary>
        public string GetFormVersion(Microsoft.SharePoint.SPWeb web, string theName)
        {
            string aDocumentName = theName + ".xsn";
            Microsoft.SharePoint.SPFile aFile = web.GetFile(SVConstants.FORMSLIBRARY_NAME + "/" + aDocumentName);
            
            return aFile.UIVersion.ToString();
        }

        /// <summary>
        /// Needs Site, FormName, SwimLane, ProcessDefinitionName and ReferenceId to be set. Each
        /// user in the swimlane's role gets one new form item and one started process, so a role of
        /// three users gives three of each. A role with no users gives none, and the method returns
        /// without error.
        /// </summary>
        public void StartFormProcesses()
        {
            trace_logger.Entering();

            string theListName = null;
            string theTitle = "";
            // Declared outside the elevated delegate so the user list assigned inside it is still
            // readable after the delegate returns.
            IList theSPUsers = null;

            using (SiteWebPair aSiteWebPair = SVCoreUtility.GetSiteWebPair(this.Site))
            {
                Microsoft.SharePoint.SPSite aSite = aSiteWebPair.Site;
                Microsoft.SharePoint.SPWeb aWeb = aSiteWebPair.Web;
                SVDateTime aSVDateTime = new SVDateTime(aWeb);
                // The list is looked up by the form's name, so the form list must share its title
                // with the form.
                theListName = this.FormName;
                Microsoft.SharePoint.SPList aList = null;
                Microsoft.SharePoint.SPListItem aListItem = null;
                try
                {
                    // Exceptions from the list lookup or from loading the reference item are
                    // logged and rethrown, which ends the method before any context is opened.
                    aList = aWeb.Lists[theListName];
                    aListItem = SharePoint.Impl.SVUtility.GetListItem(this.referenceId, aWeb);
                }
                catch (Exception exc)
                {
                    logger.Error("Exception thrown: {0}", exc.ToString());
                    throw exc;
                }

                IConfigurationFactory aFactory = (IConfigurationFactory)Core.InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                SVConfigurationContext aConfigContext = new SVConfigurationContext(aWeb.Url);
                // Configuration is read for this web's URL through the factory's registered
                // implementation.
                IConfiguration aConfig = aFactory.GetConfiguration(aConfigContext);

                String theExcludedFieldsString = aConfig.GetValue("ExcludeFormFieldSyncs", "", aSite.ID.ToString(), aWeb.ID.ToString(), aList.ID.ToString());
                // Entries are split on commas only and not trimmed, so "A, B" gives "A" and " B".
                string[] anExcludedFields = theExcludedFieldsString.Split(',');

                // Created outside the try blocks so the finally below disposes it on every path.
                SharePoint.Impl.ContextWrapper aContextWrapper = SharePoint.Impl.SVUtility.GetContextWrapper(aWeb.Site.ID, aWeb.ID, aList.ID);
                try
                {
                    WorkFlow.WFContext aContext = aContextWrapper.GetContext();

                    // Load the definition.
                    WorkFlow.WFContext theContext = aContext;
                    // Sets the context's container to this web's ID before the definition query.
                    theContext.setContainer(aWeb.ID.ToString());
                    try
                    {
                        // Single quotes are doubled so the name can sit inside the quoted filter,
                        // e.g. "Bob's Flow" becomes "Bob''s Flow"; a null name is treated as "".
                        string theEscapedDefinitionName = (this.ProcessDefinitionName ?? "").Replace("'", "''");
                        // The filter compares status with the integer value of Released, so
                        // definitions in other states are not matched.
                        object[] anArray = WorkFlow.WFProcessDef.query(theContext, "name = '" + theEscapedDefinitionName + "' and status = " + ((int)(WorkFlow.WFDefinitionState.Released)), aSVDateTime);

                        if ((anArray == null) || (anArray.Length == 0))
                        {
                            string anExceptionMessage = string.Format(rm.GetString("Service.StartProcessExecutor.MissingProcessDefinition"), this.ProcessDefinitionName);
                            throw new Exception(anExceptionMessage);
                        }

                        // Takes the first matching definition in the order the query returns them.
                        WorkFlow.WFProcessDef aProcessDef = (WorkFlow.WFProcessDef)anArray[0];
                        WorkFlow.WFProcessDef theNewProcessDef = aProcessDef;

                        WorkFlow.WFPerformerDef aFormPerformerDef = null;
                        // Looks for the first performer definition whose name is equal to SwimLane
                        // by exact, case-sensitive string comparison.
                        foreach (WorkFlow.WFPerformerDef aPerformerDef in aProcessDef.getPerformerDefs())
                        {
                            // Match the swimlane
                            if (aPerformerDef.getName() == this.SwimLane)
                            {
                                aFormPerformerDef = aPerformerDef;
                                break;
                            }
                        }

                        if (aFormPerformerDef == null)
                        {
                            string anExceptionMessage = string.Format(rm.GetString("Service.StartProcessExecutor.MissingSwimLane"), this.SwimLane, this.ProcessDefinitionName);
                            throw new Exception(anExceptionMessage);
                        }

                        // The matched swimlane's role decides which users get form items and
                        // processes.
                        string theSiteGroup = aFormPerformerDef.getRole();
                         

                        SVCoreUtility.RunWithElevatedPrivileges(delegate()
                        {
                            using (SharePoint.Impl.RemoteInterfaceFactory aRemoteInterfaceFactory = new SharePoint.Impl.RemoteInterfaceFactory())
                            {
                                    // Runs with elevated privileges, and the factory is disposed
                                    // as soon as the list is fetched.
                                    theSPUsers = aRemoteInterfaceFactory.Loader.GetUsersForRole(theSiteGroup, aWeb.Site.ID, aWeb.ID);
                            }
                        });

                        string theComment = "StartProcess Plug-in process.";

                        theTitle = this.ProcessName;

                        Microsoft.SharePoint.SPListItem theFormListItem = null;

                        // This check comes after the user lookup, so a list that is not a form
                        // list fails here before any item is created.
                        if (!SVCoreUtility.IsFormExList(aList))
                        {
                            String message = string.Format(rm.GetString("Service.StartProcessExecutor.FormListError"), theListName);
                            throw new Exception(message);
                        }

                        string[] columnsToCopy = null;
                        if ((this.columnsToCopy != null) && (this.columnsToCopy.Length > 0))
                        {
                            // Example: " Title , Status" becomes "Title" and "Status"; an empty or
                            // null setting leaves columnsToCopy null, and no values are copied.
                            columnsToCopy = this.columnsToCopy.Split(',');
                            for (int i = 0; i < columnsToCopy.Length; i++)
                            {
                                // trim each string
                                columnsToCopy[i] = columnsToCopy[i].Trim();
                            }
                        }

                        // Each performer row is read by position: index 1 is the display name, 2
                        // the login and 3 the email, matching the argument order of the
                        // WFPerformer calls below.
                        foreach (IList aPerformer in theSPUsers)
                        {
                            try
                            {
                                // The form source and form are fetched again for every performer,
                                // with the same FormName each time.
                                Form.IFormSourceFactory aFormSourceFactory = (Form.IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(Form.IFormSourceFactory));
                                Form.IFormSource aFormLibFormSource = aFormSourceFactory.GetFormSource(aWeb.Url);
                                Form.IForm aForm = aFormLibFormSource.GetForm(aContext.GetConfigurationContext(), this.FormName);
                                
                                String theXmlText = "";
                                SVCoreUtility.RunWithElevatedPrivileges(delegate() {
                                    // The template path is the form directory joined directly to
                                    // the template file name; it is read with elevated privileges
                                    // and written into the outer variable.
                                    System.IO.StreamReader aFormReader = System.IO.File.OpenText(aForm.GetDirectory() + aForm.GetTemplateFile());
                                    theXmlText = aFormReader.ReadToEnd();
                                    aFormReader.Close();
                                });

                                // The new item is not saved until Update below; the column values
                                // are set first.
                                theFormListItem = aList.Items.Add();
                                theFormListItem["FormXml"] = theXmlText;
                                theFormListItem["SVVersion"] = GetFormVersion(aWeb, this.FormName);
                                theFormListItem["Title"] = theTitle;

                                if (columnsToCopy != null)
                                {
                                    // Copy some stuff from the reference list item
                                    for (int i = 0; i < columnsToCopy.Length; i++)
                                    {
                                        try
                                        {
                                            // A column that is missing on either item is logged as
                                            // a warning and skipped, so the other columns are
                                            // still copied.
                                            theFormListItem[columnsToCopy[i]] = aListItem[columnsToCopy[i]];
                                        }
                                        catch (Exception exc)
                                        {
                                            logger.Warn("Exception thrown (continuing): {0}", exc.ToString());
                                        }
                                    }
                                }

                                Hashtable aFormFields = new Hashtable();
                                
                                // Fills the table with field values exported from the template
                                // XML, leaving out the configured excluded fields.
                                Form.FormUtility.ProcessExportedFields(aFormFields, aForm, theXmlText, anExcludedFields);

                                foreach (string theKey in aFormFields.Keys)
                                {
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("theKey '{0}' Type = '{1}'", theKey, theKey.GetType().ToString());
                                    }
                                    try
                                    {
                                        // Form fields are set after the copied columns, so a field
                                        // with the same name overwrites the value copied from the
                                        // reference item.
                                        theFormListItem[theKey] = aFormFields[theKey];
                                    }
                                    catch (Exception exc)
                                    {
                                        logger.Error("Exception thrown: {0}", exc.ToString());
                                        // Only an exception whose type is exactly
                                        // InvalidCastException gets the data-type message naming
                                        // the field; other exceptions are rethrown as they are.
                                        if (exc.GetType() == typeof(InvalidCastException))
                                        {
                                            String theMessage = string.Format(rm.GetString("Service.StartProcessExecutor.MismatchDataType"), theKey);
                                            throw new Exception(theMessage, exc);
                                        }
                                        else
                                        {
                                            throw exc;
                                        }
                                    }
                                }

                                // A failure anywhere above in this try leaves the item unsaved and
                                // is rethrown, which stops the loop for the remaining performers.
                                theFormListItem.Update();
                            }
                            catch (Exception exc)
                            {
                                logger.Error("Exception thrown: {0}", exc.ToString());
                                throw exc;
                            }

                            SharePoint.Impl.VariablesSPImpl aVariables = new SharePoint.Impl.VariablesSPImpl(aSite.ID, aWeb.ID, aList.ID, theContext);
                            SharePoint.Impl.ListItemInfo theListItemInfo = null;
                            // The reference ID is read after Update, from the saved item.
                            String theReferenceId = SharePoint.Impl.SVUtility.GetReferenceId(theFormListItem);
                            string theItemVersion = "";
                            // For document libraries the item's file UIVersion becomes the process
                            // item version; for other lists it stays "". Both branches build the
                            // same ListItemInfo.
                            if (aList.BaseType == Microsoft.SharePoint.SPBaseType.DocumentLibrary)
                            {
                                int theTemplateType = (int)aList.BaseTemplate;
                                SharePoint.Impl.SVUtility.GetListTypeName(theTemplateType, aWeb);
                                theItemVersion = theFormListItem.File.UIVersion.ToString();
                                theListItemInfo = new SharePoint.Impl.ListItemInfo(0, SharePoint.Impl.SVUtility.GetVirtualServerGuid(aWeb.Site).ToString(), aWeb.Site.ID.ToString(), aWeb.ID.ToString());
                            }
                            else
                            {
                                theListItemInfo = new SharePoint.Impl.ListItemInfo(0, SharePoint.Impl.SVUtility.GetVirtualServerGuid(aWeb.Site).ToString(), aWeb.Site.ID.ToString(), aWeb.ID.ToString());
                            }
                            // The serialized ListItemInfo is passed to createInstance as form
                            // data.
                            string formData = SharePoint.Impl.SVUtility.Serialize(typeof(SharePoint.Impl.ListItemInfo), theListItemInfo);

                            string theSignature = null;
                            byte[] theSalt = null;

                            bool isSigningEnabled = theNewProcessDef.isSignatureEnabled();

                            if (isSigningEnabled)
                            {
                                // A new random salt of SALT_SIZE bytes is made for each process;
                                // it is passed to createInstance even when no calculator exists
                                // and the signature stays null.
                                theSalt = new byte[Core.Constants.SALT_SIZE];
                                SharePoint.Impl.SVUtility.GetRandomBytes(theSalt);

                                Crypto.ISignatureCalculatorFactory aSignatureCalculatorFactory = (Crypto.ISignatureCalculatorFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(Crypto.ISignatureCalculatorFactory));
                                // The calculator is chosen by the list's base template number, and
                                // the factory may return null for a template it does not handle.
                                Crypto.ISignatureCalculator aSignatureCalculator = aSignatureCalculatorFactory.GetSignatureCalculator((int)aList.BaseTemplate);

                                if (aSignatureCalculator != null)
                                {
                                    SharePoint.Impl.ReferenceId aReferenceId = new SharePoint.Impl.ReferenceId(theReferenceId);
                                    theSignature = aSignatureCalculator.GetSignature(aWeb.Url, aReferenceId, theSalt);
                                }
                            }

                            WorkFlow.ILicenseHook theLicenseHook = (WorkFlow.ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(WorkFlow.ILicenseHook));
                            theNewProcessDef.setLicenseHook(theLicenseHook);

                            // Add default context implementations
                            SharePoint.Impl.SVUtility.AddDefaultContextImplementations(theContext);

                            // Uses the title from ProcessName and the requester's login as the
                            // starter; ParentProcessId is 0 when no parent was set.
                            WorkFlow.WFProcess aNewProcess = theNewProcessDef.createInstance(theContext, theTitle, this.LoginName, theReferenceId, theItemVersion, formData, theSignature, theSalt, this.ParentProcessId, null);
                            aNewProcess.store(theContext);
                            // The variable implementation is attached after store, using the site,
                            // web and list IDs and this context.
                            aNewProcess.setVariableImpl(aVariables);

                            logger.Info("About to set the disposition impl.");
                            aNewProcess.setDispositionInterface(new SharePoint.Impl.DispositionSPImpl(SharePoint.Impl.DispositionSPImpl.APPROVAL_TYPE));
                            logger.Info("Set the disposition impl.");

                            // create the default performer
                            WorkFlow.WFPerformer aProcessOwner = new WorkFlow.WFPerformer(aNewProcess.getId(), "Originator", this.LoginName, this.Email, this.Name, this.LoginName);
                            aProcessOwner.store(theContext);

                            // create the default process owner
                            aProcessOwner = new WorkFlow.WFPerformer(aNewProcess.getId(), "ProcessOwner", this.LoginName, this.Email, this.Name, this.LoginName);
                            aProcessOwner.store(theContext);

                            // create the form performer
                            WorkFlow.WFPerformer aFormPerformer = new WorkFlow.WFPerformer(aNewProcess.getId(), this.SwimLane, (String)aPerformer[2], (String)aPerformer[3], (String)aPerformer[1], (String)aPerformer[2]);
                            aFormPerformer.store(theContext);

                            // Runs only after all three performers are stored, so each one exists
                            // when the process starts.
                            aNewProcess.start(theContext, theComment);

                            // Marks the new item and its list as changed, using its reference ID.
                            SharePoint.Impl.SVUtility.InsertDirtyItem(theContext, theReferenceId, "update");
                            SharePoint.Impl.SVUtility.InsertDirtyList(theContext, theReferenceId);

                            logger.Info("About to set the ZenteVex Process Status in the SharePoint column, if applicable.");

                            try
                            {
                                // A failure to write the status column is only logged, so the
                                // process stays started.
                                SharePoint.Impl.SVUtility.SetZenteVexProcessStatusRemote(aSite.ID, aWeb.ID, theReferenceId, WorkFlow.WFProcessState.Running);
                            }
                            catch (Exception exc)
                            {
                                logger.Warn("Exception thrown (continuing): {0}", exc.ToString());
                            }

                            logger.Info("Set the ZenteVex Process Status in the SharePoint column.");
                        }
                    }
                    catch (Exception exc)
                    {
                        logger.Error("Exception thrown: {0}", exc.ToString());
                        // Rolls back only when a transaction is open; the exception is always
                        // rethrown afterwards.
                        if (theContext.getTransaction() != null)
                        {
                            theContext.rollBackTransaction();
                        }
                        throw exc;
                    }
                }
                finally
                {
                    if (aContextWrapper != null)
                    {
                        aContextWrapper.Dispose();
                    }
                }
            }
            trace_logger.Exiting();
        }

        #region IServiceExecutor Members

        public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {
            // Example: FormName "Leave" with an empty SwimLane still takes this branch, because
            // both values are needed for the form path.
            if (this.FormName == null || this.FormName.Length == 0 || this.SwimLane == null || this.SwimLane.Length == 0)
            {
                using (SiteWebPair aSiteWebPair = SVCoreUtility.GetSiteWebPair(site))
                {
                    Microsoft.SharePoint.SPSite aSite = aSiteWebPair.Site;
                    Microsoft.SharePoint.SPWeb aWeb = aSiteWebPair.Web;
                    // Copies the request fields and the resolved site and web IDs into the context
                    // that StartProcess uses.
                    ZenteVex.SharePoint.Impl.StartProcessContext aStartProcessContext = new ZenteVex.SharePoint.Impl.StartProcessContext(this.site, this.processDefinitionName, aSite.ID, aWeb.ID, this.referenceId, this.loginName,
                        this.email, this.name, this.id, this.processName, this.comments, this.parentProcessId);
                    ZenteVex.SharePoint.Impl.SVUtility.StartProcess(aStartProcessContext);
                }
            }
            else
            {
                this.StartFormProcesses();
            }

            // Returns OK on both paths; exceptions from either path are not caught here and reach
            // the caller.
            return new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
        }

        #endregion


        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Exception messages come from the "ZenteVex.ZenteVex" resources in this assembly.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
    }

    
}
