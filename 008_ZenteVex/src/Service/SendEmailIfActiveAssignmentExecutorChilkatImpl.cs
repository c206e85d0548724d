/*
 * Sends the Chilkat email only while a workflow assignment is still Active or Pending, and records
 * on the assignment which notification went out. Execute fetches the assignment by AssignmentId;
 * if it is live, it fetches the process and process definition, opens that definition's site and
 * web, and calls SendEmailExecutorChilkatImpl.Execute. Afterwards it sets the reminder or late
 * flag according to Type and stores the assignment. A successful send with Type 4, whose activity
 * has an overdue reminder frequency, returns the next reminder time instead of OK.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Serialization;
using System.ServiceModel;
using Microsoft.SharePoint;
using System.Reflection;
using ZenteVex.SVCore;
using System.Net.Mail;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;

namespace ZenteVex.Service
{
	[DataContract]
	public class SendEmailIfActiveAssignmentExecutorChilkatImpl : SendEmailExecutorChilkatImpl
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    	private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    	private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

		private int type;
		private long assignmentId;
		
		public SendEmailIfActiveAssignmentExecutorChilkatImpl() : base()
		{
		}
		
		public int Type
		{
		    set
		    {
		        this.type = value;
		    }
		    get
		    {
		        return type;
		    }
		}
		
		public long AssignmentId
		{
		    set
		    {
		        this.assignmentId = value;
		    }
		    get
		    {
		        return assignmentId;
		    }
		}

		override public ServiceExecutorReturn Execute (ServiceExecutorConfig theConfig)
		{
			ServiceExecutorReturn serviceExecutorReturn = null;
			
			try
			{
				// An AssignmentId of 0 or less skips the send and returns OK, and so does a
				// missing assignment or one that is neither Active nor Pending.
				if(assignmentId > 0)
				{
					using(ContextWrapper wrapper = SVUtility.GetContextWrapper(theConfig.ConfigurationContext))
					{
						WFContext workFlowContext = wrapper.GetContext();
						WFAssignment theWFAssignment = WFAssignment.fetch(workFlowContext, assignmentId,theConfig.ConfigurationContext.svDT);
				
						if(theWFAssignment != null)
						{
							if(((ZenteVex.WorkFlow.WFAssignmentState)theWFAssignment.getStatus() == WFAssignmentState.Active) || ((ZenteVex.WorkFlow.WFAssignmentState)theWFAssignment.getStatus() == WFAssignmentState.Pending))
							{
								WFProcess theProcess = WFProcess.fetch(workFlowContext, theWFAssignment.getProcessId(),theConfig.ConfigurationContext.svDT);
								WFProcessDef wfProcessDef = WFProcessDef.fetch(workFlowContext, theProcess.getDefinitionId(),theConfig.ConfigurationContext.svDT);
								
								// The process definition's getContext2 and getContext values are
								// parsed as the site and web Guids; a value that is not a Guid
								// throws and becomes an error return.
								using ( SiteWebPair pair = SVCoreUtility.GetSiteWebPair(new System.Guid(wfProcessDef.getContext2()), new System.Guid(wfProcessDef.getContext())) )
								{
								SPWeb web = pair.Web;
								SPListItem listItem = SVUtility.GetListItem(theProcess.getReferenceId(), web);
								
								// An exception rethrown by the Chilkat sender lands in this
								// method's catch before the flags are stored, so in that case the
								// assignment stays unmarked.
								serviceExecutorReturn = base.Execute (theConfig);
								
								//Update the assignment's last cycle, as appropriate
								switch(type)
								{
								case (int)WFEventType.Reminder://Reminder
									theWFAssignment.setReminderNotified(true);
									break;
								case (int)WFEventType.PastDue://Late
									theWFAssignment.setLateNotified(true);
									break;
								}
							
								theWFAssignment.store(workFlowContext);
								
								//If successful and late notification, update reminder time
								if(serviceExecutorReturn != null && serviceExecutorReturn.Type == ServiceExecutorReturnResult.OK && type == 4)
								{
									// The activity definition is looked up from the assignment's
									// id, using the configuration's svDT.
									ZenteVex.WorkFlow.WFActivityDef activityDef = SVUtility.GetActivityDef(workFlowContext, theWFAssignment.getId(), theConfig.ConfigurationContext.svDT);
									if(activityDef.getOverdueReminderFrequency() > 0)
									{
										//Add on the reminder frequency (in hours)
										DateTime nextOverdueReminder = DateTime.Now.AddHours(activityDef.getOverdueReminderFrequency());
										serviceExecutorReturn = new ServiceExecutorReturn(nextOverdueReminder);
									}
								}
								}
							}
						}
						
					}
				}
				
				// Every path that set no result reports OK.
				if(serviceExecutorReturn == null)
				{
					serviceExecutorReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
				}
			}
			catch(Exception e)
			{
				// Errors are logged and returned rather than thrown.
				logger.Error(e.ToString());
				serviceExecutorReturn = new ServiceExecutorReturn(e);
			}
			return serviceExecutorReturn;
		}
	}
}
