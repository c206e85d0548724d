/*
 * Wraps one assignment row from a DataTable and reads its columns on demand, casting each to the
 * expected type. Date helpers turn a missing due date into DateTime.MinValue, which the overdue
 * and warning checks take as no due date. The warning check reads its threshold from configuration
 * for the row's site and web guids. URL helpers rename the assignment parameter and build a
 * completion page link, and the SharePoint list item is looked up once under elevated privileges
 * and then reused.
 */
using System;
using System.Web;
using System.Reflection;
using System.Collections;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using System.Data;

namespace ZenteVex.View
{
	internal class AssignmentWrapperWFAssignmentImpl : IAssignmentWrapper 
	{
		//In order to store a single instance of the Logger reference in info class...
		private static SVCore.SVLogger logger = SVCore.SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

		//In order to store a single instance of the Logger reference in info class...
		private static SVCore.SVLogger trace_logger = SVCore.SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		//In order to store a single instance of the Logger reference in info class...
		private static SVCore.SVLogger timer_logger = SVCore.SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// Filled by the first successful getListItem call and returned by later calls without a
		/// new lookup.
		/// </summary>
		private DataRow row;
		private SPListItem listItem;

		private string serverRelativeUrl;

		internal AssignmentWrapperWFAssignmentImpl(DataRow theRow , string theServerRelativeUrl)
		{
			this.row = theRow;
			this.serverRelativeUrl = theServerRelativeUrl;
		}
		
		public long getId()
		{
			return (long)row["AssignmentId"];		
		}

		public int getStatus()
		{
			return (int)row["AssignmentStatusCode"];
		}
		
		public DateTime getDueDate()
		{
			// A missing date becomes DateTime.MinValue, which isOverdue and isWarning take as no
			// due date.
			DateTime theReturn = DateTime.MinValue;
			if (row["DueDate"] is DateTime)
			{
				theReturn = (DateTime)row["DueDate"];
			}
			return theReturn;
		}

		public DateTime getReviewDate()
		{
			DateTime theReturn = DateTime.MinValue;
			if (row["ReviewDate"] is DateTime)
			{
				theReturn = (DateTime)row["ReviewDate"];
			}
			return theReturn;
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
		
		/// <summary>
		/// The Context and Context2 columns hold the web and site guids as strings.
		/// </summary>
		public Guid getWebGuid()
		{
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
			// The column is stored as an int; only the value 1 counts as true.
			return ((int)row["RequireReview"] == 1);
		}

		public bool isValid()
		{
			logger.Info("Entering");
			bool theReturn = row != null;
			logger.Debug("Return: {0}", theReturn);
			logger.Info("Exiting");
			return theReturn;
		}

		public bool isOverdue()
		{
			if (getDueDate() == DateTime.MinValue)
			{
				return false;
			}
			// Compares against UtcNow, so the due date is treated as UTC: due 10:00 with now 10:01
			// gives a negative span and true.
			DateTime now = DateTime.UtcNow;
			TimeSpan diff = getDueDate().Subtract(now);
			return (diff.TotalMilliseconds < 0);
		}

		public bool isWarning()
		{
			Core.IConfigurationFactory configFactory = (Core.IConfigurationFactory)Core.InstanceFactory.GetInstance().GetClassInstance(typeof(Core.IConfigurationFactory));
			SVCore.SVConfigurationContext context = new SVCore.SVConfigurationContext(getSiteGuid(), getWebGuid());
			Core.IConfiguration config = configFactory.GetConfiguration(context);
			string val = config.GetValue("ColorWarningThreshold", "7");
			int warningThreshold = Convert.ToInt32(val);
			string warningThresholdUnits = config.GetValue("ColorWarningThresholdUnits", "days");
			// Any unit other than hours, compared case-insensitively, is treated as days: the
			// default 7 days becomes 168 hours, so a due date 100 hours away warns and one 200
			// hours away does not.
			if (0 != String.Compare("hours", warningThresholdUnits, true))
			{
				warningThreshold *= 24;
			}
			if (getDueDate() == DateTime.MinValue)
			{
				return false;
			}

			DateTime now = DateTime.UtcNow;
			TimeSpan diff = getDueDate().Subtract(now);
			// An overdue date gives a negative span and so also counts as a warning.
			return (diff.TotalHours < warningThreshold);
		}

		public string getServerRelativeUrl(string theUrl)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled) logger.Debug("URL: {0}", theUrl);
			theUrl = theUrl.Replace("AssignmentId", "SVAssignmentId");
			string url = SPEncode.UrlEncode(theUrl);
			string query = "";
			string layoutsPath = "/_layouts";
			// If the URL can't be opened as a site, the error is logged and the default /_layouts
			// path is kept.
			try
			{
				using (SPSite tempSite = new SPSite(theUrl))
				{
					layoutsPath = SVCore.SVCoreUtility.GetLayoutsPath(tempSite.CompatibilityLevel);
				}
			}
			catch (Exception e)
			{
				logger.Error(e.Message, e);
			}
			// With layouts path /_layouts and id 42, the tail is
			// /_layouts/assignment_completion.zentevex.aspx?SVAssignmentId=42&Url= followed by the
			// encoded incoming URL.
			string theReturn = SharePoint.Impl.SVUtility.StripTrailingSlash(
				serverRelativeUrl) + layoutsPath + query +
				"/assignment_completion.zentevex.aspx?" + "SVAssignmentId=" + getId() +
				"&Url=" + url;
			if (logger.IsDebugEnabled) logger.Debug("Return: {0}", theReturn);
			trace_logger.Exiting();
			return theReturn;
		}

