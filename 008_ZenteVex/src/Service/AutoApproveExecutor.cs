using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using System;

namespace ZenteVex.Service
{
	/// <summary>
	/// The "autoapprove" job that the engine queues for an assignment whose activity has a default
	/// period (WFEvent): when it falls due and the assignment is still active or pending, the
	/// assignment is approved and marked auto-approved.
	/// </summary>
	public class AutoApproveExecutor : ExecutorCommon, IServiceExecutor
	{

        private static ZenteVex.SVCore.SVLogger logger =
            ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static ZenteVex.SVCore.SVLogger trace_logger =
            ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());

		public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
		{
            trace_logger.Entering();
			ServiceExecutorReturn serviceExecutorReturn = null;
            try
			{
				long theAssignmentId = this.AssignmentId;
				long theProcessId = 0L;
				Guid siteId = Guid.Empty;
				Guid webId = Guid.Empty;
				Guid listId = Guid.Empty;
				bool isOpen = false;

				// The first context, opened from the configuration, only reads the assignment,
				// process and definition to learn the site, web and list. The completion then runs
				// in a second context opened on those.
				using (ContextWrapper theWrapper = SVUtility.GetContextWrapper(theConfig.ConfigurationContext))
				{
					WFContext context = theWrapper.GetContext();
					WFAssignment theAssignment = WFAssignment.fetch(context, theAssignmentId, theConfig.ConfigurationContext.svDT);
					// A missing assignment, or one in any other state, is left alone, and the job
					// still returns OK.
					if (theAssignment != null && (theAssignment.getStatus() == WFAssignmentState.Active || theAssignment.getStatus() == WFAssignmentState.Pending))
					{
						WFProcess theProcess = WFProcess.fetch(context, theAssignment.getProcessId(), theConfig.ConfigurationContext.svDT);
						ReferenceId theRefId = new ReferenceId(theProcess.getReferenceId());
						WFProcessDef theDefinition = WFProcessDef.fetch(context, theProcess.getDefinitionId(), theConfig.ConfigurationContext.svDT);
						// The definition holds the site GUID in its second context value and the
						// web GUID in its first. A value that is not a GUID makes the constructor
						// throw; the catch below handles it.
						siteId = new Guid(theDefinition.getContext2());
						webId = new Guid(theDefinition.getContext());
						listId = new Guid(theRefId.GetListGuid());
						theProcessId = theProcess.getId();
						isOpen = true;
					}
				}
				if (isOpen)
				{
					using (ContextWrapper theWrapper = SVUtility.GetContextWrapper(siteId, webId, listId))
					{
                        WFContext context = theWrapper.GetContext();
                        // The process is fetched again in the new context, because the first
                        // context has been disposed by now.
                        WFProcess theProcess = WFProcess.fetch(context, theProcessId, theConfig.ConfigurationContext.svDT);
						theProcess.setLicenseHook((ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook)));
						theProcess.setVariableImpl(new VariablesSPImpl(siteId, webId, listId, context));
						theProcess.setDispositionInterface(new DispositionSPImpl(2));
						context.setXmlSource(new XmlSourceProcessImpl(theProcess.getId(), theProcess));
						SVUtility.AddDefaultContextImplementations(context);
						theProcess.CompleteAssignment(context, 0, theAssignmentId, true, "", null, true);
					}
				}
				serviceExecutorReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
			}
			catch (Exception e)
			{
                // Any failure is logged and handed back in the return value instead of being
                // thrown.
                logger.Error("Exception thrown: {0}", e.ToString());
				serviceExecutorReturn = new ServiceExecutorReturn(e);
			}

            trace_logger.Exiting();
            return serviceExecutorReturn;
        }
    }
}
