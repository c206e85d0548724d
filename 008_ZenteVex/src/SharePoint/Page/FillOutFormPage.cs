/*
 * Supplies the server-side strings that a form-filling page emits while rendering: fragments of
 * HTML, CSS and JavaScript for the current view. Most per-view fragments are forwarded straight
 * from the shared form object using the page's view name. The methods that need workflow data
 * first build a transaction context from the list named by the request's SVLibraryName value. They
 * then attach any assignment and process named by AssignmentId through FixUpTransactionContext,
 * and dispose that context in a finally block. GetControlMarkup chooses the workflow control
 * markup by the page's fill-out type, and GetMarkup fetches the form itself, resolving which
 * stored item to load from several request keys.
 */
namespace ZenteVex.SharePoint.Page
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Reflection;
	using System.Text.RegularExpressions;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Xml;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Utilities;
	using Microsoft.SharePoint.WebControls;
	using Microsoft.SharePoint.WebPartPages;
	using ZenteVex.Core;
	using ZenteVex.Form;
	using ZenteVex.Item;
	using ZenteVex.Model;
	using ZenteVex.SharePoint.Impl;
	using ZenteVex.SVCore;
	using ZenteVex.View;
	using ZenteVex.WorkFlow;

    public partial class FillOutFormPage : AssignmentPageCommon
    {
        /// <summary>
        /// Resolves the form's cache directory. It loads the form named by formReference through
        /// the form source for the current web's URL, then asks FormUtility for the cache folder.
        /// The configuration context it passes comes from the transaction context's WFContext, not
        /// from the page's configurationContext field, which is used only to load the form.
        /// </summary>
        protected string GetDirectory()
        {
			SPWeb webObj = SPControl.GetContextWeb(this.Context);
			IFormSourceFactory factObj = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
			IFormSource formsource = factObj.GetFormSource(webObj.Url);
			IForm form1 = formsource.GetForm(transactionContext, configurationContext, new FormIdentifier(formReference));
			WFContext contextObj = transactionContext.GetContext();
			SVConfigurationContext configurationContext1 = contextObj.GetConfigurationContext();
			return FormUtility.GetFormCacheDirectory(configurationContext1, form1.GetFormIdentifier());
        }

        /// <summary>
        /// Builds the CSS for the current view by reading the file named by the view's CssFilename.
        /// On sites at compatibility level 15 it appends an extra style block chosen by the
        /// FormStyle configuration setting.
        /// </summary>
        protected string GetCss()
        {
            trace_logger.Entering();
            try
            {
                FormView theView = this.SVForm.GetViewCollection().GetView(this.ViewName);
                string retVal = theView.CssFilename;
                
                if (logger.IsDebugEnabled) { logger.Debug("Css Filename: {0}", retVal); }
                
                // From here retVal holds the file's contents rather than the filename logged
                // above.
                retVal = SVUtility.ReadFile(retVal);
                
                SPWeb web = SPControl.GetContextWeb(this.Context);

                // Only level-15 sites get the extra block; every other level returns just the file
                // contents.
                if (web.Site.CompatibilityLevel == 15)
                {
                    IConfigurationFactory configurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                    SVConfigurationContext configurationContext = new SVConfigurationContext(web.Url);
                    IConfiguration configuration = configurationFactory.GetConfiguration(configurationContext);
                    // FormStyle is looked up per site, web and list, and falls back to "default"
                    // when it is not set.
                    string compatabilityStyle = configuration.GetValue("FormStyle", "default", web.Site.ID.ToString(), web.ID.ToString(), listGuid);

                    // The match ignores case. Any value other than default or ignore is appended
                    // exactly as configured, so a custom style string is emitted verbatim.
                    // "default" substitutes the built-in block below, and "ignore" appends
                    // nothing.
                    switch (compatabilityStyle.ToLower())
                    {
                        case "default" : 
                            // Built-in overrides for the table cell, layout, text box, table
                            // header, section and read-only text box classes; the escaped quotes
                            // put a literal backslash before each quote of the attribute in the
                            // output.
                            compatabilityStyle = "<style controlStyle=\\\"controlStyle\\\">.xdTableContentCell{padding-right:2px !important;padding-bottom:2px !important;}.xdLayout td {padding-right: 4px;}.xdTextBox{display:inline-block;white-space:pre !important;text-overflow:ellipsis;padding:1px;margin:1px;border: 1pt solid #dcdcdc;color:windowtext;background-color:window;overflow:hidden;text-align:left;min-height:17px;box-sizing:border-box;}.xdTableHeader TD {border-top-width: 0 !important; BORDER-BOTTOM-WIDTH: 0 !important;} TABLE.msoUcTable TD {BORDER-TOP: 0pt solid; BORDER-BOTTOM: 0pt solid; BORDER-LEFT: 0pt solid; BORDER-RIGHT: 0pt solid; }.xdSection{Height:auto !important;}.xdRepeatingSection{Height:auto !important;}.xdTextBoxReadOnly{white-space:pre-line !important;}</style>"; 
                            break;
                        case "ignore" : 
                            compatabilityStyle = string.Empty; 
                            break;
                    }            
          
                    retVal += compatabilityStyle;                
                }    

                trace_logger.Exiting();
                return retVal;
            }
            catch (Exception theException)
            {
                // Errors are logged and rethrown, so a missing or unreadable CSS file still fails
                // the page render.
                logger.Error("Exception thrown: {0}", theException.ToString());
                throw theException;
            }
        }

        /// <summary>
        /// This and the following one-line getters each pass the page's viewName to the same-named
        /// method on form and return its string unchanged. They differ only in which fragment they
        /// request.
        /// </summary>
        protected string GetRepeatingSections()
        {
            trace_logger.Entering();
            string retVal = form.GetRepeatingSections(viewName);
            trace_logger.Exiting();
            return retVal;
        }

        protected string GetDependentFields()
        {
            trace_logger.Entering();
            string retVal = form.GetDependentFields(viewName);
            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// The empty initial value is always replaced by the form's result.
        /// </summary>
        protected string GetCalculatedFields()
        {
            trace_logger.Entering();
            string retVal = "";
            retVal = form.GetCalculatedFields(viewName);
            trace_logger.Exiting();
            return retVal;
        }

        protected string GetCustomValidations()
        {
            trace_logger.Entering();
            string retVal = "";
            retVal = form.GetCustomValidations(viewName);
            trace_logger.Exiting();
            return retVal;
        }

        protected string GetHistoryControls()
        {
            trace_logger.Entering();
            string retVal = "";
            retVal = form.GetHistoryControls(viewName);
            trace_logger.Exiting();
            return retVal;
        }

        protected string GetFieldChangeLookups()
        {
            trace_logger.Entering();
            string retVal = "";
            retVal = form.GetFieldChangeLookups(viewName);
            trace_logger.Exiting();
            return retVal;
        }

        protected string GetFieldChangeTalberenWebServices()
        {
            trace_logger.Entering();
            string retVal = "";
            retVal = form.GetFieldChangeTalberenWebServices(viewName);
            trace_logger.Exiting();
            return retVal;
        }

        protected string GetFieldChangeQueries()
        {
            trace_logger.Entering();
            string retVal = "";
            retVal = form.GetFieldChangeQueries(viewName);
            trace_logger.Exiting();
            return retVal;
        }

        protected string GetFieldChangePools()
        {
            trace_logger.Entering();
            string retVal = "";
            retVal = form.GetFieldChangePools(viewName);
            trace_logger.Exiting();
            return retVal;
        }

        protected string GetFormValidations()
        {
            trace_logger.Entering();
            string retVal = "";
            retVal = form.GetFormValidations(viewName);
            trace_logger.Exiting();
            return retVal;
        }

        protected string GetAttachmentValidations()
        {
            trace_logger.Entering();
            string retVal = "";
            retVal = form.GetAttachmentValidations(viewName);
            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// Emits a JavaScript assignment of the attachment control validation type between single
        /// quotes. When the field is null or empty it returns an empty string, so no assignment is
        /// written at all.
        /// </summary>
        protected string GetAttachmentControlValidationType()
        {
            trace_logger.Entering();
            string retVal = "";
            if (attachmentControlValidationType != null && attachmentControlValidationType.Length > 0)
            {
                retVal = "SVFormInternalAttachmentControlValidationType = '" + attachmentControlValidationType + "';";
            }
            if (logger.IsDebugEnabled) { logger.Debug("Return: {0}", retVal); }
            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// Same pattern as the validation type above, for the attachment validation regular
        /// expression.
        /// </summary>
        protected string GetAttachmentControlValidationRegExp()
        {
            trace_logger.Entering();
            string retVal = "";
            if (attachmentControlValidationRegExp != null && attachmentControlValidationRegExp.Length > 0)
            {
                retVal = "SVFormInternalAttachmentControlValidationRegExp = '" + attachmentControlValidationRegExp + "';";
            }
            if (logger.IsDebugEnabled) { logger.Debug("Return: {0}", retVal); }
            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// Writes a JavaScript object literal that maps each attached file name needing review to
        /// false. It returns an empty string unless the request has a ReferenceId and the view has
        /// at least one attachment control.
        /// </summary>
        protected string GetAttachmentRequiredReviews()
        {
            trace_logger.Entering();
            string retVal = "";
            string referenceId = Request["ReferenceId"];
            if (referenceId != null && referenceId.Length > 0)
            {
                StringWriter theWriter = new StringWriter();
                theWriter.WriteLine("var SVFormInternalAttachmentReviews = {");
                FormZombie theFormZombie = this.form.GetFormZombie(this.viewName);
                if (theFormZombie.AttachmentControls.Count > 0)
                {
                    SPWeb theWeb = SPControl.GetContextWeb(this.Context);
                    XmlDocument theAttachmentXml = this.GetAttachmentXml(theWeb, referenceId);
                    // Each Attachment element under the Attachments root describes one stored
                    // file, with its control binding and file name as attributes.
                    XmlNodeList theReferenceNodeList = theAttachmentXml.SelectNodes("/Attachments/Attachment");
                    if (theReferenceNodeList != null)
                    {
                        // Holds the xd:binding values of controls that require review; a stored
                        // true marks membership, so a lookup returning null means the binding is
                        // not reviewed.
                        Hashtable theReviewHash = new Hashtable();
                        for (int i = 0, j = theFormZombie.AttachmentControls.Count; i < j; i++)
                        {
                            Hashtable theControlHash = (Hashtable)theFormZombie.AttachmentControls[i];
                            // A control requires review only when its RequireReview entry is
                            // exactly the string "-1"; a missing entry or any other value leaves
                            // it out.
                            if (theControlHash["RequireReview"] != null && ((string)theControlHash["RequireReview"]) == "-1")
                            {
                                theReviewHash[(string)theControlHash["xd:binding"]] = true;
                            }
                        }
                        // Tracks whether a property has already been written, so a comma line
                        // precedes every entry but the first. Example: reviewed attachments a.pdf
                        // and b.doc produce 'a.pdf':false, then a comma line, then 'b.doc':false.
                        bool writtenOne = false;
                        foreach (XmlNode theAttachmentNode in theReferenceNodeList)
                        {
                            // Attachments lacking either attribute, bound to a control without
                            // review, or with an empty Name are skipped.
                            if (theAttachmentNode.Attributes["Binding"] != null && theAttachmentNode.Attributes["Name"] != null)
                            {
                                string theBinding = theAttachmentNode.Attributes["Binding"].Value;
                                if (theReviewHash[theBinding] != null)
                                {
                                    if (theAttachmentNode.Attributes["Name"].Value.Length > 0)
                                    {
                                        if (writtenOne == true)
                                        {
                                            theWriter.WriteLine(",");
                                        }
                                        theWriter.Write("'");
                                        // Names are JavaScript-string encoded, so a quote or
                                        // backslash in a file name cannot end the single-quoted
                                        // key early.
                                        theWriter.Write(HttpUtility.JavaScriptStringEncode(theAttachmentNode.Attributes["Name"].Value));
                                        theWriter.Write("':false");
                                        writtenOne = true;
                                    }
                                }
                            }
                        }
                    }
                    // The closing brace is written even when the node list was null or nothing
                    // matched, giving an empty object literal rather than an empty string.
                    theWriter.WriteLine("");
                    theWriter.WriteLine("}");
                    theWriter.Close();
                    retVal = theWriter.ToString();
                }
            }
            if (logger.IsDebugEnabled) { logger.Debug("Return: {0}", retVal); }
            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// Forwards to the form's actions fragment for the current view.
        /// </summary>
        protected string GetActions()
        {
            trace_logger.Entering();
            string retVal = "";
            retVal = form.GetActions(viewName);
            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// When the request carries a non-empty AssignmentId, loads that assignment and its process
        /// as of svDT, links them, and stores both on the transaction context so later markup calls
        /// see the current assignment. Without an AssignmentId the context is left unchanged. A
        /// non-numeric id makes Convert.ToInt64 throw.
        /// </summary>
        private void FixUpTransactionContext(SVTransactionContext theTransactionContext, IKeyValuePairCollection keyValuePairs, SVDateTime svDT)
        {
            if (keyValuePairs.GetValue("AssignmentId") != null && keyValuePairs.GetValue("AssignmentId").Length > 0)
            {
				long assignmentId = System.Convert.ToInt64(keyValuePairs.GetValue("AssignmentId"));
				WFAssignment theAssignment = WFAssignment.fetch(theTransactionContext.GetContext(), assignmentId, svDT);
				WFProcess theProcess = WFProcess.fetch(theTransactionContext.GetContext(), theAssignment.getProcessId(), svDT);
				// The assignment receives its process object before both are stored, so the
				// assignment on the context already carries its process.
				theAssignment.setProcess(theProcess);
                theTransactionContext.Assignment = theAssignment;
                theTransactionContext.Process = theProcess;
            }
        }

        /// <summary>
        /// Returns the workflow control markup shown with the form, chosen by this.type. New and
        /// Resubmit get a participant picker for the released process definitions on the library.
        /// Assignment gets approve/reject or complete controls with attachments. Status and Post
        /// get a script that renders the process state in the browser. Any other type yields an
        /// empty string. The transaction context is disposed in the finally block on every path.
        /// </summary>
        protected string GetControlMarkup()
        {
            trace_logger.Entering();

            IKeyValuePairCollection keyValuePairs = new KeyValuePairCollectionWebImpl(Request);
			SPWeb theWeb = SPControl.GetContextWeb(this.Context);

			string libraryName = keyValuePairs.GetValue("SVLibraryName");
			// The list is found by the SVLibraryName request value; the same name is the
			// @DocOrForm filter for process definitions below.
			SPList theList = theWeb.Lists[libraryName];

			ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theWeb.Site.ID, theWeb.ID, theList.ID);
			SVTransactionContext theTransactionContext = new SVTransactionContext(contextWrapper);

            try
            {
                // Runs before the branch is chosen, so the Assignment branch's markup sees the
                // assignment named by AssignmentId.
                FixUpTransactionContext(theTransactionContext, keyValuePairs, configurationContext.svDT);

                string retVal = "";

                if (this.type == FillOutFormPage.FillOutFormType.New || this.type == FillOutFormPage.FillOutFormType.Resubmit)
                {
				    // The wrapper is disposed at the end of this block, while the underlying
				    // transaction context is disposed by the finally clause.
				    using (SVTransactionContextWrapper theTransactionContextWrapper = new SVTransactionContextWrapper(theTransactionContext, configurationContext))
				    {
					    WFContext theContext = theTransactionContextWrapper.GetContext();

					    string theLoginName = ((SPPrincipal)theWeb.CurrentUser).LoginName;
					    // Scopes the workflow context to the current web's id before process
					    // definitions are queried.
					    theContext.setContainer(theWeb.ID.ToString());
					    Hashtable searchHash = new Hashtable();
					    // The query criteria keep only released definitions of the process type
					    // whose document or form is this library.
					    searchHash["@Status"] = (int)WFDefinitionState.Released;
					    searchHash["@ProcessType"] = (int)WFDefinitionType.Process;

					    searchHash["@DocOrForm"] = libraryName;

					    object[] processDefs = WFProcessDef.Query(theContext, searchHash, configurationContext.svDT);
					    if (processDefs != null && processDefs.Length > 0)
					    {
						    logger.Info("BRANCH: Process Definitions came back non-null.");

						    logger.Info("About to apply the process definition filter.");

						    IConfigurationFactory configurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
						    SVConfigurationContext theConfigurationContext = new SVConfigurationContext(theWeb.Url);
						    IConfiguration configuration = configurationFactory.GetConfiguration(theConfigurationContext);
						    // The filter type is read per site, web and list, defaulting to
						    // Trivial; the factory maps that name to a filter that is applied to
						    // the queried definitions.
						    string filterType = configuration.GetValue("ProcessDefinitionFilterType", "Trivial", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), theList.ID.ToString());
						    IProcessDefinitionFilterFactory processDefinitionFilterFactory = (IProcessDefinitionFilterFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IProcessDefinitionFilterFactory));
						    IProcessDefinitionFilter processDefinitionFilter = processDefinitionFilterFactory.GetFilter(filterType);
						    processDefs = processDefinitionFilter.FilterProcessDefs(processDefs);

						    logger.Info("Applied the process definition filter.");

						    if (processDefs != null && processDefs.Length > 0)
						    {
							    logger.Info("BRANCH: After filtering, process definitions were non-null.");

							    // Only the first remaining definition selects the participant
							    // control settings and supplies the id passed below, while the
							    // whole filtered array is handed to the control.
							    WFProcessDef theProcessDef = (WFProcessDef)processDefs[0];
							    if (logger.IsDebugEnabled) { logger.Debug("Selected Process Definition: {0}", theProcessDef); }
							    FormZombie theFormZombie = this.form.GetFormZombie(this.viewName);
							
							    // These defaults hold when no participant control in the view
							    // names the selected definition.
							    bool allowNone = false;
							    bool deferLoading = false;
							    bool reAssignSwimLane = false;
							    ArrayList workflowParticipantControls = theFormZombie.WorkflowParticipantControls;
							    // The first control whose ProcessDefinitionName equals the
							    // definition's name supplies the flags. AllowNone is true for any
							    // value but "0", including a missing entry, while DeferLoading and
							    // ReassignSwimLane are true only for "-1".
							    foreach (Hashtable theSpecificWFControl in workflowParticipantControls)
							    {
								    string theSpecificParticipantControlProcessDefName = (string)theSpecificWFControl["ProcessDefinitionName"];
								    if (theSpecificParticipantControlProcessDefName == theProcessDef.getName())
								    {
									    allowNone = ((string)theSpecificWFControl["AllowNone"]) != "0";
									    deferLoading = ((string)theSpecificWFControl["DeferLoading"]) == "-1";
									    reAssignSwimLane = ((string)theSpecificWFControl["ReassignSwimLane"]) == "-1";
									    break;
								    }
							    }
							
							    // The comment, assignment and process visibility flags come from
							    // the current view; the two literal booleans are constructor
							    // arguments of WorkflowParticipantSPImpl.
							    retVal = new WorkflowParticipantSPImpl(processDefs, theWeb.Site.ID.ToString(), theWeb.ID.ToString(), theProcessDef.getId(), theLoginName, false, true, form.IsShowComments(viewName), form.IsShowAssignments(viewName), form.IsShowProcesses(viewName), allowNone, deferLoading, reAssignSwimLane).GetMarkup(theContext, configurationContext.svDT).GetAll();
						    }
					    }
					    else
					    {
						    // Only an empty query result is logged; if filtering removes every
						    // definition, retVal stays empty without a warning.
						    logger.Warn("WFProcessDef.query() returned null.");
					    }
				    }
                }
                else if (this.type == FillOutFormPage.FillOutFormType.Assignment)
                {
				    // Assignment mode: the item named by ReferenceId supplies the attachments and
				    // their URL prefix.
				    string theReferenceId = keyValuePairs.GetValue("ReferenceId");
				    InstanceFactory theInstanceFactory = InstanceFactory.GetInstance();
				    IFormMarkupFactory theFormMarkupFactory = (IFormMarkupFactory)theInstanceFactory.GetClassInstance(typeof(IFormMarkupFactory));

				    string theUrlPrefix = "";
				    // The item is read with elevated privileges through its own site and web pair.
				    // Only its attachments URL prefix leaves the delegate, after GetUrlForRequest
				    // adjusts it for the current request.
				    SVCoreUtility.RunWithElevatedPrivileges(
					    delegate()
					    {
						    using (RemoteInterfaceFactory theRemoteInterfaceFactory = new RemoteInterfaceFactory())
						    {
							    using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID))
							    {
								    SPSite theSite = theSiteWebPair.Site;
								    SPWeb theElevatedWeb = theSiteWebPair.Web;

								    SPListItem theItem = SVUtility.GetListItem(theReferenceId, theElevatedWeb);

								    theUrlPrefix = theItem.Attachments.UrlPrefix;
							    }

							    theUrlPrefix = SVUtility.GetUrlForRequest(theUrlPrefix);
						    }
					    }
				    );

				    // The attachment XML itself is read with the caller's web, not the elevated
				    // one.
				    XmlDocument theAttachmentXml = this.GetAttachmentXml(theWeb, theReferenceId);
				    AttachmentDescriptor theAttachmentDescriptor = new AttachmentDescriptor(theAttachmentXml, theUrlPrefix);

				    // IsApproval selects the approvereject markup kind; otherwise the complete
				    // kind is requested.
				    IFormMarkup theMarkup = theFormMarkupFactory.GetApproveRejectFormMarkup(this.IsApproval ? "approvereject" : "complete", false, theAttachmentDescriptor, form.IsShowComments(viewName), form.IsShowAssignments(viewName), form.IsShowAttachments(viewName), configurationContext);
				    MarkupInfo theMarkupInfo = theMarkup.GetMarkup(theTransactionContext);
				    string theViewHtml = theMarkupInfo.Html;
				    // The control HTML is HTML-encoded into a hidden input's value rather than
				    // written directly. The script below copies it into the svcontrolcontainer
				    // element, then evaluates and calls the function named by an svfirstfunction
				    // element when the markup contains one.
				    retVal = "<input type=\"hidden\" name=\"svmarkup\" id=\"svmarkup\" value=\"" + SPEncode.HtmlEncode(theViewHtml) + "\">";
				    // The hidden SVChallenge flag with value 1 is added only when the markup info
				    // asks for a challenge.
				    if (theMarkupInfo.Challenge)
				    {
					    retVal += "<input type=\"hidden\" name=\"SVChallenge\" id=\"SVChallenge\" value=\"1\">";
				    }
				    retVal += "\r\n" + theMarkupInfo.Javascript + "\r\n";
				    retVal += "<script language=\"javascript\">function SVRenderProcessControl() { var theMarkup = document.getElementById(\"svmarkup\").value; document.getElementById(\"svcontrolcontainer\").innerHTML = theMarkup; var e = document.getElementById(\"svfirstfunction\"); if(e != null) { var f = eval(e.value); f(); } }</script>";
				    // Rendering runs as soon as this script is parsed, and only if the container
				    // already exists in the page at that moment.
				    retVal += "<script language=\"javascript\">if(document.getElementById(\"svcontrolcontainer\") != null) { SVRenderProcessControl(); }</script>";
				    retVal += new CurrentStateSPImpl().Markup;
                }
                else if (this.type == FillOutFormPage.FillOutFormType.Status || this.type == FillOutFormPage.FillOutFormType.Post)
                {
                    // Status and Post mode: the script loads the form's external XML and process
                    // XSL from hidden inputs whose ids start with the SVFormId value, and
                    // transforms them in the browser. Outside Internet Explorer it swaps the page
                    // nodes for SVFFXmlDocument objects that provide loadXML and transformNode.
                    retVal = @"
	<script language=""javascript"">
	function SVRenderProcessControl()
	{
		var o = document.getElementById(""svcontrolcontainer"");
		if(o != null)
		{
			var theFormId = document.getElementById(""SVFormId"").value;
			var theXmlNode = document.getElementById(theFormId + ""_scxmlnode"");
			var theXslNode = document.getElementById(theFormId + ""_scxslnode"");
                        if(navigator.appName != ""Microsoft Internet Explorer"")
			{
				theXmlNode = new SVFFXmlDocument();
				theXslNode = new SVFFXmlDocument();
			}
			var theXml = document.getElementById(theFormId + ""_externalformxml"").value;
			var theXsl = document.getElementById(theFormId + ""_processxsl"").value;
			theXmlNode.loadXML(theXml);
			theXslNode.loadXML(theXsl);
			var theMarkup = theXmlNode.transformNode(theXslNode);
			o.innerHTML = theMarkup;
		}
	}
	</script>
	";
                    retVal += "<script language=\"javascript\">if(document.getElementById(\"svcontrolcontainer\") != null) { SVRenderProcessControl(); }</script>";
                    retVal += new CurrentStateSPImpl().Markup;
                }

			    // When the ms_authoringcontrols field is non-empty, each encoded class value
			    // ms-authoringcontrols in the result is renamed to it. Only the &quot;-quoted form
			    // is matched, which is how the class appears inside encoded markup such as the
			    // svmarkup value.
			    if(ms_authoringcontrols.Length.Equals(0) == false)
			    {
				    if(logger.IsDebugEnabled)
				    {
					    logger.Debug("Replacing class 'ms-authoringcontrols' with: '{0}'", ms_authoringcontrols);
				    }

				    retVal = retVal.Replace(@"&quot;ms-authoringcontrols&quot;", @"&quot;" + ms_authoringcontrols + @"&quot;");
			    }

                trace_logger.Exiting();
                return retVal;
            }
            catch (Exception theException)
            {
                logger.Error("Exception thrown: {0}", theException.ToString());
                throw theException;
            }
            finally
            {
                theTransactionContext.Dispose();
            }
        }

        /// <summary>
        /// Builds the transaction context the same way as GetMarkup, then asks the form for the
        /// password XPath script for this view and the ReferenceId item. The context is
        /// null-checked before disposal because the list lookup can throw before it exists.
        /// </summary>
        protected string GetPasswordXPathsJavascript()
        {
            trace_logger.Entering();
            string retVal = "";
            IKeyValuePairCollection kvp = new KeyValuePairCollectionWebImpl(Request);
            SPWeb theWeb = SPControl.GetContextWeb(this.Context);
            SVTransactionContext theTransactionContext = null;
            try
            {
                string libraryName = kvp.GetValue("SVLibraryName");
                SPList theList = theWeb.Lists[libraryName];
                ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theWeb.Site.ID, theWeb.ID, theList.ID);
                theTransactionContext = new SVTransactionContext(contextWrapper);
                this.FixUpTransactionContext(theTransactionContext, kvp, configurationContext.svDT);
                string referenceId = kvp.GetValue("ReferenceId");
                retVal = SVForm.GetPasswordXPathsJavascript(this.ViewName, theWeb.Site.ID, theWeb.ID, referenceId, theTransactionContext, configurationContext);
            }
            catch (Exception theException)
            {
                logger.Error("Exception thrown: {0}", theException.ToString());
                throw theException;
            }
            finally
            {
                if (theTransactionContext != null)
                {
                    theTransactionContext.Dispose();
                }
            }
            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// Same context setup as GetPasswordXPathsJavascript, asking the form for script that
        /// erases sensitive data for this view and the ReferenceId item.
        /// </summary>
        protected string GetSensitiveDataErasersJavaScript()
        {
            trace_logger.Entering();
            string retVal = "";
            IKeyValuePairCollection kvp = new KeyValuePairCollectionWebImpl(Request);
            SPWeb theWeb = SPControl.GetContextWeb(this.Context);
            SVTransactionContext theTransactionContext = null;
            try
            {
                string libraryName = kvp.GetValue("SVLibraryName");
                SPList theList = theWeb.Lists[libraryName];
                ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theWeb.Site.ID, theWeb.ID, theList.ID);
                theTransactionContext = new SVTransactionContext(contextWrapper);
                this.FixUpTransactionContext(theTransactionContext, kvp, configurationContext.svDT);
                string referenceId = kvp.GetValue("ReferenceId");
                retVal = SVForm.GetSensitiveDataErasersJavaScript(this.ViewName, theWeb.Site.ID, theWeb.ID, referenceId, theTransactionContext, configurationContext);
            }
            catch (Exception theException)
            {
                logger.Error("Exception thrown: {0}", theException.ToString());
                throw theException;
            }
            finally
            {
                if (theTransactionContext != null)
                {
                    theTransactionContext.Dispose();
                }
            }
            trace_logger.Exiting();
            return retVal;
        }
        /// <summary>
        /// Same context setup again, but the form's file-upload required map needs only the view,
        /// not a ReferenceId.
        /// </summary>
        protected string GetFileUploadRequiredMapJavaScript()
        {
            trace_logger.Entering();
            string retVal = "";
            IKeyValuePairCollection kvp = new KeyValuePairCollectionWebImpl(Request);
            SPWeb theWeb = SPControl.GetContextWeb(this.Context);
            SVTransactionContext theTransactionContext = null;
            try
            {
                string libraryName = kvp.GetValue("SVLibraryName");
                SPList theList = theWeb.Lists[libraryName];
                ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theWeb.Site.ID, theWeb.ID, theList.ID);
                theTransactionContext = new SVTransactionContext(contextWrapper);
                this.FixUpTransactionContext(theTransactionContext, kvp, configurationContext.svDT);
                retVal = SVForm.GetFileUploadRequiredMap(this.ViewName, theTransactionContext, configurationContext);
            }
            catch (Exception theException)
            {
                logger.Error("Exception thrown: {0}", theException.ToString());
                throw theException;
            }
            finally
            {
                if (theTransactionContext != null)
                {
                    theTransactionContext.Dispose();
                }
            }
            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// Returns the main form markup from SVForm.GetMarkup. The stored item to load is chosen in
        /// order: ReferenceId, then AutoSaveReferenceID, then SVCopyForm, and only the last sets
        /// the copy flag. Example: with ReferenceId empty and SVCopyForm set to 42, item 42 is
        /// loaded as a copy; with ReferenceId set to 7, SVCopyForm is ignored.
        /// </summary>
        protected string GetMarkup()
        {
            trace_logger.Entering();
            if (timer_logger.IsDebugEnabled)
            {
                // The timer is started only when timer logging is enabled and is stopped under the
                // same condition before returning.
                SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);
            }
            IKeyValuePairCollection kvp = new KeyValuePairCollectionWebImpl(Request);
            SPWeb theWeb = SPControl.GetContextWeb(this.Context);
            SVTransactionContext theTransactionContext = null;

			try
            {
				string libraryName = kvp.GetValue("SVLibraryName");
				SPList theList = theWeb.Lists[libraryName];
				ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theWeb.Site.ID, theWeb.ID, theList.ID);
				theTransactionContext = new SVTransactionContext(contextWrapper);

				this.FixUpTransactionContext(theTransactionContext, kvp, configurationContext.svDT);

				DateTime theStartTime = DateTime.Now;

				string theReferenceId = kvp.GetValue("ReferenceId");
				bool theCopyFormFlag = false;
                if (theReferenceId == null || theReferenceId.Length == 0)
                {
                    theReferenceId = kvp.GetValue("AutoSaveReferenceID");
                }
                if (theReferenceId == null || theReferenceId.Length == 0)
                {
                    theReferenceId = kvp.GetValue("SVCopyForm");
                    theCopyFormFlag = (theReferenceId != null && theReferenceId.Length > 0);
                }

				// A missing SVParentProcessId becomes 0 through Convert.ToInt64, while a
				// non-numeric one throws. The resubmit flag is true only when SVState is exactly
				// "Resubmit".
				FormGetMarkupReturn theFormMarkup = SVForm.GetMarkup(theTransactionContext, kvp.GetValue("SVFormReference"), theReferenceId, kvp.GetValue("SVLibraryName"), kvp.GetValue("AssignmentId"), theWeb.Url, this.ViewName, Convert.ToInt64(kvp.GetValue("SVParentProcessId")), this.formUpdateType, this.formMsxmlType, this.formInternalDateFormat, true, theCopyFormFlag, kvp.GetValue("SVState") == "Resubmit", configurationContext, kvp);

				timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(theStartTime), "a");
                string retVal = theFormMarkup.Markup;
				timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(theStartTime), "b");

				// A super user may pass hfxml with an item id to replace the form XML in the
				// markup with that stored item's value.
				if (SVUtility.IsSuperUser(((SPPrincipal)theWeb.CurrentUser).LoginName) && kvp.GetValue("hfxml") != null)
				{
					contextWrapper.GetContext();
					long theItemId = long.Parse(kvp.GetValue("hfxml"));
					ItemFactoryDatabaseImpl itemFactory = new ItemFactoryDatabaseImpl();
					string theItemValue = itemFactory.GetItemValue(contextWrapper.GetContext(), theItemId);
					if(theItemValue != null && theItemValue.Length > 0)
					{
						// Locates the start of the value attribute of the hidden input whose id
						// begins SVForm_ and ends _xml.
						Match regExpMatch = Regex.Match(retVal, "id=\"SVForm_.*_xml\" value=\"");
						if (regExpMatch.Success)
						{
							int theStartPosition = regExpMatch.Index + regExpMatch.Length;
							string theHtmlEncodedItemValue = "";
							if(HttpContext.Current != null)
								theHtmlEncodedItemValue = HttpContext.Current.Server.HtmlEncode(theItemValue);
							else
								theHtmlEncodedItemValue = SPEncode.HtmlEncode(theItemValue);
							// The new value is spliced between the match end and the next double
							// quote, so it replaces the old attribute value; HTML-encoding keeps
							// quotes in the XML from ending the attribute early.
							int theEndPosition = retVal.IndexOf("\"", theStartPosition);
							retVal = retVal.Substring(0, theStartPosition) + theHtmlEncodedItemValue + retVal.Substring(theEndPosition);
						}
					}
				}

                // Passwords after Password= are masked before the markup is written to the debug
                // log.
                if (logger.IsDebugEnabled) { logger.Debug("Markup: {0}", SVLogUtility.SearchAndHidePasswords(retVal, ";Persist Security Info", @"Password=", @"Password=XXXXXX")); }

                if (timer_logger.IsDebugEnabled) { SVTimerManager.Stop(); }
                trace_logger.Exiting();
                return retVal;
            }
            catch (Exception theException)
            {
                logger.Error("Exception thrown: {0}", theException.ToString());
                throw theException;
            }
            finally
            {
                if (theTransactionContext != null)
                    theTransactionContext.Dispose();
            }
        }

        /// <summary>
        /// Returns the same value as GetTitleMarkup.
        /// </summary>
        private string GetTitle()
        {
            return GetTitleMarkup();
        }

        /// <summary>
        /// Reads the Title field of the ReferenceId item through the remote loader with elevated
        /// privileges. The delegate assigns the captured retVal, which becomes an empty string when
        /// the loader returns null or no values.
        /// </summary>
        protected string GetTitleMarkup()
        {
            trace_logger.Entering();
            string retVal = null;
            IKeyValuePairCollection kvp = new KeyValuePairCollectionWebImpl(Request);
			SPSecurity.CodeToRunElevated thisPointer = null;
			if(thisPointer == null)
			{
				thisPointer = () =>
				{
					SPWeb theWeb = SPControl.GetContextWeb(this.Context);
					using (RemoteInterfaceFactory theRemoteInterfaceFactory = new RemoteInterfaceFactory())
					{
						ArrayList list = new ArrayList();
						list.Add(kvp.GetValue("ReferenceId"));

						object[] fieldValues = theRemoteInterfaceFactory.Loader.GetFieldValues(list, theWeb.Site.ID, theWeb.ID, "Title");
						string theTitle = "";
						if (fieldValues != null && fieldValues.Length > 0)
						{
							IList fieldObject = (IList)fieldValues[1];
							theTitle = (string)fieldObject[1];
						}
						retVal = theTitle;
					}
				};
			}
			try
			{
				SVCoreUtility.RunWithElevatedPrivileges(thisPointer);
			}
			catch (Exception theException)
			{
				logger.Error("Exception thrown: {0}", theException.ToString());
				throw theException;
			}
			trace_logger.Exiting();
			return retVal;
		}

		/// <summary>
		/// Always returns an empty string, so the page emits no debugging markup.
		/// </summary>
		protected string GetDebuggingMarkup()
        {
            return "";
        }

		/// <summary>
		/// GetAttachmentRequiredReviews and GetControlMarkup both read attachment details through
		/// this wrapper over FormUtility.GetAttachmentXml.
		/// </summary>
		protected XmlDocument GetAttachmentXml(SPWeb theWeb, string theReferenceId)
		{
			return FormUtility.GetAttachmentXml(theWeb, theReferenceId);
		}
    }
}
