/*
 * Works out which SharePoint users fill a workflow performer (swimlane) and records them against a
 * process. A performer is either one named user, looked up in the web's user list, or the members
 * of a role, fetched with elevated privileges. GetMarkup turns that list into JavaScript that
 * appends hidden form inputs, and optionally a grouped display, to an `html` variable, keying each
 * user by a hash of their login name. Process later reads those posted fields from the current
 * request and maps each posted hash back to a current member. It stores a performer record for
 * each match not yet recorded, and if it stores none it resolves the users again and stores them
 * directly. The "random" and "display" constructor arguments set per-instance flags used by both
 * paths.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;


using ZenteVex;
using ZenteVex.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.View;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// Summary description for PerformerResolutionManagerSiteGroupImpl.
	/// </summary>
	public class PerformerResolutionManagerSiteGroupImpl : PerformerResolutionManagerCommon, IPerformerResolutionManager
	{
		#region Class Methods

		/// <summary>
		/// Runs once for the type, so every instance shares these loggers and the single Random.
		/// The loggers are named after the declaring type, with "Trace." and "Timer." prefixes.
		/// </summary>
		static PerformerResolutionManagerSiteGroupImpl()
		{
			logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
			trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
			timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
			// Casting Ticks to int keeps only its low 32 bits, which become the seed.
			RANDOM = new Random((int)DateTime.Now.Ticks);
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Parses arguments into the two flags. Each quoted-split token is split on '=', and its
		/// key is compared in lower case, so "Random=yes" and "random=yes" set the same flag. Keys
		/// other than random and display are ignored.
		/// </summary>
		public PerformerResolutionManagerSiteGroupImpl(String theArguments)
		{
			arguments = theArguments;
			foreach (String argument in SVUtility.SplitQuoted(theArguments))
			{
				// Only argTokens[1] is read as the value, so for "display=a=b" the value is "a"
				// and the rest is dropped.
				String[] argTokens = argument.Split('=');
				if (argTokens[0].ToLower() == "random")
				{
					isRandom = SVUtility.IsAffirmative(argTokens[1]);
				}
				else if (argTokens[0].ToLower() == "display")
				{
					isDisplay = SVUtility.IsAffirmative(argTokens[1]);
				}
			}
		}

		#endregion

		#region Instance Methods

		/// <summary>
		/// Returns JavaScript source rather than HTML. The emitted lines append to an `html`
		/// variable and call SVCreateGroup, neither of which this code declares, so the page script
		/// must supply both.
		/// </summary>
		public String GetMarkup(PerformerResolutionManagerGetMarkupContext theContext)
		{
			trace_logger.Entering();
			IWFPerformerDef performerDef = theContext.PerformerDef;
			Hashtable userIdTable = theContext.UserIdTable;
			WFProcessDef processDef = theContext.ProcessDef;
			Guid siteGuid = theContext.SiteId;
			Guid webGuid = theContext.WebId;
			Hashtable options = theContext.Options;
			String theCurrentUserName = theContext.CurrentUserName;

			StringWriter writer = new StringWriter();

			try
			{
				// Each entry is a four-item list: ID, display name, login name and email, at
				// indexes 0 to 3. The markup loop below reads indexes 1 to 3 by position, and
				// Process reads the same layout.
				IList theUsers = null;
				// Is the user stored directly in the database?
				if (performerDef.getType() == WFPerformerType.Person)
				{
					logger.Info("The type is person.");
					theUsers = new ArrayList();
					String tempName = performerDef.getUser();
					if ((tempName != null) && (tempName.Length > 0))
					{
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Person: {0}", tempName);
						}
						// The site and web are disposed when the using block ends, so the user's
						// fields are copied into plain values inside it.
						using (SiteWebPair siteWeb = SVCoreUtility.GetSiteWebPair(siteGuid, webGuid))
						{
							SPSite site = siteWeb.Site;
							SPWeb web = siteWeb.Web;

							SPUser tempUser = web.Users[tempName];
							if (tempUser != null)
							{
								logger.Info("Found the user.");
								ArrayList userInfo = new ArrayList();
								userInfo.Add(tempUser.ID);
								userInfo.Add(tempUser.Name);
								userInfo.Add(tempUser.LoginName);
								userInfo.Add(tempUser.Email);
								theUsers.Add(userInfo);
							}
						}
					}
				}
				else
				{
					logger.Info("About to get all of the user in the site group.");
					// The anonymous method captures theUsers, so its assignment is seen here only
					// because RunWithElevatedPrivileges runs the delegate before returning.
					SPSecurity.CodeToRunElevated codeToRun = delegate()
					{
						using (RemoteInterfaceFactory factory = new RemoteInterfaceFactory())
						{
							theUsers = factory.Loader.GetUsersForRole(performerDef.getRole(), siteGuid, webGuid);
						}
						return;
					};
					SVCoreUtility.RunWithElevatedPrivileges(codeToRun);
					// The list is copied into an ArrayList so it can be sorted. Sorting is
					// required because BinarySearch below is only valid on a list ordered by the
					// same comparer.
					ArrayList tempList = new ArrayList(theUsers);
					tempList.Sort(new UserInfoComparer());
					theUsers = tempList;

					// When the IncludeSelf option is absent, it defaults to "true" and the current
					// user stays in the list.
					String tempObj = options["IncludeSelf"] != null ? options["IncludeSelf"].ToString() : "true";
					bool includeSelf = SVUtility.IsAffirmative(tempObj);

					// Should we include self?
					if (!includeSelf)
					{
						logger.Info("IncludeSelf is false.  About to search for the current user.");
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Current User: {0}", theCurrentUserName);
						}
						// BinarySearch returns a negative index when there is no match, so only an
						// index of 0 or more causes a removal. theUsers and tempList are the same
						// object here, so removing from theUsers removes from the sorted list, and
						// at most one matching entry goes.
						int index = tempList.BinarySearch(theCurrentUserName, new UserInfoComparer());
						if (logger.IsDebugEnabled)
						{
							logger.Debug("BinarySearch index return: {0}", index.ToString());
						}
						if (index > -1)
						{
							logger.Info("About to remove the current user.");
							theUsers.RemoveAt(index);
							logger.Info("Removed the current user.");
						}
					}

					// Narrows the list to one person. Without random this is the first entry in
					// sorted order. With random, Next(Count) picks an index from 0 to Count-1;
					// with 5 users, that is 0 to 4.
					if (performerDef.getType() == WFPerformerType.PersonFromRole)
					{
						logger.Info("Type is PersonFromRole.");
						if (theUsers.Count > 0)
						{
							ArrayList newList = new ArrayList();
							int index = 0;
							// Is this a random user?
							if (isRandom)
							{
								index = RANDOM.Next(theUsers.Count);
							}
							if ((theUsers != null) && (theUsers.Count > index))
							{
								newList.Add(theUsers[index]);
							}
							theUsers = newList;
						}
					}
				}

				if ((theUsers != null) && (theUsers.Count > 0))
				{
					String uniqueId = performerDef.getUniqueIdentifier();
					// The hidden Performer_{uniqueId}_{processId} field carries the performer
					// name. Process treats its presence in the post as the sign that this
					// performer's markup was on the form.
					writer.WriteLine(@"html += ""<input type=\""hidden\"" name=\""Performer_" + uniqueId.ToString() + "_" + processDef.getId().ToString() + @"\"" value=\""" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(performerDef.getName())) + @"\"">"";");

					writer.WriteLine("var users = new Array();");
					// Need to create a list for processing on the Submit.
					for (int loop = 0; loop < theUsers.Count; loop++)
					{
						IList userInfo = (IList)theUsers[loop];

						writer.WriteLine("var user = new Object();");
						// The hash is the only user identifier sent to the client. Process
						// recomputes GetLoginNameHash on server-side login names and compares, so
						// both sides must use this same function.
						String loginNameHash = GetLoginNameHash((String)userInfo[2]);
						writer.WriteLine(@"user.id = """ + loginNameHash + @""";");
						writer.WriteLine(@"user.name = """ + SPEncode.ScriptEncode(userInfo[1].ToString()) + @""";");
						writer.WriteLine("users.push(user);");
						
						// userIdTable comes from the context and persists across calls that share
						// it. A field name already in the table is not emitted again, so a
						// repeated user does not produce duplicate name, login and email inputs.
						String fieldName = "RecipientFullName_" + loginNameHash + "_" + uniqueId + "_" + processDef.getId().ToString();
						if (!userIdTable.Contains(fieldName))
						{
							userIdTable.Add(fieldName, null);
							writer.WriteLine(@"html += ""<input type=\""hidden\"" id=\""" + fieldName + @"\"" name=\""" + fieldName + @"\"" value=\""" + SPEncode.ScriptEncode(SPEncode.HtmlEncode((String)userInfo[1])) + @"\"">"";");

							fieldName = "RecipientLoginName_" + loginNameHash + "_" + uniqueId + "_" + processDef.getId().ToString();
							writer.WriteLine(@"html += ""<input type=\""hidden\"" id=\""" + fieldName + @"\"" name=\""" + fieldName + @"\"" value=\""" + SPEncode.ScriptEncode(SPEncode.HtmlEncode((String)userInfo[2])) + @"\"">"";");

							fieldName = "RecipientEmail_" + loginNameHash + "_" + uniqueId + "_" + processDef.getId().ToString();
							writer.WriteLine(@"html += ""<input type=\""hidden\"" id=\""" + fieldName + @"\"" name=\""" + fieldName + @"\"" value=\""" + SPEncode.ScriptEncode(SPEncode.HtmlEncode((String)userInfo[3])) + @"\"">"";");
						}
						// Without display, every user gets an input with the same RecipientId
						// name, so the browser posts all the hashes as multiple values of one
						// field. With display, that name is passed to SVCreateGroup instead.
						if (!isDisplay)
						{
							fieldName = "RecipientId_" + uniqueId.ToString() + "_" + processDef.getId().ToString();
							writer.WriteLine(@"html += ""<input type=\""hidden\"" id=\""" + fieldName + @"\"" name=\""" + fieldName + @"\"" value=\""" + loginNameHash + @"\"">"";");
						}
					}

					// Builds a table row: a 20% cell with the performer name and description, and
					// an 80% cell holding whatever SVCreateGroup returns.
					if (isDisplay)
					{
						writer.WriteLine(@"
								html += ""<tr>"";
								html += ""<td class=\""ms-authoringcontrols\"" style=\""width: 20%\"" align=\""right\"">"";");
						writer.WriteLine(@"
								html += ""<table cellspacing=\""5\"" height=\""100%\""><tr><td align=\""center\"" class=\""sv-swimlane-name\"">"";");
						writer.WriteLine(@"html += """ + SPEncode.ScriptEncode(performerDef.getName()) + @""";");
						writer.WriteLine(@"html += ""</td></tr><tr class=\""sv-swimlane-description\""><td class=\""sv-swimlane-description\"">"";");
						writer.WriteLine(@"html += """ + SPEncode.ScriptEncode(performerDef.getDescription()) + @""";");
						writer.WriteLine(@"html += ""</td></tr></table>"";");
						writer.WriteLine(@"
								html += ""</td>"";
								html += ""<td style=\""width: 80%\"">"";");
						writer.Write("html += ");
						writer.WriteLine(@"SVCreateGroup(users, ""RecipientId_" + uniqueId.ToString() + "_" + processDef.getId().ToString() + @""");");
						writer.WriteLine(@"
								html += ""</td>"";
								html += ""</tr>"";");
					}
				}
				else
				{
					// Reached when role lookup returns nothing, self-exclusion removed the only
					// member, or a Person lookup found no user.
					logger.Warn("No users were found for the swimlane '{0}'.  Possible causes could be an empty site group, or not including self when self is the only user in the site group.", performerDef.getName());
				}

				writer.Close();
				String returnValue = writer.ToString();

				trace_logger.Exiting();
				return returnValue;
			}
			catch (Exception e)
			{
				// The full exception text is logged before it is rethrown to the caller.
				logger.Error("Exception thrown: {0}", e.ToString());
				throw e;
			}
		}

		/// <summary>
		/// Always returns true. The posted-form pass and the fallback pass are chosen internally
		/// through foundChanges.
		/// </summary>
		public bool Process(PerformerResolutionManagerProcessContext theContext)
		{
			trace_logger.Entering();
			// Becomes true only when a new performer record is stored from posted values; if it
			// stays false, the fallback below runs.
			bool foundChanges = false; //if already processed through another class

			// Outside a web request there is no form to read, so control goes straight to the
			// fallback.
			if (System.Web.HttpContext.Current != null)
			{
				logger.Info("In a Web context.");
				
				System.Web.HttpRequest request = System.Web.HttpContext.Current.Request;
				WFContext zenteVexContext = theContext.Context;
				WFProcess wfProcess = theContext.Process;
				WFProcessDef processDef = wfProcess.getDefinition();
				long processDefId = processDef.getId();
				IWFPerformerDef performerDef = theContext.PerformerDef;
				String userGuid = performerDef.getUniqueIdentifier().ToString();

				String tempName = request["Performer_" + userGuid + "_" + processDef.getId()];
				if ((tempName != null) && (tempName.Length > 0))
				{
					// GetValues returns every value posted under the repeated RecipientId name,
					// one hash per selected or hidden user.
					String[] users = request.Form.GetValues("RecipientId_" + userGuid.ToString() + "_" + processDefId);
					if ((users != null) && (users.Length > 0))
					{
						if (wfProcess != null)
						{
							tempName = performerDef.getName();
							// Members are resolved again on the server, and a posted hash counts
							// only if it matches a current member. The stored name, login and
							// email therefore come from server data, not from the form fields.
							IList roleUsers = GetPerformerUsers(performerDef, theContext.SiteGuid, theContext.WebGuid);
							foreach (String userId in users)
							{
								String tempId = userId;
								if (tempId.Length > 0)
								{
									String tempFullName = null;
									String tempLoginName = null;
									String tempEmail = null;

									// Linear scan for each posted id: with n posted ids and m
									// members, up to n×m hash computations.
									foreach (Object roleUser in roleUsers)
									{
										IList userInfo = roleUser as IList;
										// Count > 3 ensures that email index 3 exists before the
										// cast and read.
										if ((userInfo != null) && (userInfo.Count > 3) && (userInfo[2] != null)
											&& (GetLoginNameHash((String)userInfo[2]) == tempId))
										{
											tempFullName = (String)userInfo[1];
											tempLoginName = (String)userInfo[2];
											tempEmail = (String)userInfo[3];
											break;
										}
									}
									if ((tempLoginName != null) && (tempLoginName.Length > 0))
									{
										logger.Info("About to check existence of user in swimlane.");
										if (logger.IsDebugEnabled)
										{
											logger.Debug("Swimlane: {0}", tempName);
											logger.Debug("Process ID: {0}", wfProcess.getId());
											logger.Debug("Key: {0}", tempLoginName);
										}
										// Looks up an existing record by swimlane name, process id
										// and login name. A record is stored only when none
										// exists, so posting the same form again adds no
										// duplicates.
										WFPerformer foundPerformer = WFPerformer.queryByPerformerNameAndKey(zenteVexContext, tempName, wfProcess.getId(), tempLoginName);
										if (foundPerformer == null)
										{
											logger.Info("User in swimlane does not exist.  About to store.");
											tempFullName = SVUtility.SafeToString(tempFullName);
											tempEmail = SVUtility.SafeToString(tempEmail);
											// The login name is passed both as the key and as the
											// final argument, the same as in the fallback path.
											WFPerformer newPerformer = new WFPerformer(wfProcess.getId(), tempName, tempLoginName, tempEmail, tempFullName, tempLoginName);
											newPerformer.store(zenteVexContext);
											foundChanges = true;
										}
									}
								}
							}
						}
					}
				}
			}

			// Fallback used when nothing was stored from the form: no web context, no Performer_
			// field, no matching hash, or every user already recorded. It resolves the users again
			// and stores each one directly.
			if (!foundChanges)
			{
				Guid siteGuid = theContext.SiteGuid;
				Guid webGuid = theContext.WebGuid;
				Hashtable options = theContext.Options;
				String theCurrentUserName = theContext.CurrentUserName;
				IWFPerformerDef thePerformer = theContext.PerformerDef;

				try
				{
					IList theUsers = null;
					// Is the user stored directly in the database?
					if (thePerformer.getType() == WFPerformerType.Person)
					{
						theUsers = new ArrayList();
						String tempName = thePerformer.getUser();
						if ((tempName != null) && (tempName.Length > 0))
						{
							using (SiteWebPair siteWeb = SVCoreUtility.GetSiteWebPair(siteGuid, webGuid))
							{
								SPSite site = siteWeb.Site;
								SPWeb web = siteWeb.Web;

								SPUser tempUser = web.Users[tempName];
								if (tempUser != null)
								{
									ArrayList userInfo = new ArrayList();
									userInfo.Add(tempUser.ID);
									userInfo.Add(tempUser.Name);
									userInfo.Add(tempUser.LoginName);
									userInfo.Add(tempUser.Email);
									theUsers.Add(userInfo);
								}
							}
						}
					}
					else
					{
						SPSecurity.CodeToRunElevated codeToRun = delegate()
						{
							using (RemoteInterfaceFactory factory = new RemoteInterfaceFactory())
							{
								theUsers = factory.Loader.GetUsersForRole(thePerformer.getRole(), siteGuid, webGuid);
							}
							return;
						};
						SVCoreUtility.RunWithElevatedPrivileges(codeToRun);
						ArrayList tempList = new ArrayList(theUsers);
						// This pass sorts with UserDisplayNameComparer, and BinarySearch below
						// uses the same comparer. Which entry PersonFromRole keeps at index 0
						// therefore follows this ordering.
						tempList.Sort(new UserDisplayNameComparer());
						theUsers = tempList;

						String tempObj = options["IncludeSelf"] != null ? options["IncludeSelf"].ToString() : "true";
						bool includeSelf = SVUtility.IsAffirmative(tempObj);

						// Should we include self?
						if (!includeSelf)
						{
							int index = tempList.BinarySearch(theCurrentUserName, new UserDisplayNameComparer());
							if (index > -1)
							{
								theUsers.RemoveAt(index);
							}
						}

						// There is no Count check here. With an empty list, RANDOM.Next(0) returns
						// 0, the Count > index test fails, and newList stays empty, so nothing is
						// stored.
						if (thePerformer.getType() == WFPerformerType.PersonFromRole)
						{
							ArrayList newList = new ArrayList();
							int index = 0;
							// Is this a random user?
							if (isRandom)
							{
								index = RANDOM.Next(theUsers.Count);
							}
							if ((theUsers != null) && (theUsers.Count > index))
							{
								newList.Add(theUsers[index]);
							}
							theUsers = newList;
						}

						// Stores each remaining user who has no record for this swimlane and
						// process. foundChanges is not updated here.
						if ((theUsers != null) && (theUsers.Count > 0))
						{
							for (int loop = 0; loop < theUsers.Count; loop++)
							{
								IList userInfo = (IList)theUsers[loop];

								logger.Info("About to check existence of user in swimlane.");
								String tempKey = (String)userInfo[2];
								WFProcess wfProcess = theContext.Process;
								if (logger.IsDebugEnabled)
								{
									logger.Debug("Swimlane: {0}", thePerformer.getName());
									logger.Debug("Process ID: {0}", wfProcess.getId());
									logger.Debug("Key: {0}", tempKey);
								}
								WFPerformer foundPerformer = WFPerformer.queryByPerformerNameAndKey(theContext.Context, thePerformer.getName(), wfProcess.getId(), tempKey);
								if (foundPerformer == null)
								{
									logger.Info("User in swimlane does not exist.  About to store.");
									String fullName = (String)userInfo[1];
									String email = (String)userInfo[3];
									WFPerformer newPerformer = new WFPerformer(wfProcess.getId(), thePerformer.getName(), tempKey, email, fullName, tempKey);
									newPerformer.store(theContext.Context);
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					logger.Error("Exception thrown: {0}", e.ToString());
					throw e;
				}
			}

			trace_logger.Exiting();
			return true;
		}

		/// <summary>
		/// Always returns null.
		/// </summary>
		public IList GetPool(PerformerResolutionManagerGetPoolContext theContext)
		{
			// not implemented
			return null;
		}

		/// <summary>
		/// Resolves members the same way as the other paths, but without sorting, self-exclusion or
		/// PersonFromRole narrowing, because Process only uses the result to match hashes. It
		/// returns an empty list rather than null when the lookup yields nothing.
		/// </summary>
		private IList GetPerformerUsers(IWFPerformerDef performerDef, Guid siteGuid, Guid webGuid)
		{
			IList theUsers = new ArrayList();
			if (performerDef.getType() == WFPerformerType.Person)
			{
				String userName = performerDef.getUser();
				if ((userName != null) && (userName.Length > 0))
				{
					using (SiteWebPair siteWeb = SVCoreUtility.GetSiteWebPair(siteGuid, webGuid))
					{
						SPUser tempUser = siteWeb.Web.Users[userName];
						if (tempUser != null)
						{
							ArrayList userInfo = new ArrayList();
							userInfo.Add(tempUser.ID);
							userInfo.Add(tempUser.Name);
							userInfo.Add(tempUser.LoginName);
							userInfo.Add(tempUser.Email);
							theUsers.Add(userInfo);
						}
					}
				}
			}
			else
			{
				IList roleUsers = null;
				SPSecurity.CodeToRunElevated codeToRun = delegate()
				{
					using (RemoteInterfaceFactory factory = new RemoteInterfaceFactory())
					{
						roleUsers = factory.Loader.GetUsersForRole(performerDef.getRole(), siteGuid, webGuid);
					}
					return;
				};
				SVCoreUtility.RunWithElevatedPrivileges(codeToRun);
				if (roleUsers != null)
				{
					theUsers = roleUsers;
				}
			}
			return theUsers;
		}

		#endregion

		#region Instance Variables

		/// <summary>
		/// Keeps the raw constructor string; the parsed flags below are what the methods read.
		/// </summary>
		private String arguments;

		// Set to true to display the users on the control in a group, set to false to not show the users in a group.
		private bool isDisplay = true;

		// Set to true when only a single random person should be returned.
		private bool isRandom;

		/// <summary>
		/// Receives the Info, Debug, Warn and Error messages.
		/// </summary>
		private static SVLogger logger;

		/// <summary>
		/// Receives the Entering and Exiting calls around GetMarkup and Process.
		/// </summary>
		private static SVLogger trace_logger;

		private static SVLogger timer_logger;

		/// <summary>
		/// One generator, shared by all instances, used only for the random PersonFromRole pick.
		/// </summary>
		private static Random RANDOM;

		#endregion
	}
}
