/*
 * Carries the inputs for starting a process: a URL, a process definition name, site and web GUIDs,
 * a reference ID, and the starting user's login, e-mail, name and ID. It also holds a process
 * name, comments and a parent process ID. The constructor sets every value once, and read-only
 * properties expose them unchanged. Nothing is checked, so nulls, empty strings and Guid.Empty
 * pass through exactly as given.
 */
using System;

namespace ZenteVex.SharePoint.Impl
{
    public class StartProcessContext
    {
        private string url;
        private string processDefinitionName;
        private string referenceId;

        private string currentUserLoginName;
        private string currentUserEmail;
        private string currentUserName;
        private string processName;
        private string comments;
        private Guid siteGuid;
        private Guid webGuid;
        private long currentUserId;
        private long parentProcessId;

        /// <summary>
        /// Arguments are positional, and several strings sit next to each other (login, e-mail,
        /// name; process name, comments), so swapped values still compile. The order also differs
        /// from the field declarations: the site and web GUIDs come before the reference ID, and
        /// the user ID comes before the process name.
        /// </summary>
        public StartProcessContext(string theUrl, string theProcessDefinitionName,
                                   Guid theSiteGuid, Guid theWebGuid, string theReferenceId,
                                   string theCurrentUserLoginName, string theCurrentUserEmail, 
                                   string theCurrentUserName, long theCurrentUserId, string theProcessName,
                                   string theComments, long theParentProcessId)
        {
            url = theUrl;
            processDefinitionName = theProcessDefinitionName;

            siteGuid = theSiteGuid;
            webGuid = theWebGuid;
            referenceId = theReferenceId;

            currentUserLoginName = theCurrentUserLoginName;
            currentUserEmail = theCurrentUserEmail;
            currentUserName = theCurrentUserName;
            currentUserId = theCurrentUserId;
            processName = theProcessName;
            comments = theComments;

            parentProcessId = theParentProcessId;
        }

        public string CurrentUserLoginName
        {
            get { return currentUserLoginName; }
        }

        public string CurrentUserEmail
        {
            get { return currentUserEmail; }
        }

        public string CurrentUserName
        {
            get { return currentUserName; }
        }

        public long CurrentUserId
        {
            get { return currentUserId; }
        }

        public string Url
        {
            get { return url; }
        }

        public string ProcessDefinitionName
        {
            get { return processDefinitionName; }
        }

        public string ReferenceId
        {
            get { return referenceId; }
        }

        public Guid SiteGuid
        {
            get { return siteGuid; }
        }

        public Guid WebGuid
        {
            get { return webGuid; }
        }


        public string ProcessName
        {
            get { return processName; }
        }


        public string Comments
        {
            get { return comments; }
        }

        public long ParentProcessId
        {
            get { return parentProcessId; }
        }
    }
}
