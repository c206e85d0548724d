using System;
using System.Collections;
using ZenteVex.Core;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

using System.IO;


namespace ZenteVex.View
{
	/// <summary>
	/// Holds every input a performer resolution manager needs to build its markup; nothing is
	/// checked or copied, only stored.
	/// </summary>
	public class PerformerResolutionManagerGetMarkupContext
	{		
		/// <summary>
		/// All references are stored as given, so the hashtables and lists are shared with the
		/// caller.
		/// </summary>
		public   PerformerResolutionManagerGetMarkupContext
		(
			SVTransactionContext theTransactionContext,
			IWFPerformerDef thePerformerDef, 
			WFProcessDef theProcessDef, 
			Guid theSiteId,
			Guid theWebId, 
			Hashtable theUserIdTable, 
			string theCurrentUserName, 
			Hashtable theOptions, 
			Hashtable theGroupData, 
			string theLabeledAssignmentName,
			string theReferenceId, 
			string theFormXml, 
			bool theAllowNone, 
			bool theDeferLoading,
			bool theReassignSwimLane, 
			int theDisplayType,
			int theSwimlaneBehavior,
			bool theComplete,
			IList theActorInfos,
			WFProcess theProcess,
			WFAssignment theAssignment,
			string theCurrentSwimLane,
			string theControlSwimLane,
			string theBinding,
			IList theSelectedUsers,
			int theCurrentIndex,
			Hashtable theCache, 
			SVDateTime thesvDT,
			WFContext theContext)
		{
			transactionContext = theTransactionContext;
			performerDef = thePerformerDef;
			processDef = theProcessDef;
			siteId = theSiteId;
			webId = theWebId;
			userIdTable = theUserIdTable;
			currentUserName = theCurrentUserName;
			options = theOptions;
			groupData = theGroupData;
			labeledAssignmentName = theLabeledAssignmentName;
			referenceId = theReferenceId;
			formXml = theFormXml;
			allowNone = theAllowNone;
			deferLoading = theDeferLoading;
			reassignSwimLane = theReassignSwimLane;
			displayType = theDisplayType;
			swimlaneBehavior = theSwimlaneBehavior;
			complete = theComplete;
			actorInfos = theActorInfos;
			process = theProcess;
			assignment = theAssignment;
			currentSwimLane = theCurrentSwimLane;
			controlSwimLane = theControlSwimLane;
			binding = theBinding;
			selectedUsers = theSelectedUsers;
			currentIndex = theCurrentIndex;
			cache = theCache;
			_svDT = thesvDT;
			context = theContext;
		}

		public SVDateTime svDT
		{
			get
			{
				return _svDT;
			}
		}

		public SVTransactionContext TransactionContext
		{
			get
			{
				return transactionContext;
			}
		}

		public IWFPerformerDef PerformerDef
		{
			get
			{
				return performerDef;
			}
		}

		public  WFProcessDef ProcessDef
		{
			get
			{
				return processDef;
			}
		}

		public Guid SiteId
		{
			get
			{
				return siteId;
			}
		}

		public Guid WebId
		{
			get
			{
				return webId;
			}
		}


		public Hashtable UserIdTable
		{
			get
			{
				return userIdTable;
			}
		}

		public Hashtable Options
		{
			get
			{
				return options;
			}
		}

		public string CurrentUserName
		{
			get
			{
				return currentUserName;
			}
		}

		public Hashtable GroupData
		{
			get
			{
				return groupData;
			}
		}
		public string LabeledAssignmentName
		{
			get
			{
				return labeledAssignmentName;
			}
		}

		public string ReferenceId
		{
			get
			{
				return referenceId;
			}
		}

		public string FormXml
		{
			get
			{
				return formXml;
			}
		}

		public bool ReassignSwimLane
		{
			get {return reassignSwimLane;}
		}

		public bool AllowNone
		{
			get
			{
				return allowNone;
			}
		}

		public bool DeferLoading
		{
			get
			{
				return deferLoading;
			}
		}

		public int DisplayType
		{
			get
			{
				return displayType;
			}
		}

		public int SwimlaneBehavior
		{
			get
			{
				return swimlaneBehavior;
			}
		}

		public bool Complete
		{
			get
			{
				return complete;
			}
		}

		public IList ActorInfos
		{
			get
			{
				return actorInfos;
			}
		}

		public WFProcess Process
		{
			get
			{
				return process;
			}
		}

		public WFAssignment Assignment
		{
			get
			{
				return assignment;
			}
		}

		/// <summary>
		/// The only settable member, so a caller can move the index forward through the binding.
		/// </summary>
		public int CurrentIndex
		{
			get
			{
				return currentIndex;
			}
			set
			{
				currentIndex = value;
			}
		}

		public string CurrentSwimLane
		{
			get
			{
				return currentSwimLane;
			}
		}

		public string ControlSwimLane
		{
			get
			{
				return controlSwimLane;
			}
		}

		public string Binding
		{
			get
			{
				return binding;
			}
		}

		public IList SelectedUsers
		{
			get
			{
				return selectedUsers;
			}
		}

		/// <summary>
		/// Shared between calls; entries written by one call can be seen by later calls that use
		/// the same table.
		/// </summary>
		public Hashtable Cache
		{
			get
			{
				return cache;
			}
		}
		public WFContext Context
		{
			get
			{
				return context;
			}
		}

