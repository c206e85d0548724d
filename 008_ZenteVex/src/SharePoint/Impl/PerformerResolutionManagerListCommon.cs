/*
 * Builds the JavaScript that renders one workflow swimlane's assignment row on a SharePoint form,
 * and later reads the posted form back to store the chosen participants. GetMarkup writes
 * statements that append HTML to a client-side html variable and fill a users array. Hidden inputs
 * are named from the performer's unique identifier and the process definition id. Process rebuilds
 * the same Performer_, RecipientId_, RecipientFullName_, RecipientLoginName_ and RecipientEmail_
 * keys to find the submitted values. Derived classes supply candidate users through GetUserList
 * and GetPool. The context's UserIdTable and CurrentIndex carry state from one GetMarkup call to
 * the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web;
using ZenteVex;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;
using ZenteVex.View;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Resources;
using System.Threading;
using System.Reflection;

/// <summary>
/// Summary description for PerformerResolutionManagerListCommon.
/// </summary>
namespace ZenteVex.SharePoint.Impl {
	/// <summary>
	/// Abstract base for list-based performer resolution. Derived classes only have to supply the
	/// two user sources; markup generation and form processing are shared here.
	/// </summary>
	public abstract class PerformerResolutionManagerListCommon : PerformerResolutionManagerCommon {
		// Logger to use for this class.
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Trace logger to use for this class.
		/// </summary>
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Timer logger to use for this class.
		/// </summary>
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// The resource manager for this class.
		/// </summary>
		private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
		
		/// <summary>
		/// Get the list of users.
		/// 
		/// Note that the returned list of users might not be correct for a given
		/// context.
		/// 
		/// Returns a list of users.  The list contains
		/// objects containing user name, login name, and
		/// email.
		/// </summary>
		/// <param name="theContext">the context</param>
		/// <returns>the list of users</returns>
		public abstract IList GetUserList(PerformerResolutionManagerGetMarkupContext theContext);
		
		/// <summary>
		/// Returns the candidate team when the form is complete and the process is running.
		/// GetMarkup reads each element as an IList: index 1 the display name, 2 the login name and
		/// 3 the email. GetUserList results are read the same way.
		/// </summary>
		public abstract IList GetPool(PerformerResolutionManagerGetPoolContext theContext);

		/// <summary>
		/// Returns JavaScript source, not HTML: statements such as html += "..." and
		/// users.push(user). The page script must already declare html and provide the SV* selector
		/// functions these statements call. Originator and ProcessOwner swimlanes produce an empty
		/// string.
		/// </summary>
		public virtual string GetMarkup(PerformerResolutionManagerGetMarkupContext theContext) {
			trace_logger.Entering();

			if (logger.IsDebugEnabled) {
				logger.Debug("Get Markup Context: {0}", theContext.ToString());
			}

			IWFPerformerDef thePerformer = theContext.PerformerDef;

			if (logger.IsDebugEnabled) {
				logger.Debug("Performer Name: {0}", thePerformer.getName());
				logger.Debug("Performer Role: {0}", thePerformer.getRole());
			}

			// A process that exists but is not running gets only a blank cell. A null process, as
			// on a form that starts a new process, goes on to full markup.
			if (theContext.Process != null && theContext.Process.getStatus() != WFProcessState.Running) {
				logger.Info("BRANCH: Process is not null and not running.");

				trace_logger.Exiting();
				return "html += \"&nbsp;\";";
			}

            // The global TeamAssignmentListBoxHeight setting defaults to "5". It is pasted
            // unquoted into the SVCreateTeamFromRoleSelector call, so it has to be a numeric
            // literal.
            SVConfigurationContext theGlobalConfigurationContext = new SVConfigurationContext(theContext.SiteId, theContext.WebId);
            IGlobalConfiguration theGlobalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(theGlobalConfigurationContext);
            string theTeamAssignmentListBoxHeight =
                theGlobalConfiguration.GetValue("TeamAssignmentListBoxHeight", "5");

			// This table is shared across the calls that build one form. Keys added below stop the
			// same recipient's hidden fields from being written twice.
			Hashtable theUserIdTable = theContext.UserIdTable;
			WFProcessDef theProcessDef = theContext.ProcessDef;
			Guid theSiteId = theContext.SiteId;
			Guid theWebId = theContext.WebId;

			Hashtable theOptions = theContext.Options;

			// Get the current user name.
			string currentUserName = theContext.CurrentUserName;

			if (logger.IsDebugEnabled) {
				logger.Info("Current User: {0}", currentUserName);
			}

			StringWriter theStringWriter = new StringWriter();
			// The performer's unique identifier becomes the middle part of every field name, e.g.
			// RecipientId_<identifier>_<process definition id>, so several swimlanes on one form
			// get distinct fields.
			string theIndex = thePerformer.getUniqueIdentifier();
			// User data is emitted when the form is complete or loading is not deferred. In the
			// deferred, incomplete case the deferred selector loads users on the client instead.
			bool addUserInfo = theContext.Complete || !theContext.DeferLoading;
			// For Originator and ProcessOwner nothing is written, so the writer stays empty and
			// the method returns "".
			if (thePerformer.getName() != "Originator" && thePerformer.getName() != "ProcessOwner") {
				logger.Info("BRANCH: Performer is not Originator or ProcessOwner.");

				// groupUsed becomes true once any actor of the labeled assignment group matches a
				// site user. It later chooses SVCreateGroup over the type-specific selectors.
				// userAdded tracks the match for the current actor only.
				bool groupUsed = false;
				bool userAdded = false;
				// Get the actor list for the performer.

				Hashtable theProperties = theContext.GroupData;
				// GroupData maps a performer name to its list of actor login names. A missing
				// entry gives null, which is logged below.
				IList theActorList = (IList) theProperties[thePerformer.getName()];
				// If the performer is not a role performer.
				theStringWriter.WriteLine("var users = new Array();");
				// Process looks for this Performer_ field first and skips the swimlane when it is
				// missing or empty. The name is script-encoded and then HTML-encoded because it
				// sits in an HTML attribute inside a JavaScript string.
				theStringWriter.WriteLine("html += \"<input type=\\\"hidden\\\" name=\\\"Performer_" + theIndex.ToString() + "_" + theProcessDef.getId() + "\\\" value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode(thePerformer.getName())) + "\\\">\";");
				if (addUserInfo) {
					logger.Info("BRANCH: User information should be included.");

					// If the actor list is not null.
					if (theActorList != null) {
						logger.Info("BRANCH: Actor list is not null.");

						// See what is in the actor list.
						SVCoreUtility.RunWithElevatedPrivileges(delegate()
						{
							using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theSiteId, theWebId)) {
								SPSite site = pair.Site;
								SPWeb web = pair.Web;

							// Each actor is compared with every site user, so the work grows as
							// actors times users. The per-actor values are reset at the start of
							// each pass.
							for (int i = 0; i < theActorList.Count; i++) {
								if (logger.IsDebugEnabled) {
									logger.Debug("About to process actor '{0}'.", theActorList[i]);
								}

								userAdded = false;
								string theId = "";
								string theFullName = "";
								string theActorName = ((String) theActorList[i]).Trim();
								String theSTempLowered = theActorName.ToLower();
								String theEmail = "";

								// Enumerate over all users.
								SVUserCollection usercollection = (SVUtility.GetUserCollection(web));
								foreach (ISVUser theUser in usercollection) {
									String theLowered = theUser.LoginName.ToLower();
									if (logger.IsDebugEnabled) {
										logger.Debug("SP User Name: {0}", theLowered);
									}
									// Matching is by login name without regard to case. The first
									// matching user ends the scan.
									if (theSTempLowered == theLowered) {
										logger.Info("BRANCH: Login name and SP user name are the same.");

										// Found the user.  Add to the JavaScript.
										groupUsed = true;
										userAdded = true;
										theId = GetLoginNameHash(theUser.LoginName);
										theFullName = theUser.Name;
										theEmail = theUser.Email;
										break;
									}
								}

								if (userAdded) {
									logger.Info("BRANCH: User was added.");

									// GetUserData writes the user object and, once per recipient
									// key, its three hidden fields. The actor name passed here is
									// the login name it derives the id from.
									theStringWriter.WriteLine(GetUserData(theProcessDef, theId, theIndex, theFullName, theActorName, theEmail, theUserIdTable));
								} else {
									// Actors with no matching site user are only logged. No user
									// object or hidden field is written for them.
									logger.Warn("ADVISORY: Could not find the user '{0}' from the Labeled Assignment Group '{1}' in the site.  Check that the domain names are correct.", theActorName, theContext.LabeledAssignmentName);
								}
							}
							}
						});
					} else {
						logger.Warn("Actor list was null.");
					}
				}

				// Exceptions from resolving the fallback user or candidate list are logged and
				// then thrown on to the caller.
				try {
					// If the group was not used.
					if (!groupUsed) {
						logger.Info("BRANCH: Group was not used.");

						// Assume swimlane is a person.
						if (thePerformer.getType() == WFPerformerType.Person) {
							logger.Info("BRANCH: Type is a person.");

							SVCoreUtility.RunWithElevatedPrivileges(delegate()
							{
								using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theSiteId, theWebId)) {
									SPSite site = pair.Site;
									SPWeb web = pair.Web;

								// Get the user name of the user.
								string theName = thePerformer.getUser();

								if (logger.IsDebugEnabled) {
									logger.Debug("User: {0}", theName as string);
								}

								// Try to find the user in the site.
								string theId = "";
								// The configured name is the fallback display name. If no site
								// user matches, the id, login name and email stay empty.
								string theFullName = theName;
								string theEmail = "";
								string theLoginName = "";

								// Enumerate over all users.
								SVUserCollection usercollection =(SVUtility.GetUserCollection(web));
	
								foreach (ISVUser theUser in usercollection) {
								// Use ToLower() because we do not know what the case of the
								// name in the FindUserID call is.
								if (logger.IsDebugEnabled) {
									logger.Debug("SP User: {0}", theUser);
								}
								if (theName.ToLower() == theUser.Name.ToLower()) {
									logger.Info("BRANCH: Names match.");

									theId = "" + theUser.ID;
									theLoginName = theUser.LoginName;
									theEmail = theUser.Email;
									break;
								}
								}
								// This is written whether or not a site user matched. An unmatched
								// person gets a user object with empty login and email.
								theStringWriter.WriteLine(GetUserData(theProcessDef, theId, theIndex, theFullName, theLoginName, theEmail, theUserIdTable));
								}
							});
						} else {
							// Determine whether the none option is turned off for given swimlanes.
							if (!theContext.AllowNone) {
								logger.Info("BRANCH: AllowNone was null.");

								// based on context (SiteId, WebId), get the Configuration
								SVConfigurationContext theConfigurationContext = new SVConfigurationContext(theContext.SiteId, theContext.WebId);
								IConfigurationFactory theConfigurationFactory =
									(IConfigurationFactory) (InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory)));
								IConfiguration theConfiguration = theConfigurationFactory.GetConfiguration(theConfigurationContext);

								// The list GUID comes from the first available of three sources:
								// the reference id, the request's List parameter with braces
								// stripped, or the library named by SVLibraryName. It stays empty
								// when none applies and is passed to the configuration lookup as
								// is.
								string theListGuid = string.Empty;
								if (!string.IsNullOrEmpty(theContext.ReferenceId)) {
									ReferenceId theReferenceId = new ReferenceId(theContext.ReferenceId);
									theListGuid = theReferenceId.GetListGuid();
								} else if (HttpContext.Current != null) {
									// when we are not running in a list workflow, but SVLibraryName is set (document workflows)
									if (HttpContext.Current.Request["List"] != null) {
										theListGuid = HttpContext.Current.Request["List"].Trim('{', '}');
									} else if (HttpContext.Current.Request["SVLibraryName"] != null) {
										SPWeb web = SPControl.GetContextWeb(HttpContext.Current);
										SPList library = web.Lists[HttpContext.Current.Request["SVLibraryName"].ToString()];
										if (library != null) {
											theListGuid = library.ID.ToString();
										}
									}
								}

								// The setting is a comma-separated list of swimlane names. For
								// example, "Reviewer, Approver" exempts a performer named
								// Approver: the entry " Approver" is trimmed before the
								// case-sensitive comparison.
								string theValue = theConfiguration.GetValue("AllowNoAssignmentSwimLanes", "",
									theContext.SiteId.ToString(), theContext.WebId.ToString(), theListGuid);
								bool swimLaneOptionFound = false;
								if (theValue != null && theValue.Length > 0) {
									foreach (string theSwimlane in theValue.Split(',')) {
										if (logger.IsDebugEnabled) {
											logger.Debug("Considering swimlane '{0}'.", theSwimlane);
										}
										if (theSwimlane.Trim().Equals(thePerformer.getName())) {
											logger.Info("BRANCH: Swimlanes are equal.");

											swimLaneOptionFound = true;
											break;
										}
									}
								}

								if (!swimLaneOptionFound && !theContext.Complete) {
									logger.Info("BRANCH: Allow None is null and the context is not complete.");

									// Assume there is no field for this, but if this is a form
									// generation then we need the option field or validators
									// will be triggered that will not be able to find the necessary
									// input.
									if (thePerformer.getType() == WFPerformerType.TeamFromRole) {
										logger.Info("BRANCH: The type is team.");

										theStringWriter.WriteLine("SVAddValidator(SVValidators, new SVTeamValidator('" + SPEncode.ScriptEncode(thePerformer.getName()) + "', '" + "Team_RecipientId_" + theIndex.ToString() + "_" + theProcessDef.getId() + "'));");
									} else if (thePerformer.getType() == WFPerformerType.PersonFromRole) {
										logger.Info("BRANCH: The type is person.");

										theStringWriter.WriteLine("SVAddValidator(SVValidators, new SVPersonValidator('" + SPEncode.ScriptEncode(thePerformer.getName()) + "', '" + "RecipientId_" + theIndex.ToString() + "_" + theProcessDef.getId() + "'));");
									}
								}
							}

							if (addUserInfo) {
								logger.Info("BRANCH: User information will be included.");

								// Get the team for the performer.
								IList theTeam = null;
								// While the process is running on a completed form, candidates
								// come from GetPool through a workflow context that the using
								// block disposes. Otherwise they come from GetUserList.
								if (theContext.Complete && theContext.Process != null && theContext.Process.getStatus() == WFProcessState.Running) {
									logger.Info("BRANCH: The context is complete and the process is running.");

									SVConfigurationContext theConfigurationContext = new SVConfigurationContext(theContext.SiteId, theContext.WebId);
									using (ContextWrapper wrapper = SVUtility.GetContextWrapper(theConfigurationContext)) {
										WFContext theWFContext = wrapper.GetContext();
										theTeam = GetPool(new PerformerResolutionManagerGetPoolContext(theWFContext, theContext));
									}
								} else {
									logger.Info("BRANCH: The context is not complete or the process is not running.");

									theTeam = GetUserList(theContext);
								}

								// IncludeSelf defaults to "true" when the option is absent. Only a
								// negative value leads to the current user being skipped.
								string theIncludeSelfAsString = theOptions["IncludeSelf"] != null ? theOptions["IncludeSelf"].ToString() : "true";
								bool theIncludeSelf = SVUtility.IsAffirmative(theIncludeSelfAsString);
								if (logger.IsDebugEnabled) {
									logger.Debug("Current User: {0}", currentUserName);
								}
								// Enumerate the members of the team.
								foreach (IList aMemberToAdd in theTeam) {
									if (logger.IsDebugEnabled) {
										logger.Debug("Considering user name '{0}'.", aMemberToAdd[2]);
									}
									// If the user should be included OR
									// If the user name is not the current user name...
									if ((theIncludeSelf || currentUserName != (String) aMemberToAdd[2])) {
										logger.Info("BRANCH: Include Self is true or the current user name is not the considered name.");

										// We used to use the user name rather than the login name but
										// the user name can cause a problem with the JavaScript 
										// being syntactically incorrect, but login names have the
										// same issue, so we have to hash the value.
										string theId = GetLoginNameHash((String) aMemberToAdd[2]);

										// Add the member.
										theStringWriter.WriteLine("user = new Object();");
										theStringWriter.WriteLine("user.id = \"" + theId + "\";");
										theStringWriter.WriteLine("user.name = \"" + SPEncode.ScriptEncode(aMemberToAdd[1].ToString()) + "\";");
										theStringWriter.WriteLine("user.loginName = \"" + SPEncode.ScriptEncode(aMemberToAdd[2].ToString()) + "\";");
										theStringWriter.WriteLine("users.push(user);");

										// Example key:
										// RecipientFullName_<hash>_<identifier>_<process
										// definition id>. The same user in the same swimlane
										// produces the same key on a second pass, so the table
										// check below skips it.
										string theKey = "RecipientFullName_" + theId + "_" + theIndex + "_" + theProcessDef.getId();
										// Make sure the table does not already contain the key (meaning it was already
										// inserted for another instance of the same swimlane).
										if (!theUserIdTable.Contains(theKey)) {
											logger.Info("BRANCH: Table does not contain name.");

											// Only the full-name key is recorded, and the
											// login-name and email fields are written inside the
											// same check. All three appear together or not at all.
											theUserIdTable.Add(theKey, null);
											theStringWriter.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"" + theKey + "\\\" name=\\\"" + theKey + "\\\" value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode((string) aMemberToAdd[1])) + "\\\">\";");
											// We will use this later when we try to get the value.
											theKey = "RecipientLoginName_" + theId + "_" + theIndex + "_" + theProcessDef.getId();
											theStringWriter.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"" + theKey + "\\\" name=\\\"" + theKey + "\\\" value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode((string) aMemberToAdd[2])) + "\\\">\";");
											theKey = "RecipientEmail_" + theId + "_" + theIndex + "_" + theProcessDef.getId();
											theStringWriter.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"" + theKey + "\\\" name=\\\"" + theKey + "\\\" value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode((string) aMemberToAdd[3])) + "\\\">\";");
										}
									}
								}
							}
						}
					}
				} catch (Exception theException) {
					logger.Error("Exception thrown: {0}", theException);

					throw theException;
				}

				// Starts the table row and opens the right-aligned label cell, which takes 20% of
				// the width.
				theStringWriter.WriteLine("\r\n"
					+ "\t\t\t\t\t\t\t\thtml += \"<tr>\";\r\n"
					+ "\t\t\t\t\t\t\t\thtml += \"<td class=\\\"ms-authoringcontrols\\\" style=\\\"width: 20%\\\" align=\\\"right\\\">\";");
				// The swimlane name and description appear unless three conditions all hold: the
				// form is complete, the display type is "nothing", and the behavior is "do not
				// modify". In that case the label shows two blank cells.
				if (!theContext.Complete || theContext.DisplayType != ContextDisplayType.DisplayNothingWhenAlreadyAssigned || theContext.SwimlaneBehavior != SwimlaneBehavior.DoNotModifySwimlane) {
					logger.Info("BRANCH: Context is not complete or the Display Type is not 0 or the Swimlane Behavior is not 0.");

					theStringWriter.WriteLine("\r\n"
						+ "\t\t\t\t\t\t\t\thtml += \"<table cellspacing=\\\"5\\\"><tr><td align=\\\"center\\\" class=\\\"sv-swimlane-name\\\">\";");
					theStringWriter.WriteLine("html += \"" + SPEncode.ScriptEncode(thePerformer.getName()) + "\";");
					theStringWriter.WriteLine("html += \"</td></tr><tr class=\\\"sv-swimlane-description\\\"><td class=\\\"sv-swimlane-description\\\">\";");
					theStringWriter.WriteLine("html += \"" + SPEncode.ScriptEncode(thePerformer.getDescription()) + "\";");
				} else {
					logger.Info("BRANCH: Context is complete and the Display Type is 0 and the Swimlane Behavior is 0.");

					// Indent another level as well since we are in a row.
					theStringWriter.WriteLine("\r\n"
						+ "\t\t\t\t\t\t\t\thtml += \"<table cellspacing=\\\"5\\\"><tr><td>\";");
					theStringWriter.WriteLine("html += \"&nbsp;\";");
					theStringWriter.WriteLine("html += \"</td></tr><tr><td>\";");
					theStringWriter.WriteLine("html += \"&nbsp;\";");

				}
				theStringWriter.WriteLine("html += \"</td></tr></table>\";");
				theStringWriter.WriteLine("\r\n"
					+ "\t\t\t\t\t\t\t\thtml += \"</td>\";\r\n"
					+ "\t\t\t\t\t\t\t\thtml += \"<td class=\\\"ms-authoringcontrols\\\" style=\\\"width: 80%\\\">\";");

				// No newline is written here. The branches below write the right-hand side of this
				// html += assignment on the same line.
				theStringWriter.Write("html += ");
				// A matched labeled group always renders as a group selector, whatever the
				// performer type.
				if (groupUsed) {
					logger.Info("BRANCH: Group is used.");

					theStringWriter.WriteLine("SVCreateGroup(users, \"RecipientId_" + theIndex.ToString() + "_" + theProcessDef.getId() + "\");");
				} else {
					logger.Info("BRANCH: Group is NOT used.");

					// Selectors are shown for incomplete forms or when the swimlane may be
					// modified. A completed form with an unmodifiable swimlane falls to the
					// already-assigned display below.
					if (!theContext.Complete || theContext.SwimlaneBehavior != SwimlaneBehavior.DoNotModifySwimlane) {
						logger.Info("BRANCH: Context is not complete or the Swimlane Behavior is not 0.");

						switch (thePerformer.getType()) {
							case WFPerformerType.PersonFromRole : {
								logger.Info("BRANCH: Type is PersonFromRole.");

								// zentevex dev 573
								if (theContext.DeferLoading) {
									logger.Info("BRANCH: Defer Loading is true.");

									// The defer selector will prepop with data when finished.
									theStringWriter.WriteLine("SVCreateDeferredSelector(\""
										+ theContext.Binding
										+ "\""
										+ ", \""
										+ theContext.ControlSwimLane
										+ "\""
										+ ");");
								} else {
									logger.Info("BRANCH: Defer Loading is false.");

									// build selected users based on context selected user info
									string theSelectedUser = "";
									// A person selector preselects only the first entry of
									// SelectedUsers. An empty or null list preselects nothing.
									if (theContext.SelectedUsers != null && theContext.SelectedUsers.Count > 0) {
										logger.Info("BRANCH: Selected Users is non-null and greater than zero.");

										theSelectedUser = (String) theContext.SelectedUsers[0];
									}
									// The arguments are the users array, the field id, whether
									// None is allowed, the preselected user, and whether a process
									// is already running.
									theStringWriter.WriteLine("SVCreatePersonFromRoleSelector(users, \"RecipientId_" + theIndex.ToString() + "_" + theProcessDef.getId() + "\""
										+ ", " + (theContext.AllowNone ? "true" : "false")
										+ ", \"" + SPEncode.ScriptEncode(theSelectedUser) + "\""
										+ ", " + (theContext.Process != null && theContext.Process.getStatus() == WFProcessState.Running ? "true" : "false")
										+ ");");
								}

								break;
							}
							case WFPerformerType.TeamFromRole : {
								logger.Info("BRANCH: Type is TeamFromRole.");

								// zentevex dev 573
								if (theContext.DeferLoading) {
									logger.Info("BRANCH: Defer Loading is true.");

									// The defer selector will prepop with data when finished.
									theStringWriter.WriteLine("SVCreateDeferredSelector(\""
										+ theContext.Binding
										+ "\""
										+ ", \""
										+ theContext.ControlSwimLane
										+ "\""
										+ ");");
								} else {
									logger.Info("BRANCH: Defer Loading is false.");

									// build selected users based on context selected user info
									String __theSelectedUser = "";
									if (theContext.SelectedUsers != null && theContext.SelectedUsers.Count > 0) {
										logger.Info("BRANCH: Selected Users is non-null and greater than zero.");

										// Selected team members are script-encoded and joined with
										// commas. For example, a and b give "a,b", and a single
										// entry gives no comma.
										for (int i = 0; i < theContext.SelectedUsers.Count; i++) {
											if (__theSelectedUser.Length > 0) {
												__theSelectedUser += ",";
											}
											__theSelectedUser += SPEncode.ScriptEncode((String) theContext.SelectedUsers[i]);
										}
									}

                                    theStringWriter.WriteLine("SVCreateTeamFromRoleSelector(users, \"RecipientId_" + theIndex.ToString() + "_" + theProcessDef.getId() + "\""
                                    + ", " + (theContext.AllowNone ? "true" : "false")
										+ ", \"" + __theSelectedUser + "\""
										+ ", " + theTeamAssignmentListBoxHeight
										+ ");");
								}

								break;
							}
							case WFPerformerType.Person : {
								logger.Info("BRANCH: Type is Person");

								// The recipient id can no longer be hardcoded.
								theStringWriter.WriteLine("SVCreatePersonSelector(user, \"RecipientId_" + theIndex.ToString() + "_" + theProcessDef.getId() + "\");");
								break;
							}
						}
					} else {
						logger.Info("BRANCH: Context is complete and the Swimlane Behavior is 0.");

						logger.Info("About to compute the local display type.");
						// The local display type starts at 0 and stays there for any DisplayType
						// not listed below.
						int theLocalDisplayType = ContextDisplayType.DisplayNothingWhenAlreadyAssigned;      // 0 = blank; 1 = show actor; 2 = reassign; 3 = add to team
						// Types 0 and 1 may be turned into a reassignment type according to
						// SwimlaneBehavior. Add-to-swimlane applies only to TeamFromRole and gives
						// 3; replace applies to any type and gives 2. Types 2 and 3 are copied
						// unchanged.
						switch (theContext.DisplayType) {
							case ContextDisplayType.DisplayNothingWhenAlreadyAssigned : {
								logger.Info("BRANCH: Display is 0.  Display nothing.");

								logger.Info("When already assigned says to display nothing.");
								theLocalDisplayType = ContextDisplayType.DisplayNothingWhenAlreadyAssigned;

								// Handle swimlane behavior changes.
								if (theContext.SwimlaneBehavior == SwimlaneBehavior.AddReassignmentToSwimlane && thePerformer.getType() == WFPerformerType.TeamFromRole) {
									logger.Info("Swimlane behavior says to add to the swimlane and the type is a team from role.");

									theLocalDisplayType = ContextDisplayType.DisplayReassignToTeamWhenAlreadyAssigned;
								} else if (theContext.SwimlaneBehavior == SwimlaneBehavior.ReplaceSwimlaneParticipant) {
									logger.Info("Swimlane behavior says to replace the swimlane participant.");

									theLocalDisplayType = ContextDisplayType.DisplayReassignWhenAlreadyAssigned;
								}

								break;
							}
							case ContextDisplayType.DisplayParticipantsWhenAlreadyAssigned : {
								logger.Info("BRANCH: Display is 1.  Display the participants.");

								logger.Info("When already assigned says to display participants.");
								theLocalDisplayType = ContextDisplayType.DisplayParticipantsWhenAlreadyAssigned;

								// Handle swimlane behavior changes.
								if (theContext.SwimlaneBehavior == SwimlaneBehavior.AddReassignmentToSwimlane && thePerformer.getType() == WFPerformerType.TeamFromRole) {
									logger.Info("Swimlane behavior says to add to the swimlane and the type is a team from role.");

									theLocalDisplayType = ContextDisplayType.DisplayReassignToTeamWhenAlreadyAssigned;
								} else if (theContext.SwimlaneBehavior == SwimlaneBehavior.ReplaceSwimlaneParticipant) {
									logger.Info("Swimlane behavior says to replace the swimlane participant.");

									theLocalDisplayType = ContextDisplayType.DisplayReassignWhenAlreadyAssigned;
								}

								break;
							}
							case ContextDisplayType.DisplayReassignWhenAlreadyAssigned : {
								logger.Info("BRANCH: Display is 2.  Display the reassignment UI.");

								logger.Info("When already assigned says to allow a reassignment.");
								theLocalDisplayType = ContextDisplayType.DisplayReassignWhenAlreadyAssigned;
								break;
							}
							case ContextDisplayType.DisplayReassignToTeamWhenAlreadyAssigned : {
								logger.Info("BRANCH: Display is 3.  Display the add to team UI.");

								logger.Info("When already assigned says to add to team.");
								theLocalDisplayType = ContextDisplayType.DisplayReassignToTeamWhenAlreadyAssigned;
								break;
							}
						}
						logger.Info("Computed the local display type.");
						if (logger.IsDebugEnabled) {
							logger.Debug("Local display type: {0}", theLocalDisplayType);
						}

						// The local type decides what fills the 80% cell when the swimlane is
						// already assigned.
						switch (theLocalDisplayType) {
							case ContextDisplayType.DisplayNothingWhenAlreadyAssigned : {
								logger.Info("BRANCH: Display is 0.");

								// Nothing to do - hide the element.
								theStringWriter.WriteLine("\"&nbsp;\";");
								break;
							}
							case ContextDisplayType.DisplayParticipantsWhenAlreadyAssigned : {
								logger.Info("BRANCH: Display is 1.");

								// If the list of actorInfos are not empty, add to the list of
								// participants to display.
								StringWriter theWriter = new StringWriter();

								// Lists the selected actors, separated by commas. Each shows its
								// user name, or failing that its login name, or failing that its
								// email. For example, selected A and B plus unselected C give "A,
								// B".
								IList actorInfos = theContext.ActorInfos;
								if (actorInfos != null) {
									logger.Info("BRANCH: Actor Infos is non-null.");

									bool afterFirst = false;
									foreach (ActorInfo theActorInfo in actorInfos) {
										if (logger.IsDebugEnabled) {
											logger.Debug("Consider ActorInfo: {0}", theActorInfo);
										}
										if (theActorInfo.Selected) {
										logger.Info("BRANCH: Actor is selected.");

										if (afterFirst) {
											theWriter.Write(", ");
										}
										afterFirst = true;
										if (theActorInfo.UserName != null) {
											theWriter.Write(SPEncode.HtmlEncode(SPEncode.ScriptEncode(theActorInfo.UserName)));
										} else if (theActorInfo.UserLoginName != null) {
											theWriter.Write(SPEncode.HtmlEncode(SPEncode.ScriptEncode(theActorInfo.UserLoginName)));
										} else if (theActorInfo.UserEmail != null) {
											theWriter.Write(SPEncode.HtmlEncode(SPEncode.ScriptEncode(theActorInfo.UserEmail)));
										}
									}
									}
								} else {
									logger.Info("BRANCH: Actor Infos is null.");

									// When there is no actor list at all, the span holds a single
									// non-breaking space.
									theWriter.Write("&nbsp;");
								}

								theWriter.Close();

								theStringWriter.Write("\"<span class=sv-text>");
								theStringWriter.Write(theWriter.ToString());
								theStringWriter.Write("</span>\"");
								break;
							}
							case ContextDisplayType.DisplayReassignWhenAlreadyAssigned : {
								logger.Info("BRANCH: Display is 2.");

								// Nothing to do if the process is not running.
								if (theContext.Process.getStatus() == WFProcessState.Running) {
									logger.Info("BRANCH: Process is running.");

									// If the current swim lane is also the control lane...
									if (theContext.CurrentSwimLane == theContext.ControlSwimLane) {
										logger.Info("BRANCH: Current and control swimlanes are the same.");

										// Rewrite the dropdown options now.
										PerformerDefInfo thePerformerDefInfo = PerformerInfoFactory.GetPerformerDefInfo(theContext.Assignment, theContext.Process);
										if (thePerformerDefInfo != null && thePerformerDefInfo.ActorInfos != null && thePerformerDefInfo.ActorInfos.Count > 0) {
											logger.Info("BRANCH: PerformerDefInfo is non-null and ActorInfos is non-zero.");

											// The onchange handler sets the client variable
											// reassignSwimLane to true or false and then calls
											// OnChangeReassignment. The first option is the
											// localized None label with an empty value.
											theStringWriter.WriteLine("\"<select onchange=\\\"javascript:reassignSwimLane=" + theContext.ReassignSwimLane.ToString().ToLower() + ";javascript:OnChangeReassignment(this);\\\" name=\\\"ReassignmentActor\\\"><option value=\\\"\\\" selected>" + rm.GetString("SharePoint.Impl.PerformerResolutionManagerListCommon.None") + "</option>\";");
											// Option values are running numbers starting at
											// CurrentIndex. The same numbers name the hidden
											// fields below, so a selected value leads to
											// LoginName_n, Email_n and FullName_n. For example,
											// CurrentIndex 4 with three actors gives options 4 to
											// 6.
											int index = theContext.CurrentIndex;
											foreach (ActorInfo theActorInfo in thePerformerDefInfo.ActorInfos) {
												theStringWriter.WriteLine("html += \"<option value=\\\""+ index +"\\\">"+ SPEncode.HtmlEncode(SPEncode.ScriptEncode(theActorInfo.UserName)) +"</option>\";");
												index++;
											}
											theStringWriter.WriteLine("html += \"</select>\";");

											// The counter restarts at CurrentIndex so the hidden
											// field numbers line up with the option values just
											// written.
											index = theContext.CurrentIndex;
											foreach (ActorInfo theActorInfo in thePerformerDefInfo.ActorInfos) {
												theStringWriter.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"LoginName_" + index + "\\\" name=\\\"LoginName_" + index + "\\\" value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode(theActorInfo.UserLoginName)) + "\\\">\";");
												theStringWriter.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"UserId_" + index + "\\\" name=\\\"UserId_" + index + "\\\" value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode(theActorInfo.UserLoginName)) + "\\\">\";");
												theStringWriter.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"Email_" + index + "\\\" name=\\\"Email_" + index + "\\\" value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode(theActorInfo.UserEmail)) + "\\\">\";");
												theStringWriter.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"FullName_" + index + "\\\" name=\\\"FullName_" + index + "\\\" value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode(theActorInfo.UserName)) + "\\\">\";");
												index++;
											}
											// In the example above, CurrentIndex becomes 7 after
											// three actors, so the next swimlane's numbers do not
											// clash with these.
											theContext.CurrentIndex = index;

											// The Performer field has a fixed id and name, not one
											// built per swimlane, and records the performer
											// definition name of the actors listed.
											theStringWriter.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"Performer\\\" name=\\\"Performer\\\" value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode(thePerformerDefInfo.PerformerDefName)) + "\\\">\";");
											theStringWriter.WriteLine("");
										} else {
											logger.Info("BRANCH: PerformerDefInfo is null or ActorInfos is null.");

											theStringWriter.WriteLine("\"&nbsp;\";");
										}
									} else {
										logger.Info("BRANCH: Current and control swimlanes are NOT the same.");

										theStringWriter.WriteLine("\"&nbsp;\";");
									}
								}
								break;
							}
							case ContextDisplayType.DisplayReassignToTeamWhenAlreadyAssigned : {
								logger.Info("BRANCH: Display is 3.");

								// Nothing to do if the process is not running.
								if (theContext.Process.getStatus() == WFProcessState.Running) {
									logger.Info("BRANCH: Process is running.");

									// If the current swim lane is also the control lane...
									if (theContext.CurrentSwimLane == theContext.ControlSwimLane) {
										logger.Info("BRANCH: Current and control swimlanes are the same.");

										// Rewrite the dropdown options now.
										PerformerDefInfo thePerformerDefInfo = PerformerInfoFactory.GetPerformerDefInfo(theContext.Assignment, theContext.Process);
										if (thePerformerDefInfo != null && thePerformerDefInfo.ActorInfos != null && thePerformerDefInfo.ActorInfos.Count > 0) {
											logger.Info("BRANCH: PerformerDefInfo is non-null and ActorInfos is non-null.");

											// The add-to-team variant is a multiple-select list
											// with no change handler. Its options and hidden
											// fields are numbered the same way as the reassignment
											// dropdown.
											theStringWriter.WriteLine("\"<select name=\\\"AddToTeamActor\\\" multiple><option value=\\\"\\\" selected>" + rm.GetString("SharePoint.Impl.PerformerResolutionManagerListCommon.None") + "</option>\";");
											int index = theContext.CurrentIndex;
											foreach (ActorInfo theActorInfo in thePerformerDefInfo.ActorInfos) {
												theStringWriter.WriteLine("html += \"<option value=\\\""+ index +"\\\">"+ SPEncode.HtmlEncode(SPEncode.ScriptEncode(theActorInfo.UserName)) +"</option>\";");
												index++;
											}
											theStringWriter.WriteLine("html += \"</select>\";");

											index = theContext.CurrentIndex;
											foreach (ActorInfo theActorInfo in thePerformerDefInfo.ActorInfos) {
												theStringWriter.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"LoginName_" + index + "\\\" name=\\\"LoginName_" + index + "\\\" value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode(theActorInfo.UserLoginName)) + "\\\">\";");
												theStringWriter.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"UserId_" + index + "\\\" name=\\\"UserId_" + index + "\\\" value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode(theActorInfo.UserLoginName)) + "\\\">\";");
												theStringWriter.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"Email_" + index + "\\\" name=\\\"Email_" + index + "\\\" value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode(theActorInfo.UserEmail)) + "\\\">\";");
												theStringWriter.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"FullName_" + index + "\\\" name=\\\"FullName_" + index + "\\\" value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode(theActorInfo.UserName)) + "\\\">\";");
												index++;
											}
											theContext.CurrentIndex = index;

											theStringWriter.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"Performer\\\" name=\\\"Performer\\\" value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode(thePerformerDefInfo.PerformerDefName)) + "\\\">\";");
											theStringWriter.WriteLine("");
										} else {
											logger.Info("BRANCH: PerformerDefInfo is null or ActorInfos is null.");

											theStringWriter.WriteLine("\"&nbsp;\";");
										}
									} else {
										logger.Info("BRANCH: Current and control swimlanes are not the same.");

										theStringWriter.WriteLine("\"&nbsp;\";");
									}
								}
								break;
							}
						}
					}
				}

				// Closes the input cell and the row that were opened for this swimlane.
				theStringWriter.WriteLine("\r\n"
						+ "\t\t\t\t\t\t\t\t\thtml += \"</td>\";\r\n"
						+ "\t\t\t\t\t\t\t\t\thtml += \"</tr>\";");
			}

			theStringWriter.Close();

			trace_logger.Exiting();
			// Returns everything written, which is empty for Originator and ProcessOwner
			// swimlanes.
			return theStringWriter.ToString();
		}

		/// <summary>
		/// Writes one user object and, the first time its recipient key is seen, three hidden
		/// fields for the full name, login name and email. The id is hashed from theLoginName here.
		/// Unlike the team loop in GetMarkup, the user object gets only id and name.
		/// </summary>
		private static string GetUserData(WFProcessDef theProcessDef, string theId, string theSwimLaneHash, string theFullName, string theLoginName, string theEmail, Hashtable theUserIdTable) {
			trace_logger.Entering();

			StringWriter theStringWriter = new StringWriter();
			theStringWriter.WriteLine("user = new Object();");

			// We used to use the user name rather than the login name but
			// the user name can cause a problem with the JavaScript 
			// being syntactically incorrect, but login names have the
			// same issue, so we have to hash the value.
			string theId2 = SVUtility.GetLoginNameHash(theLoginName);
			theStringWriter.WriteLine("user.id = \"" + theId2 + "\";");
			theStringWriter.WriteLine("user.name = \"" + SPEncode.ScriptEncode(theFullName) + "\";");
			theStringWriter.WriteLine("users.push(user);");

			string theKey;
			// The swimlane hash is the performer's unique identifier passed in by GetMarkup. It
			// makes the key specific to both user and swimlane.
			theKey = "RecipientFullName_" + theId2 + "_" + theSwimLaneHash + "_" + theProcessDef.getId();
			// The same check as in GetMarkup: the full-name key gates all three hidden fields, and
			// later calls for the same key add only the user object.
			if (!theUserIdTable.Contains(theKey)) {
				theUserIdTable.Add(theKey, null);
				theStringWriter.WriteLine("html += \"<input type=\\\"hidden\\\""
					+ " id=\\\"" + theKey + "\\\""
					+ " name=\\\"" + theKey + "\\\""
					+ " value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode(theFullName)) + "\\\">"
					+ "\";");
				theKey = "RecipientLoginName_" + theId2 + "_" + theSwimLaneHash + "_" + theProcessDef.getId();
				theStringWriter.WriteLine("html += \"<input type=\\\"hidden\\\""
					+ " id=\\\"" + theKey + "\\\""
					+ " name=\\\"" + theKey + "\\\""
					+ " value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode(theLoginName)) + "\\\">"
					+ "\";");
				theKey = "RecipientEmail_" + theId2 + "_" + theSwimLaneHash + "_" + theProcessDef.getId();
				theStringWriter.WriteLine("html += \"<input type=\\\"hidden\\\""
					+ " id=\\\"" + theKey + "\\\""
					+ " name=\\\"" + theKey + "\\\""
					+ " value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode(theEmail)) + "\\\">"
					+ "\";");
			}

			// Flushes before reading the text back, then logs the generated script at debug level.
			theStringWriter.Flush();
			string theString = theStringWriter.ToString();
			if (logger.IsDebugEnabled) {
				logger.Debug("Return: {0}", theString);
			}

			trace_logger.Exiting();
			return theString;
		}

		/// <summary>
		/// Reads the posted form for one swimlane and stores a workflow performer for each
		/// recipient that has a login name. It returns true on every path, including when nothing
		/// was posted.
		/// </summary>
		public virtual bool Process(PerformerResolutionManagerProcessContext theContext) {
			trace_logger.Entering();

			if (theContext.KeyValuePairCollection != null) {
				logger.Info("Key/Value pair collection is non-null.");

				WFContext theWFContext = theContext.Context;
				WFProcess theProcess = theContext.Process;
				WFProcessDef theProcessDef = theProcess.getDefinition();

				long theProcessDefIndex = theProcessDef.getId();

				// Actors work differently from the other two types.
				// Instead of registering a new participant, it sets the
				// current participant for the swimlane.

				// Fix for multiple roles.
				IWFPerformerDef theSwimLane = theContext.PerformerDef;
				// These keys must be built exactly as GetMarkup built them, or the lookups below
				// find nothing.
				string theSwimLaneHash = theSwimLane.getUniqueIdentifier().ToString();
				string theKey = "Performer_" + theSwimLaneHash + "_" + theProcessDef.getId();
				string thePerformer = theContext.KeyValuePairCollection.GetValue(theKey);
				if (logger.IsDebugEnabled) {
					logger.Debug("Swimlane: {2}, Key Name: {0}, Performer: {1}", theKey, thePerformer, theSwimLane.getName());
				}
				// Only consider participants we put in the form.
				if (thePerformer != null && thePerformer.Length > 0) {
					// A team selector can post several RecipientId_ values. Each value is expected
					// to be the id used in that recipient's RecipientFullName_,
					// RecipientLoginName_ and RecipientEmail_ keys.
					string[] theUserIds = theContext.KeyValuePairCollection.GetValues("RecipientId_" + theSwimLaneHash.ToString() + "_" + theProcessDefIndex);
					if (theUserIds != null && theUserIds.Length > 0) {
						if (theProcess != null) {
							foreach (string theUserId in theUserIds) {
								if (logger.IsDebugEnabled) {
									logger.Debug("Considering user with id: {0}", theUserId);
								}
								string theIndex = theUserId;
								// Empty ids, such as a None option with an empty value, are
								// skipped.
								if (theIndex.Length > 0) {
									string theFullName = null;
									string theLoginName = null;
									string theEmail = null;

									// If a key was posted more than once, only its first value is
									// used. The same holds for the login name and email.
									string[] theFullNames = theContext.KeyValuePairCollection.GetValues("RecipientFullName_" + theIndex.ToString() + "_" + theSwimLaneHash + "_" + theProcessDefIndex);
									if (theFullNames != null && theFullNames.Length > 0) {
										theFullName = theFullNames[0];
									}

									string[] theLoginNames = theContext.KeyValuePairCollection.GetValues("RecipientLoginName_" + theIndex.ToString() + "_" + theSwimLaneHash + "_" + theProcessDefIndex);
									if (theLoginNames != null && theLoginNames.Length > 0) {
										theLoginName = theLoginNames[0];
									}

									string[] theEmails = theContext.KeyValuePairCollection.GetValues("RecipientEmail_" + theIndex.ToString() + "_" + theSwimLaneHash + "_" + theProcessDefIndex);
									if (theEmails != null && theEmails.Length > 0) {
										theEmail = theEmails[0];
									}

									// Recipients with no posted login name are skipped. Full name
									// and email are turned into non-null strings first so that
									// storing the performer does not fail on null.
									if (theLoginName != null && theLoginName.Length > 0) {
										logger.Info("Login Name is non-null.");

										// Prevent exception that occurs when theFullName is null and calls GetUserDisplayName().
										theFullName = SVUtility.SafeToString(theFullName);
										theEmail = SVUtility.SafeToString(theEmail);

										logger.Info("About to store a swimlane participant.");
										if (logger.IsDebugEnabled) {
											logger.Debug("Process ID: {0}", theProcess.getId());
											logger.Debug("Swimlane: {0}", thePerformer);
											logger.Debug("Login Name: {0}", theLoginName);
											logger.Debug("Email: {0}", theEmail);
											logger.Debug("Full Name: {0}", theFullName);
										}
										// The swimlane name comes from the performer definition,
										// not from the posted Performer value. The login name is
										// passed as both the first and the last user argument.
										// store writes the participant through the workflow
										// context.
										WFPerformer theWFPerformer = new WFPerformer(theProcess.getId(), theSwimLane.getName(), theLoginName, theEmail, theFullName, theLoginName);
										theWFPerformer.store(theWFContext);
									}
								}
							}
						}
					}
				}
			}

			trace_logger.Exiting();
			return true;
		}

		/// <summary>
		/// Finds the activity definition of the assignment's step by querying WFACTDEF on the
		/// process definition id and the assignment's internal tag. The first row is returned. The
		/// result is null when the assignment or process is null or when no row matches.
		/// </summary>
		protected WFActivityDef GetActivityDef(WFContext theContext, WFAssignment theAssignment, WFProcess theProcess) {
			WFActivityDef theActivityDef = null;

			if (theAssignment != null && theProcess != null) {
				object[] os2 = (WFActivityDef.query(theContext, "select * from WFACTDEF where procid = " + theProcess.getDefinition().getId() + " AND internaltag = " + theAssignment.getInternalTag()));
				if (os2 != null && os2.Length > 0) {
					theActivityDef = (WFActivityDef) os2[0];
				}
			}

			return theActivityDef;
		}
	}
}
