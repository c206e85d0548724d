using System;
using System.Collections;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using ZenteVex.Core;
using ZenteVex.SharePoint;
using ZenteVex.WorkFlow;
using ZenteVex.View;
using ZenteVex.SVCore;
using ZenteVex.Model;
using System.Reflection;
using Microsoft.SharePoint.WebControls;

namespace ZenteVex.SharePoint.Impl
{
  /// <summary>
  /// Resolves performers for a role-based swimlane. A fixed user performer is stored here, and
  /// every other performer definition is handled by the list-based base class.
  /// </summary>
  public class PerformerResolutionManagerSelectFromRoleImpl : PerformerResolutionManagerListCommon, IPerformerResolutionManager
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace."+MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer."+MethodBase.GetCurrentMethod().DeclaringType.ToString());

		public override bool Process(PerformerResolutionManagerProcessContext theContext)
		{
			trace_logger.Entering();

			bool processed = true;

			// Only plain user performers are stored here. "Originator" and "ProcessOwner" are also
			// of type User, but they go to the base class, which resolves them from the process.
			if (WFPerformerType.Person == theContext.PerformerDef.getType() &&
					!"Originator".Equals(theContext.PerformerDef.getName()) &&
					!"ProcessOwner".Equals(theContext.PerformerDef.getName()))
			{
				logger.Info("Type is user.  Processing here.");
				
				using (IDisposable impersonator = SVUtility.GetSharePointImpersonator())
				{
					using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(theContext.SiteGuid, theContext.WebGuid))
					{
						SPSite theSite = swp.Site;
						SPWeb theWeb = swp.Web;
						
						// the value selected in the user type indicator
						string theUserValue = theContext.PerformerDef.getUser();

						SVUserCollection liveUsers = SVUtility.GetUserCollection(theWeb);
						
						// The lookup is by full name, not login name. If no live user on the web
						// matches, nothing is stored, yet the method still reports the performer
						// as processed.
						ISVUser theUser = liveUsers.GetByFullName(theUserValue);
						
						if (theUser != null)
						{
							WFContext context = theContext.Context;
							WFProcess process = theContext.Process;
							WFPerformer performer = new WFPerformer(process.getId(),
									theContext.PerformerDef.getName(),
									theUser.LoginName,
									theUser.Email,
									theUser.Name,
									theUser.LoginName);
							performer.store(context);
						}
					}
				}
			}
			else
			{
				// Any other performer type, or the two reserved names, uses the base class result
				// as the return value.
				processed = base.Process(theContext);
			}
			
			trace_logger.Exiting();

			return processed;
		}

		public override IList GetUserList(PerformerResolutionManagerGetMarkupContext theContext)
		{
			trace_logger.Entering();

			IList theUsers = null;
			IWFPerformerDef thePerformer = theContext.PerformerDef;
			
			// The role's member list is cached per role name for the life of the supplied cache.
			// With no cache, every call queries the loader again.
			if (theContext.Cache == null || theContext.Cache[thePerformer.getRole()] == null)
			{
				Guid theSiteId = theContext.SiteId;
				Guid theWebId = theContext.WebId;
				
				SVCoreUtility.RunWithElevatedPrivileges(delegate
				{
					using (RemoteInterfaceFactory factory = new RemoteInterfaceFactory())
					{
						theUsers = factory.Loader.GetUsersForRole(thePerformer.getRole(), theSiteId, theWebId);	
						
						if (theContext.Cache != null)
						{
							// Only a fresh query fills the cache, so a later call with the same
							// cache and role never sees changes to membership.
							theContext.Cache[thePerformer.getRole()] = theUsers;
						}
					}
				});
			}
			else
			{
				theUsers = (IList)theContext.Cache[thePerformer.getRole()];
			}
			
			trace_logger.Exiting();
			
			return theUsers;
		}

		public override IList GetPool(PerformerResolutionManagerGetPoolContext theGetPoolContext)
		{
			ArrayList theList = new ArrayList();

			WFProcess theProcess = theGetPoolContext.Process;
			WFAssignment theAssignment = theGetPoolContext.Assignment;

			// The process definition keeps the site id in its second context field and the web id
			// in its first. This order matches the GetSiteWebPair(site, web) parameters.
			using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(new Guid(theProcess.getDefinition().getContext2()), new Guid(theProcess.getDefinition().getContext())))
			{
				SPSite theSite = swp.Site;
				SPWeb theWeb = swp.Web;

				WFProcessDef theProcessDef = theProcess.getDefinition();

				IList thePerformerDefs = theProcessDef.getPerformerDefs();

				if (thePerformerDefs != null)
				{
					WFContext theContext = theGetPoolContext.Context;

					WFActivityDef theActivityDef = GetActivityDef(theContext, theAssignment, theProcess);

					if (theActivityDef != null)
					{
						string theSwimlaneName = theActivityDef.getPerformer();

						// In state machine processes the pool is every web user except the current
						// one, and the swimlane's role is not consulted.
						if (theProcessDef.getProcessType() == WFDefinitionType.STATEMACHINE)
						{
							// The login is read before elevation, because inside the elevated
							// delegate CurrentUser would be the elevated account instead of the
							// real caller.
							String theCurrentLoginName = theWeb.CurrentUser.LoginName;
							// verify these are the users of interest
							SVCoreUtility.RunWithElevatedPrivileges(delegate 
							{
								SVUserCollection users = SVUtility.GetUserCollection(theWeb);

								foreach (ISVUser user in users)
								{
									if (user.LoginName != theCurrentLoginName)
									{
										IList theEntry = new ArrayList();
										theEntry.Add(user.ID);
										theEntry.Add(user.Name);
										theEntry.Add(user.LoginName);
										theEntry.Add(user.Email);
										theList.Add(theEntry);
									}
								}
							});
						}
						else
						{
							// The swimlane name is passed as a parameter. Only the numeric
							// definition id is concatenated into the query text.
							Hashtable swimLaneParam = new Hashtable();
							swimLaneParam["@SwimLane"] = theSwimlaneName;
							object[] theQueryResult = WFPerformerDef.Query(theContext,
									"select * from WFPERFORMERDEF where name = @SwimLane and procdefid = " + theProcessDef.getId(),
									swimLaneParam);
							if (theQueryResult != null && theQueryResult.Length > 0)
							{
								// Only the first matching performer definition is used if several
								// share the swimlane name.
								WFPerformerDef thePerformerDef = (WFPerformerDef) theQueryResult[0];
								String theRoleName = thePerformerDef.getRole();

								if (theRoleName != null && theRoleName.Length > 0)
								{
									IList theSPUsers;
									
									SVCoreUtility.RunWithElevatedPrivileges(delegate
                  {
                    using (RemoteInterfaceFactory factory = new RemoteInterfaceFactory())
                    {
                      theSPUsers = factory.Loader.GetUsersForRole(theRoleName, theSite.ID,theWeb.ID);
                    }
				
										IWorkflowDataSource dataSource = 
												(IWorkflowDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowDataSource));
									
										// Users who are already actors on this assignment are left
										// out of the pool, so a reassignment never offers them
										// again.
										IList existingActors = dataSource.QueryAssignmentActors(theContext, theAssignment.getInternalTag(), theProcess.getId(), true);

										Hashtable existingActorsTable = new Hashtable();

										foreach (string theExistingActor in existingActors)
										{
											existingActorsTable[theExistingActor] = true;
										}

										foreach (IList theUser in theSPUsers)
										{
											// Entries from GetUsersForRole are lists of id, full
											// name, login name and email, in that order. Index 2
											// is the login name, which is compared with the actor
											// names.
											if (existingActorsTable[(string)theUser[2]] == null)
											{
												theList.Add(theUser);
											}
										}
									});
								}
							}
						}
					}
					else if (theAssignment != null)
					{
						logger.Error("WFActivityDef for WFAssignment '"+theAssignment.getId()+"' could not be found.  Internal error.");
					}
					else
					{
						logger.Error("WFActivityDef for null WFAssignment could not be found.  Internal error.");
					}
				}
			}
			
			return theList;
		}
	}
}
