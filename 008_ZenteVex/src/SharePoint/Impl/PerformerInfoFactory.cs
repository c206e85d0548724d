using System;
using System.Web;
using System.Collections;
using RaltaFen;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Text;
using ZenteVex.Model;
using ZenteVex.SVCore;
using System.Reflection;

using System.Resources;
using RaltaFen.DataAccessLayer;
using ZenteVex.View;
using ZenteVex.WorkFlow;


namespace ZenteVex.SharePoint.Impl {
	/// <summary>
	/// Static helpers that build performer data for a workflow process by combining its performer
	/// definitions with the users of the process's SharePoint web.
	/// </summary>
	public class PerformerInfoFactory {

		/// <summary>
		/// The log4net logger
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());


		/// <summary>
		/// The log4net trace logger
		/// </summary>
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());


		/// <summary>
		/// The log4net timer logger
		/// </summary>
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());


		/// <summary>
		/// The Resource Manager for localized Messages
		/// </summary>
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());


		/**
		* \brief	Returns the activity definition for the activity.
		*			If not found, it returns null.
		*/
		private static WFActivityDef GetActivityDef(WFContext theContext, WFAssignment theAssignment, WFProcess theProcess) {
			// Stays null when the assignment or process is null, or when no activity row matches;
			// the caller turns null into an exception.
			WFActivityDef activityDef = null;
            if (theAssignment != null && theProcess != null) {
				// If several activity definitions share the process id and internal tag, only the
				// first returned row is used.
				object[] objs = WFActivityDef.query(theContext, "select * from WFACTDEF where procid = " + theProcess.getDefinition().getId() + " AND internaltag = " + theAssignment.getInternalTag());
				if (objs != null && objs.Length > 0)
					activityDef = (WFActivityDef) objs[0];
            }

			return activityDef;
		}


		/**
		* \brief	Computes the Performer Definition Info
		*			from the properties of a task definition and its process definition.
		\param	theAssignment	Reference Id for the task.
		\param	theProcess		Process object.
		\return	Performer definition info object.
		*/
		public static PerformerDefInfo GetPerformerDefInfo(WFAssignment theAssignment, WFProcess theProcess) {
			// Entering trace
			trace_logger.Entering();

			// ===============================
			// Initialize variables and values
			// ===============================
			PerformerDefInfo performerDefInfo = null;
			string swimLane = "";
			WFPerformerType performerType = default(WFPerformerType);

			ArrayList actorInfoList = new ArrayList();

			// Context2 holds the site id and Context holds the web id; new Guid throws
			// FormatException if either is not in GUID form.
			string siteId = theProcess.getDefinition().getContext2();
			string webId = theProcess.getDefinition().getContext();
			
			using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(new Guid(siteId), new Guid(webId))) {
				SPSite theSite = swp.Site;
				SPWeb theWeb = swp.Web;
				// This is read outside the elevated block so the pool context receives the current
				// user of this web.
				string theCurrentLoginName = theWeb.CurrentUser.LoginName;


				using (ContextWrapper theContextWrapper = SVUtility.GetContextWrapper(new SVConfigurationContext(theWeb.Url))) {
					WFContext theContext = theContextWrapper.GetContext();

					SVUserCollection usCollection = SVUtility.GetUserCollection(theWeb);

					ArrayList masterUserList = new ArrayList();
					foreach (ISVUser user in usCollection) {
						masterUserList.Add(new ActorInfo(0, SVUtility.GetLoginNameHash(user.LoginName), user.LoginName, user.Name, user.Email));
					}

					WFProcessDef processDef = theProcess.getDefinition();


					// ===============================
					// Who is the performer?
					// Get the activity def from the activity table and assignment
					// ===============================
					WFActivityDef activityDef = PerformerInfoFactory.GetActivityDef(theContext, theAssignment, theProcess);
					if (activityDef != null) {
						if (logger.IsDebugEnabled) {
							logger.Debug("Got activity definition '{0}'.", activityDef.getName());
						}
						swimLane = activityDef.getPerformer();

						// ===============================
						// Get the swimlane name
						// Retrieve the corresponding performer def
						// ===============================
						Hashtable swimLaneProps = new Hashtable();
						swimLaneProps["@SwimLane"]  = swimLane;
						// The swimlane name is passed as a bound parameter; if several performer
						// definitions match, only the first is used.
						object[] prefs = WFPerformerDef.Query(theContext, "select * from WFPERFORMERDEF where name = @SwimLane and procdefid = " + processDef.getId(), swimLaneProps);
						if (prefs != null && prefs.Length > 0) {
							WFPerformerDef thePerformerDef = (WFPerformerDef) prefs[0];
							performerType = thePerformerDef.getType();

							SVCoreUtility.RunWithElevatedPrivileges(delegate() {

								// ===============================
								// Participant/Member Resolution
								// Process the participant resolution for the user
								// ===============================
								IPerformerResolutionManager thePerformerResolutionManager = SVUtility.GetPerformerResolutionManager(theContext, theAssignment);
								if (thePerformerResolutionManager != null) {
									if (logger.IsDebugEnabled) {
										logger.Debug("Got the Workflow Participant Resolver: {0}", thePerformerResolutionManager.ToString());
									}

									// saving this so that we can differentiate between lists and list items
									string formXml = null;
									string theReferenceId = theProcess.getReferenceId();
									// A separate site/web pair is opened from the IDs inside the
									// elevated block, and only that pair is used for list access.
									using (SiteWebPair swp1 = SVCoreUtility.GetSiteWebPair(theSite.ID, theWeb.ID)) {
										SPSite theSite1 = swp1.Site;
										SPWeb theWeb1 = swp1.Web;
										ReferenceId theReferenceId1 = new ReferenceId(theReferenceId);
										SPList temp_list = theWeb1.Lists[new Guid(theReferenceId1.GetListGuid())];
										if (SVCoreUtility.IsFormExList(temp_list)) {
											SPListItem list_item_obj = SVUtility.GetListItem(theReferenceId, theWeb1);
											formXml = (string)list_item_obj["FormXml"];

										}
									}

									PerformerResolutionManagerGetPoolContext theContextP = new PerformerResolutionManagerGetPoolContext(null, theContext, theProcess.getReferenceId(), formXml, theProcess, theAssignment, theSite.ID, theWeb.ID, theCurrentLoginName, thePerformerDef.getSelfIncluded());
									IList aUserCollection = thePerformerResolutionManager.GetPool(theContextP);
									if (aUserCollection != null) {
										logger.Info("Got a non-null result from GetPool from the Workflow Participant Resolver.");
										// Each pool row is an IList: index 1 is the display name,
										// index 2 the login (also hashed), index 3 the email.
										// Index 0 is not read here.
										foreach (IList aList in aUserCollection) {
											actorInfoList.Add(new ActorInfo(0, SVUtility.GetLoginNameHash((string) aList[2]), (string) aList[2], (string) aList[1], (string) aList[3]));
										}
									}
									else {
										logger.Info ("Got a NULL result from GetPool from the Workflow Participant Resolver.");
										actorInfoList = null;
										return;
									}

								}
								else {
									string exMsg = string.Format(rm.GetString("SharePoint.Impl.PerformerInfoFactory.ResolutionManagerError")
																												, theAssignment.getId());
									// Raised when no participant resolver exists for the
									// assignment; the message carries the assignment id.
									throw new Exception(exMsg);
								}
							});
                            
						}
						else {

							string exMsg = string.Format(rm.GetString("SharePoint.Impl.PerformerInfoFactory.SwimLaneMissing")
																									, swimLane);
							throw new Exception(exMsg);
						}
					} else {
						if (theAssignment != null) {
							string exMsg = string.Format(rm.GetString("SharePoint.Impl.PerformerInfoFactory.TaskMissing")
																									, theAssignment.getId());
							throw new Exception(exMsg);
						} else {
							throw new Exception(rm.GetString("SharePoint.Impl.PerformerInfoFactory.TaskMissingForNull"));
						}
					}

				}

			}

			if (actorInfoList != null)
				performerDefInfo = new PerformerDefInfo(swimLane, actorInfoList, performerType);

			// Exiting trace and returning value
			trace_logger.Exiting();
			return performerDefInfo;

		}


				/**
		* \brief	Computes a PerformerInfo list for a particular task.
		*			The list contains information about the participants at the time
		*			the assignment is created. This is used to populate drop downs
		*			when modifying the list of participants.
		\param	theProcessId	Id of the process.
		\return	List of PerformerInfo objects.
		*/
		public static PerformerInfo[] GetPerformerInfos(long theProcessId) {
			// Entering trace
			trace_logger.Entering();
			// Needs a current HTTP request, because the configuration context is built from the
			// request URL.
			SVConfigurationContext theConfigurationContext = new SVConfigurationContext(HttpContext.Current.Request.Url.ToString());
			// calling the method which does the real task
			PerformerInfo[] onlyResult = GetPerformerInfos(theProcessId, theConfigurationContext);
			// Exiting trace and returning value
			trace_logger.Exiting();

			return onlyResult;
		}

		/**
		* \brief	Computes a PerformerInfo list for a particular task.
		*			The list contains information about the participants at the time
		*			the assignment is created. This is used to populate drop downs
		*			when modifying the list of participants.
		\param	theProcessId	Id of the process.
		\return	List of PerformerInfo objects.
		*/
		public static PerformerInfo[] GetPerformerInfos(long theProcessId, SVConfigurationContext theConfigurationContext) {
			// Entering trace
			trace_logger.Entering();

			// This overload always asks for the full user list with selections.
			bool includeAllUsers = true;
			// calling the method which does the real task
			PerformerInfo[] onlyResult = GetPerformerInfos(theProcessId, theConfigurationContext, includeAllUsers);
			// Exiting trace and returning value
			trace_logger.Exiting();

			return onlyResult;
		}

		/**
		* \brief	Computes a PerformerInfo list for a particular task.
		*			The list contains information about the participants at the time
		*			the assignment is created. This is used to populate drop downs
		*			when modifying the list of participants.
		\param	theProcessId	Id of the process.
		\return	List of PerformerInfo objects.
		*/
		public static PerformerInfo[] GetPerformerInfos(long theProcessId, SVConfigurationContext theConfigurationContext, bool includeAllUsers) {
			// Entering trace
			trace_logger.Entering();

			// For return
			PerformerInfo[] performerInfos = null;

			// The workflow context is disposed when the using block ends, so the performer infos
			// are fully built inside it.
			using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext)) {
				// Create a context.  Connection gets made at context construction.
				WFContext theContext = contextWrapper.GetContext();
				// calling the method which does the real task

				

				performerInfos = GetPerformerInfos(theProcessId, theContext, includeAllUsers, theConfigurationContext.svDT);

			}

			// Exiting trace and returning value
			trace_logger.Exiting();
			return performerInfos;
		}

		/// <summary>
		/// Returns an empty array, never null, when theProcessId is 0 or the process has no
		/// performer definitions.
		/// </summary>
		public static PerformerInfo[] GetPerformerInfos(long theProcessId, WFContext theContext, bool includeAllUsers, SVDateTime svDT) {
			// Entering trace
			trace_logger.Entering();
			// Start and Stop are both guarded by the same flag so the timer calls stay paired.
			if (timer_logger.IsDebugEnabled) {
				SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);
			}


			// To receive the performer information
			ArrayList performerInfoList = new ArrayList();

			if (theProcessId != 0) {
				WFProcess theProcess = WFProcess.fetch(theContext, theProcessId, svDT);

				// The web is located from the process definition's context path, not from the site
				// and web GUIDs.
				using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(SVUtility.GetFullyQualifiedUrl(theProcess.getDefinition().getContextPath()))) {
					SPWeb theWeb = swp.Web;
					if (includeAllUsers) {
						ArrayList masterUserList = new ArrayList();
						SVUserCollection usCollection = SVUtility.GetUserCollection(theWeb);
						foreach (ISVUser user in usCollection) {
							masterUserList.Add(new ActorInfo(0, SVUtility.GetLoginNameHash(user.LoginName), user.LoginName, user.Name, user.Email));
						}

						WFProcessDef processDef = theProcess.getDefinition();

						IList performerDefs = processDef.getPerformerDefs();
						if (performerDefs != null)
						{
							Hashtable theMasterUserHashtable = new Hashtable();

							SVCoreUtility.RunWithElevatedPrivileges(delegate() {
								SVUserCollection vUsers = SVUtility.GetUserCollection(theWeb);

								foreach (ISVUser user in vUsers)
								{
									// Keys are lower-cased logins, so users whose logins differ
									// only in case collapse into one entry and the last one wins.
									theMasterUserHashtable[user.LoginName.ToLower()] = new ActorInfo(0, SVUtility.GetLoginNameHash(user.LoginName), user.LoginName, user.Name, user.Email);
								}
							});
							foreach (WFPerformerDef performerDef in performerDefs)
							{
								// do not return "Originator" for Discover or "Human Resource" for Discover Access
								if (performerDef.getName() != "Originator" && performerDef.getName() != "ProcessOwner" && performerDef.getType() != WFPerformerType.Person)
								{
									ArrayList participantsList = new ArrayList();

									Hashtable theCurrentUsers = new Hashtable();
									Hashtable userHashtable = new Hashtable(theMasterUserHashtable);

									ArrayList participantsList1 = new ArrayList();
									// The definition name is embedded in the filter with its
									// single quotes doubled; rows are limited to this process.
									object[] performers = WFPerformer.query(theContext, "PerformerDefName = '" + performerDef.getName().Replace("'", "''") + "'", theProcess.getId());

									foreach (WFPerformer performer in performers)
									{

										// Only performers who are also web users are marked,
										// matched case-insensitively; the first match for a login
										// is kept.
										if (theCurrentUsers[performer.Name.ToLower()] == null && userHashtable[performer.Name.ToLower()] != null)
										{
											theCurrentUsers[performer.Name.ToLower()] = userHashtable[performer.Name.ToLower()];
										}

										// This list keeps every performer, including those not in
										// the web, in query order, unsorted and with Selected
										// false.
										participantsList1.Add(new ActorInfo(0, SVUtility.GetLoginNameHash(performer.Name), performer.Name, performer.FullName, performer.Email, false));
									}


									ArrayList masterUserList1 = new ArrayList();

									foreach (ActorInfo masterUserInfo in userHashtable.Values)
									{
										// Selected is set on a new ActorInfo built from each
										// entry, never on the entries held in the shared table.
										ActorInfo userInfo = new ActorInfo(masterUserInfo);
										if (theCurrentUsers[userInfo.UserLoginName.ToLower()] != null)
											userInfo.Selected = true;
										masterUserList1.Add(userInfo);
									}
									masterUserList1.Sort(new UserComparer());

									// This list comes from the user collection read outside the
									// elevated block, while masterUserList1 comes from the
									// elevated read. Both get the same selection marks.
									foreach (ActorInfo userInfo in masterUserList)
									{
										ActorInfo actorInfo = new ActorInfo(userInfo);

										if (theCurrentUsers[userInfo.UserLoginName.ToLower()] != null)
											actorInfo.Selected = true;
										participantsList.Add(actorInfo);
									}
									participantsList.Sort(new UserComparer());

									// Arguments, in order: the elevated user list, the type, the
									// non-elevated user list, and the raw performers.
									performerInfoList.Add(new PerformerInfo(performerDef.getName(), masterUserList1, performerDef.getType(), participantsList, participantsList1));


								}
							}
						}
					}
					else {
						// ===============================
						// Populate only with the default discovered values
						// ===============================
						SPSecurity.CodeToRunElevated elevatedOperations = null;

						{
							WFProcessDef processDef = theProcess.getDefinition();
							IList thePerformerDefs = processDef.getPerformerDefs();
							if (thePerformerDefs != null) {
								if (elevatedOperations == null) {
									elevatedOperations = delegate() {
										foreach (WFPerformerDef performerDef in thePerformerDefs) {
											// do not return "Originator" for Discover
											if (performerDef.getName() != "Originator" && performerDef.getName() != "ProcessOwner" && performerDef.getType() != WFPerformerType.Person) {
												object[] performers = WFPerformer.query(theContext, "PerformerDefName = '" + performerDef.getName().Replace("'", "''") + "'", theProcess.getId());
												ArrayList participantsList = new ArrayList();
												// A performer is skipped when the web has no user
												// with that name or when the lookup throws. The
												// throw is only logged.
												foreach (WFPerformer performer in performers) {
													try {
														SVUserCollection usCollection = SVUtility.GetUserCollection(theWeb);
														ISVUser user = usCollection.GetByUserName(performer.Name);
														if (user != null)
															participantsList.Add(new ActorInfo(0, SVUtility.GetLoginNameHash(performer.Name), performer.Name, performer.FullName, performer.Email, true));
													}
														// if user is not found, just skip the error
													catch(Exception ex) {
														logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
													}
												}
												participantsList.Sort(new UserComparer());
												// The same sorted list is passed for all three list
												// arguments, so they share entries, and every entry
												// was created with Selected true.
												performerInfoList.Add(new PerformerInfo(performerDef.getName(), participantsList, performerDef.getType(), participantsList, participantsList));
											}
										}
									};
								}

								// This only runs when the process has performer definitions;
								// otherwise the result stays empty.
								SVCoreUtility.RunWithElevatedPrivileges(elevatedOperations);
							}
						}
					}
				}
			}

			// Converting the arraylist to array
			PerformerInfo[] theResult = (PerformerInfo[]) performerInfoList.ToArray(typeof(PerformerInfo));
			if (timer_logger.IsDebugEnabled) {
				SVTimerManager.Stop();
			}
			// Exiting trace and returning value
			trace_logger.Exiting();
			return theResult;
		}
	}
}
