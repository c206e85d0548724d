/*
 * Resolves a workflow performer from a user profile column. GetPerson loads a portal support
 * assembly by reflection and calls its GetUser with the site, web, current user, column and portal
 * root. That call yields a list read as (id, fullname, loginname, email), or null when the column
 * is unset or any step fails. GetMarkup writes JavaScript that builds a form row with hidden
 * fields and a person selector preset to that user. Process reads those fields back from the
 * posted form and stores a WFPerformer. When GetPerson gives null, both methods hand the work to
 * the select-from-role implementation.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.View;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;
using System.Web;

namespace ZenteVex.SharePoint.Impl
{
	public class PerformerResolutionManagerGetFromUserProfileImpl  : PerformerResolutionManagerCommon, IPerformerResolutionManager
	{
		// Note: standard per-class initialization of the logger(s) we're using.
		// {
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString ());
		/// <summary>
		/// Used only for the Entering/Exiting calls that bracket each method.
		/// </summary>
		private static SVLogger trace_logger = SVLogManager.GetLogger ("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString ());
		private static SVLogger timer_logger = SVLogManager.GetLogger ("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString ());
		// }

		private String column;
		/// <summary>
		/// Passed as the fifth argument to GetUser, after the column.
		/// </summary>
		private String portalRoot;

		public PerformerResolutionManagerGetFromUserProfileImpl(String theArguments)
		{
			// The keys are read in lower case. A missing "column" key leaves the field null, so
			// every GetPerson call returns null and both GetMarkup and Process fall back to role
			// selection.
			Hashtable argumentHashtable = SVUtility.ParseArguments(theArguments);
			column = (String)argumentHashtable["column"];
			portalRoot = (String)argumentHashtable["portalroot"];
		}

		/// <summary>
		/// Gets the information for the running context.
		/// </summary>
		/// <param name="theSiteGuid">The GUID for the site.</param>
		/// <param name="theWebGuid">The GUID for the web.</param>
		/// <param name="theCurrentUser">The current User.</param>
		/// <returns>Array of (id, fullname, loginname, email).</returns>
		private IList GetPerson(Guid theSiteGuid, Guid theWebGuid, String theCurrentUser)
		{
			trace_logger.Entering ();

			IList returnval = null;

			if (column != null && column.Length > 0)
			{
				try
				{
					logger.Info("About to get the SVPortalSupport assembly.");
					// The assembly is found by name at run time. If it is not found,
					// LoadWithPartialName returns null, the GetType call below then throws, and
					// the catch turns that into a null result.
					Assembly assemblyInstance = Assembly.LoadWithPartialName("SVPortalSupport");
					logger.Info("Got the SVPortalSupport assembly.");
					logger.Info("About to get the UserProfileRetriever type.");
					Type typeInstance = assemblyInstance.GetType("ZenteVex.SharePoint.Portal.Impl.UserProfileRetriever");
					logger.Info("Got the UserProfileRetriever type.");
					logger.Info("About to get the GetUser method.");
					MethodInfo methodInstance = typeInstance.GetMethod("GetUser");
					logger.Info("Got the GetUser method.");
					logger.Info("About to create an instance.");
					// Passing false allows only a public parameterless constructor.
					Object userProfileRetriever = Activator.CreateInstance(typeInstance, false);
					logger.Info("Created an instance.");
					logger.Info("About to invoke the method on the instance.");
					// The order must match GetUser's parameters: site, web, user name, column,
					// portal root.
					object[] parameterArray = new object[]{theSiteGuid, theWebGuid, theCurrentUser, column, portalRoot};
					// A result that is not an IList throws InvalidCastException, which the catch
					// below handles.
					returnval = (IList)methodInstance.Invoke(userProfileRetriever, parameterArray);
					logger.Info("Invoked the method on the instance.");
					if (logger.IsDebugEnabled)
					{
						// Expects at least four non-null elements, in the order listed in the
						// summary.
						logger.Debug("Person returned: {0}, {1}, {2}, {3}", returnval[0].ToString(), returnval[1].ToString(), returnval[2].ToString(), returnval[3].ToString());
					}
				}
				catch (Exception e)
				{
					// Every failure in the lookup ends here, so callers only see null and take
					// their fallback path.
					logger.Warn("Exception thrown (continuing with null return): {0}", e.ToString());
				}
			}
			else
			{
				logger.Warn("Returning null because column is null or zero-length.");
			}

			trace_logger.Exiting ();
			return returnval;
		}

		public string GetMarkup(PerformerResolutionManagerGetMarkupContext theContext)
		{
			trace_logger.Entering ();

			IWFPerformerDef performerDef = theContext.PerformerDef;
			Hashtable userIdTable = theContext.UserIdTable;
			WFProcessDef processDef = theContext.ProcessDef;
			Guid siteId = theContext.SiteId;
			Guid webId = theContext.WebId;
			Hashtable options = theContext.Options;
			String currentUser = theContext.CurrentUserName;
			// Collects JavaScript statements that append HTML to a client-side variable named
			// html.
			StringWriter s = new StringWriter();
			String returnval = null;
			try
			{
				IList person = GetPerson(theContext.SiteId, theContext.WebId, theContext.CurrentUserName);
				if (person != null)
				{
					logger.Info("GetPerson returned a non-empty list, so processing the first (and only) item.");
					String uniqueIdentifier = performerDef.getUniqueIdentifier();
					// Process looks for this Performer_ field by the same name, so its presence
					// marks the form as posted. The value is HTML-encoded first and then
					// script-encoded, so it survives both the HTML attribute and the JS string
					// literal.
					s.WriteLine("html += \"<input type=\\\"hidden\\\" name=\\\"Performer_" + uniqueIdentifier.ToString() + "_" + processDef.getId() + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(performerDef.getName())) + "\\\">\";");
					s.WriteLine("var user = new Object();");
					// Element 2 is the login name. Its hash serves as the client-side user id and
					// as part of each hidden field name, and Process compares posted ids against
					// it.
					String loginNameHash = GetLoginNameHash((String)person[2]);
					s.WriteLine("user.id = \"" + loginNameHash + "\";");
					s.WriteLine("user.name = \"" + SPEncode.ScriptEncode(person[1].ToString()) + "\";");
					String hiddenId = "RecipientFullName_" + loginNameHash + "_" + uniqueIdentifier + "_" + processDef.getId();
					// The table is shared through the context, so the three hidden fields for one
					// user, performer and process are written only once. A null value is enough to
					// mark the key.
					if (!userIdTable.Contains(hiddenId))
					{
						userIdTable.Add(hiddenId, null);
						s.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"" + hiddenId + "\\\" name=\\\"" + hiddenId + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode((String)person[1])) + "\\\">\";");
						hiddenId = "RecipientLoginName_" + loginNameHash + "_" + uniqueIdentifier + "_" + processDef.getId();
						s.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"" + hiddenId + "\\\" name=\\\"" + hiddenId + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode((String)person[2])) + "\\\">\";");
						hiddenId = "RecipientEmail_" + loginNameHash + "_" + uniqueIdentifier + "_" + processDef.getId();
						s.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"" + hiddenId + "\\\" name=\\\"" + hiddenId + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode((String)person[3])) + "\\\">\";");
					}
					// In a verbatim string a doubled quote stands for one quote, so this emits
					// lines such as html += "<tr>";.
					s.WriteLine(@"
								html += ""<tr>"";
								html += ""<td class=\""ms-authoringcontrols\"" style=\""width: 20%\"" align=\""right\"">"";");
					s.WriteLine("html += \"" + SPEncode.ScriptEncode(performerDef.getName()) + "\";");
					s.WriteLine(@"
								html += ""</td>"";
								html += ""<td style=\""width: 80%\"">"";");
					s.Write("html += ");
					// Process reads the values posted under this RecipientId_ name as recipient
					// ids.
					s.WriteLine("SVCreatePersonSelector(user, \"RecipientId_" + uniqueIdentifier.ToString () + "_" + processDef.getId() + "\");");
					s.WriteLine(@"
								html += ""</td>"";
								html += ""</tr>"";");
					returnval = s.ToString();
				}
				else
				{
					logger.Info("GetPerson returned an empty list, so delegating to the select from role implementation.");
					// With no profile user, the markup comes entirely from role-based selection.
					PerformerResolutionManagerSelectFromRoleImpl selectFromRole = new PerformerResolutionManagerSelectFromRoleImpl();
					returnval = selectFromRole.GetMarkup(theContext);
				}
			}
			catch (Exception e)
			{
				logger.Error("Exception thrown: {0}", e.ToString());
				// The error is logged and passed to the caller rather than swallowed.
				throw e;
			}

			trace_logger.Exiting ();
			return returnval;
		}

		public bool Process(PerformerResolutionManagerProcessContext theContext)
		{
			trace_logger.Entering ();
			bool returnval = false;

			// Without a current HTTP request no form can be read. returnval stays false, and the
			// profile lookup further down decides the performer.
			if (HttpContext.Current != null)
			{
				System.Web.HttpRequest request = HttpContext.Current.Request;
				WFContext context = theContext.Context;
				WFProcess process = theContext.Process;
				WFProcessDef processDef = process.getDefinition();
				long processDefId = processDef.getId();
				IWFPerformerDef performerDef = theContext.PerformerDef;
				String uniqueIdentifier = performerDef.getUniqueIdentifier().ToString();
				// This is the same name GetMarkup gives its hidden Performer_ field.
				String performerKey = "Performer_" + uniqueIdentifier + "_" + processDef.getId();
				String performer = request[performerKey];
				if (performer != null && performer.Length > 0)
				{
					// There should be just one selection in this resolution
					// method, but we process with a loop in case there are multiple.
					String[] recipientIdArray = request.Form.GetValues("RecipientId_" + uniqueIdentifier.ToString() + "_" + processDefId);
					if (recipientIdArray != null && recipientIdArray.Length > 0 && process != null)
					{
						// The user that GetMarkup offers, found again as it finds that user.
						IList offeredPerson = GetPerson(theContext.SiteGuid, theContext.WebGuid, theContext.CurrentUserName);
						foreach (String everyElement in recipientIdArray)
						{
							String recipientId = everyElement;
							if (recipientId.Length > 0)
							{
								string recipientName = null, participantUsername = null, recipientEmail = null;
								// With the posted id being a login name hash, these names match
								// the ones GetMarkup built from the same hash, unique identifier
								// and process definition id.
								String[] recipientFullNameArray = request.Form.GetValues("RecipientFullName_" + recipientId.ToString() + "_" + uniqueIdentifier + "_" + processDefId);
								if (recipientFullNameArray != null && recipientFullNameArray.Length > 0)
								{
									recipientName = recipientFullNameArray[0];
								}
								String[] recipientLoginNameArray = request.Form.GetValues("RecipientLoginName_" + recipientId.ToString() + "_" + uniqueIdentifier + "_" + processDefId);
								if (recipientLoginNameArray != null && recipientLoginNameArray.Length > 0)
								{
									participantUsername = recipientLoginNameArray[0];
								}
								String[] recipientEmailArray = request.Form.GetValues("RecipientEmail_" + recipientId.ToString() + "_" + uniqueIdentifier + "_" + processDefId);
								if (recipientEmailArray != null && recipientEmailArray.Length > 0)
								{
									recipientEmail = recipientEmailArray[0];
								}
								// When GetMarkup offers the profile's user, the posted id stands only for
								// that user, whose login name hash it is, and that user's values are stored.
								if (offeredPerson != null)
								{
									// For example, a posted id that differs from the offered
									// user's hash leaves participantUsername null, so nothing is
									// stored for that id.
									participantUsername = null;
									if (GetLoginNameHash((String)offeredPerson[2]) == recipientId)
									{
										recipientName = (String)offeredPerson[1];
										participantUsername = (String)offeredPerson[2];
										recipientEmail = (String)offeredPerson[3];
									}
								}
								// When offeredPerson is null, the posted login name is used as it
								// stands. An empty or missing one stores nothing.
								if (participantUsername != null && participantUsername.Length > 0)
								{
									recipientName = SVUtility.SafeToString(recipientName);
									recipientEmail = SVUtility.SafeToString(recipientEmail);
									// The login name is passed both as the third and the last
									// constructor argument.
									WFPerformer performerObj = new WFPerformer(process.getId(), performerDef.getName(), participantUsername, recipientEmail, recipientName, participantUsername);
									performerObj.store(context);
									// One stored performer is enough for the fallback below to be
									// skipped.
									returnval = true;
								}
							}
						}
					}
				}
			}
			// Reached when nothing was stored from the form: no request, no Performer_ field, no
			// recipient ids, or no id matched. The profile user is then stored without any choice
			// being made.
			if (!returnval)
			{
				IWFPerformerDef performerDef = theContext.PerformerDef;
				Hashtable options = theContext.Options;
				Guid siteGuid = theContext.SiteGuid;
				Guid webGuid = theContext.WebGuid;
				String currentUser = theContext.CurrentUserName;

				IList person = GetPerson(theContext.SiteGuid, theContext.WebGuid, theContext.CurrentUserName);
				if (person != null)
				{
					// The unboxing cast needs element 0 to be a boxed int. There is no catch here,
					// so a mismatch throws to the caller.
					int id = (int)person[0];
					String fullname = (String)person[1];
					String logonname = (String)person[2];
					String email = (String)person[3];
					WFProcess process = theContext.Process;
					WFPerformer performerObj = new WFPerformer(process.getId(), performerDef.getName(), logonname, email, fullname, logonname);
					performerObj.store(theContext.Context);
				}
				else
				{
					logger.Info("GetPerson returned an empty list, so delegating to the select from role implementation.");
					PerformerResolutionManagerSelectFromRoleImpl selectFromRole = new PerformerResolutionManagerSelectFromRoleImpl();
					// The delegate's return value is ignored.
					selectFromRole.Process(theContext);
				}
			}

			trace_logger.Exiting ();
			// Every path returns true, whether the performer came from the form, the profile or
			// role selection.
			return true;
		}

		public IList GetPool(PerformerResolutionManagerGetPoolContext theContext)
		{
			// This resolution method offers no pool, so the result is always null.
			return null;
		}
	}
}
