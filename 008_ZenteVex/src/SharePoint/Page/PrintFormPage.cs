/*
 * Builds a printable HTML version of a stored form item for the current SharePoint web. Page_Load
 * reads the form, library, reference id, view, form XML and include-workflow values from the
 * request, then checks that the user may see the item. Under elevated privileges it either
 * redirects composer forms to a separate print page or packages the form as MHTML through an
 * IFormPackager. The package draws on GetAttachmentXml, optional per-list header and footer text
 * from configuration, and workflow process XML with an XSL file when requested. The result is
 * wrapped in a table that carries the header and footer, cut down to its html element, and written
 * to the response.
 */
using System;
using System.Web;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Resources;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using ZenteVex.Form;
using ZenteVex.Model;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.Core;
using ZenteVex.Package;
using ZenteVex.WorkFlow; 

namespace ZenteVex.SharePoint.Page
{
	public class PrintFormPage : WorkflowPageBase
	{
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Supplies localized text, such as the access-denied message thrown when the item cannot
        /// be read.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        private const bool DEBUG_MARKUP = false;
        /// <summary>
        /// Created in OnInit from the context web's URL. It is used for the last-process lookup and
        /// for the workflow context.
        /// </summary>
        private SVConfigurationContext configurationContext;

        // Returns an XmlDocument representing the attachments of a form.
        //
        protected XmlDocument GetAttachmentXml(SPWeb theWeb, string theReferenceId)
        {
            // Passes the call straight to FormUtility.GetAttachmentXml and adds only trace and
            // debug logging. The caller turns the result into a string before packaging.
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("SPWeb: {0}", theWeb);
                logger.Debug("Reference ID: {0}", theReferenceId);
            }
            XmlDocument attachmentXml = FormUtility.GetAttachmentXml(theWeb, theReferenceId);

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Attachment XML: {0}", SVUtility.GetString(attachmentXml));
            }

