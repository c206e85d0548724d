using ZenteVex.PluginHelper;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using Microsoft.SharePoint;
using MySP = Microsoft.SharePoint;
using System;
using System.Collections;
using System.Reflection;
using System.Resources;

namespace ZenteVex.Plugin
{
	/// <summary>
	/// Workflow action that moves an assignment's and/or a process's due date, either to a given
	/// date or by a timespan.
	/// </summary>
	public class AdjustDueDatePlugin : PluginCommon, IWFPluginAction
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType);
		static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType);

		protected DateTime newProcessDueDate;
		protected DateTime newAssignmentDueDate;
		protected Hashtable parsedArguments;

		public AdjustDueDatePlugin()
		{
			/*
			 * By default the new process due date and the new assignment 
			 * due dates are initialized to DateTime.MinValue. When the
			 * plug-in executes, it will check to see that these dates
			 * do NOT have their initial values to see if anything was
			 * processed. This is helpful when testing.
			 */
			newProcessDueDate = DateTime.MinValue;
			newAssignmentDueDate = DateTime.MinValue;
		}
		
		public virtual bool OnWorkFlowEvent()
		{
			trace_logger.Entering();

			// FormXml is read under elevation and used afterwards to resolve argument
			// substitutions.
			string FormXml = null;

			// elevate the privilege
			ZenteVex.SVCore.SVCoreUtility.RunWithElevatedPrivileges(delegate()
			{
				if (logger.IsDebugEnabled)
				{
					logger.Debug("About to open site: {0}", hostName + relativeURL);
				}
				using (ZenteVex.SVCore.SiteWebPair pair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
				{
					SPSite site = pair.Site;
					SPWeb web = pair.Web;

					logger.Info("About to open list.");
					logger.Debug("List Name: {0}", listName);
					SPList list = web.Lists[listName];
					logger.Info("Opened list.");
					logger.Info("About to get list item.");
					logger.Debug("List Item: {0}", itemId);
					SPListItem listItem = list.GetItemById(itemId);
					logger.Info("Got list item.");

					// This throws if the FormXml field is empty (null).
					FormXml = listItem["FormXml"].ToString();
				}
			});

			Hashtable theArgumentsHashtable = ParseArguments(arguments, FormXml);
			ProcessArgumentSubstitutions(theArgumentsHashtable, FormXml);
			parsedArguments = theArgumentsHashtable;

			WFContext context = null;
			try
			{
				SVDateTime svNow = new SVDateTime(hostName + relativeURL);
				context = GetContext(hostName + relativeURL);
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Assignment Id: {0}", theArgumentsHashtable["assignmentid"]);
					logger.Debug("Date: {0}", theArgumentsHashtable["date"]);
					logger.Debug("Process Id: {0}", theArgumentsHashtable["processid"]);
					logger.Debug("Timespan: {0}", theArgumentsHashtable["timespan"]);
				}
				// there can be assignment id, process id, both, or none
				DateTime newDueDate = DateTime.MinValue;
				// MinValue marks "not supplied" for both values. When "date" is present,
				// "timespan" is ignored.
				TimeSpan timeSpan = TimeSpan.MinValue;
				if (theArgumentsHashtable["date"] != null)
				{
					newDueDate   = DateTime.Parse((string)theArgumentsHashtable["date"]);
					// Convert the entered date to UTC.
					newDueDate = newDueDate.ToUniversalTime();
				}
				else if (theArgumentsHashtable["timespan"] != null)
				{
					timeSpan = TimeSpan.Parse((string)theArgumentsHashtable["timespan"]);
				}
				// With neither a date nor a timespan nothing is stored, and the result fields keep
				// MinValue.
				if (newDueDate != DateTime.MinValue || timeSpan != TimeSpan.MinValue)
				{
					// work on the assignment
					if (theArgumentsHashtable["assignmentid"] != null)
					{
						String assignmentId = (string)theArgumentsHashtable["assignmentid"];
						WFAssignment assignment = WFAssignment.fetch(context,Convert.ToInt64(assignmentId),svNow);
						if (assignment != null)
						{
							if (timeSpan != TimeSpan.MinValue)
							{
								WFProcess process = WFProcess.fetch(context,assignment.getProcessId(),svNow);
								// The calendar context comes from the owning process's definition,
								// so the process is fetched just for it.
								SVConfigurationContext configurationContext = new SVConfigurationContext(new Guid(process.getDefinition().getContext2()), new Guid(process.getDefinition().getContext()));
								// The timespan's total hours, truncated, are what is passed.
								// "1.12:00:00" gives 36; "00:30" gives 0.
								assignment.setDueDate(WFDateTime.addBusinessDays(assignment.getDueDate(),(int)timeSpan.TotalHours, configurationContext));
							}
							else
							{
								// Do NOT call method WFDateTime.LocalToUTC in this case because the source of the date
								// is from a form which will already have been converted to UTC.
								assignment.setDueDate(newDueDate);
							}
							assignment.store(context);
                            newAssignmentDueDate = assignment.getDueDate();
						}
					}
					// work on the process
					if (theArgumentsHashtable["processid"] != null)
					{
						String stringProcessId = (string)theArgumentsHashtable["processid"];
						WFProcess process = WFProcess.fetch(context,Convert.ToInt64(stringProcessId),svNow);
						if (process != null)
						{
							if (timeSpan != TimeSpan.MinValue)
							{
								SVConfigurationContext configurationContext = new SVConfigurationContext(new Guid(process.getDefinition().getContext2()), new Guid(process.getDefinition().getContext()));
								process.setDueDate(WFDateTime.addBusinessDays(process.getDueDate(),(int)timeSpan.TotalHours, configurationContext));
							}
							else
							{
								// Do NOT call method WFDateTime.LocalToUTC in this case because the source of the date
								// is from a form which will already have been converted to UTC.
								process.setDueDate(newDueDate);
							}
							process.store(context);
                            newProcessDueDate = process.getDueDate();
						}
					}
				}
			}
			finally
			{
				// Closing in finally releases the connection even when parsing, fetch or store
				// throws.
				if (context != null)
				{
					context.closeConnection();
				}
			}
			trace_logger.Exiting();

			return true;
		}
	}
}