		/// <summary>
		/// Builds a one-line comma-separated summary for logs; the process name is added only when
		/// a process definition exists.
		/// </summary>
		public  override string ToString()
		{
			StringWriter buffer = new StringWriter();

			if(processDef != null )
			{
				buffer.Write("Process: ");
				buffer.Write(processDef.getName());
				buffer.Write(",");
			}
			buffer.Write("Site ID: ");
			buffer.Write(siteId);
			buffer.Write(",");
			buffer.Write("Web ID: ");
			buffer.Write(webId);
			buffer.Write(",");
			buffer.Write("Current User Name: ");
			buffer.Write(currentUserName);
			buffer.Write(",");
			buffer.Write("Reference Id: ");
			buffer.Write(referenceId);
			buffer.Write(",");
			buffer.Write("Form XML: ");
			// The whole form XML goes into this text, so it can be long.
			buffer.Write(formXml);
			buffer.Write(",");
			buffer.Write("Reassign Swimlane: ");
			buffer.Write(reassignSwimLane);
			buffer.Write(",");
			buffer.Write("Allow None: ");
			buffer.Write(allowNone);
			buffer.Write(",");
			buffer.Write("Defer Loading: ");
			buffer.Write(deferLoading);
			buffer.Write(",");
			buffer.Write("Display Type: ");
			buffer.Write(displayType);
			buffer.Write(",");
			buffer.Write("Complete: ");
			buffer.Write(complete);
			buffer.Write(",");
		    buffer.Write("Current Swimlane: ");
			buffer.Write(currentSwimLane);
			buffer.Write(",");
			buffer.Write("Control Swimlane: ");
			buffer.Write(controlSwimLane);
			buffer.Write(",");
			buffer.Write("Binding: ");
			buffer.Write(binding);

			// Closing a StringWriter leaves the text it holds readable through ToString.
			buffer.Close();
			return buffer.ToString();
		} // toString

		/// <summary>
		/// SharePoint transaction context
		/// </summary>
		private SVTransactionContext transactionContext;

		private IWFPerformerDef performerDef;
		
		/// <summary>
		/// The definition of the process being initialized.
		/// </summary>
		private WFProcessDef processDef;
		
		/// <summary>
		/// GUID of the current site
		/// </summary>
		private Guid siteId;
		
		/// <summary>
		/// GUID of the current web
		/// </summary>
		private Guid webId;

		/// <summary>
		/// Cache of user ids by guid
		/// </summary>
		private Hashtable userIdTable;

		/// <summary>
		/// Options coming from ZenteVex partner model
		/// </summary>
		private Hashtable options;

		/// <summary>
		/// Current user name
		/// </summary>
		private string currentUserName;

		/// <summary>
		/// Group data coming from ZenteVex partner model
		/// </summary>
		private Hashtable groupData;

		/// <summary>
		/// Current assignment id
		/// </summary>
		private string labeledAssignmentName;

		/// <summary>
		/// Reference Id of item being reassigned
		/// </summary>
		private string referenceId;

		/// <summary>
		/// The form's XML data, necessary for some performer resolution managers
		/// </summary>
		private string formXml;

		/// <summary>
		/// Whether to allow the selection of "None" in the selection dialog
		/// </summary>
		private bool allowNone;

		/// <summary>
		/// Whether the activity is being completed at a new step, or it's ongoing
		/// </summary>
		private bool complete;

		/// <summary>
		/// If the performer options contain "Deferred Loading", we need to know that the user hasn't submitted
		/// </summary>
		private bool deferLoading;

		/// <summary>
		/// Set to true if the swimlane can be reassigned to another user, otherwise false.
		/// </summary>
		private bool reassignSwimLane;

		/// <summary>
		/// Performer display type.
		/// <p>One of the following:
		/// <ul>
		/// <li>ZenteVexPerformerDelegate._RENDER_SINGLE - Provides selection of a single user.
		/// <li>ZenteVexPerformerDelegate._RENDER_MULTIPLE - Provides selection of multiple users.
		/// <li>ZenteVexPerformerDelegate._RENDER_DETERMINED - Automatically assigns task without user interaction.
		/// </ul>
		/// </p>
		/// </summary>
		private int displayType;

		/// <summary>
		/// Swimlane behavior applied to this performer definition.
		/// <p>One of the following:
		/// <ul>
		/// <li>SVConstants.SWIMLANE_CONTINUE_PROCESS - allow perfomer and process to continue without invoking swimlane.
		/// <li>SVConstants.SWIMLANE_SHARE_ASSIGNMENT - assign to users in swimlane.
		/// <li>SVConstants.SWIMLANE_REASSIGN_FROM_START - force swimlane and reset.
		/// </ul>
		/// </p>
		/// </summary>
		private int swimlaneBehavior;

		/// <summary>
		/// List of performer information from database.
		/// </summary>
		private IList actorInfos;

		/// <summary>
		/// The process instance.
		/// </summary>
		private WFProcess process;

		/// <summary>
		/// The assignment instance.
		/// </summary>
		private WFAssignment assignment;

		/// <summary>
		/// The name of the swimlane to which the performer construct is assigned.
		/// </summary>
		private string currentSwimLane;

		/// <summary>
		/// The control identifier string.
		/// </summary>
		private string controlSwimLane;

		/// <summary>
		/// Bound user ids if we're editing participants (Work in process.)
		/// </summary>
		private string binding;

		/// <summary>
		/// Ids of all users if we're editing participants (Work in process.)
		/// </summary>
		private IList selectedUsers;

		/// <summary>
		/// The current index into the bound binding of users (the caller might set this when the binding is completed.)
		/// </summary>
		private int currentIndex;

		/// <summary>
		/// Cache between method calls
		/// </summary>
		private Hashtable cache;
		
		private SVDateTime _svDT;
		
		/// <summary>
		/// Workflow context
		/// </summary>
		private WFContext context;

	}
}
