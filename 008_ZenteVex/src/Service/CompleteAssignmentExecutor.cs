/*
 * Completes the workflow assignment whose internal tag matches this executor's tag for the current
 * process. A first pass uses a context built from the configuration to find the assignment. It
 * records the process and assignment IDs, the site and web GUIDs from the process definition, and
 * the list GUID from the process reference ID. A second context scoped to those GUIDs then
 * refetches the process, attaches license, variable, disposition and XML source implementations,
 * and completes the assignment. Exceptions are logged and returned wrapped rather than thrown.
 */
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using System;

namespace ZenteVex.Service
{
	public class CompleteAssignmentExecutor : ExecutorCommon, IServiceExecutor
	{

        private static ZenteVex.SVCore.SVLogger logger =
            ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static ZenteVex.SVCore.SVLogger trace_logger =
            ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static ZenteVex.SVCore.SVLogger timer_logger =
            ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());    

		public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
		{
            trace_logger.Entering();
			ServiceExecutorReturn serviceExecutorReturn = null;
            try
			{
				WFProcess theProcess = null;
				
                Guid siteId = Guid.Empty;
				Guid webId = Guid.Empty;
				Guid listId = Guid.Empty;
				long theProcessId = 0L;
				long theAssignmentId = 0L;
				// Set only on a tag match; without one, the second phase is skipped and OK is
				// still returned.
				bool foundIt = false;

				using (ContextWrapper theWrapper = SVUtility.GetContextWrapper(theConfig.ConfigurationContext))
				{
					WFContext context = theWrapper.GetContext();
					object[] assignments = WFAssignment.QueryByProcessId(context, this.ProcessId, true, theConfig.ConfigurationContext.svDT);
					for (int i = 0; i < assignments.Length; i++)
					{
						WFAssignment theAssignment = (WFAssignment)assignments[i];
						if (theAssignment.getInternalTag() == this.Tag)
						{
							theAssignmentId = theAssignment.getId();
							// The process is fetched here only to read its definition and
							// reference IDs; it is fetched again under the scoped context.
							theProcess = WFProcess.fetch(context, theAssignment.getProcessId(), theConfig.ConfigurationContext.svDT);
							ReferenceId theRefId = new ReferenceId(theProcess.getReferenceId());
							WFProcessDef theDefinition = WFProcessDef.fetch(context, theProcess.getDefinitionId(), theConfig.ConfigurationContext.svDT);
							// A stored value that is not a GUID makes the Guid constructor throw,
							// which the outer catch turns into a failure return.
							siteId = new Guid(theDefinition.getContext2());
							webId = new Guid(theDefinition.getContext());
							// The list GUID is parsed from the process reference ID, so it must
							// hold a list GUID.
							listId = new Guid(theRefId.GetListGuid());
							theProcessId = theAssignment.getProcessId();
							foundIt = true;
							break;
						}
					}
				}
				if (foundIt)
				{
					using (ContextWrapper theWrapper = SVUtility.GetContextWrapper(siteId, webId, listId))
					{

                        WFContext context = theWrapper.GetContext();
                        // Refetching under the list-scoped context ties the implementations
                        // attached below to that context.
                        theProcess = WFProcess.fetch(context, theProcessId, theConfig.ConfigurationContext.svDT);

						logger.Info("About to set the license hook.");
						ILicenseHook licenseHook = (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));
						theProcess.setLicenseHook(licenseHook);
						logger.Info("Set the license hook.");

						logger.Info("About to set the variables implementation.");
						VariablesSPImpl theVars = new VariablesSPImpl(siteId, webId, listId, context);
						theProcess.setVariableImpl(theVars);
						logger.Info("Set the variables implementation.");

						logger.Info("About to set the disposition impl.");
						theProcess.setDispositionInterface(new DispositionSPImpl(2));
						logger.Info("Set the disposition impl.");

						logger.Info("About to set the XML source.");
						// The XML source is keyed by the refetched process's own ID and attached
						// to the context before completion.
						context.setXmlSource(new XmlSourceProcessImpl(theProcess.getId(), theProcess));
                        logger.Info("Set the XML source.");

						SVUtility.AddDefaultContextImplementations(context);
						// Completion uses the assignment ID recorded during the first pass.
						theProcess.CompleteAssignment(context, 0, theAssignmentId, true, "", "");
					}
				}
				serviceExecutorReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
			}
			catch (Exception e)
			{
                logger.Error("Exception thrown: {0}", e.ToString());
				serviceExecutorReturn = new ServiceExecutorReturn(e);
			}

            trace_logger.Exiting();
            return serviceExecutorReturn;

        }
    }
}
