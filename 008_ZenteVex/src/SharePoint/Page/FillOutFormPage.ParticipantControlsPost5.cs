/*
 * Turns the participant controls of a form view into workflow performers and an optional change to
 * the current assignment. For each control whose UseAt flag is "-1", it reads login names, emails
 * and full names from the submitted form XML. It groups them by swimlane and matches them to users
 * of the web. Unless the control's swimlane behavior is 0, it stores new performer records for the
 * process. For display types 2 and 3 it also builds a reassign or add-to-team result. The parsed
 * document, the participant table, the current swimlane and the result are shared by all controls,
 * so a later control can replace what an earlier one returned.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Web;
using System.Xml;

using ZenteVex.Core;
using ZenteVex.Form;
using ZenteVex.Model;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Page
{
	public partial class FillOutFormPage : AssignmentPageCommon
	{
		/// <summary>
		/// Runs every step inside one elevated delegate and returns the result that the delegate
		/// assigns to the captured theReturn. theHashtable must hold "FormXml" once any UseAt
		/// control is met, and its "xd:binding" value is only used in a warning. The result is null
		/// unless a display type 2 or 3 control finds a qualifying participant. Exceptions thrown
		/// for inconsistent repeating sections or an unknown swimlane are not caught here and leave
		/// the method.
		/// </summary>
		private WorkflowParticipantInfo ProcessWorkflowParticipantControlsPost5(SPWeb theWeb, WFContext context, WFProcess theProcess, WFAssignment theAssignment, IForm theForm, Hashtable theHashtable)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled) { logger.Debug("Hashtable: {0}", LogUtility.GetString(theHashtable)); }

			WorkflowParticipantInfo theReturn = null;

			SVCoreUtility.RunWithElevatedPrivileges(delegate()
			{
				logger.Info("About to get the form zombie.");
				FormZombie theFormZombie = form.GetFormZombie(viewName);
				logger.Info("Got the form zombie.");

				logger.Info("About to get the Workflow Participant Controls.");
				ArrayList workflowParticipantControlsList = theFormZombie.WorkflowParticipantControls;
				logger.Info("Got the Workflow Participant Controls.");

				XmlDocument theXmlDocument = null;
				XmlNamespaceManager theXmlNamespaceManager = null;
				Hashtable workflowParticipantHash = null;
				string currentSwimlane = null;

				// The participant table and the current swimlane are only needed inside the loop
				// below, which does nothing when the list is empty.
				if (workflowParticipantControlsList.Count > 0)
				{
					logger.Info("Workflow Participant Controls number more than 0.");

					logger.Info("About to get the Workflow Participants.");
					workflowParticipantHash = SVUtility.GetWorkflowParticipants(context, theProcess);
					logger.Info("Got the Workflow Participants.");

					if (logger.IsDebugEnabled) { logger.Debug("Workflow Participant Table: {0}", LogUtility.GetString(workflowParticipantHash)); }

					if (theAssignment != null)
					{
						logger.Info("Assignment is non-null.");

						// currentSwimlane is the performer of the assignment's activity
						// definition. Later it limits reassign and add-to-team to participants of
						// the same swimlane as the current step. It stays null when there is no
						// assignment or no activity definition.
						WFActivityDef theActivityDef = SVUtility.GetActivityDef(context, theAssignment.getId(), configurationContext.svDT);
						if (theActivityDef != null)
						{
							currentSwimlane = theActivityDef.getPerformer();

							if (logger.IsDebugEnabled) { logger.Debug("Current Swimlane: {0}", currentSwimlane); }
						}
					}
				}

				logger.Info("About to iterate through the Workflow Participant Controls.");
				foreach (Hashtable workflowParticipantControlHash in workflowParticipantControlsList)
				{
					// Flags in the control hashtable use the string "-1" for true, as UseAt does
					// below. Convert.ToInt32 of a null string gives 0, so a missing DisplayType or
					// SwimlaneBehavior acts as 0, which means no action.
					bool useCommaSeparatedForSingleNode = workflowParticipantControlHash["CommaSeparated"] != null && (string)workflowParticipantControlHash["CommaSeparated"] == "-1";
					int displayType = Convert.ToInt32((string)workflowParticipantControlHash["DisplayType"]);
					int swimlaneBehavior = Convert.ToInt32((string)workflowParticipantControlHash["SwimlaneBehavior"]);

					if (logger.IsDebugEnabled)
					{
						logger.Debug("Display Type: {0}", displayType);
						logger.Debug("Swimlane Behavior: {0}", swimlaneBehavior);
						logger.Debug("Swimlane: {0}", (string)workflowParticipantControlHash["SwimLane"]);
					}

					if ((string)workflowParticipantControlHash["UseAt"] == "-1")
					{
						logger.Info("UseAt is true.");

						// The form XML is parsed at most once and reused by later controls. With
						// XmlResolver set to null, no external DTD or entity is fetched while it
						// loads.
						if (theXmlDocument == null)
						{
							logger.Info("Form Document is null.");

							logger.Info("About to get the form document.");
							string formXml = (string)theHashtable["FormXml"];
							if (logger.IsDebugEnabled) { logger.Debug("Form XML: {0}", formXml); }

							theXmlDocument = new XmlDocument();
							theXmlDocument.XmlResolver = null;
							theXmlDocument.LoadXml(formXml);

							theXmlNamespaceManager = FormUtility.LoadXmlNamespace(theXmlDocument);
							logger.Info("Got the form document.");
						}

						// Empty arrays rather than null, so the Length checks below hold when a
						// field yields nothing.
						string[] loginNames = new string[0];
						string[] emails = new string[0];
						string[] fullNames = new string[0];

						// Each setting is a trimmed XPath expression. An empty string means that
						// field is not mapped for this control.
						string loginNameXPath = SVUtility.SafeToString((string)workflowParticipantControlHash["LoginName"]).Trim();
						string fullNameXPath = SVUtility.SafeToString((string)workflowParticipantControlHash["FullName"]).Trim();
						string emailXPath = SVUtility.SafeToString((string)workflowParticipantControlHash["Email"]).Trim();
						string swimlane = SVUtility.SafeToString((string)workflowParticipantControlHash["SwimLane"]).Trim();

						if (logger.IsDebugEnabled)
						{
							logger.Debug("Login Name: {0}", loginNameXPath);
							logger.Debug("Full Name: {0}", fullNameXPath);
							logger.Debug("Email: {0}", emailXPath);
							logger.Debug("Swimlane: {0}", swimlane);
						}

						// An empty SwimLane setting makes this control a no-op.
						if (swimlane.Length > 0)
						{
							logger.Info("Swimlane is non-null.");

							XmlNodeList swimlaneNodeList = null;

							if (logger.IsDebugEnabled)
							{
								logger.Debug("Participant Hashtable: {0}", LogUtility.GetString(workflowParticipantHash));
								logger.Debug("Current Swimlane: {0}", currentSwimlane);
							}

							// Maps a swimlane name to an ArrayList of three parallel collections:
							// index 0 holds login names, 1 holds emails and 2 holds full names.
							// Entries at the same index describe one participant.
							Hashtable swimlaneInputHash = new Hashtable();
							try
							{
								// The SwimLane setting is taken as a field name. With the "//"
								// prefix, every matching node anywhere in the document is
								// selected, so each row of a repeating section can name its own
								// swimlane.
								string swimlaneXPath = "//" + theFormZombie.GetNameWithPrefix(swimlane);

								if (logger.IsDebugEnabled) { logger.Debug("Swimlane XPath: {0}", swimlaneXPath); }

								logger.Info("About to retrieve the swimlanes from the form.");
								swimlaneNodeList = theXmlDocument.SelectNodes(swimlaneXPath, theXmlNamespaceManager);
								logger.Info("Retrieved the swimlanes from the form.");

								// If the field is not found, the hashtable is set to null, and the
								// fallback path below treats the setting as a literal swimlane
								// name.
								if (swimlaneNodeList != null && swimlaneNodeList.Count > 0)
								{
									logger.Info("BRANCH: Swimlane lookup in the form was successful.");

									// Leading slashes are stripped so that FindNode resolves each
									// path relative to the swimlane node. For example,
									// "//my:Login" becomes "my:Login".
									string loginName = loginNameXPath;
									while (loginName.StartsWith("/"))
									{
										loginName = loginName.Substring(1);
									}

									string email = emailXPath;
									while (email.StartsWith("/"))
									{
										email = email.Substring(1);
									}

									string fullName = fullNameXPath;
									while (fullName.StartsWith("/"))
									{
										fullName = fullName.Substring(1);
									}

									// The dedupe key is the lower-cased swimlane followed directly
									// by the lower-cased login name, so repeats differing only in
									// case are dropped.
									Hashtable dedupeHash = new Hashtable();
									foreach (XmlNode swimlaneNode in swimlaneNodeList)
									{
										if (swimlaneNode.InnerText != null && swimlaneNode.InnerText.Length > 0)
										{
											logger.Info("BRANCH: Swimlane node is non-null.");

											// From here on, swimlane holds this node's text, and
											// later steps of this control see that value.
											swimlane = swimlaneNode.InnerText;

											if (logger.IsDebugEnabled) { logger.Debug("Swimlane: {0}", swimlane); }

											// The three lists for a swimlane value are created the
											// first time that value is seen.
											ArrayList itemsList = (ArrayList)swimlaneInputHash[swimlaneNode.InnerText];
											if (itemsList == null)
											{
												itemsList = new ArrayList();
												swimlaneInputHash[swimlaneNode.InnerText] = itemsList;
												itemsList.Add(new ArrayList());
												itemsList.Add(new ArrayList());
												itemsList.Add(new ArrayList());
											}

											// Each swimlane node adds exactly one entry to each of
											// the three lists, either the value or "", which keeps
											// them index-aligned.
											bool pushed = false;
											ArrayList itemList = (ArrayList)itemsList[0];
											if (loginName.Length > 0)
											{
												logger.Info("BRANCH: Login name length is greater than 0.");

												if (logger.IsDebugEnabled) { logger.Debug("Login Name: {0}", loginName); }

												XmlNode loginNameNode = FormUtility.FindNode(swimlaneNode, theXmlNamespaceManager, loginName);
												if (loginNameNode != null && loginNameNode.InnerText.Length > 0)
												{
													logger.Info("BRANCH: Login name node was found.");

													if (logger.IsDebugEnabled) { logger.Debug("Login name: {0}", loginNameNode.InnerText); }

													// Skipping a duplicate here leaves the node before
													// any of the three lists get an entry, so alignment
													// is kept.
													if (dedupeHash[swimlane.ToLower() + loginNameNode.InnerText.ToLower()] != null) { continue; }

													logger.Info("BRANCH: Swimlane and login name was not seen.");

													// Only add to list if there is an login name node.
													itemList.Add(loginNameNode.InnerText);
													pushed = true;
													dedupeHash[swimlane.ToLower() + loginNameNode.InnerText.ToLower()] = true;
												}
											}
											if (!pushed) { itemList.Add(""); }

											pushed = false;
											itemList = (ArrayList)itemsList[1];
											if (email.Length > 0)
											{
												XmlNode emailNode = FormUtility.FindNode(swimlaneNode, theXmlNamespaceManager, email);
												if (emailNode != null && emailNode.InnerText.Length > 0)
												{
													logger.Info("BRANCH: Email node was found.");

													if (logger.IsDebugEnabled) { logger.Debug("Email: {0}", emailNode.InnerText); }

													// Only add to list if there is an email node.
													itemList.Add(emailNode.InnerText);
													pushed = true;
												}
											}
											if (!pushed) { itemList.Add(""); }

											pushed = false;
											itemList = (ArrayList)itemsList[2];
											if (fullName.Length > 0)
											{
												XmlNode fullNameNode = FormUtility.FindNode(swimlaneNode, theXmlNamespaceManager, fullName);
												if (fullNameNode != null && fullNameNode.InnerText.Length > 0)
												{
													logger.Info("BRANCH: Full name node was found.");

													if (logger.IsDebugEnabled) { logger.Debug("Full name: {0}", fullNameNode.InnerText); }

													// Only add to list if there is an full name node.
													itemList.Add(fullNameNode.InnerText);
													pushed = true;
												}
											}
											if (!pushed) { itemList.Add(""); }
										}
									}

									// Each list is turned into a string[] stored back in the
									// hashtable. The locals then point at those same arrays, so
									// the user lookups below overwrite the stored values in place.
									foreach (string swimlaneInputHashKey in swimlaneInputHash.Keys)
									{
										ArrayList itemsList = (ArrayList)swimlaneInputHash[swimlaneInputHashKey];

										for (int ii = 0; ii < 3; ii++)
										{
											ArrayList itemList = (ArrayList)itemsList[ii];
											itemsList[ii] = itemList.ToArray(typeof(string));
										}

										loginNames = (string[])itemsList[0];
										emails = (string[])itemsList[1];
										fullNames = (string[])itemsList[2];

										// The lookup tries login name, then email, then full name,
										// and the first match wins. A match replaces all three
										// entries with the user's own values. For example, "" /
										// "a@x" / "" that matches by email becomes that user's
										// login, email and name.
										IDisposable impersonationContext = SVCoreUtility.GetSharePointImpersonator();
										try
										{
											SVUserCollection theElevatedUserCollection = SVUtility.GetUserCollection(theWeb);
											for (int ii = 0; ii < loginNames.Length; ii++)
											{
												ISVUser theUser = null;

												loginNameXPath = loginNames[ii];
												if (loginNameXPath != null && loginNameXPath.Length > 0)
												{
													theUser = theElevatedUserCollection.GetByUserName(loginNameXPath);
												}

												emailXPath = emails[ii];
												if (emailXPath != null && emailXPath.Length > 0 && theUser == null)
												{
													theUser = theElevatedUserCollection.GetByEmail(emailXPath);
												}

												fullNameXPath = fullNames[ii];
												if (fullNameXPath != null && fullNameXPath.Length > 0 && theUser == null)
												{
													theUser = theElevatedUserCollection.GetByFullName(fullNameXPath);
												}

												if (theUser != null)
												{
													loginNames[ii] = theUser.LoginName;
													emails[ii] = theUser.Email;
													fullNames[ii] = theUser.Name;
												}
											}
										}
										finally
										{
											if (impersonationContext != null) { impersonationContext.Dispose(); }
										}
									}
								}
								else { swimlaneInputHash = null; }
							}
							catch (Exception ex)
							{
								// Any failure while reading swimlanes from the form is logged, and
								// the fallback path below is used.
								logger.Debug("Exception thrown (continuing): {0}", ex.ToString());
								swimlaneInputHash = null;
							}

							// Fallback: one entry is built under the current swimlane value from
							// document-wide XPath queries.
							if (swimlaneInputHash == null)
							{
								swimlaneInputHash = new Hashtable();

								Hashtable dedupeHash = new Hashtable();
								// When at least one field is unmapped, each mapped field is read
								// with dedupe and optional comma splitting, and users are then
								// resolved. When all three are mapped, the branch below reads raw
								// values only.
								if (loginNameXPath.Length == 0 || emailXPath.Length == 0 || fullNameXPath.Length == 0)
								{
									if (loginNameXPath.Length > 0)
									{
										XmlNodeList loginNameNodeList = theXmlDocument.SelectNodes(loginNameXPath, theXmlNamespaceManager);
										if (loginNameNodeList != null)
										{
											// Splitting happens only for exactly one node whose
											// text has a comma, and only when the CommaSeparated
											// flag is set. For example, "alice, bob,,Alice" gives
											// 4 parts. "alice" and "bob" are kept, and the array
											// keeps length 4 with null in its last two slots.
											if (loginNameNodeList.Count == 1 && loginNameNodeList[0].InnerText.IndexOf(",") != -1 && useCommaSeparatedForSingleNode == true)
											{
												string[] array = loginNameNodeList[0].InnerText.Split(',');

												loginNames = new string[array.Length];
												int index = 0;
												for (int ii = 0; ii < array.Length; ii++)
												{
													array[ii] = array[ii].Trim();
													// One dedupeHash is shared by all three fields, so a
													// value already taken for one field is skipped in
													// the others.
													if (array[ii].Length > 0 && dedupeHash[swimlane.ToLower() + array[ii].ToLower()] == null)
													{
														loginNames[index++] = array[ii];
														dedupeHash[swimlane.ToLower() + array[ii].ToLower()] = true;
													}
												}
											}
											else
											{
												// The array is sized to the node count. Empty or
												// duplicate values leave null slots at the end.
												loginNames = new string[loginNameNodeList.Count];
												int index = 0;
												foreach (XmlNode loginNameNode in loginNameNodeList)
												{
													string loginNameValue = SVUtility.SafeToString(loginNameNode.InnerText);
													if (loginNameValue.Length > 0 && dedupeHash[swimlane.ToLower() + loginNameValue.ToLower()] == null)
													{
														loginNames[index++] = SVUtility.SafeToString(loginNameNode.InnerText);
														dedupeHash[swimlane.ToLower() + loginNameValue.ToLower()] = true;
													}
												}
											}
										}
									}

									if (emailXPath.Length > 0)
									{
										XmlNodeList emailNodeList = theXmlDocument.SelectNodes(emailXPath, theXmlNamespaceManager);
										if (emailNodeList != null)
										{
											if (emailNodeList.Count == 1 && emailNodeList[0].InnerText.IndexOf(",") != -1 && useCommaSeparatedForSingleNode == true)
											{
												string[] array = emailNodeList[0].InnerText.Split(',');

												emails = new string[array.Length];
												int index = 0;
												for (int ii = 0; ii < array.Length; ii++)
												{
													array[ii] = array[ii].Trim();
													if (array[ii].Length > 0 && dedupeHash[swimlane.ToLower() + array[ii].ToLower()] == null)
													{
														emails[index++] = array[ii];
														dedupeHash[swimlane.ToLower() + array[ii].ToLower()] = true;
													}
												}
											}
											else
											{
												emails = new string[emailNodeList.Count];
												int index = 0;
												foreach (XmlNode emailNode in emailNodeList)
												{
													string emailValue = SVUtility.SafeToString(emailNode.InnerText);
													if (emailValue.Length > 0 && dedupeHash[swimlane.ToLower() + emailValue.ToLower()] == null)
													{
														emails[index++] = SVUtility.SafeToString(emailNode.InnerText);
														dedupeHash[swimlane.ToLower() + emailValue.ToLower()] = true;
													}
												}
											}
										}
									}

									if (fullNameXPath.Length > 0)
									{
										XmlNodeList fullNameNodeList = theXmlDocument.SelectNodes(fullNameXPath, theXmlNamespaceManager);
										if (fullNameNodeList != null)
										{
											if (fullNameNodeList.Count == 1 && fullNameNodeList[0].InnerText.IndexOf(",") != -1 && useCommaSeparatedForSingleNode == true)
											{
												string[] array = fullNameNodeList[0].InnerText.Split(',');

												fullNames = new string[array.Length];
												int index = 0;
												for (int ii = 0; ii < array.Length; ii++)
												{
													array[ii] = array[ii].Trim();
													if (array[ii].Length > 0 && dedupeHash[swimlane.ToLower() + array[ii].ToLower()] == null)
													{
														fullNames[index++] = array[ii];
														dedupeHash[swimlane.ToLower() + array[ii].ToLower()] = true;
													}
												}
											}
											else
											{
												fullNames = new string[fullNameNodeList.Count];
												int index = 0;
												foreach (XmlNode fullNameNode in fullNameNodeList)
												{
													string fullNameValue = SVUtility.SafeToString(fullNameNode.InnerText);
													if (fullNameValue.Length > 0 && dedupeHash[swimlane.ToLower() + fullNameValue.ToLower()] == null)
													{
														fullNames[index++] = SVUtility.SafeToString(fullNameNode.InnerText);
														dedupeHash[swimlane.ToLower() + fullNameValue.ToLower()] = true;
													}
												}
											}
										}
									}

									// count is the longest of the three arrays. An empty array is
									// replaced by one of length count filled with null so every
									// index is valid. For example, 2 login names and no email or
									// full-name mapping give two null-filled arrays of length 2,
									// which the lookup then fills from the matched users.
									int count = Math.Max(fullNames.Length, emails.Length);
									count = Math.Max(loginNames.Length, count);

									if (count > 0)
									{
										if (fullNames.Length == 0) { fullNames = new string[count]; }
										if (emails.Length == 0) { emails = new string[count]; }
										if (loginNames.Length == 0) { loginNames = new string[count]; }

										IDisposable impersonationContext = SVCoreUtility.GetSharePointImpersonator();
										try
										{
											SVUserCollection theElevatedUserCollection = SVUtility.GetUserCollection(theWeb);
											for (int ii = 0; ii < count; ii++)
											{
												ISVUser theUser = null;

												string loginName = loginNames[ii];
												if (loginName != null && loginName.Length > 0)
												{
													theUser = theElevatedUserCollection.GetByUserName(loginName);
												}

												string email = emails[ii];
												if (email != null && email.Length > 0 && theUser == null)
												{
													theUser = theElevatedUserCollection.GetByEmail(email);
												}

												string fullName = fullNames[ii];
												if (fullName != null && fullName.Length > 0 && theUser == null)
												{
													theUser = theElevatedUserCollection.GetByFullName(fullName);
												}

												if (theUser != null)
												{
													loginNames[ii] = theUser.LoginName;
													emails[ii] = theUser.Email;
													fullNames[ii] = theUser.Name;
												}
											}
										}
										finally
										{
											if (impersonationContext != null) { impersonationContext.Dispose(); }
										}
									}
								}
								else
								{
									// All three fields are read as-is, with no dedupe and no user
									// lookup, so their lengths can differ. The consistency check
									// below catches that.
									XmlNodeList loginNameNodeList = theXmlDocument.SelectNodes(loginNameXPath, theXmlNamespaceManager);
									if (loginNameNodeList != null)
									{
										loginNames = new string[loginNameNodeList.Count];
										int index = 0;
										foreach (XmlNode loginNameNode in loginNameNodeList)
										{
											loginNames[index++] = SVUtility.SafeToString(loginNameNode.InnerText);
										}
									}

									XmlNodeList emailNodeList = theXmlDocument.SelectNodes(emailXPath, theXmlNamespaceManager);
									if (emailNodeList != null)
									{
										emails = new string[emailNodeList.Count];
										int index = 0;
										foreach (XmlNode emailNode in emailNodeList)
										{
											emails[index++] = SVUtility.SafeToString(emailNode.InnerText);
										}
									}

									XmlNodeList fullNameNodeList = theXmlDocument.SelectNodes(fullNameXPath, theXmlNamespaceManager);
									if (fullNameNodeList != null)
									{
										fullNames = new string[fullNameNodeList.Count];
										int index = 0;
										foreach (XmlNode fullNameNode in fullNameNodeList)
										{
											fullNames[index++] = SVUtility.SafeToString(fullNameNode.InnerText);
										}
									}
								}

								// Same three-slot layout as the form-driven path: login names,
								// emails, full names.
								ArrayList itemsList = new ArrayList();
								itemsList.Add(loginNames);
								itemsList.Add(emails);
								itemsList.Add(fullNames);

								swimlaneInputHash[swimlane] = itemsList;
							}

							if (swimlaneInputHash != null && swimlaneInputHash.Count > 0)
							{
								logger.Info("Swimlane hashtable is non-null and length is greater than 0.");

								foreach (string key in swimlaneInputHash.Keys)
								{
									if (logger.IsDebugEnabled) { logger.Debug("Swimlane key: {0}", key); }

									swimlane = key;

									ArrayList itemsList = (ArrayList)swimlaneInputHash[key];
									loginNames = (string[])itemsList[0];
									emails = (string[])itemsList[1];
									fullNames = (string[])itemsList[2];

									// A non-empty array shorter than the longest one throws. For
									// example, 3 logins with 2 emails throws, while 3 logins with
									// 0 emails passes this check but fails the non-empty test
									// below.
									int count = Math.Max(fullNames.Length, emails.Length);
									count = Math.Max(loginNames.Length, count);

									if (fullNames.Length > 0 && fullNames.Length < count || (emails.Length > 0 && emails.Length < count || loginNames.Length > 0 && loginNames.Length < count))
									{
										throw new Exception(rm.GetString("SharePoint.Page.FillOutFormPage.InconsistentRepeatingSections"));
									}

									if (logger.IsDebugEnabled) { logger.Debug("Count: {0}", count); }

									// Nothing is stored or returned for a swimlane unless all
									// three arrays have entries.
									if (loginNames.Length > 0 && fullNames.Length > 0 && emails.Length > 0)
									{
										logger.Info("Item lengths are greater than 0.");

										IWFPerformerDef theWFPerformerDef = null;
										// The swimlane must match a performer definition name of
										// the process exactly, including case, or an
										// UnknownSwimLane exception is thrown.
										IList performerList = theProcess.getDefinition().getPerformerDefs(context);
										foreach (IWFPerformerDef p in performerList)
										{
											if (logger.IsDebugEnabled) { logger.Debug("Performer: {0}", p.getName()); }

											if (p.getName() == swimlane)
											{
												logger.Info("Found the swimlane definition.");

												theWFPerformerDef = p;
												break;
											}
										}

										if (theWFPerformerDef == null)
										{
											string exMessage = String.Format(rm.GetString("SharePoint.Page.FillOutFormPage.UnknownSwimLane"), swimlane);
											throw new Exception(exMessage);
										}

										// Behavior 0 leaves performers alone. Behavior 1 first
										// disables the existing participants of the swimlane and
										// then adds new ones. Any other non-zero value only adds.
										if (swimlaneBehavior != 0)
										{
											logger.Info("The swimlane behavior is not Nothing.  Processing swimlane.");

											// The participant table loaded at the start is indexed
											// by swimlane name, and each entry is an array of
											// IPerformer.
											object[] participantArray = (object[])workflowParticipantHash[swimlane];
											if (swimlaneBehavior == 1)
											{
												logger.Info("The swimlane behavior is set to replace participants.  About to disable existing participants.");

												// Each participant listed for this swimlane is
												// looked up and disabled.
												if (participantArray != null && participantArray.Length > 0)
												{
													logger.Info("Performers is non-null.");

													if (logger.IsDebugEnabled) { logger.Debug("Performer Length: {0}", participantArray.Length); }

													foreach (IPerformer thePerformer in participantArray)
													{

													if (logger.IsDebugEnabled) { logger.Debug("Performer Name: {0}", thePerformer.Name); }

													logger.Info("About to query the old swimlane.");
													WFPerformer theOldPerformer = WFPerformer.queryByPerformerNameAndKey(context, swimlane, theProcess.getId(), thePerformer.Name);
													logger.Info("Queried the old swimlane.");

													if (theOldPerformer != null)
													{
														logger.Info("The old swimlane is about to be disabled.");
														// Setting ProcId to 0 and updating the record is how
														// an existing performer is disabled here.
														theOldPerformer.ProcId = 0;
														theOldPerformer.Update(context);
														logger.Info("The old swimlane was disabled.");
													}
													}
												}
											}

											for (int ii = 0; ii < count; ii++)
											{
												logger.Info("About to iterate through the items.");

												string loginName = loginNames[ii];
												string email = emails[ii];
												string fullName = fullNames[ii];

												// The login name is replaced by the user's own
												// LoginName when the web knows it, before the
												// duplicate check and before storing.
												if (!String.IsNullOrEmpty(loginName))
												{
													SVUserCollection theUserCollection = SVUtility.GetUserCollection(theWeb);
													ISVUser theUser = theUserCollection.GetByUserName(loginName);
													if (theUser != null) { loginName = theUser.LoginName; }
												}

												if (logger.IsDebugEnabled)
												{
													logger.Debug("Login Name: {0}", loginName);
													logger.Debug("Email: {0}", email);
													logger.Debug("Full Name: {0}", fullName);
												}

												// A participant is written only when it has a login
												// name and no performer record exists yet for this
												// swimlane, process and login.
												bool canWrite = false;

												logger.Info("About to check if the user is already in the swimlane.");
												if (loginName != null && loginName.Length > 0)
												{
													logger.Info("Login name is non-null.");

													WFPerformer theWFPerformer = WFPerformer.queryByPerformerNameAndKey(context, swimlane, theProcess.getId(), loginName);
													if (theWFPerformer == null)
													{
														logger.Info("User is not in the swimlane.");

														canWrite = true;
													}
												}
												logger.Info("Checked if the user is already in the swimlane.");

												if (canWrite)
												{
													logger.Info("Should write is true.");

													// A new performer needs a login name, an email and a
													// full name. Any missing value only produces a
													// warning.
													if (loginName != null && loginName.Length > 0 && email != null && email.Length > 0 && fullName != null && fullName.Length > 0)
													{
														logger.Info("Storing a new workflow participant from the form in the swimlane.");

														if (logger.IsDebugEnabled)
														{
															logger.Debug("Process ID: {0}", theProcess.getId());
															logger.Debug("Swimlane: {0}", swimlane);
															logger.Debug("Login Name: {0}", loginName);
															logger.Debug("Email: {0}", email);
															logger.Debug("Full Name: {0}", fullName);
														}

														WFPerformer theWFPerformer = new WFPerformer(theProcess.getId(), swimlane, loginName, email, fullName, loginName);
														theWFPerformer.store(context);
													}
													else
													{
														logger.Warn("The Workflow Participant Control '" + (string)theHashtable["xd:binding"] + "' did not have all required arguments to assign the workflow participant.  Login Name: '" + loginName + "', Full Name: '" + fullName + "', Email: '" + email + "', Swimlane: '" + swimlane + "'");
													}
												}

												logger.Info("Iterated through the items.");
											}
										}

										// Display type 0 changes nothing. Type 2 reassigns to the
										// first qualifying participant, type 3 collects every
										// qualifying participant into an add-to-team result, and
										// other values do nothing.
										if (displayType != 0)
										{
											logger.Info("Display Type is not Nothing.");

											for (int ii = 0; ii < count; ii++)
											{
												logger.Info("About to iterate through the items for assignment changes.");

												string loginName = loginNames[ii];
												string email = emails[ii];
												string fullName = fullNames[ii];

												if (logger.IsDebugEnabled)
												{
													logger.Debug("Login Name: {0}", loginName);
													logger.Debug("Email: {0}", email);
													logger.Debug("Full Name: {0}", fullName);
												}

												// A participant qualifies only in the current step's
												// swimlane and only if it is not the current actor,
												// compared without case. With no assignment,
												// currentSwimlane is null, this test is false, and
												// getActor is never called.
												if (loginName != null && loginName.Length > 0 && email != null && email.Length > 0 && fullName != null && fullName.Length > 0 && swimlane == currentSwimlane && loginName.ToLower() != theAssignment.getActor().ToLower())
												{
													if (displayType == 2)
													{
														logger.Info("Formulating a return for a reassignment.");

														ArrayList actorInfoList = new ArrayList();
														ActorInfo actorInfo = new ActorInfo(0, SVUtility.GetLoginNameHash(loginName), loginName, fullName, email);

														if (logger.IsDebugEnabled) { logger.Debug("About to add the actor: {0}", actorInfo.ToString()); }

														actorInfoList.Add(actorInfo);

														theReturn = new WorkflowParticipantInfo(WorkflowParticipantInfo.ActionType.Reassign, actorInfoList);

														// The break only leaves the index loop. A later
														// swimlane key or a later control can still replace
														// this result.
														break;
													}
													else if (displayType == 3)
													{
														logger.Info("Formulating a return for an add to team.");

														ArrayList actorInfoList = null;
														// An existing result's actor list is reused and
														// extended, even when it came from a reassign
														// result, so actors build up across swimlanes and
														// controls.
														if (theReturn != null) { actorInfoList = (ArrayList)theReturn.ActorInfos; }
														else { actorInfoList = new ArrayList(); }

														ActorInfo actorInfo = new ActorInfo(0, SVUtility.GetLoginNameHash(loginName), loginName, fullName, email);

														if (logger.IsDebugEnabled) { logger.Debug("About to add the actor: {0}", actorInfo.ToString()); }

														actorInfoList.Add(actorInfo);

														theReturn = new WorkflowParticipantInfo(WorkflowParticipantInfo.ActionType.AddToTeam, actorInfoList);
													}
												}

												logger.Info("Iterated through the items for assignment changes.");
											}
										}
									}
								}
							}
						}
					}
					else
					{
						// Controls whose UseAt value is not "-1" are only logged.
						logger.Warn("UseAt was false, indicating a system control is used, so no action was taken in assigning the swimlane '{0}'.", (string)workflowParticipantControlHash["SwimLane"]);
					}
				}

				logger.Info("Iterated through the Workflow Participant Controls.");
			});

			trace_logger.Exiting();

			// Null when no control produced a reassign or add-to-team result.
			return theReturn;
		}
	}
}
