namespace ZenteVex.WorkFlow
{
	/// <summary>
	/// This class represents an obsolete process definition.
	/// </summary>
	public class ObsoleteProcessDefinitions
	{
		#region Instance Variables

		/// <summary>
		/// Both counts are plain holders; nothing here checks them against the number of entries in
		/// ProcessDefinitionIDs.
		/// </summary>
		private int  intTotalObsoletedProcDefs;
		private int  intProcessesHavingWorkflowData;
		private System.Collections.ArrayList  lstProcessDefinitionIDs = new System.Collections.ArrayList();

		
		#endregion Instance Variables
		#region Constructor
	
		/// <summary>
		/// Default constructor.
		/// </summary>
		public ObsoleteProcessDefinitions()
		{
		}
		#endregion Constructor
		#region Properties
	
		/// <summary>
		/// Returns the count of the total obsoleted process definitions from the system database.
		/// </summary>
		public int TotalObsoletedProcDefs
		{
			get
			{
				return this.intTotalObsoletedProcDefs;
				}
			set
			{
				this.intTotalObsoletedProcDefs = value;
			}
		}
		
		/// <summary>
		/// Returns the count of the total process definitions having associated workflows.
		/// </summary>
		public int ProcessesHavingWorkflowData
		{
			get
			{
				return this.intProcessesHavingWorkflowData;
				}
			set
			{
				this.intProcessesHavingWorkflowData = value;
			}
		}
		
		/// <summary>
		/// Returns the ArrayList of the process definition IDs that have associated workflows.
		/// </summary>
		public System.Collections.ArrayList ProcessDefinitionIDs
		{
			get
			{
				return this.lstProcessDefinitionIDs;}
			// Setting this replaces the list outright, so it can become null and later readers
			// must allow for that.
			set
			{
				this.lstProcessDefinitionIDs = value;
			}
		}
		#endregion Properties
	
	}
}
