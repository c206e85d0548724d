/*
 * Presents one DataRow of workflow assignment data through the IAssignmentWrapper interface. Each
 * getter reads and casts a named column, so the row must carry those columns with exactly the
 * expected types. Due and review dates fall back to DateTime.MinValue when the column holds no
 * DateTime. isOverdue and isWarning compare the due date with the current UTC time, and the
 * warning threshold comes from site and web configuration. getTitle prefers the row's task item
 * title and otherwise falls back to the list item that getListItem loads under elevated privileges
 * and caches.
 */
using System;
using System.Collections;
using System.Data;
using System.Reflection;

using System.Web;
using System.Web.Security;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

using SVModel = ZenteVex.Model;

namespace ZenteVex.SharePoint.WebPart
{
    class AssignmentWrapperWFAssignmentImpl : IAssignmentWrapper
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
 
        private static readonly SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private DataRow row;
        /// <summary>
        /// Set by getListItem after a successful lookup and returned directly on later calls.
        /// </summary>
        private SPListItem listItem;

        internal AssignmentWrapperWFAssignmentImpl(DataRow theRow)
        {
            row = theRow;
        }

        public long getId()
        {
            // Unboxing casts need the exact stored type: a column holding an int or DBNull throws
            // InvalidCastException here, as in the other direct casts.
            return (long)row["AssignmentId"];
        }

        public int getStatus()
        {
            return (int)row["AssignmentStatusCode"];
        }

        public DateTime getDueDate()
        {
            DateTime dueDate = DateTime.MinValue;

            // DBNull or any non-DateTime value leaves MinValue, which isOverdue and isWarning
            // treat as no due date.
            if (row["DueDate"] is DateTime) {
                dueDate = (DateTime)row["DueDate"];
            }

            return dueDate;
        }

        public DateTime getReviewDate()
        {
            DateTime reviewDate = DateTime.MinValue;

            if (row["ReviewDate"] is DateTime) {
                reviewDate = (DateTime)row["ReviewDate"];
            }
            return reviewDate;
        }

        public DateTime getProcessCreationDate()
        {
            return (DateTime)row["CreationDate"];
        }

        public int getInternalTag()
        {
            return (int)row["AssignmentTag"];
        }

        public long getProcessId()
        {
            return (long)row["ProcessId"];
        }

        public string getProcessName()
        {
            return (string)row["ProcessName"];
        }

        public Guid getWebGuid()
        {
            // The Context column holds the web GUID string and Context2 the site GUID string.
            return new Guid((string)row["Context"]);
        }

        public Guid getSiteGuid()
        {
            return new Guid((string)row["Context2"]);
        }

        public string getReferenceId()
        {
            return (string)row["ReferenceId"];
        }

        public int getActivityDefType()
        {
            return (int)row["AssignmentType"];
        }

        public bool getRequireReview()
        {
            // Only the value 1 counts as requiring review; 0 or any other integer gives false.
            return ((int)row["RequireReview"] == 1);
        }

        public bool isValid()
        {
            bool result;

            logger.Info(@"Entering");
            result = row != null;
            logger.Debug(@"Return: {0}", result);
            logger.Info(@"Exiting");
            return result;
        }

        public bool isOverdue()
        {
            // No due date means never overdue.
            if (this.getDueDate() == DateTime.MinValue) {
                return false;
            }
            DateTime timenow = DateTime.UtcNow;
            // Due minus now is negative once the due date has passed; e.g. due one hour ago gives
            // -3600000 ms, so the result is true.
            TimeSpan elapsed = this.getDueDate().Subtract(timenow);
            return (elapsed.TotalMilliseconds < 0);
        }

        public bool isWarning()
        {
            // The threshold is read per site and web through the configuration factory, defaulting
            // to 7 with units of days.
            IConfigurationFactory f = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            SVConfigurationContext context = new SVConfigurationContext(getSiteGuid(), getWebGuid());
            IConfiguration config = f.GetConfiguration(context);

            int finterval = Convert.ToInt32(config.GetValue("ColorWarningThreshold", "7"));
            string funits = config.GetValue("ColorWarningThresholdUnits", "days");
            
            // Any units other than hours, compared case-insensitively, are treated as days and
            // converted to hours: the default 7 days becomes 168.
            if (string.Compare("hours", funits, true) != 0) {
                finterval *= 24;
            }
            if (this.getDueDate() == DateTime.MinValue) {
                return false;
            }
            DateTime timenow = DateTime.UtcNow;
            TimeSpan elapsed = this.getDueDate().Subtract(timenow);
            // True when fewer than the threshold hours remain, so with 168 a task due in 100 hours
            // warns; a past due date gives negative hours and also warns.
            return (elapsed.TotalHours < finterval);
        }

        public string getServerRelativeUrl(string theUrl)
        {
            // The URL is returned unchanged; unlike the model-assignment wrapper, no
            // completion-page link is built.
            trace_logger.Entering();
            if (logger.IsDebugEnabled) {
                logger.Debug("URL: {0}", theUrl);
            }
            trace_logger.Exiting();
            return theUrl;
        }

        public string getCompleteUrl(string theUrl)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled) {
                logger.Debug("URL: {0}", theUrl);
            }
            trace_logger.Exiting();
            return theUrl;
        }

        public string getTaskName()
        {
            return (string)row["ActivityName"];
        }

        public string getTitle()
        {
            string theTitle = "";
            // Null and DBNull both leave the title empty so the list-item fallback below runs.
            if (row["TaskItemTitle"] != null && row["TaskItemTitle"] != Convert.DBNull) {
                theTitle = (string)row["TaskItemTitle"];
            }

            if (theTitle == null || theTitle.Length == 0) {
                // Passing null makes no difference here, since this class's getListItem never
                // reads its cache argument; the call may throw ListItemNotFoundException.
                SPListItem theItem = this.getListItem(null);
                if (theItem != null) {
                    theTitle = (string)theItem["Title"];
                }
            }

            return theTitle;
        }

        public string getSite()
        {
            return (string)row["ContextPath"];
        }

        /// <summary>
        /// Ignores theWebCache and opens the site/web pair for the stored GUIDs under elevated
        /// privileges, disposing it after reading the item. Once an item is found it is kept, and
        /// later calls return it without opening anything. A failure other than item-not-found
        /// returns null and is tried again next time.
        /// </summary>
        public SPListItem getListItem(Hashtable theWebCache)
        {
            SPSecurity.CodeToRunElevated codeToRunElevated;
            codeToRunElevated = null;

            SPListItem theReturn = this.listItem;

            if (this.listItem == null) {
                if (codeToRunElevated == null) {
                    codeToRunElevated = (SPSecurity.CodeToRunElevated)(delegate {
                        try {
                            using (var s = SVCoreUtility.GetSiteWebPair(this.getSiteGuid(), this.getWebGuid())) {
                                SPSite theSite = s.Site;
                                SPWeb theWeb = s.Web;
                                listItem = SVUtility.GetListItem(this.getReferenceId(), theWeb);
                                theReturn = listItem;
                            }
                        } catch (ListItemNotFoundException) {
                            throw;
                        } catch (Exception) {
                            theReturn = null;
                        }

                        return;
                    });
                }
                SVCoreUtility.RunWithElevatedPrivileges(codeToRunElevated);
            }
            return theReturn;
        }
    }
}
