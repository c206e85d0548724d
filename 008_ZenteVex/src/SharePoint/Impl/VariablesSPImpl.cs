/*
 * Resolves workflow variable names against a SharePoint web and one of its list items, and answers
 * swimlane and role queries for the workflow engine. Each lookup reopens a site/web pair from the
 * stored site and web GUIDs, usually inside SVCoreUtility.RunWithElevatedPrivileges, and releases
 * the pair in a finally block. The reserved names $site.url, $site.serverrelativeurl and
 * $site.authority map to web properties, and the three $currentuser names map to user properties.
 * Any other name is read as a column of the item found by its reference id. The one-argument
 * lookups use the reference id given to a constructor and return null or an empty array when there
 * is none. The swimlane methods use the stored WFContext, or build and dispose a temporary one.
 */
using System;
using Microsoft.SharePoint;
using System.IO;
using System.Collections;
using System.Xml;
using System.Xml.XPath;
using ZenteVex.SVCore;
using ZenteVex.Core;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// Implements <see cref="IWFVariables"/> for SharePoint
	/// </summary>
	public class VariablesSPImpl : IWFVariables
	{
		// =================================================================================
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Uses the class name with a "Trace." prefix, giving a separate logger for the
		/// Entering/Exiting calls in every method.
		/// </summary>
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		// =================================================================================
		private Guid siteGuid;
		/// <summary>
		/// Only these two GUIDs locate the site; no SPWeb is kept between calls, so each method
		/// opens and disposes its own pair.
		/// </summary>
		private Guid webGuid;
		/// <summary>
		/// Used only to hand on to FormDataImpl in getSubVariableInt.
		/// </summary>
		private Guid documentLibraryGuid;
		/// <summary>
		/// Set only by the two longer constructors; the one-argument lookups open nothing and
		/// return null or an empty array while it is null or empty.
		/// </summary>
		private string referenceId;
		/// <summary>
		/// May be null, in which case the swimlane methods build a temporary context from
		/// configuration.
		/// </summary>
		private WFContext context;
		/// <summary>
		/// When null, each lookup works out the current user itself; when set, it is used for every
		/// $currentuser name.
		/// </summary>
		private SPUser user;

		// =================================================================================
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="theSiteGuid">SPSite.ID</param>
		/// <param name="theWebGuid">SPWeb.ID</param>
		public VariablesSPImpl(
			Guid theSiteGuid,
			Guid theWebGuid,
			Guid theDocumentLibraryGuid,
			WFContext theContext)
		{
			// ----------
			trace_logger.Entering();

			// ----------
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Context: {0}", theContext);
				logger.Debug("Site Guid: {0}", theSiteGuid);
				logger.Debug("Web Guid: {0}", theWebGuid);
				logger.Debug("List Guid: {0}", theDocumentLibraryGuid);
			}

			// ----------
			siteGuid = theSiteGuid;
			// This constructor leaves referenceId and user null, so getVariable(string),
			// getVariables and GetNativeVariable(string) return nothing until a reference id is
			// supplied another way.
			webGuid = theWebGuid;
			documentLibraryGuid = theDocumentLibraryGuid;
			context = theContext;

			// ----------
			trace_logger.Exiting();
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="theSiteGuid">SPSite.ID</param>
		/// <param name="theWebGuid">SPWeb.ID</param>
		/// <param name="theReferenceId">SPItem.UniqueId</param>
		public VariablesSPImpl(
			WFContext theContext,
			Guid theSiteGuid,
			Guid theWebGuid,
			Guid theDocumentLibraryGuid,
			string theReferenceId)
		{
			// ----------
			trace_logger.Entering();

			// ----------
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Context: {0}", theContext);
				logger.Debug("Site Guid: {0}", theSiteGuid);
				logger.Debug("Web Guid: {0}", theWebGuid);
				logger.Debug("List Guid: {0}", theDocumentLibraryGuid);
				logger.Debug("Reference Id: {0}", theReferenceId);
			}

			// ----------
			context = theContext;
			siteGuid = theSiteGuid;
			webGuid = theWebGuid;
			documentLibraryGuid = theDocumentLibraryGuid;
			referenceId = theReferenceId;

			// ----------
			trace_logger.Exiting();
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="theSiteGuid">SPSite.ID</param>
		/// <param name="theWebGuid">SPWeb.ID</param>
		/// <param name="theReferenceId">SPItem.UniqueId</param>
		public VariablesSPImpl(
			WFContext theContext,
			Guid theSiteGuid,
			Guid theWebGuid,
			Guid theDocumentLibraryGuid,
			string theReferenceId,
			SPUser theUser)
		{
			// ----------
			trace_logger.Entering();

			// ----------
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Context: {0}", theContext);
				logger.Debug("Site Guid: {0}", theSiteGuid);
				logger.Debug("Web Guid: {0}", theWebGuid);
				logger.Debug("List Guid: {0}", theDocumentLibraryGuid);
				logger.Debug("Reference Id: {0}", theReferenceId);
				logger.Debug("SPUser: {0}", theUser);
			}

			// ----------
			context = theContext;
			siteGuid = theSiteGuid;
			webGuid = theWebGuid;
			documentLibraryGuid = theDocumentLibraryGuid;
			referenceId = theReferenceId;
			// Only this constructor sets user.
			user = theUser;

			// ----------
			trace_logger.Exiting();
		}

		// =================================================================================
		/// <summary>
		/// Get the RAW variable value
		/// </summary>
		public object GetNativeVariable(
			string theReferenceId,
			string theVarName
			)
		{
			// ----------
			trace_logger.Entering();

			// Returns the column value as stored, without the date formatting or StripId applied
			// by getVariable.
			object theResult = null;

			SiteWebPair theSiteWebPair = null;
			SPSite theSite = null;
			SPWeb theWeb = null;

			try
			{
				// The pair is opened inside the delegate and captured in the outer locals, so it
				// stays usable after the delegate returns and the finally block can dispose it.
				SVCoreUtility.RunWithElevatedPrivileges(delegate()
				{
						theSiteWebPair = SVCoreUtility.GetSiteWebPair(siteGuid, webGuid);
						theSite = theSiteWebPair.Site;
						theWeb = theSiteWebPair.Web;
				});

				SPWeb web = theWeb;
                // A user passed to the constructor takes precedence; otherwise the current user of
                // the request's web is used, since the web here was opened under elevated
                // privileges and its current user is the elevated account rather than the caller.
                SPUser thisUser = user == null ? (SPContext.Current != null ? SPContext.Current.Web.CurrentUser : web.CurrentUser) : user;

				// Names are lowercased only for matching, so "$Site.Url" hits the first case,
				// while the default branch passes the original casing to the item indexer.
				switch (theVarName.ToLower())
				{
					case "$site.url":
						theResult = web.Url;
						break;

					case "$site.serverrelativeurl":
						theResult = web.ServerRelativeUrl;
						break;

					case "$site.authority":
						Uri url = new Uri(web.Url);
						theResult = url.GetLeftPart(UriPartial.Authority);
						break;

					case "$currentuser.loginname":
						theResult = thisUser.LoginName;
						break;

					case "$currentuser.name":
						theResult = thisUser.Name;
						break;

					case "$currentuser.email":
						theResult = thisUser.Email;
						break;

					default:
						{
							// Every name that is not reserved is treated as a column of the item
							// with the given reference id; any exception here reaches the outer
							// catch, is logged and is rethrown.
							SPListItem item = SVUtility.GetListItem(theReferenceId, web);

							theResult = item[theVarName];
						}
						break;
				}
			}
			catch (Exception e)
			{
				// ----------
				logger.Error("Exception thrown: {0}", e);

				// ----------
				throw e;
			}
			finally
			{
				// ----------
				if (theSiteWebPair != null) theSiteWebPair.Dispose();
			}

			// ----------
			if (logger.IsDebugEnabled) logger.Debug("Return: {0}", theResult);

			// ----------
			trace_logger.Exiting();

			// ----------
			return theResult;
		}

		#region IWFVariables Members

		/// <summary>
		/// Get the Variable value
		/// </summary>
		public object getVariable(
			string referenceID,
			string varName
			)
		{
			// ----------
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Reference ID: {0}", referenceID);
				logger.Debug("Variable Name: {0}", varName);
			}

			// ----------
			object result = null;

			SiteWebPair theSiteWebPair = null;
			SiteWebPair theSiteWebPair2 = null;
			SPSite theSite = null;
			SPWeb theWeb = null;

			try
			{
                // theWeb is still null here, so the pair is always opened, and outside the
                // elevated delegate; the item itself is read later through a second pair opened
                // under elevation.
                if (theWeb == null)
                {
                    theSiteWebPair = SVCoreUtility.GetSiteWebPair(siteGuid, webGuid);
                    theSite = theSiteWebPair.Site;
                    theWeb = theSiteWebPair.Web;
                }
				SPWeb web = theWeb;
                // Unlike the other lookups, this one does not consult SPContext.Current, so with
                // no user given it reports the current user of the web opened just above.
                SPUser thisUser = user == null ? web.CurrentUser : user;

				switch (varName.ToLower())
				{
					case "$site.url":
						result = web.Url;
						break;

					case "$site.serverrelativeurl":
						result = web.ServerRelativeUrl;
						break;

					case "$site.authority":
						Uri url = new Uri(web.Url);
						result = url.GetLeftPart(UriPartial.Authority);
						break;

					case "$currentuser.loginname":
						result = thisUser.LoginName;
						break;

					case "$currentuser.name":
						result = thisUser.Name;
						break;

					case "$currentuser.email":
						result = thisUser.Email;
						break;

					default:
						// Only call GetListItem() if we aren't trying to access a column by its static name.
						if (!varName.StartsWith("/"))
						{
							SPListItem theItem = null;
							SVCoreUtility.RunWithElevatedPrivileges(delegate()
							{
								// This second pair is released in the finally block along with the
								// outer pair.
								theSiteWebPair2 = SVCoreUtility.GetSiteWebPair(siteGuid, webGuid);
								// The item comes from the web of the second pair, which is opened
								// inside the elevated delegate; both pairs are released in the
								// finally block.
								theItem = SVUtility.GetListItem(referenceID, theSiteWebPair2.Web);
							});
							try
							{
								// Errors in reading or formatting are logged as warnings and
								// swallowed, and result keeps what was read; if the field is not
								// an SPFieldDateTime, the cast fails and the raw DateTime is
								// returned.
								result = theItem[varName];
								// We need to make sure that our DateTime format is correct before returning the value.
								if (result != null && result is DateTime)
								{
									SPFieldDateTime field = (SPFieldDateTime)theItem.Fields.GetField(varName);
									if (field.DisplayFormat == SPDateTimeFieldFormatType.DateOnly)
									{
										// "d" gives the culture's short date with no time; every
										// other display format falls through to the default
										// DateTime.ToString, which includes the time.
										result = ((DateTime)result).ToString("d"); // Short format
									}
									else
									{
										result = result.ToString();
									}
								}
							}
							catch (Exception e)
							{
								logger.Warn("Exception thrown (continuing): {0}", e);
							}
						}

						// Only column values reach StripId; results for the reserved names are
						// returned unchanged.
						if (result != null && result.GetType() == typeof(string))
						{
							result = SVUtility.StripId((string)result);
						}
						break;
				}
			}
			catch (Exception e)
			{
				// ----------
				logger.Error("Exception thrown: {0}", e);

				// ----------
				throw e;
			}
			finally
			{
				// ----------
				if (theSiteWebPair != null) theSiteWebPair.Dispose();
				if (theSiteWebPair2 != null) theSiteWebPair2.Dispose();
			}

			// ----------
			if (logger.IsDebugEnabled) logger.Debug("Return: {0}", result);

			// ----------
			trace_logger.Exiting();

			// ----------
			return result;
		}

		/// <summary>
		/// Set the Variable value
		/// </summary>
		public void setVariable(
			string referenceID,
			string varName,
			object val
			)
		{
			// ----------
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Reference ID: {0}", referenceID);
				logger.Debug("Variable Name: {0}", varName);
				logger.Debug("Value: {0}", val);
			}

			// ----------
			SiteWebPair theSiteWebPair = null;
			SPSite theSite = null;
			SPWeb theWeb = null;

			try
			{
				SVCoreUtility.RunWithElevatedPrivileges(delegate()
				{
						theSiteWebPair = SVCoreUtility.GetSiteWebPair(siteGuid, webGuid);
						theSite = theSiteWebPair.Site;
						theWeb = theSiteWebPair.Web;
				});

				SPWeb web = theWeb;
				// Lets item.Update and the checkout calls run on this web without a form-digest
				// check.
				web.AllowUnsafeUpdates = true;

				SPListItem item = SVUtility.GetListItem(referenceID, web);
				SPList list = item.ParentList;
				// True only for a file-backed item in a list that forces checkout and whose file
				// is not yet checked out, for example a published document in such a library.
				bool listNeedsCheckin = (
					(
					list.ForceCheckout &&
					item.File != null &&
					!item.File.Level.Equals(SPFileLevel.Checkout)
					)
					? true : false);

				if (listNeedsCheckin)
				{
					logger.Info("The list item must be checked out for updating");

					SVConfigurationContext configContext = new SVConfigurationContext(siteGuid, webGuid);
					IConfigurationFactory factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
					IConfiguration config = factory.GetConfiguration(configContext);

					// AutoCheckout is read for this site, web and list, defaulting to "false"; if
					// it is not affirmative, the value is still written without a checkout and no
					// check-in follows.
					String autoCheckout = config.GetValue("AutoCheckout", "false", siteGuid, webGuid, list.ID);
					listNeedsCheckin = SVUtility.IsAffirmative(autoCheckout);
					if (listNeedsCheckin)
					{
						logger.Info("About to CheckOut");
						// Will automatically perform this on the item itself.
						item.File.CheckOut();
					}
					else
					{
						logger.Info("Config value 'AutoCheckout' is not true");
					}
				}

				/*
				 * The following code snippet contains code specific to
				 * handling People and Group values.
				 */
				SPField field = list.Fields[varName];
				if (
					field.Type == SPFieldType.User)
				{
					// For People fields, val must be a string; AllUsers resolves it to an SPUser,
					// and a value of any other type fails on the cast.
					SPUser fieldValue = web.AllUsers[(string) val];
					if (logger.IsDebugEnabled)
					{
						logger.Debug("User: {0}", fieldValue);
					}
					item[varName] = fieldValue;
				}
				else
				{
					item[varName] = val;
				}

				// Acquire the ModerationStatus
				Convert.ToString(item["_ModerationStatus"]);

				// Update runs before CheckIn so the new value is part of the checked-in version.
				item.Update();

				// Still true only if this call did the checkout, so it checks in only what it
				// checked out, with a comment such as "Set Status=Done".
				if (listNeedsCheckin)
				{
					logger.Info("About to CheckIn");

					// Will automatically perform this on the item itself.
					item.File.CheckIn("Set " + varName + "=" + val);
				}
			}
			catch (Exception e)
			{
				// ----------
				logger.Error("Exception thrown: {0}", e);

				// ----------
				throw e;
			}
			finally
			{
				// ----------
				if (theSiteWebPair != null) theSiteWebPair.Dispose();
			}

			// ----------
			trace_logger.Exiting();
		}

		/// <summary>
		/// Returns at most one value wrapped in an array, using the constructor's reference id. The
		/// array is empty when there is no reference id, when a site or column value is null, or
		/// when the name starts with "/".
		/// </summary>
		public object[] getVariables(string varName)
		{
			// ----------
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Variable Name: {0}", varName);
			}

			// ----------
			object[] results = new object[0];

			if (
				referenceId != null
				&& referenceId.Length > 0)
			{
				SiteWebPair theSiteWebPair = null;
				SPSite theSite = null;
				SPWeb theWeb = null;

				try
				{
					SVCoreUtility.RunWithElevatedPrivileges(delegate()
					{
							theSiteWebPair = SVCoreUtility.GetSiteWebPair(siteGuid, webGuid);
							theSite = theSiteWebPair.Site;
							theWeb = theSiteWebPair.Web;
					});

					SPWeb web = theWeb;
                    SPUser thisUser = user == null ? (SPContext.Current != null ? SPContext.Current.Web.CurrentUser : web.CurrentUser) : user;

					object result = null;
					switch (varName.ToLower())
					{
						case "$site.url":
							result = web.Url;
							break;

						case "$site.serverrelativeurl":
							result = web.ServerRelativeUrl;
							break;

						case "$site.authority":
							Uri url = new Uri(web.Url);
							result = url.GetLeftPart(UriPartial.Authority);
							break;

						case "$currentuser.loginname":
							// The user cases replace results directly and leave result null, so
							// they always yield a one-element array, even when the property is
							// null.
							results = new object[] { thisUser.LoginName };
							break;

						case "$currentuser.name":
							results = new object[] { thisUser.Name };
							break;

						case "$currentuser.email":
							results = new object[] { thisUser.Email };
							break;

						default:
							// Only call GetListItem() if we aren't trying to access a column by its static name.
							if (!varName.StartsWith("/"))
							{
								// GetListItem sits outside the inner try, so a missing item is
								// rethrown by the outer catch; only errors in reading or
								// formatting the value are swallowed.
								SPListItem item = SVUtility.GetListItem(referenceId, web);
								try
								{
									result = item[varName];
									if (result != null && result is DateTime)
									{
										SPFieldDateTime field = (SPFieldDateTime)item.Fields.GetField(varName);
										if (field.DisplayFormat == SPDateTimeFieldFormatType.DateOnly)
										{
											result = ((DateTime)result).ToString("d"); // Short format
										}
										else
										{
											result = result.ToString();
										}
									}
								}
								catch (Exception e)
								{
									logger.Warn("Exception thrown (continuing): {0}", e);
								}
							}
							break;
					}

					// Site and column values share this path, so string site values such as
					// $site.url also pass through StripId here.
					if (result != null)
					{
						if (result.GetType() == typeof(string))
						{
							result = SVUtility.StripId((string)result);
						}

						results = new object[1];
						results[0] = result;
					}
				}
				catch (Exception e)
				{
					// ----------
					logger.Error("Exception thrown: {0}", e);

					// ----------
					throw e;
				}
				finally
				{
					// ----------
					if (theSiteWebPair != null) theSiteWebPair.Dispose();
				}
			}

			// ----------
			if (logger.IsDebugEnabled) logger.Debug("Return: {0}", LogUtility.GetString(results));

			// ----------
			trace_logger.Exiting();

			// ----------
			return results;
		}

		/// <summary>
		/// Same lookup as the two-argument GetNativeVariable but with the constructor's reference
		/// id; with none, it returns null without opening the web.
		/// </summary>
		public object GetNativeVariable(string theVarName)
		{
			// ----------
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Variable Name: {0}", theVarName);
			}

			// ----------
			object theResult = null;

			if (
				referenceId != null
				&& referenceId.Length > 0)
			{
				SiteWebPair theSiteWebPair = null;
				SPSite theSite = null;
				SPWeb theWeb = null;

				try
				{
					SVCoreUtility.RunWithElevatedPrivileges(delegate()
					{
							theSiteWebPair = SVCoreUtility.GetSiteWebPair(siteGuid, webGuid);
							theSite = theSiteWebPair.Site;
							theWeb = theSiteWebPair.Web;
					});

					SPWeb web = theWeb;
			        SPUser thisUser = user == null ? (SPContext.Current != null ? SPContext.Current.Web.CurrentUser : web.CurrentUser) : user;

					switch (theVarName.ToLower())
					{
					    case "$site.url":
					        theResult = web.Url;
					        break;

					    case "$site.serverrelativeurl":
					        theResult = web.ServerRelativeUrl;
					        break;

					    case "$site.authority":
					        Uri url = new Uri(web.Url);
					        theResult = url.GetLeftPart(UriPartial.Authority);
					        break;

					    case "$currentuser.loginname":
					        theResult = thisUser.LoginName;
					        break;

					    case "$currentuser.name":
					        theResult = thisUser.Name;
					        break;

					    case "$currentuser.email":
					        theResult = thisUser.Email;
					        break;

					    default:
							{
								SPListItem item = SVUtility.GetListItem(referenceId, web);

								theResult = item[theVarName];
							}
							break;
					}
				}
				catch (Exception e)
				{
					// ----------
					logger.Error("Exception thrown: {0}", e);

					// ----------
					throw e;
				}
				finally
				{
					// ----------
					if (theSiteWebPair != null) theSiteWebPair.Dispose();
				}
			}

			// ----------
			if (logger.IsDebugEnabled) logger.Debug("Return: {0}", theResult);

			// ----------
			trace_logger.Exiting();

			// ----------
			return theResult;
		}

		/// <summary>
		/// Formats values like the two-argument getVariable but reads the item through the single
		/// elevated web, has no "/" bypass, and stays null without a stored reference id.
		/// </summary>
		public object getVariable(string varName)
		{
			// ----------
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Variable Name: {0}", varName);
			}

			// ----------
			object result = null;

			if (
				referenceId != null
				&& referenceId.Length > 0)
			{
				SiteWebPair theSiteWebPair = null;
				SPSite theSite = null;
				SPWeb theWeb = null;

				try
				{
					SVCoreUtility.RunWithElevatedPrivileges(delegate()
					{
							theSiteWebPair = SVCoreUtility.GetSiteWebPair(siteGuid, webGuid);
							theSite = theSiteWebPair.Site;
							theWeb = theSiteWebPair.Web;
					});

					SPWeb web = theWeb;
					SPUser thisUser = user == null ? (SPContext.Current != null ? SPContext.Current.Web.CurrentUser : web.CurrentUser) : user;

					switch (varName.ToLower())
					{
						case "$site.url":
							result = web.Url;
							break;

						case "$site.serverrelativeurl":
							result = web.ServerRelativeUrl;
							break;

						case "$site.authority":
							Uri url = new Uri(web.Url);
							result = url.GetLeftPart(UriPartial.Authority);
							break;

						case "$currentuser.loginname":
							result = thisUser.LoginName;
							break;

						case "$currentuser.name":
							result = thisUser.Name;
							break;

						case "$currentuser.email":
							result = thisUser.Email;
							break;

						default:
							{
								SPListItem item = SVUtility.GetListItem(referenceId, web);

								// Brackets are stripped after the item lookup, and only from the
								// column name, so the indexer and the DateTime field lookup use
								// the same stripped name.
								varName = SVUtility.StripBrackets(varName);
								try
								{
									result = item[varName];

									// Need to fix datetime formats before spitting the data back.
									if (result != null && result is DateTime)
									{
										SPFieldDateTime field = (SPFieldDateTime)item.Fields.GetField(varName);
										if (field.DisplayFormat == SPDateTimeFieldFormatType.DateOnly)
										{
											result = ((DateTime)result).ToString("d"); // Short format.
										}
										else
										{
											result = result.ToString();
										}
									}
								}
								catch (Exception e)
								{
									logger.Warn("Exception thrown (continuing): {0}", e);
									// Unlike the two-argument version, a failed read or cast
									// yields null rather than the raw value.
									result = null;
								}

								if (result != null && result.GetType() == typeof(string))
								{
									result = SVUtility.StripId((string)result);
								}
							}
							break;
					}
				}
				catch (Exception e)
				{
					// ----------
					logger.Error("Exception thrown: {0}", e);

					// ----------
					throw e;
				}
				finally
				{
					// ----------
					if (theSiteWebPair != null) theSiteWebPair.Dispose();
				}
			}

			// ----------
			if (logger.IsDebugEnabled) logger.Debug("Return: {0}", result);

			// ----------
			trace_logger.Exiting();

			// ----------
			return result;
		}

		public void setVariable(string varName, object val)
		{
		}

		/// <summary>
		/// The new FormDataImpl gets the same site, web, library and context, but not the reference
		/// id or user.
		/// </summary>
		public IWFVariables getSubVariableInt()
		{
			return new FormDataImpl(siteGuid, webGuid, documentLibraryGuid, context);
		}

		public bool isRejected(string activityName)
		{
			return false; // Cannot have any rejections!
		}

		public int getRejectedVotes(string activityName)
		{
			return 0; // Cannot have any rejections!
		}

		/// <summary>
		/// The vote and approval queries are fixed answers: zero votes and not approved for any
		/// activity name.
		/// </summary>
		public int getApprovedVotes(string activityName)
		{
			return 0;
		}

		public bool isApproved(string activityname)
		{
			return false;
		}

		public bool isAutoApproved(string activityname)
		{
			return false;
		}

		public bool isExplicitlyApproved(string activityname)
		{
			return false;
		}

		/// <summary>
		/// True when at least one performer is recorded for the swimlane in the given process.
		/// </summary>
		public bool IsAssignmentValid(
			long theProcessId,
			string theSwimLane
			)
		{
			// ----------
			trace_logger.Entering();

			// ----------
			bool theReturn = false;

			// Created only when no context was supplied; it owns the temporary context and is
			// disposed in finally, while a supplied context is left open.
			ContextWrapper theContextWrapper = null;

			try
			{
				// ------------------------------
				WFContext theWFContext = null;

				if (context != null)
				{
					// ------------------------------
					logger.Info("Internal WFContext is non-null.  Using it.");

					theWFContext = context;
				}
				else
				{
					// ------------------------------
					logger.Info("Internal WFContext is null.  Creating a new one.");

					SVConfigurationContext configurationContext = new SVConfigurationContext(siteGuid, webGuid);
					theContextWrapper = SVUtility.GetContextWrapper(configurationContext);
					theWFContext = theContextWrapper.GetContext();
				}

				// ------------------------------
				object[] theWFPerformers = WFPerformer.queryByPerformerName(theWFContext, theSwimLane, theProcessId);

				theReturn = (
					theWFPerformers != null
					&& theWFPerformers.Length > 0
					);
			}
			catch (Exception e)
			{
				// ----------
				logger.Error("Exception thrown: {0}", e);

				// ----------
				throw e;
			}
			finally
			{
				// ----------
				if (theContextWrapper != null) theContextWrapper.Dispose();
			}

			// ----------
			trace_logger.Exiting();

			// ----------
			return theReturn;
		}

		/// <summary>
		/// Builds a comma-separated, lowercased, sorted list of performer names. Example: "Bob", a
		/// null entry and "alice" give "alice,bob", and no named performers give "".
		/// </summary>
		public string SwimlaneParticipants(
			long theProcessId,
			string theSwimLane
			)
		{
			// ----------
			trace_logger.Entering();

			// ----------
			string theResult = "";

			ContextWrapper wrapper = null;

			try
			{
				WFContext theWFContext = null;

				if (context != null)
				{
					theWFContext = context;
				}
				else
				{
					SVConfigurationContext configurationContext = new SVConfigurationContext(siteGuid, webGuid);
					wrapper = SVUtility.GetContextWrapper(configurationContext);
					theWFContext = wrapper.GetContext();
				}

				object[] performers = WFPerformer.queryByPerformerName(theWFContext, theSwimLane, theProcessId);

				ArrayList wrapperPerformers = new ArrayList();
				for (int index = 0; index < performers.Length; index++)
				{
					if (
						performers[index] != null
						&& ((WFPerformer)performers[index]).Name != null
						&& ((WFPerformer)performers[index]).Name.Length > 0)
					{
						wrapperPerformers.Add(((WFPerformer)performers[index]).Name.ToLower());
					}
				}

				// We need to sort the names, because they may not be sorted by the database...
				wrapperPerformers.Sort();

				StringWriter sw = new StringWriter();
				for (int index = 0, max_index = wrapperPerformers.Count; index < max_index; index++)
				{
					// The comma is written before every name except the first, so there is no
					// trailing separator.
					if (index != 0)
					{
						sw.Write(",");
					}
					sw.Write((string)wrapperPerformers[index]);
				}
				sw.Close();
				theResult = sw.ToString();
			}
			catch (Exception e)
			{
				// ----------
				logger.Error("Exception thrown: {0}", e);

				// ----------
				throw e;
			}
			finally
			{
				// ----------
				if (wrapper != null) wrapper.Dispose();
			}

			// ----------
			if (logger.IsDebugEnabled) logger.Debug("Return: {0}", theResult);

			// ----------
			trace_logger.Exiting();

			// ----------
			return theResult;
		}

		/// <summary>
		/// Get if the swimlane is in role
		/// </summary>
		/// <param name="processId">ProcessId</param>
		/// <param name="swimLane">swimlane name</param>
		/// <param name="roleName">User's role to be check whether on not belon to swimlane</param>
		public bool inRole(long processId, string swimLane, string roleName)
		{
			// ----------
			trace_logger.Entering();

			// ----------
			bool theReturn = false;

			ContextWrapper wrapper = null;

			try
			{
				WFContext theWFContext = null;

				if (context != null)
				{
					logger.Info("Internal WFContext is non-null.  Using it.");

					theWFContext = context;
				}
				else
				{
					logger.Info("Internal WFContext is null.  Creating a new one.");

					SVConfigurationContext configurationContext = new SVConfigurationContext(siteGuid, webGuid);
					wrapper = SVUtility.GetContextWrapper(configurationContext);
					theWFContext = wrapper.GetContext();
				}

				object[] performers = WFPerformer.queryByPerformerName(theWFContext, swimLane, processId);

				// Roles are checked only when the swimlane has exactly one performer; zero or
				// several performers give false.
				if (performers != null && performers.Length == 1)
				{
					WFPerformer thePerformer = (WFPerformer)performers[0];
					string theLoginName = thePerformer.Name;

					// ------------------------------
					if (
						theLoginName != null
						&& theLoginName.Length > 0)
					{
						SVCoreUtility.RunWithElevatedPrivileges(delegate()
						{
							// The factory is disposed when the delegate ends, before control
							// reaches the finally block.
							using (RemoteInterfaceFactory factory = new RemoteInterfaceFactory())
							{
								IList roles = factory.Loader.GetRolesForUser(theLoginName, siteGuid, webGuid);

								for (int index = 0, max_index = roles.Count; index < max_index; index++)
								{
									IList role = (IList)roles[index];

									// Element 1 of each role entry is compared with roleName, with
									// both sides lowercased; the first match sets the captured
									// theReturn and ends the loop.
									if (((string)role[1]).ToLower() == roleName.ToLower())
									{
										theReturn = true;
										break;
									}
								}
							}
						});
					}
				}
			}
			catch (Exception e)
			{
				// ----------
				logger.Error("Exception thrown: {0}", e);

				// ----------
				throw e;
			}
			finally
			{
				// ----------
				if (wrapper != null) wrapper.Dispose();
			}

			// ----------
			if (logger.IsDebugEnabled) logger.Debug("Return: {0}", theReturn);

			// ----------
			trace_logger.Exiting();

			// ----------
			return theReturn;
		}

		#endregion
	}
}
