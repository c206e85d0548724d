/*
 * Narrows a list of process definitions to those whose name contains, ignoring case, the name of
 * one of the current user's roles in the current SharePoint web. The web comes from the HTTP
 * context, and the user's roles are loaded through a remote factory inside an elevated-privileges
 * call. Each definition is then checked against every role. If there is no HTTP context, no role
 * list, or no definition matches, the input array itself is returned, so the caller always gets
 * the full list back rather than an empty one.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;

using System.Security.Principal;

using System.Web;

namespace ZenteVex.Model
{
	public class ProcessDefinitionFilterSiteGroupImpl
        : IProcessDefinitionFilter
    {
		public ProcessDefinitionFilterSiteGroupImpl()
            : base()
		{
		}

        public object[] FilterProcessDefs(object[] theProcessDefs)
        {
            object[] returnValueArray = null;

            if (HttpContext.Current != null)
            {
                // Taken from the request before the elevated call; the delegate reads the current
                // user's login name and the site and web IDs from it.
                SPWeb theWeb = SPControl.GetContextWeb(HttpContext.Current);

                IList theSPRoles = null;

                ZenteVex.SVCore.SVCoreUtility.RunWithElevatedPrivileges
                (
                        delegate()
                        {
                            using
                            (
                                ZenteVex.SharePoint.Impl.RemoteInterfaceFactory theSVRemotableFactory =
                                    new ZenteVex.SharePoint.Impl.RemoteInterfaceFactory()
                            )
                            {
                                // Each entry of the returned list is itself an IList, and the loop
                                // below reads the role name from index 1.
                                theSPRoles =
                                    theSVRemotableFactory.Loader.GetRolesForUser
                                    (
                                        theWeb.CurrentUser.LoginName,
                                        theWeb.Site.ID,
                                        theWeb.ID
                                    );

                                return;
                            }
                        }
                );

                if (theSPRoles != null)
                {
                    string spRoleNameUpperCase;
                    string processDefNameUpperCase;

                    ArrayList returnValue = new ArrayList();

                    for (int index = 0; index < theProcessDefs.Length; ++index)
                    {
                        // Lowered so the match ignores case; each element must be a WFProcessDef
                        // or the cast throws InvalidCastException.
                        processDefNameUpperCase = ((ZenteVex.WorkFlow.WFProcessDef)theProcessDefs[index]).getName().ToLower();

                        //add cases match in roleSPRoles
                        foreach (IList theSPRole in theSPRoles)
                        {
                            spRoleNameUpperCase = ((string)theSPRole[1]).ToLower();

                            // Plain substring test, so role "hr" matches "HR Leave Request" and
                            // also "Three Step Approval".
                            if (-1 != processDefNameUpperCase.IndexOf(spRoleNameUpperCase))
                            {
                                returnValue.Add(theProcessDefs[index]);
                                // Stops at the first matching role so a definition is added at
                                // most once.
                                break;
                            }
                        }
                    }

                    returnValueArray = returnValue.ToArray();
                }
            }

            // No match, no roles or no context all fall back to the unfiltered input.
            if (returnValueArray == null || returnValueArray.Length == 0)
            {
                returnValueArray = theProcessDefs;
            }

            return returnValueArray;
        }
	}
}
