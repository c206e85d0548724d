/*
 * Turns a list item's display URL into a redirect to fill_out_form.zentevex.aspx for that item's
 * form. Page_Load reduces SVDispUrl to a list-relative path, rewrites a layouts path to
 * Lists/<title>/ when a ListId is present, and then takes the list name after "lists/" and the
 * item ID after ID=. It reads the item's creator, reference ID and SVVersion, checks a copy
 * request against configuration and running processes, and looks for an assignment for the current
 * user. A template index comes from the forms library under elevated privileges. The link then
 * carries either a reference ID with an assignment or read-only flag, or a copy marker. If
 * "lists/" or the slash after the list name is not found, or no ID= appears, the method ends
 * without redirecting. Copy refusals write an alert script and end the response, and
 * GetRedirectTarget picks where that script sends the browser.
 */
using System;
using System.Resources;
using System.Reflection;
using System.Threading;
using System.Web;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Form;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Page
{
    public class NavigateToFormPage : WorkflowPageBase
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

    	void Page_Load(Object sender, EventArgs ev)
        {
            trace_logger.Entering();

            try
            {
                logger.Info("About to get the current SPWeb.");

                SPWeb theWeb = SPControl.GetContextWeb(Context);
                
                logger.Info("Got the current SPWeb.");

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("SPWeb URL: {0}", theWeb.Url);
                }

                // An empty or missing SVServerRelativeUrl falls back to the context web's
                // server-relative URL.
                String theServerRelativeUrl = Request["SVServerRelativeUrl"];

                if (theServerRelativeUrl == null || theServerRelativeUrl.Length == 0)
                {
                    theServerRelativeUrl = SPControl.GetContextWeb(Context).ServerRelativeUrl;
                }

                String theDispUrl = Request["SVDispUrl"];

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Server Relative URL: {0}", theServerRelativeUrl);
                    logger.Debug("Disp URL: {0}", theDispUrl);
                }

                // SVDispUrl must be an absolute URL; new Uri throws on a null or relative value,
                // and the general catch logs and rethrows it.
                Uri theUri = new Uri(theDispUrl);
                String theListURL = theUri.AbsolutePath;

                // The web's prefix is cut off only when it starts with a slash and is shorter than
                // the path; for example, a prefix of /sites/a turns
                // /sites/a/Lists/Tasks/DispForm.aspx into /Lists/Tasks/DispForm.aspx.
                if (theServerRelativeUrl.StartsWith("/") && theServerRelativeUrl.Length < theListURL.Length)
                {
                    theListURL = theListURL.Substring(theServerRelativeUrl.Length);
                }
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("List URL: {0}", theListURL);
                }
                
                String guidSearch = "ListId=";
                
                logger.Info("About to search for the ListGUID.");
                
                // The last ListId= in the URL is used, and its value runs up to the next ampersand
                // or the end of the string.
                int guidIndex = theDispUrl.LastIndexOf(guidSearch);
                
                logger.Info("Searched for the ListGUID.");
                
                if (guidIndex != -1)
                {
                    logger.Info("ListGUID was found.");
                    int lastIndex = guidIndex + guidSearch.Length;
                    
                    logger.Info("About to compute the last index.");
                    for (; lastIndex < theDispUrl.Length && theDispUrl[lastIndex] != '&'; lastIndex++) { }
                    logger.Info("Computed the last index.");
                    
                    // For a query such as ListId={guid}&ID=5 this takes just {guid}, which the
                    // Guid constructor below must be able to parse.
                    String theGUIDString = theDispUrl.Substring(guidIndex + guidSearch.Length, lastIndex - (guidIndex + guidSearch.Length));
                    
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("ListGUID string: {0}", theGUIDString);
                    }
                    
                    logger.Info("About to get the SPList.");
                    SPList theList = theWeb.Lists[new Guid(theGUIDString)];
                    
                    if (theList != null)
                    {
                        logger.Info("Got the SPList.");
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("SPList: {0}", theList);
                        }
                        
                        // Contains and Replace compare case-sensitively, so only the _Layouts
                        // spelling is rewritten; with a list titled Tasks,
                        // /_Layouts/15/listform.aspx becomes /Lists/Tasks//listform.aspx, and the
                        // later cut still yields Tasks.
                        if (theListURL.Contains("_Layouts/15"))
                        {
                            theListURL = theListURL.Replace("_Layouts/15", "Lists/" + theList.Title + "/");
                        }
                        else
                        {
                            theListURL = theListURL.Replace("_Layouts/", "Lists/" + theList.Title + "/");
                        }
                    }
                }

                String theListSear = "lists/";
                // The search is case-insensitive because the path is lowered first, but the
                // substring is taken from the original path.
                int theListIndex = theListURL.ToLower().IndexOf(theListSear);

                if (theListIndex != -1)
                {
                    logger.Info("'lists/' was found.");
                    theListURL = theListURL.Substring(theListIndex + theListSear.Length);
                    // Decoding happens after the cut, so /Lists/My%20Tasks/DispForm.aspx yields My
                    // Tasks/DispForm.aspx and then the list name My Tasks.
                    theListURL = SPEncode.UrlDecodeAsUrl(theListURL);
                    theListIndex = theListURL.IndexOf("/");
                    
                    if (theListIndex != -1)
                    {
                        logger.Info("'/' was found.");
                        logger.Info("About to get the list name.");
                        String theListName = theListURL.Substring(0, theListIndex);
                        logger.Info("Got the list name.");

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("List name: {0}", theListName);
                        }
                        
                        theListSear = "?ID=";
                        
                        logger.Info("About to search for the ID.");
                        // ?ID= is tried first and &ID= only when it is absent; the last occurrence
                        // in the full display URL is used in either case.
                        theListIndex = theDispUrl.LastIndexOf(theListSear);
                        if (theListIndex  == -1)
                        {
                            logger.Info("Could not find ?ID=");
                            theListSear = "&ID=";
                            theListIndex = theDispUrl.LastIndexOf(theListSear);
                        }
                        logger.Info("Searched for the ID.");
                        
                        if (theListIndex != -1)
                        {
                            logger.Info("ID was found.");
                            int theLastIndex = theListIndex + theListSear.Length;
                            
                            logger.Info("About to compute the last index.");
                            // Only digits are taken, so ID=42&Source=x yields 42; when no digit
                            // follows, the string is empty and Convert.ToInt32 throws.
                            for (; theLastIndex < theDispUrl.Length && Char.IsDigit(theDispUrl[theLastIndex]); theLastIndex++) { }
                            logger.Info("Computed the last index.");
                            
                            String theIDString = theDispUrl.Substring(theListIndex + theListSear.Length, theLastIndex - (theListIndex + theListSear.Length));
                            
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("ID string: {0}", theIDString);
                            }

                            int theItemID = Convert.ToInt32(theIDString);
                            
                            logger.Info("About to get the SPListItem.");
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("List Name: {0}", theListName);
                                logger.Debug("Item ID: {0}", theItemID);
                            }
                            // The item is read from the list found by name, not from the list
                            // found earlier by GUID.
                            SPListItem theListItem = theWeb.Lists[theListName].GetItemById(theItemID);
                            logger.Info("Got the SPListItem.");
                            
                            logger.Info("About to get the Created By field.");
                            String theCreatedBy = SVCoreUtility.GetListItemValueString(theListItem, "Created By");
                            
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Created By: {0}", theCreatedBy);
                            }
                            
                            logger.Info("Got the Created By field.");
                            logger.Info("About to look up the user.");
                            
                            String createdLogin = "";
                            // Any failure while resolving the creator leaves the login empty, so
                            // the read-only check below treats the current user as someone other
                            // than the creator.
                            try {
				                String createdUserID = SVUtility.StripName(theCreatedBy);
				                SPUser createdUser = theWeb.AllUsers.GetByID(Convert.ToInt32(createdUserID));
				                createdLogin = createdUser.LoginName;
                            } catch (Exception e) {
				                createdLogin = "";
                            }
                            
                            logger.Info("Looked up the user.");
                            logger.Info("About to get the reference id.");
                            
                            String theReferenceId = SVUtility.GetReferenceId(theListItem);
                            
                            logger.Info("Got the reference id.");
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Reference ID: {0}", theReferenceId);
                            }
                            
                            // This is an unboxing cast, so the SVVersion field must hold an int; a
                            // null or differently typed value throws.
                            int theVersion = (int)theListItem["SVVersion"];

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Version: {0}", theVersion);
                            }

			                SVConfigurationContext theConfigurationContext = new SVConfigurationContext(theWeb.Url);
			                Boolean theCopyFormFlag = false;
			                // Only an ampersand form of SVCopyForm is searched, and, as with the
			                // ID, only the digits after it count.
			                theListSear = "&SVCopyForm=";

			                logger.Info("About to search for the SVCopyForm string.");
                            int theCopyIndex = theDispUrl.LastIndexOf(theListSear);
			                logger.Info("Searched for the SVCopyForm string.");
                            
                            if (theCopyIndex != -1)
                            {
				                logger.Info("SVCopyForm string was found.");
                                theLastIndex = theCopyIndex + theListSear.Length;
				                logger.Info("About to compute the last index.");
                                for (; theLastIndex < theDispUrl.Length && Char.IsDigit(theDispUrl[theLastIndex]); theLastIndex++) { }
				                logger.Info("Computed the last index.");
                                
                                theIDString = theDispUrl.Substring(theCopyIndex + theListSear.Length, theLastIndex - (theCopyIndex + theListSear.Length));
                                
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("ID string: {0}", theIDString);
                                }
                               
				                // An SVCopyForm with no digits after it is ignored and the normal
				                // link is built.
				                if (!String.IsNullOrEmpty(theIDString))
                                {
					                logger.Info("Operation is CopyForm.");
					                IConfigurationFactory theConfigurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
					                IConfiguration theConfiguration = theConfigurationFactory.GetConfiguration(theConfigurationContext);
					                // The setting defaults to "true" and is resolved for this
					                // site, web and parent list; the flag is set only when
					                // IsAffirmative accepts the value.
					                theCopyFormFlag = SVUtility.IsAffirmative(theConfiguration.GetValue("FormCopyEnabled", "true", theWeb.Site.ID, theWeb.ID, theListItem.ParentList.ID));

					                if (!theCopyFormFlag)
					                {
						                logger.Info("Copy Form feature is disabled.");
                                        // The alert redirects through GetRedirectTarget, so a
                                        // Source outside this host falls back to the web URL;
                                        // Response.End then stops the request so no link is built.
                                        Response.Write("<script type=\"text/javascript\">alert('Copy Form feature is disabled in the workflow configuration key.');window.location.href='" + HttpUtility.JavaScriptStringEncode(GetRedirectTarget(Request.QueryString["Source"], theWeb.Url)) + "';</script>");
                                        Response.End();
					                }
                                }
                            }

                            // Find out if there are any assignments for this item and
                            // the current user.
                            // If there is at least one, the URL gets the first one's
                            // id as the AssignmentId query parameter.
                            long theAssignmentId = 0;

                            using (ContextWrapper ctxW = SVUtility.GetContextWrapper(theConfigurationContext))
                            {
                                WFContext ctx = ctxW.GetContext();
                            
                                logger.Info("About to get the WFAssignments.");
                                // Assignments are matched on the item's reference ID and the
                                // current user's login.
                                Object[] theAssignments = WFAssignment.QueryByReferenceIdAndActor(ctx, theReferenceId, theWeb.CurrentUser.LoginName, theConfigurationContext.svDT);
                                logger.Info("Got the WFAssignments.");

                                if (theAssignments != null && theAssignments.Length > 0)
                                {
                                    logger.Info("Assignments were non-null.");
                                    // When several assignments match, only the first one's ID is
                                    // used.
                                    theAssignmentId = ((WFAssignment)theAssignments[0]).getId();
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("Assignment ID: {0}", theAssignmentId);
                                    }
                                }

				                if (theCopyFormFlag)
                                {
					                // Any running process for this reference ID cancels the copy
					                // and ends the response with an alert.
					                long[] theProcessIds = SVUtility.GetProcessIds(ctx, theWeb, theReferenceId, WFProcessState.Running);
					                if (theProcessIds != null && theProcessIds.Length > 0)
                                    {
                                        theCopyFormFlag = false;

                                        logger.Info("Process is running so CopyForm ignored.");
                                        Response.Write("<script type=\"text/javascript\">alert('Copy Form is not allowed on this item as a process is already running.');window.location.href='" + HttpUtility.JavaScriptStringEncode(GetRedirectTarget(Request.QueryString["Source"], theWeb.Url)) + "';</script>");
                                        Response.End();
					                }

                                }
                            }

                            // Assigned inside the elevated delegate through the captured variable
                            // and read after it returns; it stays 0 if the delegate does not set
                            // it.
                            int theFormTemplateIndex = 0;
                            
                            logger.Info("About to open containing site for the Forms library.");
                            
                            SVCoreUtility.RunWithElevatedPrivileges(delegate()
                            {
                                using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID))
                                {
                                    SPSite theSite = pair.Site;
                                    SPWeb theContainingWeb = pair.Web;
                            
                                    // The template is the file named after the list with an .xsn
                                    // extension in the forms library, and its list item ID becomes
                                    // the template index.
                                    SPFolder theFormsFolder = theContainingWeb.GetFolder(SVConstants.FORMSLIBRARY_NAME);
                            
                                    SPFile theFormTemplateFile = theFormsFolder.Files[theListName + ".xsn"];
                            
                                    theFormTemplateIndex = theFormTemplateFile.Item.ID;
                                }
                            });
                            
                            logger.Info("About to open containing site for the Forms library.");
                            
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Form template index: {0}", theFormTemplateIndex);
                            }
                            
                            String theLanguage = "";
                            String theLayouts = "/_layouts";
                            // The layouts path depends on the site's compatibility level and
                            // replaces the /_layouts default.
                            theLayouts = SVCoreUtility.GetLayoutsPath(theWeb.Site.CompatibilityLevel);

                            logger.Info("About to create the link.");
                            String theLink = theWeb.Url + theLayouts + theLanguage + "/fill_out_form.zentevex.aspx";
                            if (!theCopyFormFlag)
                            {
                                // SVFormReference is built from the site ID, web ID, template
                                // index and item version; the library and list names are
                                // URL-encoded, but the reference ID is appended as it is.
                                theLink = theWeb.Url + theLayouts + theLanguage + "/fill_out_form.zentevex.aspx" +
                                   "?SVFormReference=" + (new FormIdentifier(theWeb.Site.ID.ToString(), theWeb.ID.ToString(), theFormTemplateIndex.ToString(), theVersion.ToString()).GetStringIdentifier()) +
                                   "&SVLibraryName=" + SPEncode.UrlEncode(theListItem.ParentList.Title) +
                                   "&ReferenceId=" + theReferenceId +
                                   "&ListName=" + SPEncode.UrlEncode(theListItem.ParentList.Title);

                                // An assignment adds AssignmentId; without one, a user whose login
                                // differs from the creator's gets SVReadOnly=1, comparing both in
                                // lower case, so DOMAIN\Bob and domain\bob count as the same user.
                                if (theAssignmentId != 0)
                                {
                                    theLink = theLink + "&AssignmentId=" + theAssignmentId;
                                }
				                else if (!theWeb.CurrentUser.LoginName.ToLower().Equals(createdLogin.ToLower()))
				                {
				                    theLink += "&SVReadOnly=1";
				                }
                            }
                            else
                            {
                                // A copy link carries SVCopyForm with the reference ID and has no
                                // ReferenceId, AssignmentId or read-only flag.
                                theLink = theWeb.Url + theLayouts + theLanguage + "/fill_out_form.zentevex.aspx" +
                                   "?SVFormReference=" + (new FormIdentifier(theWeb.Site.ID.ToString(), theWeb.ID.ToString(), theFormTemplateIndex.ToString(), theVersion.ToString()).GetStringIdentifier()) +
                                   "&SVLibraryName=" + SPEncode.UrlEncode(theListItem.ParentList.Title) +
                                   "&SVCopyForm=" + theReferenceId +
                                   "&ListName=" + SPEncode.UrlEncode(theListItem.ParentList.Title);
                            }
                            
                            // The request's Source wins when it is non-empty; otherwise the
                            // display URL itself becomes the return target.
                            String theSource = Request["Source"];
                            
                            if (theSource != null && theSource.Length > 0)
                            {
                                theLink = theLink + "&Source=" + SPEncode.UrlEncode(theSource);
                            }
                            else
                            {
                                theLink = theLink + "&Source=" + SPEncode.UrlEncode(theDispUrl);
                            }

                            theLink = SVUtility.AddNoCacheArgument(theLink);

                            logger.Info("Created the link.");
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Link: {0}", theLink);
                            }

                            SVUtility.DoRedirect(theLink);
                        }
                    }
                }
            }
            catch (ThreadAbortException tae)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Thread aborted (continuing): {0}", tae.ToString());
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
                // A bare throw rethrows the original exception after it has been logged.
                throw;
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Returns the source only if it resolves to http or https on the same host as this
        /// request, otherwise the default. An empty or null source also gives the default.
        /// </summary>
        private String GetRedirectTarget(String theSource, String theDefault)
        {
            if (String.IsNullOrEmpty(theSource))
            {
                return theDefault;
            }

            Uri theResolved;
            // TryCreate resolves a relative source against the current request URL, so a path such
            // as /sites/a/page.aspx gains this host and passes the host check.
            if (Uri.TryCreate(Request.Url, theSource, out theResolved)
                && (theResolved.Scheme == Uri.UriSchemeHttp || theResolved.Scheme == Uri.UriSchemeHttps)
                && String.Equals(theResolved.Host, Request.Url.Host, StringComparison.OrdinalIgnoreCase))
            {
                return theResolved.AbsoluteUri;
            }

            return theDefault;
        }

        #region Web Form Designer generated code
        protected override void OnInit(EventArgs e)
        {
            
            // Unlike the other pages, no configuration context is built here; Page_Load creates
            // its own from the web URL.
            InitializeComponent();
            
            base.OnInit(e);
        }
        
        private void InitializeComponent()
        {    
            this.Load += new System.EventHandler(this.Page_Load);
        }
        #endregion
    }
}
