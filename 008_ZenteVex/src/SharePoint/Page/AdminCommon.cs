/*
 * Serves as a base page for SharePoint admin pages. During init it works out two per-user flags
 * under elevated privileges. It also offers helpers to find nested controls, build a page-number
 * bar for an image listing, and read a custom stylesheet setting. ManageLists and SuperUser only
 * mean something after OnInit has run; until then both are false. GetPageMarkup needs subclasses
 * to set max, count and ids first, and it reads the chosen page back from the posted SVPage field,
 * so paging works through form postbacks. Both the CSS lookup and the user check resolve
 * configuration from the context web's URL.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web.UI;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;

using ZenteVex.Core;
using ZenteVex.SVConfig;
using ZenteVex.SVCore;

using ZenteVex.SharePoint.Impl;

namespace ZenteVex.SharePoint.Page {
    public class AdminCommon: WorkflowPageBase {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace."+MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer."+MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Set in OnInit from a CancelCheckout permission check made through the remote loader; it
        /// stays false if that check is never reached.
        /// </summary>
        private bool manageLists = false; // whether current user has the permission checked in OnInit on current ZenteVex site
        /// <summary>
        /// Matched case-insensitively on the part after the domain backslash, so a login
        /// "DOMAIN\Svc" matches a configured name "svc"; it stays false when the name is not
        /// configured or the check throws.
        /// </summary>
        private bool superUser = false; // whether current user is same as 'zenteVex User Name' configured in ZenteVex application config

        protected bool ManageLists {
            get {
                return manageLists;
            }
        }

        protected bool SuperUser {
            get {
                return superUser;
            }
        }
        /// <summary>
        /// GetPageMarkup divides by this whenever count exceeds it, so a subclass sets it to a
        /// positive value before calling.
        /// </summary>
        protected int max = 0; // indicate maximum number of images per page
        protected int count = 0; // indicate the total number of images
        /// <summary>
        /// Written unchanged into the hidden SVIds field, so it is posted back along with the page
        /// choice.
        /// </summary>
        protected string ids = "";

        protected System.Web.UI.Control RecursiveFindControl(string theId) {
            return RecursiveFindControl(theId, (System.Web.UI.Control) this);
        }

        // Control.FindControl() does not work recursively; write a recursive version myself
        protected System.Web.UI.Control RecursiveFindControl(string theId, System.Web.UI.Control theRoot) {
            trace_logger.Entering();
            System.Web.UI.Control result = null;
            if (theRoot.ID == theId) {
                result = theRoot;
            } else {
                ControlCollection all_children = theRoot.Controls;
                for (int ix = 0; ix < all_children.Count; ix++) {
                    if (logger.IsDebugEnabled) {
                        logger.Debug("Considering control with ID: {0}", all_children[ix].ID);
                        logger.Debug("Control type: {0}", all_children[ix].GetType().ToString());
                    }
                    if (all_children[ix].ID == theId) {
                        result = all_children[ix];
                        break;
                    } else {
                        result = RecursiveFindControl(theId, all_children[ix]);
                        if (result != null)
                            break;
                    }
                }
            }
            trace_logger.Exiting();
            return result;
        }

        protected string GetPageMarkup() {
            trace_logger.Entering();

            string markup = "";


            // Paging markup is only produced when the items don't fit on one page; otherwise the
            // result is an empty string.
            if (count > max) {
                markup = @"
<script language=""javascript"">
function SVPageSubmit(page)
{
	var element = document.getElementById(""SVPage"");
	element.value = page;
	document.forms[0].submit();
}
</script>
<input type=""hidden"" id=""SVPage"" name=""SVPage"" value="""">
<input type=""hidden"" id=""SVMax"" name=""SVMax"" value=""" + max + @""">
<input type=""hidden"" id=""SVCount"" name=""SVCount"" value=""" + count + @""">
<input type=""hidden"" id=""SVIds"" name=""SVIds"" value=""" + ids + @""">
";

                int currentPage = 0;
                // On the first request SVPage is absent or empty, so page 0 is highlighted; a
                // non-numeric value makes Convert.ToInt32 throw.
                if (Request["SVPage"] != null && Request["SVPage"].Length > 0) {
                    currentPage = Convert.ToInt32(Request["SVPage"]);
                }

                // Ceiling division: count 25 and max 10 give (25 + 9) / 10 = 3 pages.
                int totalPages = (count + max - 1) / max;
                int offset = 0;
                StringWriter output = new StringWriter();
                output.Write("<table width=\"100%\"><tr><td align=\"center\">");
                output.Write("<table><tr>");
                for (int page = 0; page < totalPages; page++) {
                    output.Write("<td class=\"ms-vb\">");
                    // The current page is shown in bold with no link. Other pages call
                    // SVPageSubmit with their zero-based index, which fills SVPage and submits the
                    // first form, while the visible label is index + 1.
                    if (page != currentPage) {
                        output.Write("<a href=\"javascript:SVPageSubmit(" + page + ");\">");
                    } else {
                        output.Write("<b>");
                    }
                    output.Write(page + 1);
                    if (page != currentPage) {
                        output.Write("</a>");
                    } else {
                        output.Write("</b>");
                    }
                    output.Write("</td>");
                    offset += max;
                }
                output.Write("</tr></table>");
                output.Write("</td></tr></table>");
                markup += output.ToString();
            }

            trace_logger.Exiting();
            return markup;
        }

        /// <summary>
        /// Return the custom style sheet from current SVLib.
        /// </summary>
        protected string GetCustomCss() {
            // Returns an empty string when CustomCss is not configured for this web's URL.
            SPWeb the_sp_web = SPControl.GetContextWeb(Context);
            IConfigurationFactory cfg_fac = (IConfigurationFactory)InstanceFactory.GetInstance().
                GetClassInstance(typeof(IConfigurationFactory));
            SVConfigurationContext cfg_context = new SVConfigurationContext(the_sp_web.Url);
            IConfiguration cfg = cfg_fac.GetConfiguration(cfg_context);
            return cfg.GetValue("CustomCss", "");
        }
        protected override void OnInit(EventArgs e) {
            trace_logger.Entering();
            base.OnInit(e);
            SPWeb theWeb = SPControl.GetContextWeb(Context);
            SPUser theUser = theWeb.CurrentUser;
            // theWeb and theUser come from the request context before elevation, so the checks
            // inside concern the requesting user rather than the elevated account.
            SVCoreUtility.RunWithElevatedPrivileges(
                delegate() {
                    // The using block disposes the factory once both flags are computed.
                    using (RemoteInterfaceFactory fac = new RemoteInterfaceFactory()) {
                        manageLists = fac.Loader.UserHasPermission(
                            theUser.LoginName, SPBasePermissions.CancelCheckout, theWeb.Site.ID, theWeb.ID);
                        IConfigurationFactory cfg_fac = (IConfigurationFactory)InstanceFactory.GetInstance().
                GetClassInstance(typeof(IConfigurationFactory));
                        SVConfigurationContext cfg_context = new SVConfigurationContext(theWeb.Url);
                        IConfiguration cfg = cfg_fac.GetConfiguration(cfg_context);
                        // "zenteVex User Name"
                        try {
                            superUser = cfg.GetValue(Constants.ZENTEVEX_IMPERSONATION_USERNAME_KEY) != null &&
                                        theWeb.CurrentUser.LoginName.ToLower().EndsWith("\\" + cfg.GetValue(Constants.ZENTEVEX_IMPERSONATION_USERNAME_KEY).ToLower());
                        }
                        catch (Exception ex) {
                            // Any failure, such as a null login or a missing setting, leaves
                            // superUser false and lets page init go on.
                            logger.Warn("Exception thrown (setting superUser to false; continuing): {0}", ex.ToString());
                        }

                    }
                });
            trace_logger.Exiting();
        }
    }
}
