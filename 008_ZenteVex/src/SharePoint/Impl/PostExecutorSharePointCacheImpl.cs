/*
 * Refreshes a workflow process record with data taken from its SharePoint list item: the item's
 * title and its XML. An instance is built from either an assignment or a process. Execute reloads
 * the process with fetch, using the assignment's process id when one was given, and opens the site
 * and web named by the definition's two context values through the elevation helper. It then reads
 * the referenced list item and stores the process back. A flag turns later Execute calls on the
 * same instance into no-ops.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Mail;
using System.Reflection;
using System.Resources;
using Microsoft.SharePoint;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;


namespace ZenteVex.SharePoint.Impl
{
	public class PostExecutorSharePointCacheImpl
		: IWFPostExecutor
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger
			("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger
			("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm
			= new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

		private WFProcess process;
		private WFAssignment assignment;

		/// <summary>
		/// Set only after Execute reaches its end, so a run that throws leaves it false and a later
		/// call tries again.
		/// </summary>
		private bool processed;

		public PostExecutorSharePointCacheImpl
			(WFAssignment theAssignment)
		{
			assignment = theAssignment;
		}

		public PostExecutorSharePointCacheImpl
			(WFProcess theProcess)
		{
			process = theProcess;
		}

		public void Execute(WFContext theContext)
		{
			trace_logger.Entering();

			if (!processed)
			{
				WFProcess theProcess = process;

				bool fetched = false;
				if (assignment != null)
				{
					theProcess = WFProcess.fetch(theContext, assignment.getProcessId(), assignment.svDT);
					fetched = true;
				}

				if (!fetched)
					theProcess = WFProcess.fetch(theContext, theProcess.getId(), theProcess.svDT);

				WFProcessDef theProcessDef = theProcess.getDefinition();
				SVCoreUtility.RunWithElevatedPrivileges(
					delegate()
					{
						// getContext2 supplies the site GUID and getContext the web GUID; a value
						// that is not in GUID format makes the Guid constructor throw.
						using (SiteWebPair siteWebPair = SVCore.SVCoreUtility.GetSiteWebPair(new Guid(theProcessDef.getContext2()), new Guid(theProcessDef.getContext())))
						{
							SPSite site = siteWebPair.Site;
							SPWeb web = siteWebPair.Web;

							SPListItem listItem = SVUtility.GetListItem(theProcess.getReferenceId(), web);
							string title = GetTaskListTitle(listItem);

							theProcess.setTaskItemTitle(title);
							theProcess.setItemXml(listItem.Xml);
						}
					}
				);

				// Stored once, after both the title and the item XML have been set inside the
				// elevated block.
				theProcess.store(theContext);
			}

			processed = true;

			trace_logger.Exiting();
		}

		private string GetTaskListTitle
			(SPListItem theListItem)
		{
			trace_logger.Entering();

			string ret = SVUtility.GetListItemTitle(theListItem);

			trace_logger.Exiting();

			return ret;
		}
	}
}
