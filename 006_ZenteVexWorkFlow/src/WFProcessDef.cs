/*
 * Holds one workflow definition in memory (its settings, its activities keyed by internal tag, its
 * transitions, performers and attributes) and moves it to and from the WFPROCDEF table and its
 * child tables over the connection and transaction that a WFContext supplies. Ad hoc routes are
 * built in a fixed order: createRoute adds the start step, the addRoute*Step methods append steps
 * with rising tags, closeRoute links them in tag order and adds the approved and rejected endings,
 * and storeAll versions and saves the whole graph. The query and fetch methods fill each row
 * through loadAttributes and then load the child rows per definition, while the Design and
 * WorkflowGraphicPackage columns are read lazily on first request. createInstance turns a
 * definition into a new process under a license and context check, and the remaining methods walk
 * the transition graph or read web-service settings out of the design XML.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Collections;
using System.Xml;
using System.Data;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Diagnostics;
using System.IO;
using ZenteVex.SVCore;
using ZenteVex.SVRemotable;

namespace ZenteVex.WorkFlow
{
    // IDs and status codes are defined as 64 but BIGINT is mapped to decimal in managed world

    /// <summary>
    /// Called by all layers.  Bottom of usage chain.
    /// </summary>
	public class WFProcessDef 
	{

		//member variables
		string _context;
		/// <summary>
		/// Written as the ProcessType integer; storeAll's version lookup matches ProcessType 0 for
		/// WFDefinitionType.Process and 1 for any other type.
		/// </summary>
		WFDefinitionType _defType;
		string _name;
		string _description;
		int _version;
		WFDefinitionState _status;
		DateTime _creationDate;
		DateTime _modifiedDate;
		string _author;
		/// <summary>
		/// Maps each activity's internal tag (a boxed int) to its WFActivityDef. Because
		/// addActivityDef uses Hashtable.Add, a second activity with a tag already present throws
		/// ArgumentException, so tags must stay unique within a definition.
		/// </summary>
		Hashtable _activityDefs;
		/// <summary>
		/// Last internal tag handed out. Each route builder gives its new activity this value plus
		/// one and then raises the counter, and store writes it as LastActivityCount, so tags stay
		/// unique after a reload as well. closeRoute also uses it as the upper bound when it walks
		/// tags 2..count.
		/// </summary>
		int _actDefCount;
		/// <summary>
		/// Transitions in the order they were added; getIncomingTrans, getOutGoingTrans and the
		/// otherwise-condition rewrite all scan this list linearly.
		/// </summary>
		ArrayList _transitionDefs;
		/// <summary>
		/// Stays null until addPerformerDef or getPerformerDefs(WFContext) creates it, so the
		/// parameterless getPerformerDefs can return null on a definition that has neither added
		/// nor loaded performers.
		/// </summary>
		ArrayList _performerDefs;
		/// <summary>
		/// Design XML text. loadAttributes never reads it, so after a query it is empty until
		/// getDesign loads it on demand or setDesign supplies it.
		/// </summary>
		string _design;
        /// <summary>
        /// Set to true once _design holds the stored text, either from getDesign or from setDesign;
        /// while true, getDesign returns the cached text without touching the database.
        /// </summary>
        private bool designLoaded = false;
        private bool _emailApproval = false;
        private bool _challengeOnApproval = false;
        private bool _signatureEnabled;
        /// <summary>
        /// When non-null, createInstance asks this hook to approve the license before it creates
        /// any process; setLicenseHook is the only place it is assigned.
        /// </summary>
        private ILicenseHook _licenseHook = null;
        private int _listType;
        /// <summary>
        /// Plays the same role for workflowGraphicPackage that designLoaded plays for _design.
        /// </summary>
        private bool workflowGraphicPackageLoaded = false;
        private bool _autoLaunchOnCreate;
        private bool _autoLaunchOnEdit;
        private bool _autoLaunchOnCheckIn;
        /// <summary>
        /// Passed on to every WFProcessDef that the static queries build and to every WFProcess
        /// created by createInstance.
        /// </summary>
        private SVDateTime _svDT = null;


		string _context2 = "";
		string _contextPath = "";
		/// <summary>
		/// -1 marks a definition that has never been stored: store then issues an INSERT and reads
		/// back the generated ID, and getDesign and getWorkflowGraphicPackage skip their database
		/// reads.
		/// </summary>
		long _id = -1;
		int _duration = 1;
		long _owner = 1;
		string _docTitle = "";
		string _assignText = "";
		string _pastdueText = "";
		string _cancellationText = "";
		string _reminderText = "";
		string _exceptionText = "";
		string _groupName = "";
		/// <summary>
		/// Created here, unlike _performerDefs, so addAttributeDef and createInstance can use it
		/// without a null check.
		/// </summary>
		ArrayList _attributeDefs = new ArrayList();
		/// <summary>
		/// Starts true; loadAttributes leaves it so when the AssignByEmail column is NULL, while
		/// the other flags then keep their false default.
		/// </summary>
		bool _assignByEmail = true;
	
		/// <summary>
		/// Written on insert as EngineVersion; loadAttributes replaces it with the stored value.
		/// </summary>
		int _engineVersion = 2;

        // task list and process status list support
        private string sharePointTaskList = "";
        private string sharePointTaskListSite = "";
        private string zenteVexProcessStatusList = "";
        private string zenteVexAssignmentStatusList = "";
        private string zenteVexStatusListSite = "";

		string _overrideDuration = "";
        string workflowGraphicPackage = "";

        private string _autoLaunchOnEditColumns = "";

        // auto-attached document support
        private string autoAttachedDocumentSite = "";
        private string autoAttachedDocumentList = "";

		/// <summary>
		/// Written as the AssignStyle integer and read back with a plain cast, so stored values
		/// must match WFAssignmentStyle members.
		/// </summary>
		WFAssignmentStyle _assignmentStyle = WFAssignmentStyle.Interactive;

        /// <summary>
        /// Three shared loggers: the plain one carries debug and error output, the "Trace." one
        /// carries Entering/Exiting calls, and the "Timer." one is named the same way; the category
        /// is the declaring type's full name.
        /// </summary>
        static private SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        static private SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        static private SVLogger timer_logger =  SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Supplies the localized messages for every exception thrown here, looked up by key from
		/// the WorkFlowDef resources of this assembly.
		/// </summary>
		static private ResourceManager rm = new ResourceManager("ZenteVex.WorkFlow.WorkFlowDef", Assembly.GetExecutingAssembly());

		/// <summary>
		/// Starts a definition in Draft with no activities and a tag counter of 0; _performerDefs
		/// is left null and _id stays -1 until store or loadAttributes sets it.
		/// </summary>
		public WFProcessDef(SVDateTime svDT)
		{
			_activityDefs = new Hashtable();
			_transitionDefs = new ArrayList();
			_status = WFDefinitionState.Draft;
            _actDefCount = 0;
            this._svDT = svDT;
		}

		/// <summary>
		/// Builds a one-line summary of identity, context, status and duration; activities,
		/// transitions, performers and attributes are left out.
		/// </summary>
		public override string ToString()
		{
			StringWriter strWriter = new StringWriter();
			strWriter.Write("ID: ");
			strWriter.Write(_id);

			strWriter.Write(", Name: ");
			strWriter.Write(_name);

			strWriter.Write(", Description: ");
			strWriter.Write(_description);

			strWriter.Write(", Version: ");
			strWriter.Write(_version);

			strWriter.Write(", Type: ");
			strWriter.Write(_defType);

			strWriter.Write(", Context: ");
			strWriter.Write(_context);

			strWriter.Write(", Context2: ");
			strWriter.Write(_context2);

			strWriter.Write(", Context Path: ");
			strWriter.Write(_contextPath);

			strWriter.Write(", Status: ");
			strWriter.Write(_status);

			strWriter.Write(", Duration: ");
			strWriter.Write(_duration);

			strWriter.Close();

			return strWriter.ToString();
		}

        #region CallBacks

        /// <summary>
        /// Installs the license check that createInstance runs before creating a process; passing
        /// null turns the check off.
        /// </summary>
        public void setLicenseHook(ILicenseHook theLicenseHook)
        {
            _licenseHook = theLicenseHook;
        }

        #endregion

		/// <summary>
		/// Starts an ad hoc route: sets the list and context fields, adds a Start activity with tag
		/// 1 played by an "Originator" performer, and returns the definition. Callers then add
		/// steps and call closeRoute before storing.
		/// </summary>
		public static WFProcessDef createRoute(string name, string theRouteDescription,
			string contextName, string context2, string contextPath, string listName, int theListType, int duration, bool saveRoute, SVDateTime svDT)
		{
            trace_logger.Entering();
			WFProcessDef processDef = new WFProcessDef(svDT);

			processDef.setName(name);

			processDef.setContext(contextName);
			processDef.setContext2(context2);
			processDef.setContextPath(contextPath);
			processDef.setDocTitle(listName);
            processDef.setListType(theListType);
			processDef.setDuration(duration);

			// A null description falls back to the fixed text "Adhoc Route"; an empty string is
			// kept as given.
			if(theRouteDescription != null)
			{
				processDef.setDesc(theRouteDescription);
			}
			else
			{
				processDef.setDesc("Adhoc Route");
			}

			processDef.setAuthor("");
			processDef.setDesign("");

			processDef.setProcessType(WFDefinitionType.AdHoc);

			// A route that is not to be saved is marked AdhocRoute; otherwise it stays Draft,
			// which closeRoute later turns into Released.
			if(saveRoute == false)
			{
				processDef.setStatus(WFDefinitionState.AdhocRoute);
			}

			WFDefinitionState state = processDef.getStatus();

			//set the creation date
			DateTime creationDate = new DateTime();
			// The creation date is taken in UTC and later written unchanged by store.
			creationDate = DateTime.UtcNow;
			processDef.setCreationDate(creationDate);

			//add start actDef
			WFActivityDef actDef = new WFActivityDef();

			// The Start activity takes tag 1 because the new definition's counter is 0; closeRoute
			// depends on this by beginning its walk at getActivityDef(1).
			actDef.setName("Start Route");
			actDef.setType(WFActivityType.Start);
			actDef.setInternalTag(processDef.getActDefCount() + 1);
			actDef.setPerformer("Originator");

			// The counter is raised before addActivityDef so that the next step computes tag 2 and
			// never collides with this one.
			processDef.setActDefCount(processDef.getActDefCount() + 1);
			processDef.addActivityDef(actDef);
			// The Originator performer is a Person with an empty user name, so the performer
			// itself carries no specific user.
			processDef.addRoutePerformer("Originator", WFPerformerType.Person, "");

			trace_logger.Exiting();
			return processDef;
		}

		/// <summary>
		/// Adds a performer of the given name; a Person type puts userOrRole into the user field
		/// and any other type into the role field, leaving the other empty. No existing performer
		/// of the same name is looked for, so repeating a name adds another entry and
		/// getPerformerDef returns the first.
		/// </summary>
		internal void addRoutePerformer(string name, WFPerformerType type,
			string userOrRole)
		{

			WFPerformerDef perfDef = new WFPerformerDef();

			perfDef.setName(name);
			perfDef.setProcessDef(this);
			perfDef.setType(type);
			perfDef.setUser("");
			perfDef.setRole("");

			if(type == WFPerformerType.Person)
			{
				perfDef.setUser(userOrRole);
			}
			else
			{
				perfDef.setRole(userOrRole);
			}

			addPerformerDef(perfDef);

		}


		/// <summary>
		/// Appends an Approval step with the next free tag, its vote count, approval type, duration
		/// and replacement rule, plus default link options and texts, and registers its performer.
		/// The step's name is later written into closeRoute's approved("name") conditions, so it
		/// identifies the step in the routing expressions.
		/// </summary>
		public WFActivityDef addRouteApprovalStep(string name, string theDescription, 
			ApprovalType approvalType, int vote, string perf, WFPerformerType perfType,
			string userOrRole, int duration, bool theAllowReplacement)
		{

            trace_logger.Entering();
			WFActivityDef actDef = new WFActivityDef();

			actDef.setName(name); 
			if(theDescription != null)
			{
				actDef.setDesc(theDescription);
			}

			// The tag is the current counter plus one; with a start step and one earlier step
			// already present, this step gets tag 3.
			actDef.setInternalTag(getActDefCount() + 1);

			actDef.setType(WFActivityType.Approval);
			actDef.setVoteCount(vote);
			actDef.setApprovalType(approvalType);
			actDef.setDuration(duration);
            actDef.setAllowReplacement(theAllowReplacement);
			actDef.setMainPageLinkOption(true);
			actDef.setLinkOption(true);
			actDef.setAssignmentCompletionLinkOption(true);

			actDef.setMainPageLinkText("Main Page");
			actDef.setItemLinkText("Item");
			actDef.setAssignmentCompletionLinkText("Assignment Completion");

			// The counter is raised before the step is added so that a later step or closeRoute's
			// End step takes the next tag.
			setActDefCount(getActDefCount() + 1);

			addActivityDef(actDef);
			// The performer definition is added each time even if one with the same name exists,
			// and the step refers to it by name only.
			addRoutePerformer(perf, perfType, userOrRole);
			actDef.setPerformer(perf);
            trace_logger.Exiting();
			return actDef;
		}



		/// <summary>
		/// Appends a plain Activity step in the same way as an approval step but without vote or
		/// approval settings; its duration is set after the performer is registered.
		/// </summary>
		public WFActivityDef addRouteTaskStep(string name, string theDescription, 
			string perf, WFPerformerType perfType, string userOrRole, int duration, bool theAllowReplacement)
		{

            trace_logger.Entering();
			WFActivityDef actDef = new WFActivityDef();

			actDef.setName(name); 
			if(theDescription != null)
			{
				actDef.setDesc(theDescription);
			}
            actDef.setAllowReplacement(theAllowReplacement);
			actDef.setInternalTag(getActDefCount() + 1);

			actDef.setType(WFActivityType.Activity);
			actDef.setMainPageLinkOption(true);
			actDef.setLinkOption(true);
			actDef.setAssignmentCompletionLinkOption(true);

			actDef.setMainPageLinkText("Main Page");
			actDef.setItemLinkText("Item");
			actDef.setAssignmentCompletionLinkText("Assignment Completion");

			setActDefCount(getActDefCount() + 1);

			addActivityDef(actDef);
			addRoutePerformer(perf, perfType, userOrRole);
			actDef.setPerformer(perf);
			actDef.setDuration(duration);
            trace_logger.Exiting();
			return actDef;
		}


		/// <summary>
		/// Appends a Notification step that carries the message text; unlike approval and task
		/// steps it gets no duration or replacement rule.
		/// </summary>
		public WFActivityDef addRouteNotificationStep(string name, string theDescription,
			string message, string perf, WFPerformerType perfType, string userOrRole)
		{

            trace_logger.Entering();
			WFActivityDef actDef = new WFActivityDef();

			actDef.setName(name); 
			if(theDescription != null)
			{
				actDef.setDesc(theDescription);
			}

            actDef.setType(WFActivityType.Notification);
			actDef.setNotification(message);

			actDef.setInternalTag(getActDefCount() + 1);
			actDef.setMainPageLinkOption(true);
			actDef.setLinkOption(true);
			actDef.setAssignmentCompletionLinkOption(true);

			actDef.setMainPageLinkText("Main Page");
			actDef.setItemLinkText("Item");
			actDef.setAssignmentCompletionLinkText("Assignment Completion");

			setActDefCount(getActDefCount() + 1);

			addActivityDef(actDef);
			addRoutePerformer(perf, perfType, userOrRole);
			actDef.setPerformer(perf);
            trace_logger.Exiting();
			return actDef;
		}


		/// <summary>
		/// Finishes an ad hoc route. It adds an End-Approved step, links every step to the next one
		/// in tag order, and for each approval step adds a second transition taken when the
		/// approval fails. Steps must all be added before this runs, since the links follow tags
		/// 1..count at the time of the call.
		/// </summary>
		public void closeRoute()
		{
            trace_logger.Entering();
			WFActivityDef actDef = new WFActivityDef();

			actDef.setName("End-Approved");
			actDef.setPerformer("");
			actDef.setType(WFActivityType.End);
			actDef.setInternalTag(getActDefCount() + 1);
			actDef.setDisposition(DispositionType.Approved);

			setActDefCount(getActDefCount() + 1);

			addActivityDef(actDef);

			// The walk starts from tag 1, the Start step created by createRoute.
			WFActivityDef prevActivity = getActivityDef(1);
			int i = 1;

			bool approvalStepExists = false;

			i = 2;
			// Worked trace: start=1, approval=2, task=3, End-Approved=4 gives 1→2, 2→3 when
			// approved, 2→5 when not approved, 3→4; the walk stops adding links once the previous
			// step is an End.
			for(;i <= getActDefCount(); i++)
			{
				WFActivityDef anActivity = getActivityDef(i);
				if(prevActivity.getType() != WFActivityType.End)
				{
					WFTransDef transDef = new WFTransDef();

					transDef.setFromAct(prevActivity.getInternalTag());
					transDef.setToAct(anActivity.getInternalTag());

					addTransitionDef(transDef);

					// The failure branch targets getActDefCount()+1, a tag that does not exist
					// yet; the counter does not change inside the loop, so this is exactly the tag
					// the Xor step receives below (5 in the trace above).
					if (prevActivity.getType() == WFActivityType.Approval)
					{
						approvalStepExists = true;
						transDef.setCondition("approved(\"" + prevActivity.getName() +  "\") == true");
						WFTransDef newTransDef = new WFTransDef();
						newTransDef.setFromAct(prevActivity.getInternalTag());
						newTransDef.setToAct(getActDefCount() + 1);
						newTransDef.setCondition("approved(\"" + prevActivity.getName() +  "\") != true");
						addTransitionDef(newTransDef);						
					}
					prevActivity = anActivity;
				}
			}

			// Only routes with an approval step get the Xor step, which every failure branch
			// enters, and a Rejected End step reached from it; routes without approvals end only
			// at End-Approved.
			if (approvalStepExists)
			{
				WFActivityDef xor = new WFActivityDef();

				xor.setName("Xor");
				xor.setPerformer("");
				xor.setType(WFActivityType.Xor);
				xor.setInternalTag(getActDefCount() + 1);

				setActDefCount(getActDefCount() + 1);

				addActivityDef(xor);

				WFActivityDef endDef = new WFActivityDef();

				endDef.setName("End");
				endDef.setType(WFActivityType.End);
				endDef.setPerformer("");
				endDef.setInternalTag(getActDefCount() + 1);

				setActDefCount(getActDefCount() + 1);

				endDef.setDisposition(DispositionType.Rejected);

				addActivityDef(endDef);

				WFTransDef xorDef = new WFTransDef();
					
				xorDef.setFromAct(xor.getInternalTag());
				xorDef.setToAct(endDef.getInternalTag());

				addTransitionDef(xorDef);
			}

			// Only a Draft route becomes Released; a route marked AdhocRoute by createRoute keeps
			// that status.
			WFDefinitionState state = getStatus();
			if(state == WFDefinitionState.Draft)
			{
				setStatus(WFDefinitionState.Released);
			}
            trace_logger.Exiting();
		}

		/// <summary>
		/// Writes this definition's own row, leaving activities and other children to storeAll. It
		/// inserts when the ID is -1 and then reads the generated ID, otherwise it updates the row
		/// with the current ID; any failure is logged and rethrown wrapped in a WFException.
		/// </summary>
		public void store(WFContext context)
		{
			trace_logger.Entering();
			try
			{
                SqlCommand cmd = null;
                SqlConnection conn = null;

                conn = context.getConn();
                // The insert writes every stored column of the definition, including the design
                // and graphic package.
                if (this.getId() == -1)
                {
                    // the definition does not exist
                    cmd = new SqlCommand(
                        "insert into WFPROCDEF (Name, Description, Version, Status, CreationDate, Author, " +
                        "LastActivityCount, Duration, Design, Context, Context2, DocOrForm, AssignText, PastDueText, " +
                        "CancellationText, ReminderText, ExceptionText, ContextPath, ProcessType, GroupName, " +
                        "AssignStyle, EMailEnable, ChallengeOnApproval, AssignByEmail, SignatureEnabled, EngineVersion, " +
                        "SharePointTaskList, SharePointTaskListSite, ZenteVexProcessStatusList, ZenteVexAssignmentStatusList, " +
                        "ZenteVexStatusListSite, ListType, OverrideDuration, WorkflowGraphicPackage, AutoLaunchOnCreate, AutoLaunchOnEdit, " + 
                        "AutoLaunchOnCheckIn, AutoLaunchOnEditColumns, AutoAttachedDocumentSite, AutoAttachedDocumentList) " +
						" VALUES( @Name, @Description, @Version, @Status, @CreationDate, @Author, @LastActivityCount, @Duration, @Design, " +
                        "@Context, @Context2, @DocOrform, @AssignText, @PastDueText, @CancellationText, @ReminderText, @ExceptionText, " +
                        "@Contextpath,  @ProcessType, @GroupName, @AssignStyle, @EMailEnable, @ChallengeOnApproval, " +
                        "@AssignByEmail, @SignatureEnabled, @EngineVersion, @SharePointTaskList, @SharePointTaskListSite, " +
                        "@ZenteVexProcessStatusList, @ZenteVexAssignmentStatusList, @ZenteVexStatusListSite, @ListType, " +
                        "@OverrideDuration, @WorkflowGraphicPackage, @AutoLaunchOnCreate, @AutoLaunchOnEdit, @AutoLaunchOnCheckIn, @AutoLaunchOnEditColumns, " +
                        "@AutoAttachedDocumentSite, @AutoAttachedDocumentList) ",
                        conn
                        );
                }
                else
                {
                    // The update statement writes only name, creation date, description, status,
                    // version, author, LastActivityCount, duration and both context columns; it
                    // matches the row by ID.
                    cmd = new SqlCommand(
                        "update WFPROCDEF Set Name = @Name, CreationDate = @CreationDate, Description = @Description, " +
                        "Status = @Status, Version = @Version, Author = @Author, " +
                        "LastActivityCount = @LastActivityCount, Duration = @Duration, Context = @Context, " +
                        "Context2 = @Context2 Where ID="
                        + this.getId().ToString(),
                        conn
                        );
                }

				if (logger.IsDebugEnabled)
				{
					logger.Debug("SQL Statement: {0}", cmd);
				}

                // The command joins the context's transaction, so this write commits or rolls back
                // together with the caller's other work.
                cmd.Transaction = context.getTransaction();

                cmd.Parameters.Add("@Name", this._name);
                cmd.Parameters.Add("@EngineVersion", this._engineVersion);
                cmd.Parameters.Add("@CreationDate", this._creationDate);
				cmd.Parameters.Add("@Description", this._description);
				cmd.Parameters.Add("@Version", this._version);
				cmd.Parameters.Add("@Author", this._author);
				cmd.Parameters.Add("@LastActivityCount", this._actDefCount);
				cmd.Parameters.Add("@Duration", this._duration);
				cmd.Parameters.Add("@Status", (int)this._status);
                // Design and WorkflowGraphicPackage are bound as NText, and only when inserting,
                // because only the insert statement names them.
                if (this.getId() == -1)
                {
                    cmd.Parameters.Add(new SqlParameter("@Design", SqlDbType.NText));
                    cmd.Parameters["@Design"].Value = this._design;

                    cmd.Parameters.Add(new SqlParameter("@WorkflowGraphicPackage", SqlDbType.NText));
                    cmd.Parameters["@WorkflowGraphicPackage"].Value = this.workflowGraphicPackage;
                }
				cmd.Parameters.Add("@Context", this._context);
				cmd.Parameters.Add("@Context2", this._context2);
				cmd.Parameters.Add("@DocOrForm", this._docTitle);
                cmd.Parameters.Add("@ListType", this._listType);
				cmd.Parameters.Add("@AssignText", this._assignText);
				cmd.Parameters.Add("@PastDueText", this._pastdueText);
				cmd.Parameters.Add("@CancellationText", this._cancellationText);
				cmd.Parameters.Add("@ReminderText", this._reminderText);
				cmd.Parameters.Add("@ExceptionText", this._exceptionText);
				cmd.Parameters.Add("@ContextPath", this._contextPath);
				cmd.Parameters.Add("@ProcessType", (int)this._defType);
                cmd.Parameters.Add("@AssignStyle", (int)this._assignmentStyle);
				cmd.Parameters.Add("@GroupName", this._groupName);
				cmd.Parameters.Add("@OverrideDuration", this._overrideDuration);

                // task list & process status list columns
                cmd.Parameters.Add("@SharePointTaskList", this.sharePointTaskList);
                cmd.Parameters.Add("@SharePointTaskListSite", this.sharePointTaskListSite);
                cmd.Parameters.Add("@ZenteVexProcessStatusList", this.zenteVexProcessStatusList);
                cmd.Parameters.Add("@ZenteVexAssignmentStatusList", this.zenteVexAssignmentStatusList);
                cmd.Parameters.Add("@ZenteVexStatusListSite", this.zenteVexStatusListSite);

                // auto-attached document columns
                cmd.Parameters.Add("@AutoAttachedDocumentSite", this.autoAttachedDocumentSite);
                cmd.Parameters.Add("@AutoAttachedDocumentList", this.autoAttachedDocumentList);

                // Each boolean flag is written as the integer 1 or 0; loadAttributes reads these
                // columns back by comparing with 1.
                if (isEMailApprovalEnabled())
                {
                    cmd.Parameters.Add("@EMailEnable", 1);
                }
                else
                {
                    cmd.Parameters.Add("@EMailEnable", Int32.Parse("0"));
                }

                if (isChallengeOnApproval())
                {
                    cmd.Parameters.Add("@ChallengeOnApproval", 1);
                }
                else
                {
                    cmd.Parameters.Add("@ChallengeOnApproval", Int32.Parse("0"));
                }

                if (this.isAutoLaunchOnCreate())
                {
                    cmd.Parameters.Add("@AutoLaunchOnCreate", 1);
                }
                else
                {
                    cmd.Parameters.Add("@AutoLaunchOnCreate", Int32.Parse("0"));
                }

                if (this.isAutoLaunchOnEdit())
                {
                    cmd.Parameters.Add("@AutoLaunchOnEdit", 1);
                }
                else
                {
                    cmd.Parameters.Add("@AutoLaunchOnEdit", Int32.Parse("0"));
                }

                if (this.isAutoLaunchOnCheckIn())
                {
                    cmd.Parameters.Add("@AutoLaunchOnCheckIn", 1);
                }
                else
                {
                    cmd.Parameters.Add("@AutoLaunchOnCheckIn", Int32.Parse("0"));
                }

                // The edit-column list is bound as NText for both statements.
                cmd.Parameters.Add(new SqlParameter("@AutoLaunchOnEditColumns", SqlDbType.NText));
                cmd.Parameters["@AutoLaunchOnEditColumns"].Value = this._autoLaunchOnEditColumns;


                if (isSignatureEnabled())
                {
                    cmd.Parameters.Add("@SignatureEnabled", 1);
                }
                else
                {
                    cmd.Parameters.Add("@SignatureEnabled", Int32.Parse("0"));
                }

                if (isAssignByEmail())
                {
                    cmd.Parameters.Add("@AssignByEmail", 1);
                }
                else
                {
                    cmd.Parameters.Add("@AssignByEmail", Int32.Parse("0"));
                }

                cmd.ExecuteNonQuery();
                if (this.getId() == -1)
                {
                    // get the generated id

                    logger.Info("About to get the generated id.");

                    long id = 0;

                    // The same command, still on the same connection and transaction, now asks for
                    // the identity value generated by the insert in this scope.
                    cmd.CommandText = "select scope_identity() as id";

                    object scalarResult = cmd.ExecuteScalar();
                    // If scope_identity() yields NULL, @@IDENTITY is tried next; when both are
                    // NULL the insert is treated as failed and an exception carrying the
                    // ScopeIdentityError message is thrown.
                    if (scalarResult == DBNull.Value)
                    {
                        // fall back to @@IDENTITY if scope_identity() returned nothing
                        cmd.CommandText = "select @@IDENTITY";
                        scalarResult = cmd.ExecuteScalar();
                        if (scalarResult == DBNull.Value)
                        {
                            logger.Error("There was a problem with the database: neither scope_identity nor @@IDENTITY worked.");
                            throw new Exception(rm.GetString("Common.ScopeIdentityError"));
                        }
                    }


                    // The identity value arrives as a decimal, so it is unboxed to decimal first
                    // and then converted to long; unboxing straight to long would throw
                    // InvalidCastException.
                    id = (long)((decimal)scalarResult);
                    this.setId(id);

					logger.Info("Got the generated id.");

					if (logger.IsDebugEnabled)
					{
						logger.Debug("ID = {0}", id);
					}
                }
				
			}
			catch (Exception ex)
			{
				// Every failure, including the identity lookup, is logged and rethrown as a
				// WFException with the original as its inner exception.
				logger.Error("Exception thrown: {0}", ex.ToString());

				WFException error = new WFException("WFProcessDef.store aborted", ex);

				throw error;
			}
            trace_logger.Exiting();
		}



		/// <summary>
		/// Saves this definition as a new version. Earlier definitions with the same name, status,
		/// list title and type are marked Obsolete and stored, this one gets their highest version
		/// plus one, its row is stored to obtain an ID, and then every activity, transition,
		/// performer and attribute is stored against that ID.
		/// </summary>
		public void storeAll(WFContext context)
		{
            trace_logger.Entering();
			// The status value is concatenated into the filter while the name and list title are
			// bound through the args table below.
			string selExp = " Name=@ProcName and Status=" + ((short) this.getStatus()).ToString() + 
                            " and DocOrForm=@DocOrForm";

            // Process definitions are matched on ProcessType 0 and every other type on ProcessType
            // 1.
            if (this.getProcessType() == WFDefinitionType.Process) selExp += " AND ProcessType = 0";
            else selExp +=" AND ProcessType = 1";
			
			Hashtable args = new Hashtable();
			
			args["@ProcName"] = this.getName();
			args["@DocOrForm"] = this.getDocTitle();

            // Query loads each matching definition with its full child graph, though only the
            // version and status are used here.
            object[] preDefs = WFProcessDef.Query(context, selExp, args, _svDT);
			int newVersion = 0;

			if(preDefs != null && preDefs.Length > 0)
			{
				foreach (object obj in preDefs)
				{
					WFProcessDef preDef = (WFProcessDef)obj;
					// Finds the highest existing version; for stored versions 1 and 3 the new
					// definition becomes version 4, and with no earlier definitions it becomes
					// version 1.
					if(preDef.getVersion() >= newVersion)
					{
						newVersion = preDef.getVersion();
					}
					preDef.setStatus(WFDefinitionState.Obsolete);
					preDef.store(context);
				}
			}

			setVersion(newVersion + 1);

			// Because && binds tighter than ||, this reads as (not AdhocRoute and AdHoc) or
			// Process, so a Process definition is always released and an unsaved AdhocRoute route
			// keeps its status.
			if(this.getStatus() != WFDefinitionState.AdhocRoute && 
                this.getProcessType() == WFDefinitionType.AdHoc
				|| this.getProcessType() == WFDefinitionType.Process)
			{
				setStatus(WFDefinitionState.Released);
			}
			
			// The definition row is stored first so that a new definition has its generated ID
			// before the children are stamped with it.
			store(context);

			foreach (object obj in getActivityDefs().Values)
			{

				WFActivityDef act = (WFActivityDef)obj;

				act.setProcDefId(this.getId());

				act.store(context);
			}

			foreach (object obj in this.getTransitions())
			{

				WFTransDef trans = (WFTransDef)obj;

				trans.setProcDefId(this.getId());
				trans.store(context);
				
			}

			foreach (object obj in this.getPerformerDefs())
			{

				WFPerformerDef per = (WFPerformerDef)obj;
				// Each performer and attribute is pointed back at this definition before storing,
				// since their store reads the owning definition rather than a stamped ID.
				per.setProcessDef(this);
				per.store(context);
			}

			foreach (object obj in this.getAttributeDefs())
			{

				WFAttributeDef WFAttr  = (WFAttributeDef)obj;
				WFAttr.setProcessDef(this);
				WFAttr.store(context);
			}
            trace_logger.Exiting();
		}


        // used for pending changes check
        public static int QueryActiveProcesses(WFContext theContext)
        {
            // Counts Released definitions across all contexts; no container filter is applied, and
            // the command joins the context's transaction when one is open.
            SqlCommand cmd = null;
            SqlConnection conn = null;

            string exp = "select count(*) from WFProcDef where Status = " + ((int)WFDefinitionState.Released).ToString();
            conn = theContext.getConn();
            cmd = new SqlCommand(exp, conn);
            if (theContext.getTransaction() != null)
            {
                cmd.Transaction = theContext.getTransaction();
            }
            return (int)cmd.ExecuteScalar();
        }

         /// <summary>
         /// Returns the Released definition with the given name, list title and type in the current
         /// container, or null when none matches. The first row read is returned, with no ordering
         /// applied.
         /// </summary>
         public static WFProcessDef queryCurrentVersion(WFContext context, 
             string listName, string procName, WFDefinitionType type, SVDateTime svDT)
        {		
			Hashtable args = new Hashtable();
			
			args["@Name"] = procName;
			args["@Status"] = Convert.ToInt32(WFDefinitionState.Released);
			args["@DocOrForm"] = listName;
			if(type == WFDefinitionType.AdHoc)
				args["@ProcessType"] = Convert.ToInt32(WFDefinitionType.AdHoc);
			else
				args["@ProcessType"] = Convert.ToInt32(WFDefinitionType.Process);

            object[] def = WFProcessDef.Query(context, args, svDT);
			if(def == null || def.Length == 0)
			{
				return null;
			}
			else
			{
				return (WFProcessDef)def[0];
			}
		}

		/// <summary>
		/// Loads every definition of the context's container with its children, or returns null
		/// when there are none.
		/// </summary>
		public static object[] query(WFContext context, SVDateTime svDT)
		{
			return query(context, null, svDT);
		}

        /// <summary>
        /// Loads definitions matching an optional SQL filter within the context's container, each
        /// with its activities, transitions, performers and attributes. It returns null rather than
        /// an empty array when nothing matches and throws WFException when the context has no
        /// container.
        /// </summary>
        public static object[] query(WFContext context, string exp, 
            SVDateTime svDT)
		{
			SqlCommand cmd = null;
			SqlConnection conn = null;

            ArrayList al = new ArrayList();

			if (context.getContainer() == null)
			{
				logger.Error("Missing query context");

				throw new WFException(rm.GetString("WFProcessDef.MissingQueryContext"));
			}

			// The filter is wrapped in parentheses so that an OR inside it cannot escape the
			// container condition; for exp "Status=1" the clause becomes "where (Status=1) AND
			// Context=@QueryContext".
			string wfprocdefsql = getWFProcDefSelectSql() + " where ";

			if (exp != null && exp.Length > 0)
			{
				wfprocdefsql += "(" + exp + ") AND ";
			}
			wfprocdefsql += "Context=@QueryContext";

			SqlDataReader myReader ;
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Query: {0}", wfprocdefsql);
			}
			conn = context.getConn();
			cmd = new SqlCommand(wfprocdefsql,conn);
			cmd.Parameters.AddWithValue("@QueryContext", context.getContainer());
			if (context.getTransaction() != null)
			{
				cmd.Transaction = context.getTransaction();
			}
			try
			{
				myReader = cmd.ExecuteReader();

				while (myReader.Read())
				{
                    WFProcessDef d = new WFProcessDef(svDT);
                    d.loadAttributes(myReader);
                    // if the context has asked us to remove SharePoint users, wipe them out
                    // do not store these changes as someone might be editing the workflow and 
                    // this could then lose what that person has been working on.

                    if (context.getRemoveSharePointUsers())
                    {
                        // The design text is cut in memory only and never written back, so stored
                        // definitions keep their user lists.
                        string theDesign = myReader.GetString(myReader.GetOrdinal("Design"));

                        // Worked example: "<SharePointUsers Count=\"2\"><U/></SharePointUsers>"
                        // becomes "<SharePointUsers Count=\"0\">\n    </SharePointUsers>". The +17
                        // keeps the opening text up to and including the space after the tag name,
                        // which is exactly 17 characters long; designs without both tags are left
                        // alone.
                        int startOfSPUsers = theDesign.IndexOf("<SharePointUsers ");
                        if (startOfSPUsers != -1)
                        {
                            int endOfSPUsers = theDesign.IndexOf("</SharePointUsers>");
                            if (endOfSPUsers != -1)
                            {
                                theDesign = theDesign.Substring(0, startOfSPUsers + 17)
                                    + "Count=\"0\">\n    " + theDesign.Substring(endOfSPUsers);
                                // setDesign also marks the design loaded, so a later getDesign
                                // returns this trimmed text instead of rereading the row.
                                d.setDesign(theDesign);
                            }
                        }
                    }

                    al.Add(d);
				}
				// The reader is closed before the child queries run, because they use the same
				// connection.
				myReader.Close();

				// Child rows are loaded with one set of queries per definition, keyed by the
				// numeric ID; performers and attributes are also pointed back at their owning
				// definition.
				foreach (WFProcessDef prc in al)
				{
					object[] acts = WFActivityDef.query(context, getWFActDefSelectSql() + " where PROCID="
						+ prc.getId().ToString());

					if (acts != null)
					{
						for (int i = 0; i < acts.GetLength(0); i ++)
						{
							prc.addActivityDef((WFActivityDef)acts[i]);						
						}							
					}

					object[] trans = WFTransDef.query(context, getWFTransDefSelectSql() + " where PROCID="
						+ prc.getId().ToString());
					if (trans != null)
					{
						for (int i = 0 ; i< trans.GetLength(0); i++)
						{
							prc.addTransitionDef((WFTransDef)trans[i]);
						}
					}

					object[] perfs = WFPerformerDef.query(context, 
                        "select * from WFPERFORMERDEF where ProcDefID =" + prc.getId().ToString());
					if  (perfs != null)
					{
                        for (int i = 0; i < perfs.GetLength(0); i++)
                        {
							prc.addPerformerDef((WFPerformerDef)perfs[i]);
								((WFPerformerDef)perfs[i]).setProcessDef(prc);
						}
					}

					object[] attrs = WFAttributeDef.query(context, 
						getWFAttrbuteDefSelectSql() + " where ProcID =" + prc.getId().ToString());

					if (attrs != null)
					{
                        for (int i = 0; i < attrs.GetLength(0); i++)
                        {
							prc.addAttributeDef((WFAttributeDef)attrs[i]);
							((WFAttributeDef)attrs[i]).setProcessDef(prc);
						}							
					}				
				}

				return al.Count == 0 ? null : al.ToArray();
			}
			catch (Exception ex)
			{
				logger.Error("WFProcessDef.query aborted " + ex.ToString());
				throw ex;
			}
		}


        /// <summary>
        /// Returns a DataTable with a few summary columns of the matching definitions in the
        /// container, or null when no row matches. The filter is parenthesized as in query, and the
        /// reader is always closed.
        /// </summary>
        public static DataTable queryProcDefInfo(WFContext context, string exp,
            SVDateTime svDT)
        {
            DataTable dt = new DataTable();
            SqlCommand cmd = null;
            SqlConnection conn = null;

            if (context.getContainer() == null)
            {
                logger.Error("Missing query context");

                throw new WFException(rm.GetString("WFProcessDef.MissingQueryContext"));
            }

            string wfprocdefsql = "SELECT [Name],[ID],[Description],[CreationDate],[Version],[Status],[DocOrForm] FROM WFPROCDEF WHERE ";


            if (exp != null && exp.Length > 0)
            {
                wfprocdefsql += "(" + exp + ") AND ";
            }
            wfprocdefsql += "Context=@QueryContext";

            SqlDataReader myReader=null;
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Query: {0}", wfprocdefsql);
            }
            conn = context.getConn();
            cmd = new SqlCommand(wfprocdefsql, conn);
            cmd.Parameters.AddWithValue("@QueryContext", context.getContainer());
            if (context.getTransaction() != null)
            {
                cmd.Transaction = context.getTransaction();
            }
            try
            {
                myReader = cmd.ExecuteReader();

                dt.Load(myReader);
                return dt.Rows.Count == 0 ? null : dt;
            }
            catch (Exception ex)
            {
                logger.Error("WFProcessDef.query aborted " + ex.ToString());
                throw ;
            }
            finally
            {
                if (myReader != null)
                {
                    myReader.Close();
                }
            }
        }

		/// <summary>
		/// Same lookup and design trimming as query, but it loads no child rows, so the returned
		/// definitions have empty activity and transition collections and no performers until
		/// getPerformerDefs(WFContext) is called.
		/// </summary>
		public static object[] queryOptimized(WFContext context, string exp, SVDateTime svDT)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;

            ArrayList al = new ArrayList();

            if (context.getContainer() == null)
            {
                logger.Error("Missing query context");

                throw new WFException(rm.GetString("WFProcessDef.MissingQueryContext"));
            }

            string wfprocdefsql = getWFProcDefSelectSql() + " where ";

            if (exp != null && exp.Length > 0)
            {
                wfprocdefsql += "(" + exp + ") AND ";
            }
            wfprocdefsql += "Context=@QueryContext";

            SqlDataReader myReader = null;
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Query: {0}", wfprocdefsql);
            }
            conn = context.getConn();
            cmd = new SqlCommand(wfprocdefsql, conn);
            cmd.Parameters.AddWithValue("@QueryContext", context.getContainer());
            if (context.getTransaction() != null)
            {
                cmd.Transaction = context.getTransaction();
            }
            try
            {
                myReader = cmd.ExecuteReader();

                while (myReader.Read())
                {
                    WFProcessDef d = new WFProcessDef(svDT);
                    d.loadAttributes(myReader);
                    // if the context has asked us to remove SharePoint users, wipe them out
                    // do not store these changes as someone might be editing the workflow and 
                    // this could then lose what that person has been working on.

                    if (context.getRemoveSharePointUsers())
                    {
                        string theDesign = myReader.GetString(myReader.GetOrdinal("Design"));

                        int startOfSPUsers = theDesign.IndexOf("<SharePointUsers ");
                        if (startOfSPUsers != -1)
                        {
                            int endOfSPUsers = theDesign.IndexOf("</SharePointUsers>");
                            if (endOfSPUsers != -1)
                            {
                                theDesign = theDesign.Substring(0, startOfSPUsers + 17)
                                    + "Count=\"0\">\n    " + theDesign.Substring(endOfSPUsers);
                                d.setDesign(theDesign);
                            }
                        }
                    }

                    al.Add(d);
                }

                return al.Count == 0 ? null : al.ToArray();
            }
            catch (Exception ex)
            {
                logger.Error("WFProcessDef.query aborted " + ex.ToString());
                throw ;
            }
            finally
            {
                if (myReader != null)
                {
                    myReader.Close();
                }
            }
        }//queryOptimized

        // used for auto-attached document support
        public static WFProcessDef[] QueryAutoAttachedDocumentSiteAndList(WFContext theContext, string theSite, string theList,
            SVDateTime svDT)
        {
            // Returns every Released definition whose auto-attached document site and list equal
            // the given values, each fully loaded through fetch; with no match it returns an empty
            // array, not null.
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site: {0}", theSite);
                logger.Debug("List: {0}", theList);
            }

            SqlCommand cmd = null;
            SqlConnection conn = null;

			// The CAST lets the two columns be compared with =, and it compares only their first
			// 200 characters.
			string exp = "select id from WFProcDef where Status = " + ((int)WFDefinitionState.Released).ToString()
				+ " and CAST(AutoAttachedDocumentSite as nvarchar(200)) = @AutoAttachedDocumentSite"
				+ " and CAST(AutoAttachedDocumentList as nvarchar(200)) = @AutoAttachedDocumentList";
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Query: {0}", exp);
            }

            ArrayList result = new ArrayList();

            WFProcessDef[] theProcDefs = null;

            conn = theContext.getConn();
            cmd = new SqlCommand(exp, conn);
            // A null site or list is matched as an empty string.
            cmd.Parameters.AddWithValue("@AutoAttachedDocumentSite", theSite ?? "");
            cmd.Parameters.AddWithValue("@AutoAttachedDocumentList", theList ?? "");
            if (theContext.getTransaction() != null)
            {
                cmd.Transaction = theContext.getTransaction();
            }
            try
            {
                // All IDs are collected and the reader is disposed before any fetch, because each
                // fetch runs its own commands on the same connection.
                ArrayList ids = new ArrayList();
                SqlDataReader theReader = cmd.ExecuteReader();
                try
                {
                    while (theReader.Read())
                    {
                        long theId = theReader.GetInt64(0);
                        ids.Add(theId);
                    }
                }
                finally
                {
                    if (theReader != null)
                    {
                        theReader.Dispose();
                    }
                }
                foreach (long theId in ids)
                {
                    result.Add(WFProcessDef.fetch(theContext, theId, svDT));
                }
            }
            catch (Exception x)
            {
                logger.Error("Exception thrown: {0}", x.ToString());
                throw x;
            }

            theProcDefs = (WFProcessDef[])result.ToArray(typeof(WFProcessDef));

			trace_logger.Exiting();
            return theProcDefs;
        }

        public static object[] Query(WFContext context, Hashtable theArguments,
            SVDateTime svDT)
        {
			trace_logger.Entering();
			SqlCommand cmd = null;
			SqlConnection conn = null;

            ArrayList al = new ArrayList();

			if (context.getContainer() == null)
			{
				logger.Error("Missing query context");

				throw new WFException(rm.GetString("WFProcessDef.MissingQueryContext"));
			}

			string wfprocdefsql = getWFProcDefSelectSql() + " where ";

            if (theArguments != null && theArguments.Count > 0)
            {
                wfprocdefsql += "(";
                // The flag starts false so that no " and " goes before the first term, and is set
                // after each term so every later one is joined.
                bool bFirst = false;
                foreach (string s in theArguments.Keys)
                {
                    if (bFirst) wfprocdefsql += " and ";
                    wfprocdefsql += s.Substring(1);
                    wfprocdefsql += "=";
                    wfprocdefsql += s;
                    bFirst = true;
                }
                wfprocdefsql += ") and ";

            }
			wfprocdefsql += "Context=@QueryContext";

			SqlDataReader myReader ;
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Query: {0}", wfprocdefsql);
			}
			conn = context.getConn();
			cmd = new SqlCommand(wfprocdefsql,conn);

            if (theArguments != null && theArguments.Count > 0)
            {
                foreach (string theKey in theArguments.Keys)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Parameter name: {0}", theKey);
                        logger.Debug("Parameter value: {0}", theArguments[theKey]);
                    }
                    // Each argument is bound under its own key, so the values in the table must
                    // match the column types.
                    cmd.Parameters.Add(theKey, theArguments[theKey]);
                }
            }
            cmd.Parameters.AddWithValue("@QueryContext", context.getContainer());

			if (context.getTransaction() != null)
			{
				cmd.Transaction = context.getTransaction();
			}
			try
			{
				myReader = cmd.ExecuteReader();

				while (myReader.Read())
				{
                    WFProcessDef d = new WFProcessDef(svDT);
                    d.loadAttributes(myReader);
                    al.Add(d);
				}
				myReader.Close();

				foreach (WFProcessDef prc in al)
				{
					object[] acts = WFActivityDef.query(context, getWFActDefSelectSql() + " where PROCID="
						+ prc.getId().ToString());

					if (acts != null)
					{
						for (int i = 0; i < acts.GetLength(0); i ++)
						{
							prc.addActivityDef((WFActivityDef)acts[i]);						
						}							
					}

					object[] trans = WFTransDef.query(context, getWFTransDefSelectSql() + " where PROCID="
						+ prc.getId().ToString());
					if (trans != null)
					{
						for (int i = 0 ; i< trans.GetLength(0); i++)
						{
							prc.addTransitionDef((WFTransDef)trans[i]);
						}
					}

					object[] perfs = WFPerformerDef.query(context, 
                        "select * from WFPERFORMERDEF where ProcDefID =" + prc.getId().ToString());
					if  (perfs != null)
					{
                        for (int i = 0; i < perfs.GetLength(0); i++)
                        {
							prc.addPerformerDef((WFPerformerDef)perfs[i]);
								((WFPerformerDef)perfs[i]).setProcessDef(prc);
						}
					}

					object[] attrs = WFAttributeDef.query(context, 
						getWFAttrbuteDefSelectSql() + " where ProcID =" + prc.getId().ToString());

					if (attrs != null)
					{
                        for (int i = 0; i < attrs.GetLength(0); i++)
                        {
							prc.addAttributeDef((WFAttributeDef)attrs[i]);
							((WFAttributeDef)attrs[i]).setProcessDef(prc);
						}							
					}				
				}
				trace_logger.Exiting();
				return al.Count == 0 ? null : al.ToArray();
			}
			catch (Exception ex)
			{
				logger.Error("WFProcessDef.query aborted " + ex.ToString());
				throw ex;
			}
		}

		/// <summary>
		/// Passes through to the ordered overload with no ORDER BY text.
		/// </summary>
		public static object[] Query(WFContext context, string theExpression, 
			Hashtable theArguments, SVDateTime svDT)
		{
			trace_logger.Entering();

			object[] result = Query(context, theExpression, theArguments, null, svDT);

			trace_logger.Exiting();
			
			return result;
		}

		public static object[] Query(WFContext context, string theExpression, 
			Hashtable theArguments, string theOrder, SVDateTime svDT)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Expression: {0}", theExpression);
				logger.Debug("Order: {0}", theOrder);
			}

			SqlCommand cmd = null;
			SqlConnection conn = null;

            ArrayList al = new ArrayList();

			if (context.getContainer() == null)
			{
				logger.Error("Missing query context");

				throw new WFException(rm.GetString("WFProcessDef.MissingQueryContext"));
			}

			string wfprocdefsql = getWFProcDefSelectSql() + " where ";

            if (theExpression != null && theExpression.Length > 0)
            {
                wfprocdefsql += theExpression;
                wfprocdefsql += " and ";
            }
			wfprocdefsql += "Context=@QueryContext";

            if (theOrder != null && theOrder.Length > 0)
            {
                wfprocdefsql += " " + theOrder;
            }

			SqlDataReader myReader ;
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Query: {0}", wfprocdefsql);
			}
			conn = context.getConn();
			cmd = new SqlCommand(wfprocdefsql,conn);

            if (theArguments != null && theArguments.Count > 0)
            {
                foreach (string theKey in theArguments.Keys)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Parameter name: {0}", theKey);
                        logger.Debug("Parameter value: {0}", theArguments[theKey]);
                    }
                    cmd.Parameters.Add(theKey, theArguments[theKey]);
                }
            }
            cmd.Parameters.AddWithValue("@QueryContext", context.getContainer());

			if (context.getTransaction() != null)
			{
				cmd.Transaction = context.getTransaction();
			}
			try
			{
				myReader = cmd.ExecuteReader();

				while (myReader.Read())
				{
                    WFProcessDef d = new WFProcessDef(svDT);
                    d.loadAttributes(myReader);
                    al.Add(d);
				}
				myReader.Close();

				foreach (WFProcessDef prc in al)
				{
					// This overload reads activities with select *, while the other loaders use
					// the explicit WFACTDEF column list.
					object[] acts = WFActivityDef.query(context, 
						"select * from WFACTDEF where PROCID=" + prc.getId().ToString());

					if (acts != null)
					{
						for (int i = 0; i < acts.GetLength(0); i ++)
						{
							prc.addActivityDef((WFActivityDef)acts[i]);						
						}							
					}

					object[] trans = WFTransDef.query(context, getWFTransDefSelectSql() + " where PROCID="
						+ prc.getId().ToString());
					if (trans != null)
					{
						for (int i = 0 ; i< trans.GetLength(0); i++)
						{
							prc.addTransitionDef((WFTransDef)trans[i]);
						}
					}

					object[] perfs =  WFPerformerDef.query(context, 
                        "select * from WFPERFORMERDEF where ProcDefID =" + prc.getId().ToString());
					if  (perfs != null)
					{
                        for (int i = 0; i < perfs.GetLength(0); i++)
                        {
							prc.addPerformerDef((WFPerformerDef)perfs[i]);
								((WFPerformerDef)perfs[i]).setProcessDef(prc);
						}
					}

					object[] attrs = WFAttributeDef.query(context, 
						getWFAttrbuteDefSelectSql() + " where ProcID =" + prc.getId().ToString());

					if (attrs != null)
					{
                        for (int i = 0; i < attrs.GetLength(0); i++)
                        {
							prc.addAttributeDef((WFAttributeDef)attrs[i]);
							((WFAttributeDef)attrs[i]).setProcessDef(prc);
						}							
					}				
				}
				trace_logger.Exiting();
				return al.Count == 0 ? null : al.ToArray();
			}
			catch (Exception ex)
			{
				logger.Error("WFProcessDef.query aborted " + ex.ToString());
				throw ex;
			}
		}

		/// <summary>
		/// Loads one definition by ID with its activities, transitions, performers and attributes,
		/// without the container filter used by the query methods. It returns null when the ID has
		/// no row; failures are logged and rethrown.
		/// </summary>
		public static WFProcessDef fetch (WFContext context, 
			long id, SVDateTime svDT)
		{

			try
			{
				SqlCommand cmd = null;
				SqlConnection conn = null;

				string exp = getWFProcDefSelectSql() + " where ID=";

				exp = exp + id;

				WFProcessDef procDef = new WFProcessDef(svDT);

				conn = context.getConn();
				cmd = new SqlCommand(exp, conn);
                if (context.getTransaction() != null)
                {
                    cmd.Transaction = context.getTransaction();
                }

				SqlDataReader myReader = cmd.ExecuteReader();

				// A missing row is reported as null rather than as an exception, and the reader is
				// closed first.
				if (!myReader.HasRows)
				{
					myReader.Close();
					return null;
				}
				while (myReader.Read())
				{
                    procDef.loadAttributes(myReader);
				}

				myReader.Close();

				object[] acts = WFActivityDef.query(context, 
					getWFActDefSelectSql() + " where PROCID=" + procDef.getId().ToString());

				if (acts != null)
				{
					for (int i = 0; i < acts.GetLength(0); i ++)
					{
						procDef.addActivityDef((WFActivityDef)acts[i]);						
					}							
				}

				object[] trans = WFTransDef.query(context, getWFTransDefSelectSql() + " where PROCID="
						+ procDef.getId().ToString());

				if (trans != null)
				{
					for (int i = 0 ; i< trans.GetLength(0); i++)
					{
						procDef.addTransitionDef((WFTransDef)trans[i]);
					}
				}

				// Unlike the query methods, the performers loaded here are not given
				// setProcessDef; only the attributes are linked back to this definition.
				object[] perfs = WFPerformerDef.query(context, 
                    "select * from WFPERFORMERDEF where ProcDefID =" + procDef.getId().ToString());

				if  (perfs != null)
				{
                    for (int i = 0; i < perfs.GetLength(0); i++)
                    {
						procDef.addPerformerDef((WFPerformerDef)perfs[i]);
					}
				}

				object[] attrs = WFAttributeDef.query(context, 
						getWFAttrbuteDefSelectSql() + " where ProcID =" + procDef.getId().ToString());

				if (attrs != null)
				{
                    for (int i = 0; i < attrs.GetLength(0); i++)
                    {
                        procDef.addAttributeDef((WFAttributeDef)attrs[i]);
                        ((WFAttributeDef)attrs[i]).setProcessDef(procDef);
					}							
				}

				return procDef;
			
			}
			catch (Exception ex)
			{
				logger.Error("fectch aborted " + ex.ToString());
				throw ex;
			}
		}

		/// <summary>
		/// Copies one WFPROCDEF row into this object. The reader must carry every column named
		/// below, as GetOrdinal throws IndexOutOfRangeException for a missing one, so
		/// queryProcDefInfo's narrower rows cannot be used. ID, Name, Description, Version, Status,
		/// Author, LastActivityCount, Duration, ProcessType, AssignStyle and EngineVersion are read
		/// without a null check; the other columns keep their defaults when NULL. Design and
		/// WorkflowGraphicPackage are not copied and stay unloaded.
		/// </summary>
		void loadAttributes(SqlDataReader myReader)
		{
			int ordinal = 0;

			//get the id
			ordinal = myReader.GetOrdinal("ID");
			setId(myReader.GetInt64(ordinal));

			//get the name
			ordinal = myReader.GetOrdinal("Name");
			setName(myReader.GetString(ordinal));

			//get the description
			ordinal=myReader.GetOrdinal("Description");
			setDesc(myReader.GetString(ordinal));

			//get the version
			ordinal=myReader.GetOrdinal("Version");
			setVersion(myReader.GetInt32(ordinal));

			ordinal=myReader.GetOrdinal("Status");
			// Status and, further down, ProcessType and AssignStyle are cast straight from their
			// integers to the enums, so no range check is applied.
			setStatus((WFDefinitionState)myReader.GetInt32(ordinal));

			ordinal=myReader.GetOrdinal("CreationDate");
			if (!myReader.IsDBNull(ordinal))
			{
				setCreationDate(myReader.GetDateTime(ordinal));
			}

            ordinal = myReader.GetOrdinal("Context");
            if (!myReader.IsDBNull(ordinal))
            {
                setContext(myReader.GetString(ordinal));
            }

            ordinal = myReader.GetOrdinal("Context2");
            if (!myReader.IsDBNull(ordinal))
            {
                setContext2(myReader.GetString(ordinal));
            }

			ordinal=myReader.GetOrdinal("Author");
			setAuthor(myReader.GetString(ordinal));

			ordinal=myReader.GetOrdinal("LastActivityCount");
			setActDefCount(myReader.GetInt32(ordinal));

			ordinal=myReader.GetOrdinal("Duration");
			setDuration(myReader.GetInt32(ordinal));

			ordinal=myReader.GetOrdinal("Design");

            ordinal = myReader.GetOrdinal("AutoLaunchOnEditColumns");
            if (!myReader.IsDBNull(ordinal))
            {
                setAutoLaunchOnEditColumns(myReader.GetString(ordinal));
            }

            ordinal = myReader.GetOrdinal("DocOrForm");
            if (!myReader.IsDBNull(ordinal))
            {
                setDocTitle(myReader.GetString(ordinal));
            }

            ordinal = myReader.GetOrdinal("ListType");
            if (!myReader.IsDBNull(ordinal))
            {
                setListType(myReader.GetInt32(ordinal));
            }

            ordinal = myReader.GetOrdinal("AssignText");
            if (!myReader.IsDBNull(ordinal))
            {
                setAssignText(myReader.GetString(ordinal));
            }

            ordinal = myReader.GetOrdinal("ReminderText");
            if (!myReader.IsDBNull(ordinal))
            {
                setReminderText(myReader.GetString(ordinal));
            }
 
            ordinal = myReader.GetOrdinal("PastDueText");
            if (!myReader.IsDBNull(ordinal))
            {
                setPastDueText(myReader.GetString(ordinal));
            }
 
            ordinal = myReader.GetOrdinal("CancellationText");
            if (!myReader.IsDBNull(ordinal))
            {
                setCancellationText(myReader.GetString(ordinal));
            }
 
            ordinal = myReader.GetOrdinal("ExceptionText");
            if (!myReader.IsDBNull(ordinal))
            {
                setExceptionText(myReader.GetString(ordinal));
            }
 
            ordinal = myReader.GetOrdinal("ContextPath");
            if (!myReader.IsDBNull(ordinal))
            {
                setContextPath(myReader.GetString(ordinal));
            }
 
			ordinal=myReader.GetOrdinal("ProcessType");
			setProcessType((WFDefinitionType)myReader.GetInt32(ordinal));

            ordinal = myReader.GetOrdinal("GroupName");
			if(!myReader.IsDBNull(ordinal))
			{
				setGroupName(myReader.GetString(ordinal));
			}

			ordinal=myReader.GetOrdinal("OverrideDuration");
			if(!myReader.IsDBNull(ordinal))
			{
				setOverrideDuration(myReader.GetString(ordinal));
			}

            ordinal = myReader.GetOrdinal("SharePointTaskList");
            if (!myReader.IsDBNull(ordinal))
            {
                SetSharePointTaskList(myReader.GetString(ordinal));
            }

            ordinal = myReader.GetOrdinal("SharePointTaskListSite");
            if (!myReader.IsDBNull(ordinal))
            {
                SetSharePointTaskListSite(myReader.GetString(ordinal));
            }

            ordinal = myReader.GetOrdinal("ZenteVexProcessStatusList");
            if (!myReader.IsDBNull(ordinal))
            {
                SetZenteVexProcessStatusList(myReader.GetString(ordinal));
            }

            ordinal = myReader.GetOrdinal("AutoAttachedDocumentSite");
            if (!myReader.IsDBNull(ordinal))
            {
                SetAutoAttachedDocumentSite(myReader.GetString(ordinal));
            }

            ordinal = myReader.GetOrdinal("AutoAttachedDocumentList");
            if (!myReader.IsDBNull(ordinal))
            {
                SetAutoAttachedDocumentList(myReader.GetString(ordinal));
            }
			
            ordinal = myReader.GetOrdinal("ZenteVexAssignmentStatusList");
            if (!myReader.IsDBNull(ordinal))
            {
                SetZenteVexAssignmentStatusList(myReader.GetString(ordinal));
            }

            ordinal = myReader.GetOrdinal("ZenteVexStatusListSite");
            if (!myReader.IsDBNull(ordinal))
            {
                SetZenteVexStatusListSite(myReader.GetString(ordinal));
            }

			ordinal=myReader.GetOrdinal("AssignStyle");
			setAssignmentStyle((WFAssignmentStyle)myReader.GetInt32(ordinal));

			// Flag columns hold integers; only 1 means true, any other non-null value means false,
			// and NULL keeps the field's current value.
			ordinal = myReader.GetOrdinal("AssignByEmail");
			if(!myReader.IsDBNull(ordinal))
			{
				if(myReader.GetInt32(ordinal) == 1)
				{
					setAssignByEmail(true);
				}
				else
				{
					setAssignByEmail(false);
				}
			}

			ordinal = myReader.GetOrdinal("EMailEnable");
			if(!myReader.IsDBNull(ordinal))
			{
				if(myReader.GetInt32(ordinal) == 1)
				{
					setEMailApproval(true);
				}
				else
				{
					setEMailApproval(false);
				}
			}

			ordinal = myReader.GetOrdinal("ChallengeOnApproval");
			if(!myReader.IsDBNull(ordinal))
			{
				if(myReader.GetInt32(ordinal) == 1)
				{
					setChallengeOnApproval(true);
				}
				else
				{
					setChallengeOnApproval(false);
				}
			}

            ordinal = myReader.GetOrdinal("SignatureEnabled");
            if (!myReader.IsDBNull(ordinal))
            {
                if (myReader.GetInt32(ordinal) == 1)
                {
                    setSignatureEnabled(true);
                }
                else
                {
                    setSignatureEnabled(false);
                }
            }

			ordinal = myReader.GetOrdinal("EngineVersion");
			setEngineVerion(myReader.GetInt32(ordinal));

			ordinal=myReader.GetOrdinal("AutoLaunchOnCreate");
			if(!myReader.IsDBNull(ordinal))
			{
				if(myReader.GetInt32(ordinal) == 1)
				{
					setAutoLaunchOnCreate(true);
				}
				else
				{
					setAutoLaunchOnCreate(false);
				}
			}

			ordinal=myReader.GetOrdinal("AutoLaunchOnEdit");
			if(!myReader.IsDBNull(ordinal))
			{
				if(myReader.GetInt32(ordinal) == 1)
				{
					setAutoLaunchOnEdit(true);
				}
				else
				{
					setAutoLaunchOnEdit(false);
				}
			}

			ordinal=myReader.GetOrdinal("AutoLaunchOnCheckIn");
			if(!myReader.IsDBNull(ordinal))
			{
				if(myReader.GetInt32(ordinal) == 1)
				{
					setAutoLaunchOnCheckIn(true);
				}
				else
				{
					setAutoLaunchOnCheckIn(false);
				}
			}
		}

		/// <summary>
		/// Column list for WFACTDEF rows that WFActivityDef.query receives; the callers append a
		/// "where PROCID=" filter.
		/// </summary>
		static string getWFActDefSelectSql()
		{
            string sql = (
                "SELECT " +
                " [Name]" +
                ",[ID]" +
                ",[PROCID]" +
                ",[InternalTag]" +
                ",[Description]" +
                ",[Duration]" +
                ",[SendDelay]" +
                ",[Type]" +
                ",[Performer]" +
                ",[isApproval]" +
                ",[isTeam]" +
                ",[LoopType]" +
                ",[Condition]" +
                ",[BlockID]" +
                ",[ApprovalType]" +
                ",[VoteCount]" +
                ",[Reminder]" +
                ",[NotificationMessage]" +
                ",[Disposition]" +
                ",[PluginName]" +
                ",[PluginAssembly]" +
                ",[PluginClass]" +
                ",[PluginMode]" +
                ",[PluginArgs]" +
                ",[Options]" +
                ",[FormView]" +
                ",[HiddenFields]" +
                ",[HiddenFieldType]" +
                ",[AllowReassign]" +
                ",[AllowAddTeam]" +
                ",[AllowReplace]" +
                ",[RequireReview]" +
                ",[DefaultPeriod]" +
                ",[CommentRequirement]" +
                ",[EMailEnable]" +
                ",[EmailFormattingType]" +
                ",[IncludeItem]" +
                ",[LinkOption]" +
                ",[MainPageLinkOption]" +
                ",[AssignmentCompletionLinkOption]" +
                ",[HistoryOption]" +
                ",[MainPageLinkText]" +
                ",[ItemLinkText]" +
                ",[AssignmentCompletionLinkText]" +
                ",[SetParms]" +
                ",[OverrideDurarion]" +
                ",[OverrideSendDelay]" +
                ",[OverdueReminderFrequency]" +
                ",[SendReminderEmail]" +
                ",[SendPastDueEmail]" +
                ",[SendCancellationEmail]" +
                ",[SendAssignmentEmail]" +
                ",[AllowBulkApproval]" +
                ",[SendDefaultApprovalEmail]" +
                ",[LinkOrder]" +
                ",[FormAttachmentFormat]" +
                ",[ItemLevelPermissions]" +
                ",[ItemLevelPermissionsType]" +
                ",[PastDueEmailCC]" +
                ",[ApproveDispText]" +
                ",[RejectDispText]" +
                " FROM WFACTDEF "
                );

			return sql;
		}

		/// <summary>
		/// Column list for WFTRANSDEF rows; the callers append a "where PROCID=" filter.
		/// </summary>
		static string getWFTransDefSelectSql()
		{
			string sql = "SELECT [Name],[FromTag],[ToTag],[Condition],[PROCID],[ID] FROM WFTRANSDEF ";

			return sql;
		}

		/// <summary>
		/// Column list shared by query, queryOptimized, Query and fetch. It includes every column
		/// loadAttributes asks for, plus Design, which the query methods use for trimming.
		/// </summary>
		static string getWFProcDefSelectSql()
		{
            string sql = (
                "SELECT [Name]" +
                ",[ID]"  +
                ",[Description]"  +
                ",[Version]"  +
                ",[Status]"  +
                ",[Duration]"  +
                ",[CreationDate]"  +
                ",[Author]"  +
                ",[LastActivityCount]"  +
                ",[Context]"  +
                ",[Context2]"  +
                ",[Design]"  +
                ",[AssignText]"  +
                ",[PastDueText]"  +
                ",[CancellationText]"  +
                ",[ReminderText]"  +
                ",[ExceptionText]"  +
                ",[DocOrForm]"  +
                ",[ContextPath]"  +
                ",[ProcessType]"  +
                ",[AssignStyle]" +
                ",[GroupName]" +
                ",[EMailEnable] " +
                ",[SignatureEnabled]" +
                ",[ChallengeOnApproval]" +
                ",[AssignByEmail]" +
                ",[EngineVersion]" +
                ",[SharePointTaskList]" +
                ",[SharePointTaskListSite]" +
                ",[ZenteVexProcessStatusList]" +
                ",[ZenteVexAssignmentStatusList]" +
                ",[ZenteVexStatusListSite]" +
                ",[OverrideDuration]" +
                ",[ListType]" +
                ",[WorkflowGraphicPackage]" +
                ",[AutoLaunchOnCreate]" +
                ",[AutoLaunchOnEdit]" +
                ",[AutoLaunchOnCheckIn]" +
                ",[AutoLaunchOnEditColumns]" +
                ",[AutoAttachedDocumentSite]" +
                ",[AutoAttachedDocumentList] " +
                "FROM WFPROCDEF "
                );

			return sql;
		}

		/// <summary>
		/// Column list for WFATTRIBUTEDEF rows; the callers append a "where ProcID =" filter.
		/// </summary>
		static string getWFAttrbuteDefSelectSql()
		{
			string sql = "SELECT [Name],[Type],[DefaultValue],[ProcID] FROM WFATTRIBUTEDEF ";

			return sql;
		}


		public System.Collections.ArrayList getAttributeDefs()
		{
			return _attributeDefs;
		}


		/// <summary>
		/// Linear scan that returns the first attribute definition whose name equals the argument
		/// exactly (case-sensitive), or null when none matches.
		/// </summary>
		public WFAttributeDef getAttributeDef(string name)
		{
			WFAttributeDef theDef = null;

				if (_attributeDefs == null)
					return theDef;

				foreach (WFAttributeDef item in _attributeDefs)
				{
					if (name == item.getName())
					{
						theDef = item;
                        break;
					}
				}
			return theDef;
		}

		internal void setAttributeDefs(System.Collections.ArrayList list)
		{
			_attributeDefs = list;
		}

        internal bool isEMailApprovalEnabled()
        {
            return _emailApproval;
        }

        internal void setEMailApproval(bool flag)
        {
            _emailApproval = flag;
        }

		internal void setChallengeOnApproval (bool flag)
		{
            _challengeOnApproval = flag;
		}

		internal void setEngineVerion(int number)
		{
			_engineVersion = number;
		}

		internal int getEngineVerion()
		{
			return _engineVersion;
		}

        internal void setSignatureEnabled(bool flag)
        {
            _signatureEnabled = flag;
        }

        public bool isChallengeOnApproval()
        {
            return _challengeOnApproval;
        }

        public bool isSignatureEnabled()
        {
            return _signatureEnabled;
        }

		internal void setAssignByEmail(bool flag)
		{
			_assignByEmail = flag;
		}

        public bool isAssignByEmail()
        {
            return _assignByEmail;
        }


		internal void addAttributeDef(WFAttributeDef attr)
		{
			_attributeDefs.Add(attr);
		}

		public string getName()
		{
			return _name;
		}

		public string getDesc()
		{
			return _description;
		}

		public int getVersion()
		{
			return _version;
		}

		/// <summary>
		/// Returns the design XML and reads it from the database on the first call for a stored
		/// definition, caching it afterwards. For an unstored definition (ID -1), or once loaded or
		/// set, it returns the field as is.
		/// </summary>
		public string getDesign(WFContext theContext)
		{
            trace_logger.Entering();
            if (!designLoaded && getId() != -1)
            {

                SqlCommand cmd = new SqlCommand();
                SqlDataReader myReader = null;
                try
                {
                    cmd.Connection = theContext.getConn();
                    if (theContext.getTransaction() != null)
                    {
                        cmd.Transaction = theContext.getTransaction();
                    }
                    cmd.CommandText = "select Design from WFProcDef where id = " + this.getId();
                    myReader = cmd.ExecuteReader();

                    // If the row has vanished the field keeps its old value, yet it is still
                    // marked loaded, so later calls do not retry.
                    if (myReader.Read())
                    {
                        int ordinal = myReader.GetOrdinal("Design");
                        _design = myReader.GetString(ordinal);
                    }

                    designLoaded = true;
                }

                catch (Exception ex)
                {
                    logger.Error("Exception thrown: {0}", ex.ToString());
                    throw ex;
                }
                finally
                {
                    if (myReader != null)
                    {
                        myReader.Close();
                    }
                }
            }
            // The design is logged only after masking the passwords it may contain.
            logger.Debug("Return: {0}", HidePassword(_design));
            trace_logger.Exiting();
			return _design;
		}

        /// <summary>
        /// Hides passwords in the workflow file for logging
        /// </summary>
        /// <param name="hidePWInMe"> the string to remove passwords from </param>
        /// <returns> that same string with passwords removed </returns>
        private string HidePassword(string hidePWInMe)
        {
            // Runs the text through SearchAndHidePasswords six times, each with a marker to look
            // for, the password key that follows it and the replacement text; each call works on
            // the previous call's output, and the input string itself is not changed.
            string pswdReplacementString = "Password=XXXXXX";
            
            string revisedWorkFlow = hidePWInMe;
            revisedWorkFlow = ZenteVex.SVCore.SVLogUtility.SearchAndHidePasswords(
                revisedWorkFlow, "; or DRIVER=", "Password=", pswdReplacementString);

            revisedWorkFlow = ZenteVex.SVCore.SVLogUtility.SearchAndHidePasswords(
                revisedWorkFlow, "; or Provider=", "Password=", pswdReplacementString);
            
            revisedWorkFlow = ZenteVex.SVCore.SVLogUtility.SearchAndHidePasswords(
                revisedWorkFlow, ". Value from SharePoint Column", "Password=", pswdReplacementString);
            
            revisedWorkFlow = ZenteVex.SVCore.SVLogUtility.SearchAndHidePasswords(
                revisedWorkFlow, ".\" Datatype=", "Password=", pswdReplacementString);

            revisedWorkFlow = ZenteVex.SVCore.SVLogUtility.SearchAndHidePasswords(
                revisedWorkFlow, ";OPTION=", "PWD=", "PWD=XXXXXX");
    
            revisedWorkFlow = ZenteVex.SVCore.SVLogUtility.SearchAndHidePasswords(
                revisedWorkFlow, "&quot;,&quot;domain=", "password=", "Password=XXXXXX");

            return revisedWorkFlow;
        }

		public string getContext()
		{
			return _context;
		}

		public string getContext2()
		{
			return _context2;
		}

		public string getContextPath()
		{
			return _contextPath;
		}

		public WFDefinitionType getProcessType()
		{
			return _defType;
		}

		public string getDocTitle()
		{
			return _docTitle;
		}

        public void setListType(int t)
        {
            _listType = t;
        }

        public int getListType()
        {
            return _listType;
        }

		public string getOverrideDuration()
		{
			return _overrideDuration;
		}

		public void setOverrideDuration(string d)
		{
			_overrideDuration = d;
		}

		public string getAssignText()
		{
			return _assignText;
		}

		public string getPastDueText()
		{
			return _pastdueText;
		}

		public string getCancellationText()
		{
			return _cancellationText;
		}

		public string getReminderText()
		{
			return _reminderText;
		}

		public string getExceptionText()
		{
			return _exceptionText;
		}

		public WFDefinitionState getStatus()
		{
			return _status;
		}

		public int getDuration()
		{
			return _duration;
		}

		public long getId()
		{
			return _id;
		}

		public long getOwner()
		{
			return _owner;
		}

		public DateTime getCreationDate()
		{
			return _creationDate;
		}

		public DateTime getModifiedDate()
		{
			return _modifiedDate;
		}

		public string getAuthor()
		{
			return _author;
		}

		public Hashtable getActivityDefs()
		{
			return _activityDefs;
		}


		/// <summary>
		/// Direct lookup by tag; returns null when no activity has that tag.
		/// </summary>
		public WFActivityDef getActivityDef(int internalTag)
		{
            trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Internal Tag: {0}", internalTag);
			}
			WFActivityDef activityDef = null;

			if(_activityDefs.Contains(internalTag))
			{
				activityDef = (WFActivityDef)_activityDefs[internalTag];
			}

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Return: {0}", activityDef);
			}
            trace_logger.Exiting();
			return activityDef;
		}

		/// <summary>
		/// Returns the first activity whose name matches exactly, in Hashtable enumeration order,
		/// so duplicate names give an unspecified one; returns null when none matches.
		/// </summary>
		public WFActivityDef getActivityDef(string name)
		{
            trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Name: {0}", name);
			}
			WFActivityDef actDef = null;
			foreach (object obj in _activityDefs.Values)
			{
				// actDef is reset to null after each miss, so finishing the loop without a match
				// leaves it null rather than the last activity seen.
				actDef = (WFActivityDef)obj;
				if (actDef.getName() == name)
				{
					break;
				}
				actDef = null;
			}
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Return: {0}", actDef);
			}
            trace_logger.Exiting();
			return actDef;
		}

		/// <summary>
		/// Finds the Start activity that opens the loop with the given tag, recognized by its
		/// BlockID equalling that tag; returns null when there is none.
		/// </summary>
		public WFActivityDef getLoopStartDef(int internalTag)
		{
            trace_logger.Entering();
			WFActivityDef loopStartDef = null;

			foreach (object obj in _activityDefs.Values)
			{
				loopStartDef = (WFActivityDef)obj;

				if(loopStartDef.getBlockID() == internalTag &&
					loopStartDef.getType() == WFActivityType.Start)
				{
                    logger.Info("Exit getLoopStartDef");
					return loopStartDef;
				}
			}

            trace_logger.Exiting();
			return null;
		}

		/// <summary>
		/// Loads the performers from WFPERFORMERDEF on the first call and caches the list. Once the
		/// list exists, whether loaded, set or created by addPerformerDef, no query runs, so rows
		/// added to the database later are not seen.
		/// </summary>
		public ArrayList getPerformerDefs(WFContext context)
		{
            trace_logger.Entering();
			if (_performerDefs == null)
			{
				_performerDefs = new ArrayList();

				if (logger.IsDebugEnabled)
				{
					logger.Debug("About execute the query: select * from WFPERFORMERDEF where ProcDefID =" + getId().ToString());
				}

				object[] perfs = WFPerformerDef.query(context, 
					"select * from WFPERFORMERDEF where ProcDefID =" + getId().ToString());
			
				if (perfs != null)
				{
					for (int i = 0; i < perfs.GetLength(0); i ++)
					{
						_performerDefs.Add((WFPerformerDef)perfs[i]);
					}
				}
			}
            trace_logger.Exiting();
			return _performerDefs;
		}

		/// <summary>
		/// Ensures the performers are loaded, then returns the first one with the given name
		/// (case-sensitive) or null.
		/// </summary>
		public WFPerformerDef getPerformerDef(WFContext context, string defName)
		{
            trace_logger.Entering();
			getPerformerDefs(context);

			if (_performerDefs == null)
			{
                logger.Info("Exit getPerformerDef");
				return null;
			}

			foreach (WFPerformerDef perfDef in _performerDefs)
			{
				if (perfDef.getName() == defName)
				{
                    logger.Info("Exit getPerformerDef");
					return perfDef;
				}
			}
	
            trace_logger.Exiting();
			return null;
		}

		public ArrayList getPerformerDefs()
		{
			return _performerDefs;
		}

		internal void setPerformerDefs(ArrayList performerDefs)
		{
			_performerDefs = performerDefs;
		}

		/// <summary>
		/// Creates the list on first use, which also stops a later getPerformerDefs(WFContext) from
		/// querying the database.
		/// </summary>
		internal void addPerformerDef(WFPerformerDef performer)
		{
			if (_performerDefs == null)
			{
				_performerDefs = new ArrayList();
			}

			_performerDefs.Add(performer);
		}

		public ArrayList getTransitions()
		{
			return _transitionDefs;
		}

		public string getActorGroupName()
		{
			return _groupName;
		}

		public WFAssignmentStyle getAssignmentStyle()
		{
			return _assignmentStyle;
		}

		public int getActDefCount()
		{
			return _actDefCount;
		}

		internal void setName(string name)
		{
			_name = name;
		}

		internal void setDesc(string desc)
		{
			_description = desc;
		}

		internal void setContext(string context)
		{
			_context = context;
		}

		internal void setContext2(string context)
		{
			_context2 = context;
		}
		
		internal void setContextPath(string contextPath)
		{
			_contextPath = contextPath;
		}

		internal void setProcessType(WFDefinitionType type)
		{
			_defType = type;
		}

		internal void setDocTitle(string docTitle)
		{
			_docTitle = docTitle;
		}

		internal void setAssignText(string text)
		{
			_assignText = text;
		}

		internal void setPastDueText(string text)
		{
			_pastdueText = text;
		}

		internal void setCancellationText(string text)
		{
			_cancellationText = text;
		}

		internal void setReminderText(string text)
		{
			_reminderText = text;
		}

		internal void setExceptionText(string text)
		{
			_exceptionText = text;
		}

		internal void setVersion(int version)
		{
			_version = version;
		}

		/// <summary>
		/// Setting the design marks it loaded, so getDesign returns this value instead of the
		/// stored one.
		/// </summary>
		internal void setDesign(string design)
		{
			_design = design;

            designLoaded = true;
		}

        internal void setWorkflowGraphicPackage(string thePackage)
        {
            workflowGraphicPackage = thePackage;
            workflowGraphicPackageLoaded = true;
        }

        /// <summary>
        /// Lazy loader for the graphic package column, working like getDesign: it reads once for a
        /// stored definition and caches the value, and keeps the old value but marks it loaded when
        /// the row is missing.
        /// </summary>
        public string getWorkflowGraphicPackage(WFContext theContext)
        {
            trace_logger.Entering();
            if (!workflowGraphicPackageLoaded && getId() != -1)
            {
                SqlCommand cmd = new SqlCommand();
                SqlDataReader myReader = null;
                try
                {
                    cmd.Connection = theContext.getConn();
                    if (theContext.getTransaction() != null)
                    {
                        cmd.Transaction = theContext.getTransaction();
                    }
                    cmd.CommandText = "select WorkflowGraphicPackage from WFProcDef where id = " + this.getId();
                    myReader = cmd.ExecuteReader();

                    if (myReader.Read())
                    {
                        int ordinal = myReader.GetOrdinal("WorkflowGraphicPackage");
                        workflowGraphicPackage = myReader.GetString(ordinal);
                    }

                    workflowGraphicPackageLoaded = true;
                }

                catch (Exception ex)
                {
                    logger.Error("Exception thrown: {0}", ex.ToString());
                    throw ex;
                }
                finally
                {
                    if (myReader != null)
                    {
                        myReader.Close();
                    }
                }
            }
            logger.Debug("Return: {0}", workflowGraphicPackage);
            trace_logger.Exiting();
            return workflowGraphicPackage;
        }

		public void setStatus(WFDefinitionState status)
		{
			_status = status;
		}

		internal void setDuration(int duration)
		{
			_duration = duration;
		}

		internal void setId(long id)
		{
			_id = id;
		}

		internal void setOwner(long owner)
		{
			_owner = owner;
		}

		internal void setCreationDate(DateTime creationDate)
		{
			_creationDate = creationDate;
		}

		internal void setModifiedDate(DateTime modifiedDate)
		{
			_modifiedDate = modifiedDate;
		}

		internal void setAuthor(string author)
		{
			_author = author;
		}

		internal void setActivityDefs(Hashtable activityDefs)
		{
			_activityDefs = activityDefs;
		}

		/// <summary>
		/// Registers the activity under its internal tag; Hashtable.Add throws ArgumentException on
		/// a duplicate tag, and nothing is added when the table has been set to null.
		/// </summary>
		internal void addActivityDef(WFActivityDef activityDef)
		{
			if (_activityDefs != null)
			{
				_activityDefs.Add(activityDef.getInternalTag(), activityDef);
			}
		}

		internal void setTransitionDefs(ArrayList transitions)
		{
			_transitionDefs = transitions;
		}

		/// <summary>
		/// Appends without checking for duplicates; nothing is added when the list has been set to
		/// null.
		/// </summary>
		internal void addTransitionDef(WFTransDef transDef)
		{
			if (_transitionDefs != null)
			{
				_transitionDefs.Add(transDef);
			}
		}

		internal void setActDefCount(int actDefCount)
		{
			_actDefCount = actDefCount;
		}


		public void setGroupName(string groupName)
		{
			_groupName = groupName;
		}

        public void SetSharePointTaskList(string theTaskList)
        {
            sharePointTaskList = theTaskList;
        }

        public string GetSharePointTaskList()
        {
            return sharePointTaskList;
        }

        public void SetAutoAttachedDocumentSite(string s)
        {
            autoAttachedDocumentSite = s;
        }

        public string GetAutoAttachedDocumentSite()
        {
            return autoAttachedDocumentSite;
        }

        public void SetAutoAttachedDocumentList(string s)
        {
            autoAttachedDocumentList = s;
        }

        public string GetAutoAttachedDocumentList()
        {
            return autoAttachedDocumentList;
        }

        public void SetSharePointTaskListSite(string theTaskListSite)
        {
            sharePointTaskListSite = theTaskListSite;
        }

        public string GetSharePointTaskListSite()
        {
            return sharePointTaskListSite;
        }

        public void SetZenteVexProcessStatusList(string theList)
        {
            zenteVexProcessStatusList = theList;
        }

        public string GetZenteVexProcessStatusList()
        {
            return zenteVexProcessStatusList;
        }

        public void SetZenteVexAssignmentStatusList(string theList)
        {
            zenteVexAssignmentStatusList = theList;
        }

        public string GetZenteVexAssignmentStatusList()
        {
            return zenteVexAssignmentStatusList;
        }

        public void SetZenteVexStatusListSite(string theSite)
        {
            zenteVexStatusListSite = theSite;
        }

        public string GetZenteVexStatusListSite()
        {
            return zenteVexStatusListSite;
        }

		public void setAssignmentStyle(WFAssignmentStyle style)
		{
			_assignmentStyle = style;
		}

		public bool isAutoLaunchOnCreate()
		{
			return _autoLaunchOnCreate;
		}

		public void setAutoLaunchOnCreate(bool b)
		{
			_autoLaunchOnCreate = b;
		}

		public bool isAutoLaunchOnEdit()
		{
			return _autoLaunchOnEdit;
		}

		public void setAutoLaunchOnEdit(bool b)
		{
			_autoLaunchOnEdit = b;
		}

        public void setAutoLaunchOnEditColumns(string s)
        {
            _autoLaunchOnEditColumns = s;
        }

        public string getAutoLaunchOnEditColumns()
        {
            return _autoLaunchOnEditColumns;
        }
	
        public bool isAutoLaunchOnCheckIn()
		{
			return _autoLaunchOnCheckIn;
		}

		public void setAutoLaunchOnCheckIn(bool b)
		{
            _autoLaunchOnCheckIn = b;
		}


        /// <summary>
        /// Returns the performer names in list order, or null when the cached list is empty; it
        /// reads only the cache and never queries.
        /// </summary>
        public string[] getPerformers()

		{
            trace_logger.Entering();
			string[] perfs = null;
			int i = 0;
			IList perfList = getPerformerDefs();
			if(perfList.Count > 0)
			{
				perfs = new string[perfList.Count];
				foreach (WFPerformerDef perfDef in perfList)
				{
					perfs[i++] = perfDef.getName();
				}
			}

            trace_logger.Exiting();
			return perfs;
		}

		/// <summary>
		/// Fills the performer cache from the database when needed, then returns the names as the
		/// parameterless overload does.
		/// </summary>
		public string[] getPerformers(WFContext context)
		{
            trace_logger.Entering();
            getPerformerDefs(context);
            trace_logger.Exiting();
            return getPerformers();
        }

		/// <summary>
		/// Collects the transitions that end at the given tag, in list order; returns null, not an
		/// empty array, when there are none.
		/// </summary>
		internal object[] getIncomingTrans(int thisTag)
		{	
            trace_logger.Entering();
			Object[] theTrans = null;

            ArrayList tempTrans = new ArrayList();
			foreach (WFTransDef def in _transitionDefs)
			{

				if(def.getToAct() == thisTag)
                {

                    tempTrans.Add(def);
				}
			}

            if (tempTrans.Count > 0)
            {
                theTrans = tempTrans.ToArray();
            }

            trace_logger.Exiting();
			return theTrans;
		}

		/// <summary>
		/// Collects the transitions that start at the given tag, in list order; returns null when
		/// there are none.
		/// </summary>
		internal object[] getOutGoingTrans(int thisTag)
		{
            trace_logger.Entering();
			object[] theTrans = null;
            ArrayList tempTrans = new ArrayList();
			foreach (WFTransDef def in _transitionDefs)
			{
				if(def.getFromAct() == thisTag)
				{
                    tempTrans.Add(def);
				}
			}
            if (tempTrans.Count > 0)
            {
                theTrans = tempTrans.ToArray();
            }
            trace_logger.Exiting();
			return theTrans;
		}

        /// <summary>
        /// Returns a table whose keys are the tags reachable from the given tag, the tag itself
        /// included; the values are all null.
        /// </summary>
        internal Hashtable getAllDependentActivities(int thisTag)
        {
            Hashtable hTable = new Hashtable();
            getAllDependentActivitiesHelper(thisTag, hTable);
            return hTable;
        }

        /// <summary>
        /// Depth-first walk along outgoing transitions. A tag already in the table ends that path,
        /// so cycles terminate. When a transition leads to a Loop activity, the loop tag is
        /// recorded and the walk continues from that loop's Start step instead of from the loop's
        /// own outgoing transitions. Example: 1→2→3 where 3 is a Loop whose Start step is 7 and 7→8
        /// gives {1, 2, 3, 7, 8}.
        /// </summary>
        private void getAllDependentActivitiesHelper(int thisTag, Hashtable hTable)
        {
            if (hTable.Contains(thisTag))
                return;
			hTable.Add(thisTag, null);
 
            object[] outTrans = getOutGoingTrans(thisTag);
            if (outTrans != null)
            {
                foreach (WFTransDef def in outTrans)
				{
                    WFActivityDef toActDef = getActivityDef(def.getToAct());
                    if (toActDef.getType() == WFActivityType.Loop)
                    {
                        if (!hTable.Contains(toActDef.getInternalTag()))
                        {
                            hTable.Add(toActDef.getInternalTag(), null);
                            // The loop's Start step is the one whose BlockID equals the loop's
                            // tag, as getLoopStartDef finds it.
                            WFActivityDef loopStart = getLoopStartDef(toActDef.getInternalTag());
                            getAllDependentActivitiesHelper(loopStart.getInternalTag(), hTable);
                        }
                    }
                    else
                    {
                        getAllDependentActivitiesHelper(toActDef.getInternalTag(), hTable);
                    }
                }
            }
        }


		/// <summary>
		/// Returns the top-level Start activity, the Start step whose BlockID is negative; Start
		/// steps that open loops carry their loop's tag as BlockID and are skipped. Returns null
		/// when none exists.
		/// </summary>
		public WFActivityDef getStartNode()
		{
            trace_logger.Entering();
			WFActivityDef theActivityDef = null;

                foreach (int key in _activityDefs.Keys)
                {

                    WFActivityDef actDef =
                        (WFActivityDef)_activityDefs[key];

                    if ((actDef.getType() == WFActivityType.Start) &&
                        actDef.getBlockID() < 0)
                    {
                        theActivityDef = actDef;
                        break;
                    }
                }
			trace_logger.Exiting();
            return theActivityDef;
		}

		/// <summary>
		/// Shorthand for the full overload with empty second reference and misc info, no signature
		/// or salt, parent process 0 and no inheritance label.
		/// </summary>
		public WFProcess createInstance(WFContext context, string name, string originator, string referenceId)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Name: {0}", name);
				logger.Debug("Originator: {0}", originator);
				logger.Debug("Reference ID: {0}", referenceId);
			}
            WFProcess theProcess = createInstance(context, name, originator, referenceId, "", "", null, null, 0, null);
            trace_logger.Exiting();
            return theProcess;
		}

        /// <summary>
        /// Creates and stores a new process for this definition. It checks the license through the
        /// hook when one is set, requires the context's container to match this definition's
        /// Context, copies the given identifiers, gives the process one attribute per attribute
        /// definition set to its default, stores it and notifies the listener. Any failure surfaces
        /// as a WFException with the CreateInstanceFailed message and the original as inner
        /// exception.
        /// </summary>
        public WFProcess createInstance(WFContext context, string name, string originator, string referenceId, 
            string referenceId2, string miscInfo, string theSignature, byte[] theSalt, long theParentProcessId, string theInheritanceLabel)
        {
            trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Design: {0}", _design == null ? null : HidePassword(_design));
			}

            // When the caller has no open transaction, this method opens, commits and on failure
            // rolls back its own; otherwise the caller's transaction is left for the caller to
            // finish.
            bool holdTransaction = (context.getTransaction() != null) ? false : true;

            try
            {
                if (_licenseHook != null)
                {
                    // The license check needs Context2 and Context to be GUID strings and
                    // referenceId to be a GUID, a semicolon and an integer; a referenceId without
                    // a semicolon makes Substring throw, which ends in the same wrapped
                    // WFException.
                    Guid licensedTenantId  = new Guid(this.getContext2());
                    Guid tenantIdfromUrl  = new Guid(this.getContext());
                    int posOfSemicolon = referenceId.IndexOf(";");
                    Guid receivedCache  = new Guid(referenceId.Substring(0, posOfSemicolon));
                    int receivedProcessLicense = Convert.ToInt32(referenceId.Substring(posOfSemicolon + 1));
                    if (!_licenseHook.CheckLicense(licensedTenantId, tenantIdfromUrl, receivedCache, receivedProcessLicense, _name))
                    {
                        throw new Exception(rm.GetString("WFProcessDef.InvalidLicense"));
                    }
                }

                WFProcess process = new WFProcess(_svDT);

                // The container check runs before the transaction is opened.
                if (context.getContainer() != this.getContext())
                {
                    throw new WFException(rm.GetString("WFProcessDef.ContextError"));
                }
                if (holdTransaction == true)
                {
                    context.beginTransaction();
                }
                

                process.setName(name);
                process.setOriginator(originator);
                process.setDefinition(this);
                process.setStatus(WFProcessState.Draft);
                process.setReferenceId(referenceId);
                process.setReferenceId2(referenceId2);
                process.setMiscInfo(miscInfo);
                process.setSignature(theSignature);
                process.setSalt(theSalt);
                process.setParentProcessId(theParentProcessId);
                process.setInheritanceLabel(theInheritanceLabel);
                

                // Each attribute instance starts at its definition's default value and is
                // registered on the process under the definition's name.
                foreach (object obj in _attributeDefs)
                {
                    WFAttributeDef attrDef = (WFAttributeDef)obj;
                    WFAttribute attr = attrDef.createInstance();
                    attr.setValue(attrDef.getDefault());
                    attr.setProcess(process);
                    process.setAttribute(attrDef.getName(), attr);

                }

                // updateProcess writes the new process inside the current transaction, so a
                // failure here leaves nothing committed when this method owns the transaction.
                process.updateProcess(context);

                if (holdTransaction == true )
                {
                    context.commitTransaction();
                }

                // The listener is told only after the commit, and only when the context has one.
                if (context.getWorkflowListener() != null)
                {
                    context.getWorkflowListener().ProcessStarted(context, process);
                }
                trace_logger.Exiting();
                return process;
            }
            catch (Exception ex)
            {
                if (holdTransaction == true)
                {
                    context.rollBackTransaction();
                }

                logger.Error("Create Process Instance failed " + ex.ToString());
                throw new WFException(rm.GetString("WFProcessDef.CreateInstanceFailed"), ex);
            }
        }


        /// <summary>
        /// Rewrites every transition whose condition is "otherwise" (trimmed, any case) into the
        /// negation of its sibling transitions from the same activity. Example: siblings "a &gt; 1"
        /// and an empty condition give "!(a &gt; 1)  &amp;&amp; !(true)"; if the otherwise
        /// transition has no siblings its condition becomes empty. Once rewritten, the transitions
        /// no longer read "otherwise", so each activity's set is handled once.
        /// </summary>
        public void fixUpElseCondition()
        {
            trace_logger.Entering();
            foreach (object transItem in _transitionDefs)
            {
                WFTransDef transDef = (WFTransDef)transItem;
                if (transDef.getCondition().Trim().ToLower() == "otherwise")
                {
                    string condition = "";
                    ArrayList assignmentTransitions = new ArrayList();
                    int currentActDefInternalTag = transDef.getFromAct();
                    // The set is never null here, since it contains at least the transition that
                    // led in.
                    foreach (WFTransDef outTrans in getOutGoingTrans(currentActDefInternalTag))
                    {
                        if (outTrans.getCondition().Trim().ToLower() == "otherwise")
                        {
                            assignmentTransitions.Add(outTrans);
                        }
                        else
                        {
                            // not otherwise
                            if (condition.Length > 0)
                            {
                                condition += " && ";
                            }

                            // An empty sibling condition counts as always true, so its negation
                            // "!(true)" makes the otherwise branch unreachable alongside it.
                            if (outTrans.getCondition().Trim().Length > 0)
                            {
                                condition += "!(" + outTrans.getCondition().Trim() + ") ";
                            }
                            else
                            {
                                // the condition is empty so it must evaluate to true
                                condition += "!(true)";
                            }
                        }
                    }

                    // Every otherwise transition of the same activity receives the same combined
                    // condition.
                    foreach (WFTransDef newTransDef in assignmentTransitions)
                    {
                        newTransDef.setCondition(condition);
                    }
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Returns the attribute's value, or an empty string when the attribute is missing (the
        /// null access throws and is swallowed).
        /// </summary>
        private string GetAttribute(XmlNode theNode, string AttributeName)
        {
            string result = "";

            try
            {
                result = theNode.Attributes[AttributeName].Value;
            }
            catch
            {
                // ignore the exception
            }

            return result;
        }

        /// <summary>
        /// Returns true only for text that Convert.ToBoolean accepts as true, such as "true" in any
        /// case; a missing attribute or any other text yields false.
        /// </summary>
        private bool GetAttributeBool(XmlNode theNode, string AttributeName)
        {
            bool result = false;

            try
            {
                result = Convert.ToBoolean(GetAttribute(theNode, AttributeName));
            }
            catch
            {
                // ignore the exception
            }

            return result;
        }

        /// <summary>
        /// Reads the web-service definitions from the design XML at
        /// /HomeNet/Process/TalberenWebServices/WebService. It returns an empty collection, never
        /// null, when there is no design or no services. Loading the design may query the database.
        /// </summary>
        public  TalberenWebServiceDataCollection getTalberenWebServices(WFContext theContext)
		{
			trace_logger.Entering();
			TalberenWebServiceDataCollection theServices = new TalberenWebServiceDataCollection();
			string workflowDesign = getDesign(theContext);
			if (workflowDesign != null && workflowDesign.Length > 0)
			{
                XmlDocument workflowDoc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities named in the
                // design.
                workflowDoc.XmlResolver = null;

                workflowDoc.LoadXml(workflowDesign);
                XmlNodeList theWebServices = workflowDoc.SelectNodes("/HomeNet/Process/TalberenWebServices/WebService");
				if (theWebServices != null && theWebServices.Count > 0)
				{
					for (int i = 0, count = theWebServices.Count; i < count; ++i)
					{
						XmlNode theWebService = theWebServices[i];
						TalberenWebServiceData theService = 
							new TalberenWebServiceData(GetAttribute(theWebService, "Name"),
							GetAttribute(theWebService, "Description"),
							GetAttribute(theWebService, "Wsdl"),
							GetAttribute(theWebService, "XmlGroupName"),
							GetAttribute(theWebService, "Username"),
							GetAttribute(theWebService, "Password"),
							GetAttribute(theWebService, "Domain"),
							GetAttributeBool(theWebService, "WindowsAuthentication"),
							GetAttributeBool(theWebService, "SAPAuthentication"),
							GetAttributeBool(theWebService, "Validate"),
							GetAttribute(theWebService, "ScriptName"),
                            GetAttributeBool(theWebService, "Repeating"),
                            GetAttribute(theWebService, "OperationName"),
							GetAttributeBool(theWebService, "IsThirdPartyWebService"),
                            GetAttribute(theWebService, "ThirdPartyServiceName"),
                            GetAttribute(theWebService, "ThirdPartyServerURL")
                            );

						// Input mappings need DataType, FormField, WebServiceField and Repeating;
						// a missing one throws NullReferenceException and a Repeating value other
						// than true or false throws FormatException. FormType alone is optional.
						XmlNodeList inputFields = theWebService.SelectNodes("InputFieldMappings/InputFieldMapping");
						if (inputFields != null && inputFields.Count > 0)
						{
							for (int j = 0, k = inputFields.Count; j < k; j++)
							{
								XmlNode inputField = inputFields[j];
                                string theFormType = string.Empty;
                                if (inputField.Attributes["FormType"] != null)
                                {
                                    theFormType = inputField.Attributes["FormType"].Value;
                                }
                                theService.InputMappingItems.Add(new TalberenMappingData(inputField.Attributes["DataType"].Value,
                                    inputField.Attributes["FormField"].Value,
                                    inputField.Attributes["WebServiceField"].Value,
                                	Boolean.Parse(inputField.Attributes["Repeating"].Value), theFormType));
							}
						}

						// Output mappings go through the tolerant helpers, so missing attributes
						// become empty strings or false instead of throwing.
						inputFields = theWebService.SelectNodes("OutputFieldMappings/OutputFieldMapping");
						if (inputFields != null && inputFields.Count > 0)
						{
							for (int j = 0, k = inputFields.Count; j < k; j++)
							{
								XmlNode inputField = inputFields[j];
                                string theFormType = string.Empty;
                                if (inputField.Attributes["FormType"] != null)
                                {
                                    theFormType = inputField.Attributes["FormType"].Value;
                                }
								theService.OutputMappingItems.Add(new TalberenMappingData(GetAttribute(inputField, "DataType"),
									GetAttribute(inputField, "FormField"),
									GetAttribute(inputField, "WebServiceField"),
									GetAttributeBool(inputField, "Repeating"), theFormType));
							}
						}


						theServices.Add(theService);
					}//for
				}//if
			}//if
			trace_logger.Exiting();
			return theServices;
		}//getTalberenWebServices

    }


}
