/*
 * Picks one performer at random from the members of a role, favouring whoever has the fewest
 * active assignments. GetMarkup emits JavaScript statements that append hidden form fields and a
 * table row to an html variable, preselecting the chosen user in a person selector. Process later
 * reads those posted fields back, checks the posted login name against the role's current members
 * and stores a WFPerformer. When there is no request, or no posted user matches, Process makes its
 * own least-busy random pick instead. FilterUsersByLeastBusy narrows the candidates by workload
 * for both methods, and GetPool supplies no pool.
 */
using System;
using System.Collections;
using System.IO;
using System.Web;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using ZenteVex.Core;
using ZenteVex.SharePoint;
using ZenteVex.WorkFlow;
using ZenteVex.View;
using ZenteVex.SVCore;
using ZenteVex.Model;
using Microsoft.SharePoint.WebControls;

namespace ZenteVex.SharePoint.Impl
{
	public class PerformerResolutionManagerSelectRandomImpl : PerformerResolutionManagerCommon, IPerformerResolutionManager
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace."+MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer."+MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// This generator is shared by all instances and seeded with 0, so each time the type is
		/// loaded the picks follow the same sequence of indexes.
		/// </summary>
		private static System.Random RANDOM = new System.Random(0);

		public string GetMarkup(PerformerResolutionManagerGetMarkupContext theContext)
		{
			trace_logger.Entering();

			IWFPerformerDef thePerformer = theContext.PerformerDef;

			Hashtable theUserIdTable = theContext.UserIdTable;
			WFProcessDef theProcessDef = theContext.ProcessDef;
			Guid theSiteId = theContext.SiteId;
			Guid theWebId = theContext.WebId;
			Hashtable theOptions = theContext.Options;
			string theCurrentUserName = theContext.CurrentUserName;
			
			StringWriter theWriter = new StringWriter();

			try
			{
				IList theUsers = null;

				SVCoreUtility.RunWithElevatedPrivileges(delegate 
				{
					using (RemoteInterfaceFactory factory = new RemoteInterfaceFactory())
					{
						
						theUsers = factory.Loader.GetUsersForRole(thePerformer.getRole(), theSiteId, theWebId);
					}
				});

				if (theUsers.Count > 0)
				{
					String theUniqueIdentifier = thePerformer.getUniqueIdentifier();

					// IncludeSelf defaults to "true" when the option is absent.
					// SVUtility.IsAffirmative turns the string into the flag that lets the current
					// user stay a candidate.
					string theIncludeSelf = theOptions["IncludeSelf"] != null ? theOptions["IncludeSelf"].ToString() : "true";
					
					// This hidden Performer_{unique id}_{process definition id} field carries the
					// performer name. Process treats a request as answering this markup only when
					// that field is present and non-empty.
					theWriter.WriteLine("html += \"<input type=\\\"hidden\\\" name=\\\"Performer_" + theUniqueIdentifier.ToString() + "_" + theProcessDef.getId().ToString() + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(thePerformer.getName())) + "\\\">\";");
					
					bool includeSelf = SVUtility.IsAffirmative(theIncludeSelf);

					// Only the users tied at the lowest active-assignment count survive, and
					// RANDOM picks among them; for example, three tied users give Next(3), an
					// index from 0 to 2.
					theUsers = FilterUsersByLeastBusy(theUsers, includeSelf, theContext.SiteId, theContext.WebId, theContext.Assignment, theContext.CurrentUserName, theContext.Context, theContext.ProcessDef.getName());

					if (theUsers.Count > 0)
					{
						int userIndex = RANDOM.Next(theUsers.Count);

						IList theUser = (IList)theUsers[userIndex];

						theWriter.WriteLine("var user = new Object();");
						// The hash of the login name (index 2) becomes the user id in the script
						// and the middle token of the Recipient*_ field names. Process builds the
						// same names from each posted RecipientId value, so they match when that
						// value is this hash.
						String theLoginNameHash = GetLoginNameHash((string)theUser[2]);
						theWriter.WriteLine("user.id = \"" + theLoginNameHash + "\";");
						theWriter.WriteLine("user.name = \"" + SPEncode.ScriptEncode(theUser[1].ToString()) + "\";");

						string theParameter = "RecipientFullName_" + theLoginNameHash + "_" + theUniqueIdentifier + "_" + theProcessDef.getId();
						// UserIdTable comes from the context. A key already present means these
						// hidden fields were written earlier under it, so only the row is emitted
						// again.
						if (!theUserIdTable.Contains(theParameter))
						{
							theUserIdTable.Add(theParameter, null);
							theWriter.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"" + theParameter + "\\\" name=\\\"" + theParameter + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode((string)theUser[1])) + "\\\">\";");
							theParameter = "RecipientLoginName_" + theLoginNameHash + "_" + theUniqueIdentifier + "_" + theProcessDef.getId();
							theWriter.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"" + theParameter + "\\\" name=\\\"" + theParameter + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode((string)theUser[2])) + "\\\">\";");
							theParameter = "RecipientEmail_" + theLoginNameHash + "_" + theUniqueIdentifier + "_" + theProcessDef.getId();
							theWriter.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"" + theParameter + "\\\" name=\\\"" + theParameter + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode((string)theUser[3])) + "\\\">\";");
						}
						
						// The row shows the swimlane name and description on the left (20%) and
						// the person selector on the right (80%), all as string appends to html in
						// the calling script.
						theWriter.WriteLine(@"
								html += ""<tr>"";
								html += ""<td class=\""ms-authoringcontrols\"" style=\""width: 20%\"" align=\""right\"">"";");
						theWriter.WriteLine(@"
								html += ""<table cellspacing=\""5\"" height=\""100%\""><tr><td align=\""center\"" class=\""sv-swimlane-name\"">"";");
						theWriter.WriteLine("html += \"" + SPEncode.ScriptEncode(thePerformer.getName()) + "\";");
						theWriter.WriteLine(@"html += ""</td></tr><tr><td class=\""sv-swimlane-description\"">"";");
						theWriter.WriteLine("html += \"" + SPEncode.ScriptEncode(thePerformer.getDescription()) + "\";");
						theWriter.WriteLine(@"html += ""</td></tr></table>"";");

						theWriter.WriteLine(@"
								html += ""</td>"";
								html += ""<td style=\""width: 80%\"">"";");

						theWriter.Write("html += ");
						// The selector field is named RecipientId_{unique id}_{process definition
						// id}; Process reads its posted values under that same name.
						theWriter.WriteLine("SVCreatePersonSelector(user, \"RecipientId_" + theUniqueIdentifier.ToString() + "_" + theProcessDef.getId().ToString() + "\");");

						theWriter.WriteLine(@"
								html += ""</td>"";
								html += ""</tr>"";");
					}
				}
				
				string thePerformerMarkup = theWriter.ToString();

				trace_logger.Exiting();
				
				return thePerformerMarkup;
			}
			catch (Exception e)
			{
				// Failures are logged under a fixed SVUtility logger name and then rethrown.
				logger.WarnException("ZenteVex.SharePoint.Impl.SVUtility", e);
				throw e;
			}
		}
		
		public bool Process(PerformerResolutionManagerProcessContext theContext)
		{
			trace_logger.Entering();

			bool processed = false;
			
			// The form path needs a live HTTP request. Outside one, processed stays false and the
			// fallback pick below runs.
			if (HttpContext.Current != null)
			{
				HttpRequest request = HttpContext.Current.Request;

				WFContext context = theContext.Context;
				WFProcess process = theContext.Process;
				WFProcessDef procDef = process.getDefinition();
				long theProcessId = procDef.getId();
				IWFPerformerDef thePerformer = theContext.PerformerDef;
				string theUniqueIdentifier = thePerformer.getUniqueIdentifier().ToString();
					
				string thePerformerName = request["Performer_" + theUniqueIdentifier + "_" + procDef.getId()];

				if (thePerformerName != null && thePerformerName.Length > 0)
				{
					// GetValues returns every posted value of the selector, so several recipients
					// can be stored for one performer.
					string[] theRecipientIdValue = request.Form.GetValues("RecipientId_" + theUniqueIdentifier.ToString() + "_" + theProcessId);

					if (theRecipientIdValue != null && theRecipientIdValue.Length > 0)
					{
						if (process != null)
						{
							foreach (string theLookupUser in theRecipientIdValue)
							{
								string theRecipientId = theLookupUser;

								if (theRecipientId.Length > 0)
								{
									ZenteVex.WorkFlow.WFPerformer performer;

									string theRecipientFullName = null;
									string theRecipientLoginName = null;
									string theRecipientEmail = null;
									
									// The three detail fields are looked up by the posted
									// recipient id; when a field is missing, its value stays null.
									string[] theGroupIdValue = request.Form.GetValues("RecipientFullName_" + theRecipientId.ToString() + "_" + theUniqueIdentifier + "_" + theProcessId);
									
									if (theGroupIdValue != null && theGroupIdValue.Length > 0)
									{
										theRecipientFullName = theGroupIdValue[0];
									}
									
									theGroupIdValue = request.Form.GetValues("RecipientLoginName_" + theRecipientId.ToString() + "_" + theUniqueIdentifier + "_" + theProcessId);
									
									if (theGroupIdValue != null && theGroupIdValue.Length > 0)
									{
										theRecipientLoginName = theGroupIdValue[0];
									}
									
									theGroupIdValue = request.Form.GetValues("RecipientEmail_" + theRecipientId.ToString() + "_" + theUniqueIdentifier + "_" + theProcessId);
									
									if (theGroupIdValue != null && theGroupIdValue.Length > 0)
									{
										theRecipientEmail = theGroupIdValue[0];
									}

									IList theRoleUser = null;

									// Posted details are not stored as sent. The login name must
									// match a current role member, ignoring case, and that
									// member's own name, login and email are written instead. A
									// recipient with no matching member is skipped.
									if (theRecipientLoginName != null && theRecipientLoginName.Length > 0)
									{
										theRoleUser = FindRoleMember(thePerformer, theContext.SiteGuid, theContext.WebGuid, theRecipientLoginName);
									}

									if (theRoleUser != null)
									{
										theRecipientLoginName = (string)theRoleUser[2];
										theRecipientFullName = SVUtility.SafeToString((string)theRoleUser[1]);
										theRecipientEmail = SVUtility.SafeToString((string)theRoleUser[3]);
										
										performer = new ZenteVex.WorkFlow.WFPerformer(process.getId(), thePerformer.getName(), theRecipientLoginName, theRecipientEmail, theRecipientFullName, theRecipientLoginName);
										performer.store(context);
										processed = true;
									}
								}
							}
						}
					}
				}
			}

			// This runs when there is no request, no Performer field, no recipient, or no posted
			// recipient that matched a role member; one least-busy member is then chosen without
			// the form.
			if (!processed)
			{
				Hashtable theOptions = theContext.Options;

				Guid theSiteGuid = theContext.SiteGuid;
				Guid theWebGuid = theContext.WebGuid;
				string theCurrentUserName = theContext.CurrentUserName;
				
				IList theUsers = null;
				IWFPerformerDef thePerformer = theContext.PerformerDef;

				SVCoreUtility.RunWithElevatedPrivileges(delegate
				{	
					using (RemoteInterfaceFactory factory = new RemoteInterfaceFactory())
					{
						theUsers = factory.Loader.GetUsersForRole(thePerformer.getRole(), theSiteGuid, theWebGuid);
					}
				});

				if (theUsers.Count > 0)
				{
					WFProcess process = theContext.Process;

					string theIncludeSelf = theOptions["IncludeSelf"] != null ? theOptions["IncludeSelf"].ToString() : "true";
					bool includeSelf = SVUtility.IsAffirmative(theIncludeSelf);

					// No assignment is passed here, so the count lookup receives -1 as its
					// assignment key.
					theUsers = FilterUsersByLeastBusy(theUsers, includeSelf, theContext.SiteGuid, theContext.WebGuid, null, theContext.CurrentUserName, theContext.Context, process.getDefintionName());

					if (theUsers.Count > 0)
					{
						int userIndex = RANDOM.Next(theUsers.Count);

						IList theUser = (IList)theUsers[userIndex];

						int theId = (int)theUser[0];
						String theFullName = (string)theUser[1];
						String theLoginName = (string)theUser[2];
						String theEmail = (string)theUser[3];

						ZenteVex.WorkFlow.WFPerformer performer = new ZenteVex.WorkFlow.WFPerformer(process.getId(), thePerformer.getName(), theLoginName, theEmail, theFullName, theLoginName);

						performer.store(theContext.Context);
					}
				}
			}

			trace_logger.Exiting();

			// Returns true whether or not a performer was stored, including when the role has no
			// members.
			return true;
		}

		/// <summary>
		/// Always returns null; this strategy offers no reassignment pool.
		/// </summary>
		public IList GetPool(PerformerResolutionManagerGetPoolContext theContext)
		{
			return null;
		}

		/// <summary>
		/// Reloads the role's members on each call and returns the first row whose login name
		/// (index 2) equals theLoginName, ignoring case. Returns null when none matches or when the
		/// loader returned null.
		/// </summary>
		private static IList FindRoleMember(IWFPerformerDef thePerformer, Guid theSiteId, Guid theWebId, string theLoginName)
		{
			IList theUsers = null;

			SVCoreUtility.RunWithElevatedPrivileges(delegate
			{
				using (RemoteInterfaceFactory factory = new RemoteInterfaceFactory())
				{
					theUsers = factory.Loader.GetUsersForRole(thePerformer.getRole(), theSiteId, theWebId);
				}
			});

			if (theUsers != null)
			{
				foreach (IList theUser in theUsers)
				{
					if (string.Equals((string)theUser[2], theLoginName, StringComparison.OrdinalIgnoreCase))
					{
						return theUser;
					}
				}
			}

			return null;
		}
		
		/// <summary>
		/// Keeps every user tied at the smallest active-assignment count within the given process
		/// definition. For counts A=3, B=1, C=1, the minimum starts at Int32.MaxValue; A sets it to
		/// 3, B lowers it to 1 and clears the list, and C ties, so [B, C] is returned.
		/// </summary>
		private IList FilterUsersByLeastBusy(IList users, bool includeSelf, Guid theSiteId, Guid theWebId, WFAssignment assignment, string theCurrentUserName, WFContext context, string processDefinitionName)
		{
			IList retval = new ArrayList();
			
			// Without an assignment, the key stays -1 and is passed unchanged to the count query.
			int assignmentKey = -1;
			
			if (assignment != null)
			{
				assignmentKey = assignment.getInternalTag();
			}
			
			int minimumCount = Int32.MaxValue;
			
			foreach (IList user in users)
			{
				// With includeSelf false, the user whose login name equals theCurrentUserName
				// exactly (case-sensitive) is skipped. Empty input, or every user skipped, gives
				// an empty list.
				if (includeSelf || theCurrentUserName != (string) user[2])
				{
					string userLoginName = (string) user[2];
					
					int userCount = WFAssignment.getActiveCountByUserAndProcessType(context, userLoginName, assignmentKey, processDefinitionName);
					
					if (userCount == minimumCount)
					{
						retval.Add(user);
					}
					else if (userCount < minimumCount)
					{
						minimumCount = userCount;
						retval.Clear();
						retval.Add(user);
					}
				}
			}

			return retval;
		}
	}
}
