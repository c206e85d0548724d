/*
 * Creates a new web inside an existing site collection under elevated privileges, optionally gives
 * it its own permissions for listed users, and then completes the workflow assignment that asked
 * for it. Execute only builds a delegate and passes it to SVCoreUtility.RunWithElevatedPrivileges.
 * The delegate opens the site collection, adds the web, applies role assignments when Inherit is
 * false, and calls the inherited CompleteAssignment with ProcessId and Tag. The result is set
 * inside the delegate. Any exception that comes back through the elevated call is logged and
 * returned as an error result.
 */
using System;
using System.Collections;
using System.Threading;
using System.Reflection;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using Microsoft.SharePoint;

namespace ZenteVex.Service
{
    public class CreateSharePointSiteExecutor : ExecutorCommon, IServiceExecutor
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Summarises the configured values for log output; string concatenation prints a null
        /// field as empty text.
        /// </summary>
        public override String ToString()
        {
            return base.ToString() + ", Site Collection URL: " + this.SiteCollectionUrl + ", Path: " + this.Path + ", Template: " + this.Template + ", Title: " + this.Title + ", Description: " + this.Description + ", Inherit: " + this.Inherit;
        }

        private string siteCollectionUrl;
        private string path;
        private string title;
        private string description;
        private string template;
        private bool inherit;
        /// <summary>
        /// Paired with permissions by index: the login at position i receives the role definition
        /// named at position i. When Inherit is false, permissions must therefore hold at least as
        /// many entries as loginNames.
        /// </summary>
        private String[] loginNames;
        private String[] permissions;

        public String SiteCollectionUrl
        {
            get { return siteCollectionUrl; }
            set { siteCollectionUrl = value; }
        }

        public String Path
        {
            get { return path; }
            set { path = value; }
        }

        public String Template
        {
            get { return template; }
            set { template = value; }
        }

        public String Title
        {
            get { return title; }
            set { title = value; }
        }

        public String Description
        {
            get { return description; }
            set { description = value; }
        }

        public bool Inherit
        {
            get { return inherit; }
            set { inherit = value; }
        }

        public String[] LoginNames
        {
            get { return loginNames; }
            set { loginNames = value; }
        }

        public String[] Permissions
        {
            get { return permissions; }
            set { permissions = value; }
        }

        public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {
            Microsoft.SharePoint.SPSecurity.CodeToRunElevated elevatedCode = null;

            trace_logger.Entering();

            ServiceExecutorReturn theReturn = null;

            try
            {
                if (elevatedCode == null)
                {
                    elevatedCode = delegate()
                    {
                        logger.Info("About to open SPSite.");
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Site collection URL: {0}", siteCollectionUrl);
                        }

                        using (SPSite theTopLevelSite = new SPSite(siteCollectionUrl))
                        {
                            // The sixth argument asks for unique permissions, so Inherit false
                            // gives the new web its own role assignments and Inherit true leaves
                            // it inheriting from its parent. The locale comes from the current
                            // thread's UI culture. The final false means an existing folder at
                            // Path is not converted into a web.
                            SPWeb theNewWeb = theTopLevelSite.AllWebs.Add(this.Path, this.Title, this.Description, (uint)Thread.CurrentThread.CurrentUICulture.LCID, this.Template, !this.Inherit, false);

                            if (!inherit)
                            {

                                Hashtable h = new Hashtable();

                                for (int i = 0; i < loginNames.Length; ++i)
                                {
                                    // Pairs where either side is null or empty are skipped, so
                                    // loginNames {"a", ""} with permissions {"Read", "Contribute"}
                                    // grants only Read to a. A null loginNames array throws here
                                    // and ends as an error return.
                                    if (loginNames[i] != null && loginNames[i].Length > 0 && permissions[i] != null && permissions[i].Length > 0)
                                    {
                                        SPRoleAssignment sra = (SPRoleAssignment)h[loginNames[i]];

                                        if (sra == null)
                                        {
                                            // EnsureUser resolves the login and adds it to the
                                            // web's users if needed; a login that cannot be
                                            // resolved throws and stops the remaining grants.
                                            SPUser user = theNewWeb.EnsureUser(loginNames[i]);

                                            sra = new SPRoleAssignment(user);
                                        }
                                      
                                        // Role definitions are looked up by name, and a name not
                                        // defined on the web throws.
                                        SPRoleDefinition rd = theNewWeb.RoleDefinitions[permissions[i]];

                                        sra.RoleDefinitionBindings.Add(rd);

                                        theNewWeb.RoleAssignments.Add(sra);
                                    }
                                }

                                // Saves the web once every grant has been added; it runs only on
                                // the unique-permissions path.
                                theNewWeb.Update();
                            }

                            // The workflow context is bound to the new web's site and web IDs
                            // together with the inherited ListId, which must be a Guid string or
                            // the constructor throws.
                            using (ContextWrapper theContextWrapper = SVUtility.GetContextWrapper(theTopLevelSite.ID, theNewWeb.ID, new Guid(this.ListId)))
                            {
                                WFContext context = theContextWrapper.GetContext();

                                CompleteAssignment(context, this.ProcessId, this.Tag);
                            }

                            // OK is only reached after the web is created and the assignment
                            // completed.
                            theReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
                        }
                    };
                }

                SVCoreUtility.RunWithElevatedPrivileges(elevatedCode);
            }
            catch (Exception e)
            {
                // Failures from opening the site, creating the web, granting roles or completing
                // the assignment all arrive here.
                logger.Error("Exception thrown: {0}", e.ToString());

                theReturn = new ServiceExecutorReturn(e);
            }

            trace_logger.Exiting();

            return theReturn;
        }
    }
}
