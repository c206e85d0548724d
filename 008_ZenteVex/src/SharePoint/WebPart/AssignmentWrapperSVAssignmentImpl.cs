/*
 * Adapts a model assignment object and a server-relative site URL to the IAssignmentWrapper
 * interface, so callers can use it the same way as the workflow-row wrapper. Identity, name,
 * status, dates and the site and web GUIDs are read straight from the assignment. Process id, tag,
 * review date, activity type, review flag and overdue/warning flags are fixed values instead.
 * getServerRelativeUrl builds a link to the assignment completion page under the site's layouts
 * folder. getListItem resolves the referenced SharePoint list item under elevated privileges and
 * keeps it in the listItem field for later calls.
 */
using System;
using System.Collections;

using System.Web;
using System.Web.Security;
using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

using SVModel = ZenteVex.Model;

namespace ZenteVex.SharePoint.WebPart
{
    class AssignmentWrapperSVAssignmentImpl : IAssignmentWrapper
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// The "Trace." prefix gives entry/exit tracing its own logger name, so it can be
        /// configured apart from the main logger.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
 
        private static readonly SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private SVModel.Assignment assignment;
        private string serverRelativeUrl;
        private string title;
        /// <summary>
        /// Holds the result of getListItem; it stays null until a lookup succeeds, so a failed
        /// lookup is tried again on the next call.
        /// </summary>
        private SPListItem listItem;