            trace_logger.Exiting();
            return attachmentXml;
        }

		private void Page_Load(object sender, System.EventArgs ev)
		{
            trace_logger.Entering();
            
            try
            {
                // Any of these request values may be null. Only a non-empty reference id leads to
                // any work or output in this method.
                string formId = Request["SVPrintFormId"];
                string theFormReference = Request["SVPrintFormReference"];
                string theLibraryName = Request["SVPrintLibraryName"];
                string theReferenceId = Request["SVPrintReferenceId"];
                string theViewName = Request["SVPrintViewName"];
                string theFormXml = Request["SVPrintFormXml"];
                // Only the exact value 1 turns the workflow section on. Any other value, or no
                // value, leaves it off.
                bool theIncludeWorkflow = Request["SVIncludeWorkflow"] == "1";

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Form ID: {0}", formId);
                    logger.Debug("Form Reference: {0}", theFormReference);
                    logger.Debug("Library Name: {0}", theLibraryName);
                    logger.Debug("Reference ID: {0}", theReferenceId);
                    logger.Debug("View Name: {0}", theViewName);
                    logger.Debug("Form XML: {0}", theFormXml);
                    logger.Debug("Include Workflow: {0}", theIncludeWorkflow);
                }

                SPWeb theWeb = SPControl.GetContextWeb(Context);

                // With a missing or empty reference id, none of the work below runs and this
                // method writes nothing to the response.
                if (theReferenceId != null && theReferenceId.Length > 0)
                {
                    logger.Info("Reference ID was non-null.");

                    string theHostUrl = theWeb.Url;

                    logger.Info("About to get the last process id.");

                    // A value of zero or less means no process was found for the item. In that
                    // case the privilege check is skipped and access depends on reading the list
                    // item.
                    long lastProcessId = SVUtility.GetLastProcessId(theReferenceId, configurationContext);

                    logger.Info("Got the last process id.");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Last Process ID: {0}", lastProcessId);
                    }

                    if (lastProcessId > 0)
                    {
                        logger.Info("Process ID is valid.");
                    }

                    logger.Info("About to check for privilege.");

                    // Access is granted by privilege on the last process, or else by reading the
                    // list item as the current user. The short-circuit means
                    // IsUserPrivilegedForProcess is called only with a positive id.
                    if (lastProcessId <= 0 || !SVUtility.IsUserPrivilegedForProcess(theWeb, theWeb.CurrentUser.LoginName, lastProcessId))
                    {
                        logger.Info("User is not privileged.");

                        try
                        {
                            logger.Info("About to get the list item.");

                            SVUtility.GetListItem(theReferenceId, theWeb);

                            logger.Info("Got the list item.");
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Exception thrown: {0}", ex.ToString());
                            // The original exception is only logged. The caller receives the
                            // localized access-denied exception instead.
                            throw new Exception(rm.GetString("Common.AccessDenied"));
                        }
                    }

                    // Elevation of Privilege.
                    // Set up elevated priviliges for workflows, etc.
                    //
                    SPSecurity.CodeToRunElevated elevatedContext = delegate()
                    {
                        // From here on the code runs elevated, so the form is loaded by site, web
                        // and reference id whatever the user's own rights. The access check above
                        // has already run as the user.
                        IForm theForm = FormUtility.GetForm(theWeb.Site.ID.ToString(), theWeb.ID.ToString(), theReferenceId);

                        var traceXml = theForm.GetFormZombie(theViewName);

                        // Composer forms are not packaged here. They are redirected with the
                        // request values passed on, plus flags for no margin, no SharePoint header
                        // and read-only.
                        if (traceXml.IsComposerForm)
                        {
                            //this will redirect to the special print page
                            string redirectUrl = theWeb.Url + Request.Url.AbsolutePath;
                            // Builds the redirect target from the web URL and this page's path,
                            // with the page file name swapped for the composer print page in the
                            // same folder.
                            redirectUrl = redirectUrl.Replace("print_form.zentevex.aspx", "composer_print_form.zentevex.aspx");

                            redirectUrl += "?SVFormReference=" + theFormReference;
                            redirectUrl += "&SVLibraryName=" + theLibraryName;
                            redirectUrl += "&ReferenceId=" + theReferenceId;
                            redirectUrl += "&ListName=" + theLibraryName;
                            redirectUrl += "&FormMargin=false";
                            redirectUrl += "&FormSharePointHeader=false";
                            redirectUrl += "&SVReadOnly=1";
                            // A new GUID in N format (32 hex digits, no dashes) makes each
                            // redirect URL different from the last.
                            redirectUrl += "&nocache=" + (Guid.NewGuid()).ToString("N");
                            
                            Response.Redirect(redirectUrl);
                            // Leaves the delegate so that no packaging runs after the redirect has
                            // been issued.
                            return;
                        }

                        logger.Info("About to get the IFormPackager.");

                        // Create a FormPackager.
                        //
                        IFormPackager formPackager = FormPackagerFactory.GetInstance().GetFormPackager("mhtml");

                        logger.Info("Got the IFormPackager.");

                        // Retrieve the attachments as an XmlDocument.
                        //
                        logger.Info("About to get the attachment XML.");

                        XmlDocument attachmentXmlDoc = GetAttachmentXml(theWeb, theReferenceId);

                        logger.Info("Got the attachment XML.");

                        // Stringify the attachments XML.
                        string attachmentXml = SVUtility.GetString(attachmentXmlDoc);
                        // The first title tried is the view name, a space and Print, so a view
                        // named Approval gives Approval Print. Each null result moves to the next
                        // attempt: Print without the space, then the plain view name.
                        string theHtmlTitle = theViewName + " Print";
                        string processXslFile = null;
                        string processXml = null;

                        IConfigurationFactory configurationFactory = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Core.IConfigurationFactory));

                        // Connect to the fabric global config.
                        SVConfigurationContext webConfigurationContext = new SVConfigurationContext(SPControl.GetContextWeb(Context).Url);

                        IConfiguration configuration = configurationFactory.GetConfiguration(webConfigurationContext);

                        // These stay empty unless configuration supplies text, in which case the
                        // wrapper table gets no thead or tfoot.
                        string printFormHeader = "";
                        string printFormFooter = "";

                        if (theReferenceId != null && theReferenceId.Length > 0)
                        {
                            logger.Info("Reference ID is non-null.");

                            // The pair is disposed in the finally block, even when reading the
                            // item or the configuration throws.
                            SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID);
                            
                            try
                            {
                                SPSite localSite = siteWebPair.Site;
                                SPWeb localWeb = siteWebPair.Web;

                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Local Web: {0}", localWeb.Url);
                                }

                                logger.Info("About to get the local list item.");

                                SPListItem listItem = SVUtility.GetListItem(theReferenceId, localWeb);
								
								logger.Info("Got the local list item.");

                                // The item's stored FormXml and the item itself feed the argument
                                // substitution applied to the header and footer text.
                                string itemFormXml = (string) listItem["FormXml"];
                                
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Form XML: {0}", itemFormXml);
                                }

                                // Header and footer are looked up by key, with an empty default
                                // and the site, web and list ids passed as scope.
                                string theTableHeader = configuration.GetValue("Thead", 
                                                                                "", 
                                                                                localSite.ID.ToString(), 
                                                                                localWeb.ID.ToString(), 
                                                                                listItem.ParentList.ID.ToString());

                                string theTableFooter = configuration.GetValue("Tfoot", 
                                                                                "",
                                                                                localSite.ID.ToString(),
                                                                                localWeb.ID.ToString(),
                                                                                listItem.ParentList.ID.ToString());
                                
                                // Substitution and wrapping run only when at least one of the two
                                // strings is non-empty.
                                if (theTableHeader.Length > 0 || theTableFooter.Length > 0)
                                {
                                    logger.Info("Header and/or footer are non-null.");
                                
                                    ArgumentProcessor argumentProcessor = new ArgumentProcessor(listItem, itemFormXml);

                                    if (theTableHeader.Length > 0)
                                    {
                                        theTableHeader = argumentProcessor.ProcessArgumentSubstitutions(theTableHeader);
                                    }

                                    if (theTableFooter.Length > 0)
                                    {
                                        theTableFooter = argumentProcessor.ProcessArgumentSubstitutions(theTableFooter);
                                    }

                                    // Plain text is wrapped in a single-cell thead. Text that
                                    // already contains <thead> is used as it is, and that check is
                                    // case-sensitive. For example, Dept A becomes a thead row
                                    // whose th holds Dept A.
                                    if (theTableHeader.Length > 0 && theTableHeader.IndexOf("<thead>") == -1)
                                    {
                                        theTableHeader = string.Format("<thead><tr><th height=\"50px\" scope=\"col\">{0}</th></tr></thead>", theTableHeader);                            
                                    }

                                    // The footer is wrapped the same way in a single-cell tfoot
                                    // unless it already contains a lowercase <tfoot> tag.
                                    if (theTableFooter.Length > 0 && theTableFooter.IndexOf("<tfoot>") == -1)
                                    {
                                        theTableFooter = string.Format("<tfoot><tr><td>{0}</td></tr></tfoot>", theTableFooter);
                                    }

                                    printFormHeader = theTableHeader;
                                    printFormFooter = theTableFooter;

                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("Final table header: {0}", printFormHeader);
                                        logger.Debug("Final table footer: {0}", printFormFooter);
                                    }
                                }
                            }
                            finally
                            {
                                if (siteWebPair != null)
                                   siteWebPair.Dispose();
                            }
                        }
                        
                        // Workflow data is fetched only when it is requested. Otherwise processXml
                        // and processXslFile stay null and are passed to the packager as null.
                        if (theIncludeWorkflow && theReferenceId != null && theReferenceId.Length > 0)
                        {
                            logger.Info("Workflow will be included.");
                            
                            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(configurationContext))
                            {
                                WFContext context = contextWrapper.GetContext();
                                IWorkflowXmlDataSource iWorkflowXmlDataSource = (IWorkflowXmlDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowXmlDataSource));
                                // The combined flags ask for process, activity, transition, site
                                // reference, site variable and comment sections in one XML string.
                                processXml = iWorkflowXmlDataSource.GetXml(context, theReferenceId, null, null, WorkflowXmlDataSourceReturnType.ProcessXml | WorkflowXmlDataSourceReturnType.ActivityXml | WorkflowXmlDataSourceReturnType.TransitionXml | WorkflowXmlDataSourceReturnType.SiteReferenceXml | WorkflowXmlDataSourceReturnType.SiteVariableXml | WorkflowXmlDataSourceReturnType.CommentXml, webConfigurationContext.svDT);
                            }

                            // An empty or null result leaves the XSL path null, so no stylesheet
                            // is passed with the process data.
                            if (processXml != null && processXml.Length > 0)
                            {
                                logger.Info("Process XML is non-null.");
                            
                                // The directory and XSL name come from configuration, with
                                // built-in defaults. The file name is first adjusted for the UI
                                // culture, then joined to the directory.
                                string theLocalConfigDir = configuration.GetValue("ZenteVexConfigDirectory", "\\Program Files\\ZenteVex\\config");
                                processXslFile = configuration.GetValue("ProcessControlXsl", "ZenteVexProcessControl.xsl");
                                processXslFile = SVUtility.GetUICultureFilename(processXslFile);
                                processXslFile = SVUtility.MakePath(theLocalConfigDir, processXslFile);
                      
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Process XSL file: {0}", processXslFile);
                                }
                            }
						}

                        // The first two attempts pass false for the three trailing flags. Only the
                        // third, which uses the plain view name, passes true for the first two.
                        FormPackagerResults results = formPackager.CreatePackageFromXml(theWeb.Url, 
																						 theFormXml, 
																						 attachmentXml, 
																						 processXml, 
																						 processXslFile, 
																						 theReferenceId, 
																						 theHtmlTitle, 
																						 false, 
																						 false,
                                                                                         false);

                        if (results == null)
                        {
                            logger.Info("Did not find '* Print' view.  Checking for '*Print'.");
                            
                            theHtmlTitle = theViewName + "Print";

                            results = formPackager.CreatePackageFromXml(theWeb.Url, 
																		theFormXml, 
																		attachmentXml, 
																		processXml, 
																		processXslFile, 
																		theReferenceId, 
																		theHtmlTitle, 
																		false, 
																		false,
                                                                        false);

                            if (results == null)
                            {
                                logger.Info("Did not find '*Print' view.  Trying real name.");

                                results = formPackager.CreatePackageFromXml(theWeb.Url, 
                                                                            theFormXml, 
                                                                            attachmentXml, 
                                                                            processXml, 
                                                                            processXslFile, 
                                                                            theReferenceId, 
                                                                            theViewName, 
                                                                            true, 
                                                                            true,
                                                                            false);
                            }
                        }

                        // If all three attempts return null, a fixed plain message is written
                        // instead of a form.
                        if (results != null)
						{
							string mhtmlFileToReturn = results.MainFile;

							logger.Info("MHTML file is non-null.");

							// The whole main file is read into memory and edited as one string.
							string mhtmlContents = SVUtility.ReadFile(mhtmlFileToReturn);
							
							if (logger.IsDebugEnabled)
                            {
                                logger.Debug(
                                    "MHTML contents before header and footer: {0}",
                                    mhtmlContents);
                            }

							StringManipulator mhtmlManipulator = new StringManipulator(mhtmlContents);
							
							// The position lands just after <body. The next find moves past that
							// tag's closing >, so the wrapper table opens inside the body, after
							// any attributes.
							mhtmlManipulator.Find("<body", 
										StringManipulator.FindType.CaseInsensitive, 
										StringManipulator.PositionType.PositionAtEnd);
								
							if (mhtmlManipulator.Position != -1)
							{
								mhtmlManipulator.Find(">", 
											StringManipulator.FindType.CaseInsensitive, 
											StringManipulator.PositionType.PositionAtEnd);

								// Header and footer go before tbody. With the style inserted
								// below, thead and tfoot are laid out as table header and footer
								// groups, which browsers repeat on each printed page.
								mhtmlManipulator.Insert("<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\" width=\"100%\">" + 
                                                        printFormHeader + 
                                                        printFormFooter + 
                                                        "<tbody><tr><td>");
								
								mhtmlManipulator.Find("</body>", 
											StringManipulator.FindType.CaseInsensitive, 
											StringManipulator.PositionType.PositionAtStart);

								// The closing tags are added only if </body> is found. The edited
								// string is copied back only if </head> is also found. If either
								// is missing, mhtmlContents keeps the unedited file.
								if (mhtmlManipulator.Position != -1)
								{
									mhtmlManipulator.Insert("</td></tr></tbody></table>");	

                                    // The search is reset to the start because </head> comes
                                    // before the places already edited.
                                    mhtmlManipulator.Position = 0;

									mhtmlManipulator.Find("</head>", 
                                        StringManipulator.FindType.CaseInsensitive, 
                                        StringManipulator.PositionType.PositionAtStart);

									if (mhtmlManipulator.Position != -1)
									{
										mhtmlManipulator.Insert("<style>\r\nthead { display: table-header-group;}\r\ntfoot {display: table-footer-group;}\r\n</style>\r\n");
										mhtmlContents = mhtmlManipulator.Value;
									}
								}
							}

							if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Print Form Contents: {0}", mhtmlContents);
                            }

							// Removes everything before the first <html and everything after the
							// first </html>, leaving one HTML document. The + 7 is the length of
							// </html>. If <html is absent, IndexOf gives -1 and Substring throws.
							string htmlToTrim = mhtmlContents.Substring(0, mhtmlContents.IndexOf("<html"));

							mhtmlContents = mhtmlContents.Replace(htmlToTrim, String.Empty);

							htmlToTrim = mhtmlContents.Substring(mhtmlContents.IndexOf("</html>") + 7);

							mhtmlContents = mhtmlContents.Replace(htmlToTrim, String.Empty);

							Response.ContentType = "text/html";
							// Content-Length is the byte count in the response encoding, not the
							// character count, so multi-byte characters are counted correctly.
							Response.AddHeader("Content-Length", Response.ContentEncoding.GetByteCount(mhtmlContents).ToString());
							Response.Write(mhtmlContents);
							Response.Flush();

							// The package results are disposed here, after the content has been
							// written and flushed.
							results.Dispose();
							
							return;
						}
                        else
                        {
                            // Reached when no view name produced a package.
                            Response.Write("Could not create a printable form.");
                        }
                    };

                    // Runs the whole packaging delegate elevated. Exceptions from inside it reach
                    // the catch below, which logs and rethrows them.
                    SVCoreUtility.RunWithElevatedPrivileges(elevatedContext);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception thrown: {0}", ex.ToString());
                throw ex;
            }

            trace_logger.Exiting();
		}

		#region Web Form Designer generated code
		
        override protected void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            // Set after InitializeComponent and before base.OnInit, so the field exists by the
            // time Page_Load runs on the Load event.
            this.configurationContext = new SVConfigurationContext(SPControl.GetContextWeb(Context).Url);
            base.OnInit(e);
        }
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
            this.Load += new System.EventHandler(this.Page_Load);
		}
		
		#endregion
	}
}
