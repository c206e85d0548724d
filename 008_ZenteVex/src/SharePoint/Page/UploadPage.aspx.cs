/*
 * Extends the SharePoint upload page so that a posted file, or a copy of a stored template, passes
 * a field check and an upload check and gets a pre-upload entry before it is saved. Page_Load,
 * wired to Load, redirects to an error page when the upload validator rejects a file named in the
 * request. It also reads the list's template library setting. OnSVSubmit takes the leaf name from
 * the posted file or from GetTemplateFilename, validates it, then calls the base OnSubmit or
 * AddTemplate and redirects. The Get...Markup methods build hidden inputs and script for the page.
 * OnInit sets configurationContext, which GetTemplateFilename and GetParticipantMarkup read later.
 */
namespace ZenteVex.SharePoint.Page
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Resources;
    using System.Reflection;
    using System.Text;
    using System.Diagnostics;
    using System.Net.Mail;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.ApplicationPages;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint.Utilities;
    using ZenteVex.Core;
    using ZenteVex.Model;
    using ZenteVex.View;
    using ZenteVex.EdgeSupport;

    using ZenteVex.SVCore;

    using ZenteVex.SharePoint.Impl;


    /// <summary>
    /// Derives from the stock upload page so that the base OnSubmit and the InputFile control stay
    /// available to OnSVSubmit.
    /// </summary>
    public class UploadPage : Microsoft.SharePoint.ApplicationPages.UploadPage
    {
        /// <summary>
        /// Set by Page_Load from the TemplateDocumentLibrary setting scoped to the site, web and
        /// list, but only when the request carries a List value. Otherwise it stays null.
        /// </summary>
        protected string templateDocumentLibrary;
        private System.Exception markupException;

        /// <summary>
        /// Built in OnInit from the context web URL. GetTemplateFilename reads its svDT and
        /// GetParticipantMarkup passes it to GetRoutable, so both rely on OnInit having run first.
        /// </summary>
        private ZenteVex.SVCore.SVConfigurationContext configurationContext;

        protected Exception MarkupException {
            get { return this.markupException; }
            set { this.markupException = value; }
        }

        /// <summary>
        /// With debug logging on, this first logs the web URL and the whole request body. It then
        /// checks any file named by FileName against the upload validator, and finally loads the
        /// template library setting for the list.
        /// </summary>
        private void Page_Load(object sender, System.EventArgs ev) {
            trace_logger.Entering();
            if (logger.IsDebugEnabled) {
                SVUtility.SetupLoggerMDC(logger);
                String aUrl = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context).Url;
                logger.Debug("Url: " + aUrl);
                using (ZenteVex.SVCore.SiteWebPair swPair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(aUrl))
                {
                    SPSite site = swPair.Site;
                    SPWeb debugWeb = swPair.Web;
                    logger.Debug("Site: " + debugWeb.Url);
                }

                {
                    // Reads the whole body in one call sized by the stream's Length, then decodes
                    // it with the system default encoding, only so it can be written to the debug
                    // log.
                    Stream str = this.Request.InputStream;
                    Byte[] bytes = new Byte[str.Length];
                    str.Read(bytes, 0, (Int32)str.Length);
                    string requestContents = System.Text.Encoding.Default.GetString(bytes);
                    logger.Debug("Request Contents:\r\n" + requestContents);
                }
            }

            SPWeb web = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context);
            // The validator check runs only when the request names a file. Without FileName the
            // page loads normally.
            if (this.Request["FileName"] != null && this.Request["FileName"].Length > 0)
            {
				using (ZenteVex.SVCore.SiteWebPair swPair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(web.Url))
				{
					SPSite site = swPair.Site;
					SPWeb specifiedWeb = swPair.Web;
                    SPFile file = null;
                    if (this.Request["RootFolder"] != null && this.Request["RootFolder"].Length > 0)
                    {
                        // Makes RootFolder web-relative. With RootFolder "/sites/a/Docs/x" and web
                        // "/sites/a", the trimmed length 8 plus 1 skips the slash, giving
                        // "Docs/x/" plus the file name. For the root web "/", TrimEnd gives "", so
                        // only the leading slash is cut.
                        String fileUrl = this.Request["RootFolder"].Substring(specifiedWeb.ServerRelativeUrl.TrimEnd('/').Length + 1) + "/" + this.Request["FileName"];
                        file = specifiedWeb.GetFile(fileUrl);
                    }
                    else if (this.Request["ListName"] != null && this.Request["ListName"].Length > 0)
                    {
                        // ListName is used directly as a web-relative folder path in front of the
                        // file name.
                        String fileUrl = this.Request["ListName"] + "/" + this.Request["FileName"];
                        file = specifiedWeb.GetFile(fileUrl);
                    }
					// file is null only when neither RootFolder nor ListName was given. That case
					// only logs a warning and does not redirect.
					if(file != null)
					{
                        // The validator gets the absolute URL of the file. When UploadValid is
                        // false the user is sent to the error page instead of the upload form.
                        UploadValidatorSPWithArgsImpl aUploadValidator = new UploadValidatorSPWithArgsImpl(ZenteVex.SharePoint.Impl.SVUtility.GetFullyQualifiedUrl(file.ServerRelativeUrl));
						String withHost = "";
						if(! aUploadValidator.UploadValid)
						{
							// withHost is empty, so the target is the web's
							// /_layouts/error.zentevex.aspx. The Source value and the localized
							// message are appended, and then the whole string is URL-encoded.
							String redirectUrl = SPEncode.UrlEncodeAsUrl(specifiedWeb.ServerRelativeUrl.TrimEnd('/') + "/_layouts" + withHost + "/error.zentevex.aspx?Source=" + this.Request["Source"] + "&Error=" + rm.GetString("UploadPage.ProcessRunningError"));
							ZenteVex.SharePoint.Impl.SVUtility.DoRedirect(redirectUrl);							
						}
					}
					else
					{
						logger.Warn("The upload for the file '" + this.Request["FileName"] + "' could not be validated.");
					}
				}
            }

            if(this.Request["List"] != null && this.Request["List"].Length > 0)
            {
                // new Guid throws FormatException if List is not a GUID, so a malformed List value
                // fails the page load.
                Guid listGuid = new Guid(this.Request["List"]);
                ZenteVex.Core.IConfigurationFactory cf = (ZenteVex.Core.IConfigurationFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Core.IConfigurationFactory));
                ZenteVex.SVCore.SVConfigurationContext svCC = new ZenteVex.SVCore.SVConfigurationContext(web.Url);
                ZenteVex.Core.IConfiguration c = cf.GetConfiguration(svCC);
                // "" is the default when no value is set for this site, web and list. All three
                // IDs are passed as strings.
                this.templateDocumentLibrary = c.GetValue("TemplateDocumentLibrary", "", web.Site.ID.ToString(), web.ID.ToString(), listGuid.ToString());
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Loggers are named after the declaring type. The "Trace." logger records Entering and
        /// Exiting, and logger is for normal messages.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Looks up localized messages, such as the error text for the redirect and for a missing
        /// process definition, in this assembly's "ZenteVex.ZenteVex" resources.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

        /// <summary>
        /// Splits only on backslashes, so "C:\docs\a.docx" gives "a.docx". A name with no
        /// backslash, including one with forward slashes, is returned unchanged.
        /// </summary>
        private string GetLeafName(string s)
        {
            int lastSlash = s.LastIndexOf('\\');
            if(lastSlash < 0)
            {
                return s;
            }
            return s.Substring(lastSlash + 1);
        }

        /// <summary>
        /// Returns the name for a template-based upload. A non-empty SVTemplateNameTemplate is
        /// expanded by SVNameGen. Otherwise it returns the first free numbered copy of the
        /// template's file name in the target folder.
        /// </summary>
        private string GetTemplateFilename()
        {
            trace_logger.Entering();
			SPWeb theWeb = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context);
			string theReturn = null;

            String theTemplateNameTemplate = this.Request["SVTemplateNameTemplate"];
            if (theTemplateNameTemplate != null && theTemplateNameTemplate.Length > 0)
            {
                logger.Info("About to generate a name template.");
		        // The delegate writes the captured theReturn, which is read after
		        // RunWithElevatedPrivileges returns. It uses the site and web IDs of the context
		        // web.
		        Microsoft.SharePoint.SPSecurity.CodeToRunElevated theCodeToRun = delegate
		        {
		            ZenteVex.NameGen.SVNameGen theNameGen;
		            theNameGen = new ZenteVex.NameGen.SVNameGen(theWeb.Site.ID.ToString(), theWeb.ID.ToString(), 
                        this.configurationContext.svDT);
		            theReturn = theNameGen.MakeNameFromTemplate(theTemplateNameTemplate);
		        };
		        SVCoreUtility.RunWithElevatedPrivileges(theCodeToRun);
                logger.Info("Generated a name template.");
            }
            else
            {
                // Retrieve current template file name.
                int templateId = Convert.ToInt32(this.Request["SVTemplateId"]);
                // In this path the template's site and library come from the request fields.
                // AddTemplate instead reads them from configuration.
                String templateSite = this.Request["SVTemplateSite"];
                String templateDocumentLibrary = this.Request["SVTemplateDocumentLibrary"];
			    using(SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(templateSite))
			    {
				    SPSite site = swPair.Site;
				    SPWeb web = swPair.Web;
				    // The Lists indexer with a string looks the library up by title. GetItemById
				    // then fails if SVTemplateId names no item there.
				    SPDocumentLibrary theTemplateDocumentLibrary = (SPDocumentLibrary)web.Lists[templateDocumentLibrary];
					SPListItem theItem = theTemplateDocumentLibrary.GetItemById(templateId);
					SPFile theFile = theItem.File;
					string theFilename = theFile.Name;
					string theBasename = theFilename;
					string theExtension = "";
					// Splits at the last dot, so "Report.v2.docx" gives base "Report.v2" and
					// extension ".docx". With no dot the extension is "".
					int lastDot = theFilename.LastIndexOf(".");
					if (lastDot != -1)
					{
						theBasename = theFilename.Substring(0, lastDot);
						theExtension = theFilename.Substring(lastDot);
					}
					// Numbering starts at 0 and is zero-padded to five digits, so 7 becomes
					// "00007" and the candidates run "Report_00000.docx", "Report_00001.docx", and
					// so on. Values above 99999 just get longer. The loop ends only when a name is
					// free.
					int fileNumber = 0;
					// The candidate names are checked in the target library, which is identified
					// by the List GUID in the context web, not in the template's web.
					SPDocumentLibrary theDocumentLibrary = (SPDocumentLibrary)theWeb.Lists[new Guid(this.Request["List"])]; 
					while(true)
					{
						string fileUrl = null;
						string fileNumberAsString = fileNumber.ToString();
						while(fileNumberAsString.Length < 5)
						{
							fileNumberAsString = "0" + fileNumberAsString;
						}
						theFilename = theBasename + "_" + fileNumberAsString + theExtension;
						if(this.Request["RootFolder"] == null || this.Request["RootFolder"].Length == 0)
                        {
                            // Get the name of the Shared Documents folder, not the document library.
                            if (System.Threading.Thread.CurrentThread.CurrentUICulture.LCID == 2052) {
                                // IncludeRootFolder is set on the collection before
                                // RootFolder.Name is read from the library.
                                theWeb.Lists.IncludeRootFolder = true;
                                fileUrl = theDocumentLibrary.RootFolder.Name + "/" + theFilename;
                            }
                            else {
                                fileUrl = theDocumentLibrary.Title + "/" + theFilename;
                            }
						}
                        else
                        {
                            // With a RootFolder the candidate lives inside that folder.
                            // theFolder.Url is web-relative, matching the library-title form
                            // above.
                            SPFolder theFolder = theWeb.GetFolder(this.Request["RootFolder"]);
                            fileUrl = theFolder.Url + "/" + theFilename;
                            
                        }
						// GetFile returns an SPFile even for a path with no file, so the loop
						// checks Exists rather than a null result.
						theFile = theWeb.GetFile(fileUrl);
						if(!theFile.Exists)
						{
							theReturn = theFilename;
							break;
						}
						fileNumber++;
					}
				}
			}
            if(logger.IsDebugEnabled) { logger.Debug("Return: {0}", theReturn); }
            trace_logger.Exiting();
			return theReturn;
        }

        /// <summary>
        /// Copies the bytes of the configured template item into the target web under theFilename.
        /// The destination is theDocumentLibrary, or the request's RootFolder when one is given.
        /// </summary>
        private void AddTemplate(string theFilename, string theDocumentLibrary)
        {
            trace_logger.Entering();
            int templateId = Convert.ToInt32(this.Request["SVTemplateId"]);
            // The template is read from the template library configured for this list (as the
            // templates page lists it), not from a site and library that the request names.
            SPWeb theContextWeb = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context);
            SPList theTargetList = theContextWeb.Lists[new Guid(this.Request["List"])];
            ZenteVex.Core.IConfigurationFactory cf = (ZenteVex.Core.IConfigurationFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Core.IConfigurationFactory));
            ZenteVex.Core.IConfiguration c = cf.GetConfiguration(new ZenteVex.SVCore.SVConfigurationContext(theContextWeb.Url));
            // An empty TemplateDocumentUrl setting falls back to the context web, so templates can
            // sit in the same web as the list.
            String templateSite = c.GetValue("TemplateDocumentUrl", "", theContextWeb.Site.ID, theContextWeb.ID, theTargetList.ID);
            if (templateSite.Length == 0)
            {
                templateSite = theContextWeb.Url;
            }
            String templateDocumentLibrary = c.GetValue("TemplateDocumentLibrary", "", theContextWeb.Site.ID, theContextWeb.ID, theTargetList.ID);
            byte[] theFileContents = null;
            // The template is read inside the impersonator's scope, which is disposed before the
            // copy is written to the context web.
            using (IDisposable sharePointImpersonator = ZenteVex.SharePoint.Impl.SVUtility.GetSharePointImpersonator())
            {
                using (SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(templateSite))
                {
                    SPSite site = swPair.Site;
                    SPWeb web = swPair.Web;
                    // Lists is indexed by the configured library title. GetItemById fails if the
                    // template ID is not in that library.
                    SPListItem theItem = web.Lists[templateDocumentLibrary].Items.GetItemById(templateId);
                    theFileContents = theItem.File.OpenBinary();
                }
            }
            if (theFileContents != null)
            {
                SPWeb theWeb = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context);
                // Allows the Files.Add below to update the context web during this request.
                theWeb.AllowUnsafeUpdates = true;
                String thePath = theDocumentLibrary;
                if (this.Request["RootFolder"] != null && this.Request["RootFolder"].Length > 0)
                {
                    thePath = this.Request["RootFolder"];
                }
                // overwrite is false, so Add fails if a file with this URL already exists.
                // GetTemplateFilename picks a name that did not exist when it checked.
                SPFile theFile = theWeb.Files.Add(thePath + "/" + theFilename, theFileContents, false);
                theFile.Item.Update();
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Handles the page's submit. Any exception other than ThreadAbortException is logged and
        /// rethrown, and that includes a field validation failure.
        /// </summary>
        protected void OnSVSubmit(object o, System.EventArgs e)
        {
            trace_logger.Entering();
			try
			{
				bool manageLists = this.GetManageLists();
				SPWeb theWeb = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context);

                // A null PostedFile means no file was sent, so the upload becomes a copy of a
                // template named by the request.
                HttpPostedFile file = InputFile.PostedFile;
                string leafName = null;
                String theFilename = null;
                if (file != null)
                {
                    leafName = GetLeafName(file.FileName);
                }
                else {
                    leafName = GetTemplateFilename();
                }
                // Validate
				String theListId = this.Request["List"];
				SPList theList = theWeb.Lists[new Guid(theListId)];
				// Validation covers the list's fields except "Last Submitter", using the values
				// posted in the request. Any non-empty message is raised as an exception.
				SharePointFieldFormConfig theFieldFormConfig = new SharePointFieldFormConfig(theWeb.Url, theList.Title, new SharePointFieldFormDirective[] {
					new SharePointFieldFormDirective(SharePointFieldFormDirectiveType.Omit, "Last Submitter")
					});
				SharePointFieldForm theFieldForm = new SharePointFieldForm(theFieldFormConfig);
				String validationResult = theFieldForm.Validate(new KeyValuePairCollectionWebImpl(Request));
				if(validationResult != null && validationResult.Length > 0)
				{
					throw new Exception(validationResult);
				}


                logger.Info("About to validate that the document either does not exist or that a process is not running against it already.");
                HttpRequest request = this.Request;
                // SiteGuid and WebGuid come straight from the request and are passed to the upload
                // validator with the web-relative path.
                String siteId = request["SiteGuid"];
                String webId = request["WebGuid"];
                SPDocumentLibrary theDocumentLibrary = (SPDocumentLibrary)Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context).Lists[new Guid(this.Request["List"])];
                // The web-relative path is built the same way as in GetTemplateFilename, so the
                // validator and the pre-upload entry see the same URL the file will get.
                if (this.Request["RootFolder"] == null || this.Request["RootFolder"].Length == 0)
                {
                    // Get the name of the Shared Documents folder, not the document library.
                    if (System.Threading.Thread.CurrentThread.CurrentUICulture.LCID == 2052) {
                        theWeb.Lists.IncludeRootFolder = true;
                        theFilename = theDocumentLibrary.RootFolder.Name + "/" + leafName;
                    }
                    else {
                        theFilename = theDocumentLibrary.Title + "/" + leafName;
                    }
                }
                else
                {
                    SPFolder theFolder = theWeb.GetFolder(this.Request["RootFolder"]);
                    theFilename = theFolder.Url + "/" + leafName;
                }
                // Users who manage lists (e.g. document library functions that are updating) skip the
                // upload check.
				bool userUploadChecked = true;
                // manageLists comes from the CancelCheckout permission check in GetManageLists.
                if (!manageLists)
                {
                    ZenteVex.Model.IUploadValidator theUploadValidator = (ZenteVex.Model.IUploadValidator)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Model.IUploadValidator));
                    userUploadChecked = theUploadValidator.IsUploadValid(siteId, webId, theFilename);
                }

                // A failed check only skips the pre-upload entry and logs. The upload or template
                // copy below runs either way.
                if (userUploadChecked)
                {
                    logger.Info("Validation passed.");
                    logger.Info("About to check 'ValidateOnly' flag.");
                    // Only the exact value "true" for ValidateOnly skips writing the pre-upload
                    // entry.
                    if (this.Request["ValidateOnly"] == null || this.Request["ValidateOnly"] != "true")
                    {
                        logger.Info("About to create the IProcessRouteInfoFactory.");
                        ZenteVex.Model.IProcessRouteInfoFactory theProcessRouteInfoFactory = (ZenteVex.Model.IProcessRouteInfoFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Model.IProcessRouteInfoFactory));
                        logger.Info("Created the IProcessRouteInfoFactory.");
                        logger.Info("About to create the process route info.");
                        ZenteVex.Model.ProcessRouteInfo theProcessRouteInfo = theProcessRouteInfoFactory.CreateProcessRouteInfo(theFieldForm);
                        // The route info built from the validated form is tied to the file's
                        // web-relative path before it is stored.
                        theProcessRouteInfo.FileUrl = theFilename;
                        logger.Info("Created the process route info.");
                        logger.Info("About to add the preupload database entry.");
                        ZenteVex.SharePoint.Impl.DocumentLibraryListener.AddPreUploadEntry(theProcessRouteInfo);
                        logger.Info("Added the preupload database entry.");
                    }
                }
                else
                {
                    logger.Info("Validation failed.");
                }
                if (file != null)
                {
                    logger.Info("About to call OnSubmit().");
                    OnSubmit(o, e);
                    logger.Info("Called OnSubmit().");
                }
                else {
                    // The library name follows the same LCID 2052 rule as the path above: the root
                    // folder name in that case, otherwise the library title.
                    this.AddTemplate(leafName, System.Threading.Thread.CurrentThread.CurrentUICulture.LCID == 2052 ? theDocumentLibrary.RootFolder.Name : theDocumentLibrary.Title);
                    // Redirects to Source only if IsLocalUrl accepts it, otherwise to the web.
                    // Response.Redirect ends the response by throwing ThreadAbortException, which
                    // is caught below.
                    this.Response.Redirect(this.IsLocalUrl(this.Request["Source"]) ? this.Request["Source"] : theWeb.Url);
                }
            }
            catch(System.Threading.ThreadAbortException)
            {
                logger.Info("ThreadAbortException (continuing)");
            }
            catch(Exception x)
            {
                logger.Error("Exception thrown: {0}", x.ToString());
                throw x;
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Accepts server-relative paths such as "/sites/a". It rejects "//host/x" and "/\host",
        /// null, "" and relative paths such as "docs/a". An absolute URL is accepted only with http
        /// or https and a host equal, ignoring case, to the request's host.
        /// </summary>
        private bool IsLocalUrl(string url)
        {
            if (String.IsNullOrEmpty(url))
            {
                return false;
            }
            if (url.StartsWith("/"))
            {
                return !url.StartsWith("//") && !url.StartsWith("/\\");
            }
            Uri theUri;
            return Uri.TryCreate(url, UriKind.Absolute, out theUri)
                && (theUri.Scheme == Uri.UriSchemeHttp || theUri.Scheme == Uri.UriSchemeHttps)
                && String.Equals(theUri.Host, this.Request.Url.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the raw UploadTimeout setting as text, with "60000" as the default. The lookup
        /// is made without site, web or list scope.
        /// </summary>
        protected String GetUploadTimeout()
        {
            ZenteVex.Core.IConfigurationFactory cf = (ZenteVex.Core.IConfigurationFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Core.IConfigurationFactory));
            ZenteVex.SVCore.SVConfigurationContext svCC = new ZenteVex.SVCore.SVConfigurationContext(Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context).Url);
            ZenteVex.Core.IConfiguration c = cf.GetConfiguration(svCC);
            return c.GetValue("UploadTimeout", "60000");
        }

        /// <summary>
        /// Resolves the workflow participant for this library by its title, then returns that
        /// participant's markup. On a postback it also adds script that restores the values posted
        /// before. If no participant is found it throws NoProcessDefinitionsException with a
        /// localized message.
        /// </summary>
        protected String GetParticipantMarkup()
        {
            trace_logger.Entering();
            StringWriter sw = new StringWriter();

            String participantName = "";
            String webUrl = "";
            String userLoginName = "";
            String siteGuid = "";
            String webGuid = "";
            SPWeb web = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context);
            siteGuid = web.Site.ID.ToString();
            webGuid = web.ID.ToString();
            userLoginName = web.CurrentUser.LoginName;
            webUrl = web.Url;
            String listId = this.Request["List"];
            SPDocumentLibrary documentLibrary = (SPDocumentLibrary)web.Lists[new Guid(listId)];

            participantName = documentLibrary.Title;
            // pdid stays 0 when ProcessDefinitionId is absent or empty. A non-numeric value makes
            // Convert.ToInt64 throw.
            long pdid = 0;
            String pdidString = this.Request["ProcessDefinitionId"];
            if (pdidString != null && pdidString.Length > 0)
            {
                pdid = Convert.ToInt64(pdidString);
            }
            ZenteVex.Model.IWorkflowEngine theWorkflowEngine = (ZenteVex.Model.IWorkflowEngine)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Model.IWorkflowEngine));
            ZenteVex.Model.IRoutable theRoutable = theWorkflowEngine.GetRoutable(null, participantName, null, siteGuid, webGuid, pdid, webGuid, userLoginName, (AttachmentDescriptor)null, configurationContext);
            if (theRoutable != null && theRoutable.Participant != null)
            {

                // The markup context is scoped by the site and web GUIDs read from the context web
                // above.
                ZenteVex.SVCore.SVConfigurationContext svCC = new ZenteVex.SVCore.SVConfigurationContext(new Guid(siteGuid), new Guid(webGuid));
                sw.Write(theRoutable.Participant.GetMarkup(svCC).GetAll());
                // Capture fields are read as SVCaptureName0, SVCaptureName1 and so on, stopping at
                // the first missing or empty name. A gap in the numbering therefore drops every
                // later field. Each value is JavaScript-string encoded before it goes into the
                // script.
                if (this.IsPostBack)
                {
                    int i = 0;
                    sw.WriteLine("<script language=\"javascript\">");
                    sw.WriteLine("function SVOnLoadWrapper() { OnLoadWrapper(); ");
                    while (true)
                    {
                        String name = this.Request.Form["SVCaptureName" + i];
                        if (name == null || name.Length == 0)
                        {
                            break;
                        }
                        String id = this.Request.Form["SVCaptureId" + i];
                        String value = this.Request.Form["SVCaptureValue" + i];
                        String type = this.Request.Form["SVCaptureType" + i];

                        sw.WriteLine("SVRestoreFormValue('" + HttpUtility.JavaScriptStringEncode(name) + "', '" + HttpUtility.JavaScriptStringEncode(id) + "', '" + HttpUtility.JavaScriptStringEncode(value) + "', '" + HttpUtility.JavaScriptStringEncode(type) + "');");
                        i++;
                    }
                    sw.WriteLine("}");
                    // Relies on the page script's browseris and frm objects. SVOnLoadWrapper is
                    // hooked to onload only when browseris.ie4up is set and browseris.mac is not.
                    // Otherwise the script only sets the first focus.
                    sw.WriteLine("if((browseris.ie4up) && !browseris.mac) { document.body.onload = SVOnLoadWrapper; } else { frm.SetFirstFocus(); }");
                    sw.WriteLine("</script>");
                }
            }
            else
            {
                String errorMessage = String.Format(rm.GetString("SharePoint.Page.UploadPage.NoProcessDefinitions"), participantName, webUrl);
                throw new ZenteVex.SharePoint.Impl.NoProcessDefinitionsException(errorMessage);
            }
            String result = sw.ToString();
            if(logger.IsDebugEnabled) { logger.Debug("Return: {0}", result); }
            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// Uses the CancelCheckout permission on the context web as the "manages lists" test. If
        /// the direct check throws, it asks the remote loader for the same permission with the
        /// user's login, running elevated.
        /// </summary>
        protected bool GetManageLists()
        {
            trace_logger.Entering();
            bool theReturn = false;
            try
            {
                SPWeb theWeb = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context);
                logger.Info("About to call DoesUserHavePermissions.");
                theReturn = theWeb.DoesUserHavePermissions(SPBasePermissions.CancelCheckout);
                logger.Info("Called DoesUserHavePermissions.");
            }
            catch (Exception x)
            {
                logger.Warn("Exception thrown (continuing): {0}", x.ToString());
                SPWeb theWeb = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context);
                SPUser theUser = theWeb.CurrentUser;
                using (ZenteVex.SharePoint.Impl.RemoteInterfaceFactory remoteFactory = new RemoteInterfaceFactory())
                {
                    Microsoft.SharePoint.SPSecurity.CodeToRunElevated theCodeToRun = delegate
                    {
                        theReturn = remoteFactory.Loader.UserHasPermission(theUser.LoginName, SPBasePermissions.CancelCheckout, theWeb.Site.ID, theWeb.ID);
                    };
                    SVCoreUtility.RunWithElevatedPrivileges(theCodeToRun);
                }
            }
            if(logger.IsDebugEnabled) { logger.Debug("Return: {0}", theReturn); }
            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// Writes hidden inputs that name the web, the document library and the root folder. If the
        /// request-based parsing throws, the catch block derives the values from the context web
        /// instead.
        /// </summary>
        protected String GetWebInfoMarkup()
        {
            StringWriter sw = new StringWriter();
            try
            {
				using(SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(this.Request.Url.AbsoluteUri))
				{
					SPSite site = swPair.Site;
					SPWeb web = swPair.Web;
                    if (this.Request["FileName"] != null && this.Request["FileName"].ToString().Length > 0)
                    {
                        sw.Write("<input type=\"hidden\" name=\"FileName\" id=\"FileName\" value=\"" + HttpUtility.HtmlAttributeEncode(this.Request["FileName"]) + "\">\n");
                    }
					sw.Write("<input type=\"hidden\" name=\"SVWebUrl\" id=\"SVWebUrl\" value=\"" + web.Url + "\">\n");
					sw.Write("<input type=\"hidden\" name=\"SVServerRelativeWebUrl\" id=\"SVServerRelativeWebUrl\" value=\"" + web.ServerRelativeUrl + "\">\n");
					// Takes the first path segment after the web. For
					// ".../sites/a/Shared%20Documents/Forms/Upload.aspx" with web "/sites/a", this
					// leaves "/Shared%20Documents/Forms/Upload.aspx". The slash is dropped, the
					// text is cut at the next slash, and decoding gives "Shared Documents".
					string cleanRequestUrl = new Uri(this.Request.Url.AbsoluteUri).GetLeftPart(UriPartial.Authority);
					string urlAfterSite = this.Request.Url.AbsoluteUri.Substring(cleanRequestUrl.Length);
					urlAfterSite = urlAfterSite.Substring(web.ServerRelativeUrl.Length);
					if(urlAfterSite.StartsWith("/"))
					{
						urlAfterSite = urlAfterSite.Substring(1);
					}
					int nextSlash = urlAfterSite.IndexOf("/");
					if(nextSlash != -1)
					{
						urlAfterSite = urlAfterSite.Substring(0, nextSlash);
					}
                    urlAfterSite = SPEncode.UrlDecodeAsUrl(urlAfterSite);
					sw.Write("<input type=\"hidden\" name=\"SVDocumentLibrary\" id=\"SVDocumentLibrary\" value=\"" + HttpUtility.HtmlAttributeEncode(urlAfterSite) + "\">\n");
					string theRootFolder = this.Request["RootFolder"];
					if(theRootFolder == null || theRootFolder.Length == 0)
					{
						theRootFolder = urlAfterSite;
					}
					else
					{
						// A given RootFolder is made web-relative the same way as in Page_Load.
						theRootFolder = theRootFolder.Substring(web.ServerRelativeUrl.TrimEnd('/').Length + 1);
					}
					sw.Write("<input type=\"hidden\" name=\"SVRootFolder\" id=\"SVRootFolder\" value=\"" + HttpUtility.HtmlAttributeEncode(theRootFolder) + "\">\n");
				}
            }
            catch(Exception)
            {
                SPWeb web = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context);
                if (this.Request["FileName"] != null && this.Request["FileName"].ToString().Length > 0)
                {
                    sw.Write("<input type=\"hidden\" name=\"FileName\" id=\"FileName\" value=\"" + HttpUtility.HtmlAttributeEncode(this.Request["FileName"]) + "\">\n");
                }
                sw.Write("<input type=\"hidden\" name=\"SVWebUrl\" id=\"SVWebUrl\" value=\"" + web.Url + "\">\n");
                sw.Write("<input type=\"hidden\" name=\"SVServerRelativeWebUrl\" id=\"SVServerRelativeWebUrl\" value=\"" + web.ServerRelativeUrl + "\">\n");
                String cleanRequestUrl = new Uri(web.Url).GetLeftPart(UriPartial.Authority);
                String urlAfterSite = web.Url.Substring(cleanRequestUrl.Length);
                if (urlAfterSite.Length >= web.ServerRelativeUrl.Length)
                {
                    urlAfterSite = urlAfterSite.Substring(web.ServerRelativeUrl.Length);
                }
                if (urlAfterSite.StartsWith("/"))
                {
                    urlAfterSite = urlAfterSite.Substring(1);
                }
                int nextSlash = urlAfterSite.IndexOf("/");
                if (nextSlash != -1)
                {
                    urlAfterSite = urlAfterSite.Substring(0, nextSlash);
                }
                urlAfterSite = SPEncode.UrlDecodeAsUrl(urlAfterSite);
                sw.Write("<input type=\"hidden\" name=\"SVDocumentLibrary\" id=\"SVDocumentLibrary\" value=\"" + HttpUtility.HtmlAttributeEncode(urlAfterSite) + "\">\n");
                String theRootFolder = this.Request["RootFolder"];
                if (theRootFolder == null || theRootFolder.Length == 0)
                {
                    theRootFolder = urlAfterSite;
                }
                else
                {
                    theRootFolder = theRootFolder.Substring(web.ServerRelativeUrl.TrimEnd('/').Length + 1);
                }
                sw.Write("<input type=\"hidden\" name=\"SVRootFolder\" id=\"SVRootFolder\" value=\"" + HttpUtility.HtmlAttributeEncode(theRootFolder) + "\">\n");
            }
            return sw.ToString();
        }

        protected String GetGroupMarkup()
        {
            SPWeb web = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context);
            // The group markup is built from the web URL with the current request's query string
            // appended.
            return ZenteVex.SharePoint.Impl.SVUtility.GetGroupMarkup(web.Url.ToString() + this.Request.Url.Query);
        }

        /// <summary>
        /// When any edge hosts are configured, emits a SetAction function that points the "_ctl1"
        /// form at edge_upload.zentevex.aspx on the first host, with its trailing slash removed. It
        /// emits nothing otherwise. SetAction is not called here.
        /// </summary>
        protected String GetEdgeUploadMarkup()
        {
            StringWriter sw = new StringWriter();
            ZenteVex.EdgeSupport.IEdgeConfiguration ec = (ZenteVex.EdgeSupport.IEdgeConfiguration)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.EdgeSupport.IEdgeConfiguration));
            String[] edgeHosts = ec.GetEdgeHosts(this.Request);
            if (edgeHosts != null && edgeHosts.Length > 0)
            {
                string edgeHost = ZenteVex.SharePoint.Impl.SVUtility.StripTrailingSlash(edgeHosts[0]);

                sw.Write(@"
<script>
function SetAction()
{
    var theForm = document.forms[""_ctl1""];
    theForm.action = """ + edgeHost + @"/edge_upload.zentevex.aspx"";
}
</script>
");
            }
            sw.Close();
            return sw.ToString();
        }

        /// <summary>
        /// Emits script that moves the form rows of the list's UploadExcludeColumns into the table
        /// with id svhiddentable. The list comes from the first URL segment after the web.
        /// </summary>
        protected String GetExcludeFieldMarkup()
        {
            StringWriter sw = new StringWriter();
			using(SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context).Url))
			{
				SPSite site = swPair.Site;
				SPWeb web = swPair.Web;
				string theBaseUrl = web.Url;
				string theFullUrl = this.Request.Url.AbsoluteUri.Substring(theBaseUrl.Length + 1);
				int nextSlash = theFullUrl.IndexOf("/");
				if(nextSlash != -1)
				{
					theFullUrl = SPEncode.UrlDecodeAsUrl(theFullUrl.Substring(0, nextSlash));

					SPList theList = web.GetList(web.ServerRelativeUrl.TrimEnd('/') + "/" + theFullUrl);

                    ZenteVex.Core.IConfigurationFactory cf = (ZenteVex.Core.IConfigurationFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Core.IConfigurationFactory));
                    ZenteVex.SVCore.SVConfigurationContext svCC = new ZenteVex.SVCore.SVConfigurationContext(web.Url);
                    ZenteVex.Core.IConfiguration c = cf.GetConfiguration(svCC);
                    string columns = c.GetValue("UploadExcludeColumns", "", site.ID.ToString(), web.ID.ToString(), theList.ID.ToString());
                    // Split always returns at least one element, so the script is written whenever
                    // the list segment is found. An empty setting yields a single "" key.
                    string[] excludedColumns = columns.Split(new char[] { ',' });
                    
                    if(excludedColumns != null && excludedColumns.Length > 0)
                    {
						sw.WriteLine("<script language=\"javascript\">");
						sw.WriteLine("var theHiddenTable = document.getElementById(\"svhiddentable\");");
                        sw.WriteLine("theHiddenTable = theHiddenTable.childNodes[0];");
						sw.WriteLine("var theColumns = new Object();");
                        for (int i = 0; i < excludedColumns.Length; i++)
                        {
                            string theColumn = excludedColumns[i];
							sw.WriteLine("theColumns['" + theColumn + "'] = 1;");
                        }
						// Inputs whose names start with the office namespace prefix are matched by
						// column name. Each match's enclosing table row is moved into the hidden
						// table's first child node.
						sw.Write(@"
var theInputs = document.getElementsByTagName(""INPUT"");
var theSearch = ""urn:schemas-microsoft-com:office:office#"";
for(var i = 0; i < theInputs.length; i++)
{
    var theInput = theInputs[i];
    if(theInput.name.indexOf(theSearch) == 0)
    {
        var theColumnName = theInput.name.substring(theSearch.length);
        if(theColumns[theColumnName])
        {
            var theCurrentNode = theInput;
            while(theCurrentNode.tagName.toLowerCase() != ""tr"")
            {
                theCurrentNode = theCurrentNode.parentNode;
            }
            theCurrentNode.parentNode.removeChild(theCurrentNode);
            theHiddenTable.appendChild(theCurrentNode);
        }
    }
}
");
						sw.WriteLine("</script>");
					}
				}
			}
            sw.Close();
            return sw.ToString();
        }

        protected String GetDebuggingMarkup()
        {
            return "";
        }

        /// <summary>
        /// configurationContext is set before base.OnInit, so it exists for every later page phase.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            this.configurationContext = new ZenteVex.SVCore.SVConfigurationContext(Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context).Url);
            base.OnInit(e);
        }
		
		#region code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
    }
}
