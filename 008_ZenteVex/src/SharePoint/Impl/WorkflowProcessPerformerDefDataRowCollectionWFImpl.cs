/*
 * Adapts a list of performer-definition rows to a read-only collection interface, and defines the
 * row type that holds one performer definition's process id, name, creation date, process name and
 * configuration context. Only IsValidItem does real work. It opens a workflow context, fetches the
 * process and its definition, and reports false when a site/web pair cannot be opened from the two
 * Guids stored in the definition.
 */
using System;
using System.Collections;
using ZenteVex.Model;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// For WorkflowPerformers this is just a simple wrapper around an IList
	/// </summary>
	public class WorkflowProcessPerformerDefDataRowCollectionWFImpl : IWorkflowProcessPerformerDefDataRowCollection
	{
		/// <summary>
		/// The caller's list is kept by reference. GetList returns the same object, so changes made
		/// through it show up in Count and the indexer.
		/// </summary>
		private IList list;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="theList"></param>
		public WorkflowProcessPerformerDefDataRowCollectionWFImpl(IList theList)
		{
			list = theList;
		}

		public int Count
		{
			get
			{
				return list.Count;
			}
		}

		public IWorkflowProcessPerformerDefDataRow this[int index]
		{
			get
			{
                // Each element is cast on access, so elements that do not implement the row
                // interface fail with InvalidCastException.
                return (IWorkflowProcessPerformerDefDataRow)(list[index]);
			}
		}

        /// <summary>
        /// Expose the internal list
        /// </summary>
        /// <returns></returns>
        public IList GetList()
        {
            return list;
        }
	}

	/// <summary>
	/// An impl for WorkflowProcessPerformerDefDataRow
	/// </summary>
	public class WorkflowProcessPerformerDefDataRowWFImpl : IWorkflowProcessPerformerDefDataRow
	{
        private static SVLogger logger =SVLogManager.GetLogger("ZenteVex.SharePoint.Impl.WorkflowProcessPerformerDefDataRowWFImpl");

        private Int64 processId;    // IWFProcess.getID converted to Int64
        private String performerDefName;
		private String processName;
		private DateTime creationDate;

        /// <summary>
        /// Supplies both the workflow context and the svDT converter that IsValidItem uses for its
        /// fetches.
        /// </summary>
        private SVConfigurationContext configurationContext;

		/// <summary>
		/// Constructor.
		/// </summary>
        /// <param name="theProcessId"></param>
		/// <param name="thePerformerDefName"></param>
        /// <param name="theCreationDate"></param>
		/// <param name="theProcessName"></param>
		/// <param name="theConfigurationContext"></param>
		public WorkflowProcessPerformerDefDataRowWFImpl(Int64 theProcessId,
                                                        String thePerformerDefName,
                                                        DateTime theCreationDate,
												        String theProcessName, SVConfigurationContext theConfigurationContext)
		{
            processId = theProcessId;
            performerDefName = thePerformerDefName;
            creationDate = theCreationDate;
			processName = theProcessName;
			configurationContext = theConfigurationContext;
		}

		public Int64 ProcessId
		{
			get
			{
				return processId;
			}
		}


		public String PerformerDefName
		{
			get
			{
                return performerDefName;
			}
		}


		public DateTime CreationDate
		{
			get
			{
				return creationDate;
			}
		}

		public String ProcessName
		{
			get
			{
				return processName;
			}
		}

		public bool IsValidItem
		{
			get
			{
				// Return false if there is a problem with the item ref in the workflow.
				bool ret_value = true;

				// Only the Guid parsing and the site/web opening inside the try turn errors into
				// false. Failures in the fetch calls above it propagate to the caller.
				using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(configurationContext))
				{

					WFContext context  = contextWrapper.GetContext();
					WFProcess process = WFProcess.fetch(context, ProcessId, configurationContext.svDT);
					WFProcessDef process_definition = WFProcessDef.fetch(context,
						process.getDefinitionId(), configurationContext.svDT);
					
					try
					{
						// Opening the pair is the whole test. Success keeps true, and any
						// exception, including a FormatException from a malformed Guid string,
						// gives false. The pair is disposed at once.
						using (SiteWebPair pair =
                            SVCoreUtility.GetSiteWebPair(new Guid(process_definition.getContext2()),
                                                         new Guid(process_definition.getContext())))
						{
							Microsoft.SharePoint.SPSite creationSite = pair.Site;
							Microsoft.SharePoint.SPWeb creationWeb = pair.Web;
							String creationUrl = creationWeb.Url;
						}
					}
					catch (Exception)
					{
						ret_value = false;
					}
				}
				return ret_value;
			}
		}
	}
}