		public string getCompleteUrl(string theUrl)
		{
			trace_logger.Entering();
			theUrl = theUrl.Replace("AssignmentId", "SVAssignmentId");
			if (logger.IsDebugEnabled) logger.Debug("Return: {0}", theUrl);
			trace_logger.Exiting();
			return theUrl;
		}

		public string getTaskName()
		{
			return (string)row["ActivityName"];
		}

		public string getTitle()
		{
			string title = "";
			// Falls back to the list item's Title when the row's title is null, DBNull or empty;
			// it stays empty if no list item is found.
			if (row["TaskItemTitle"] != null && row["TaskItemTitle"] != DBNull.Value)
			{
				title = (string)row["TaskItemTitle"];
			}

			if (title == null || title.Length == 0)
			{
				SPListItem listItem = getListItem(null);
				if (listItem != null)
				{
					title = (string)listItem["Title"];
				}
			}
			return title;
		}
		
		public string getSite()
		{
			return (string)row["ContextPath"];
		}

		/// <summary>
		/// Finds the item by reference id in the site and web named by the row's guids. A
		/// ListItemNotFoundException is rethrown from the delegate, while any other failure gives
		/// null and caches nothing.
		/// </summary>
		public SPListItem getListItem(System.Collections.Hashtable theWebCache)
		{
			SPSecurity.CodeToRunElevated doWORK = null;
			SPListItem theReturn = listItem;

			if (theReturn == null)
			{
				if (doWORK == null)
					{doWORK = delegate {
						try
						{
							using (SVCore.SiteWebPair pair = SVCore.SVCoreUtility.GetSiteWebPair(getSiteGuid(), getWebGuid()))
							{
								SPSite tempSite = pair.Site;
								SPWeb tempWeb = pair.Web;
								listItem = SharePoint.Impl.SVUtility.GetListItem(getReferenceId(), tempWeb);
								theReturn = listItem;
							}
						}
						catch (ZenteVex.SharePoint.Impl.ListItemNotFoundException)
						{
							throw;
						}
						catch (Exception)
						{
							theReturn = null;
						}
						};}
				SVCore.SVCoreUtility.RunWithElevatedPrivileges(doWORK); 
			}
			return theReturn;
		}
	}
}
