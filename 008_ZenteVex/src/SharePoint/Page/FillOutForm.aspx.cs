/*
 * Two helpers for the form page, sharing nothing but the loggers. DeleteForm reads the
 * completion-button setting for the library named in a reference ID and, when deletion is enabled,
 * removes the referenced list item under elevated privileges. GetRedirect picks the
 * post-completion URL from the Source argument, the configured return page or the web URL, in an
 * order set by a flag.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using ZenteVex.SVCore;
using ZenteVex.Core;
using Microsoft.SharePoint.WebPartPages;
using RaltaFen.SQL;

namespace ZenteVex.SharePoint.Page
{
    public partial class FillOutFormPage : AssignmentPageCommon
    {
        #region METHODS
        /// <summary>
        /// Delete the form if there is an associated web configuration specification that the form should be deleted (instead of marked complete).
        /// </summary>
        public void DeleteForm(String theReferenceID, String theLibraryName, SPWeb theWeb)
        {
            trace_logger.Entering();

            #region CODE
            if ((theReferenceID != null) && (theReferenceID.Length != 0))
            {
                // A reference such as "Forms;12;42" gives doclibrary "Forms" for the setting
                // lookup and theID "42" for the item. A reference with no ';' uses the same value
                // for both. The item is deleted from theLibraryName, not from doclibrary.
                string[] refs = theReferenceID.Split(new char[] { ';' });
                string doclibrary = refs[0];
                string theID = refs[refs.Length - 1];

                logger.Info("loading config value AssignmentCompletionButtons.");
                IConfigurationFactory cf = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                SVConfigurationContext config_context = new SVConfigurationContext(theWeb.Url);
                IConfiguration config = cf.GetConfiguration(config_context);
                // When nothing is configured, the default "all" applies. The lookup is scoped by
                // site ID, web ID and library.
                string config_value = config.GetValue("AssignmentCompletionButtons", "all",
                    theWeb.Site.ID.ToString(), theWeb.ID.ToString(), doclibrary);
                // Deletion is on when the value is exactly "all" (case-sensitive), or when it
                // contains "delete" in any case, as in "Complete,Delete".
                bool deleteForm = ((config_value == "all") || (config_value.ToLower().IndexOf("delete") != -1));

                if (deleteForm)
                {
                    logger.Info("delete button enabled.");
                    SVCoreUtility.RunWithElevatedPrivileges(delegate()
                    {
                        // The site and web are reopened by ID inside the elevated delegate instead
                        // of using theWeb, which was opened outside it. The using block disposes
                        // the pair.
                        using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID))
                        {
                            SPSite theSite = pair.Site;
                            SPWeb theWeb2 = pair.Web;

                            logger.Info("loading the list.");
                            SPList targetList = theWeb2.Lists[theLibraryName];
                            // This lets the delete and update go through without a form digest
                            // check, for example on a GET request.
                            theWeb2.AllowUnsafeUpdates = true;

                            logger.Info("deleting the list item.");
                            // A last segment that is not numeric makes Convert.ToInt32 throw a
                            // FormatException before anything is deleted.
                            targetList.Items.DeleteItemById(Convert.ToInt32(theID));
                            targetList.Update();

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("List Item deleted: {0}", theReferenceID);
                            }
                        }
                    });
                }
            }
            #endregion

            trace_logger.Exiting();
        }

        /// <summary>
        /// Determine where to redirect after the form is completed.
        /// </summary>
        private string GetRedirect(String theSource, String theFormReturnPage, String theWebUrl,
            Boolean calledFromWeb, Boolean useSourceFirst)
        {
            trace_logger.Entering();
            string redirect = null;

            #region CODE
            // With useSourceFirst, Source wins over the configured return page. Otherwise the
            // configured page wins.
            if (useSourceFirst)
            {
                if ((theSource != null) && (theSource.Length > 0))
                {
                    logger.Info("BRANCH: Redirecting to Source argument.");
                    redirect = theSource;
                }
                else if ((theFormReturnPage != null) && (theFormReturnPage.Length > 0))
                {
                    logger.Info("BRANCH: Redirecting to Configurator option.");
                    redirect = theFormReturnPage;
                }
            }
            else
            {
                if ((theFormReturnPage != null) && (theFormReturnPage.Length > 0))
                {
                    logger.Info("BRANCH: Redirecting to Configurator option.");
                    redirect = theFormReturnPage;
                }
                else if ((theSource != null) && (theSource.Length > 0))
                {
                    logger.Info("BRANCH: Redirecting to Source argument.");
                    // Only this branch splits Source on ',', so "a.aspx,b.aspx" yields "a.aspx".
                    // The Source-first branch keeps the whole string.
                    String[] redirectFirst = theSource.Split(new char[] { ',' });
                    redirect = redirectFirst[0];
                }
            }

            // The web URL is the last fallback. If all three inputs are null or empty, the method
            // returns null.
            if ((redirect == null) && (theWebUrl != null) && (theWebUrl.Length > 0))
            {
                logger.Info("BRANCH: Redirecting to default URL.");
                redirect = theWebUrl;
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Redirect: {0}", redirect);
            }
            #endregion

            trace_logger.Exiting();

            return redirect;
        }

        #endregion
    }
}