        /// <summary>
        /// Keeps both arguments as given without checking them; a null assignment is only reported
        /// by isValid, and the getters that read it would throw NullReferenceException.
        /// </summary>
        internal AssignmentWrapperSVAssignmentImpl(SVModel.Assignment theAssignment, string theServerRelativeUrl) 
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled) {
                logger.Debug("Server relative URL: {0}", theServerRelativeUrl);
            }
            assignment = theAssignment;
            serverRelativeUrl = theServerRelativeUrl;
            trace_logger.Exiting();
        }

        public long getId()
        {
            return assignment.Id;
        }

        /// <summary>
        /// Fixed 0: no process id is read from the model assignment.
        /// </summary>
        public long getProcessId() 
        {
            return 0;
        }

        public string getProcessName()
        {
            return assignment.Name;
        }

        public int getInternalTag()
        {
            return 0;
        }

        public int getStatus()
        {
            return assignment.Status;
        }

        public DateTime getDueDate()
        {
            return assignment.DueDate;
        }

        /// <summary>
        /// Always DateTime.MinValue, the same value the workflow wrapper returns when a row has no
        /// review date.
        /// </summary>
        public DateTime getReviewDate()
        {
            return DateTime.MinValue;
        }

        public DateTime getProcessCreationDate()
        {
            return assignment.AssignedDate;
        }

        public Guid getWebGuid()
        {
            // The Guid constructor throws FormatException for a malformed string and
            // ArgumentNullException for null; getSiteGuid behaves the same way.
            return new Guid(assignment.WebGuid);
        }

        public Guid getSiteGuid()
        {
            return new Guid(assignment.SiteGuid);
        }

        public string getReferenceId()
        {
            return assignment.ReferenceId;
        }

        public int getActivityDefType()
        {
            // Every assignment is reported as a plain Activity type rather than reading a type
            // from the assignment.
            return (int)ZenteVex.WorkFlow.WFActivityType.Activity;
        }

        public bool getRequireReview()
        {
            return false;
        }

        public bool isValid()
        {
            bool result;

            logger.Info(@"Entering");
            // Only a null assignment makes the wrapper invalid; the URL is not checked.
            result = assignment != null;
            logger.Debug(@"Return: {0}", result);
            logger.Info(@"Exiting");

            return result;
        }

        public bool isOverdue()
        {
            // Fixed false, as is isWarning below; the due date is never compared with the current
            // time here.
            return false;
        }

        public bool isWarning()
        {
            return false;
        }

        public string getServerRelativeUrl(string theUrl)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled) {
                logger.Debug("URL: {0}", theUrl);
            }
            // Every occurrence of the text AssignmentId in the incoming URL is rewritten to
            // SVAssignmentId before the URL is encoded into the Url query parameter.
            theUrl = theUrl.Replace("AssignmentId", "SVAssignmentId");
            string encodeUrl = SPEncode.UrlEncode(theUrl);
            string custom = "";
            // Default layouts segment, used when there is no HTTP context, no context web, or the
            // lookup below throws.
            string layouts = "_layouts";

            SPWeb web = null;
            try {
                if (HttpContext.Current != null) {
                    web = SPControl.GetContextWeb(HttpContext.Current);
                    if (web != null) {
                        // The layouts path depends on the site collection's compatibility level;
                        // its leading slash is trimmed because a slash is already inserted before
                        // it when the result is built.
                        layouts = SVCoreUtility.GetLayoutsPath(web.Site.CompatibilityLevel).TrimStart('/');
                    }
                }
            } catch (Exception ex) {
                // Failures are only logged, so link building continues with the default layouts
                // segment.
                logger.Error(ex.Message, ex);
            } finally {
                web = null;
            }

            // Example: for assignment id 42 with the default segment, the result is the stripped
            // base URL, then /_layouts/assignment_completion.zentevex.aspx?SVAssignmentId=42&Url=
            // and the encoded URL.
            string result = SVUtility.StripTrailingSlash(serverRelativeUrl) + "/" + layouts + custom + "/assignment_completion.zentevex.aspx?SVAssignmentId=" +
            this.getId() + "&" + "Url=" + encodeUrl;

            if (logger.IsDebugEnabled) {
                logger.Debug("Return: {0}", result);
            }
            trace_logger.Exiting();

            return result;
        }

        public string getCompleteUrl(string theUrl)
        {
            trace_logger.Entering();

            // Same rename as in getServerRelativeUrl, but the URL is returned unencoded and not
            // wrapped in a completion-page link.
            theUrl = theUrl.Replace("AssignmentId", "SVAssignmentId");
            if (logger.IsDebugEnabled) {
                logger.Debug("Return: {0}", theUrl);
            }
            trace_logger.Exiting();
            return theUrl;
        }

        public string getTaskName()
        {
            return "";
        }

        public string getTitle()
        {
            return SVUtility.SafeToString(title);
        }

        public string getSite()
        {
            return "";
        }

        /// <summary>
        /// Returns the held item when there is one. Without a web cache it opens the site and web
        /// under elevated privileges inside a using block. With a cache it reuses or stores an
        /// SPWeb keyed by web GUID, so several wrappers on one web share a single SPWeb.
        /// ListItemNotFoundException is rethrown; any other failure yields null.
        /// </summary>
        public SPListItem getListItem(Hashtable theWebCache)
        {
            SPSecurity.CodeToRunElevated codeToRunElevated;
            codeToRunElevated = null;
            
            SPListItem theReturn = listItem;

            if (theReturn == null) {
                if (theWebCache == null) {
                    if (codeToRunElevated == null) {
                        codeToRunElevated = delegate {
                            try {
                                // The using block disposes the site/web pair when the lookup ends,
                                // so the item is read while both are open.
                                using (var s = SVCoreUtility.GetSiteWebPair(this.getSiteGuid(), this.getWebGuid())) {
                                    SPSite theSite = s.Site;
                                    SPWeb theWeb = s.Web;
                                    listItem = SVUtility.GetListItem(getReferenceId(), theWeb);
                                    theReturn = listItem;
                                }
                            } catch (ListItemNotFoundException) {
                                // A missing item is rethrown from the delegate, while any other
                                // error becomes a null result.
                                throw;
                            } catch (Exception) {
                                theReturn = null;
                            }

                            return;
                        };
                    }
                    SVCoreUtility.RunWithElevatedPrivileges(codeToRunElevated);
                } else {
                    codeToRunElevated = null;
                    // Keys are the web GUIDs boxed into the Hashtable; a miss returns null and
                    // triggers the elevated open below.
                    SPWeb theWeb = (SPWeb)theWebCache[this.getWebGuid()];
                    if (theWeb == null) {
                        if (codeToRunElevated == null) {
                            codeToRunElevated = delegate {
                                // Unlike the uncached path, this pair is not wrapped in using, and
                                // its web is put into the caller's cache for reuse by later calls.
                                SiteWebPair s = SVCoreUtility.GetSiteWebPair(this.getSiteGuid(), this.getWebGuid());
                                theWeb = s.Web;
                                theWebCache[this.getWebGuid()] = theWeb;
                                return;
                            };
                        }
                        SVCoreUtility.RunWithElevatedPrivileges(codeToRunElevated);
                    }

                    if (theWeb != null) {
                        try {
                            // The item lookup itself runs outside the elevated delegate, against
                            // the cached web.
                            listItem = SVUtility.GetListItem(this.getReferenceId(), theWeb);
                            theReturn = listItem;
                        } catch (ListItemNotFoundException) {
                            throw;
                        } catch (Exception) {
                            theReturn = null;
                        }
                    }
                }
            }

            return theReturn;
        }
    }
}
