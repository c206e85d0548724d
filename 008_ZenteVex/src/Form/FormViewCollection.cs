/*
 * Holds the form's views, keyed by view name for lookup and kept in a list for enumeration, and
 * turns a requested view name into one FormView. A lookup may first narrow the name by the
 * caller's SharePoint roles, matching role names inside the table keys. When a solution model is
 * present, the name is then mapped to the InfoPath name of a layout chosen from that model. The
 * final step, GetView(name, useDefault, mapViewName), resolves a name ending in .xsl by file name
 * and any other name by exact key. It can then fall back to the default view name. AddView must
 * have been called for a view before any lookup can find it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

using Talberen.Solution;

namespace ZenteVex.Form
{
	/// <summary>
	/// Summary description for FormViewColleciton
	/// </summary>
	public class FormViewCollection
	{
		private static readonly SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static readonly SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static readonly SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// Insertion-order list used for enumeration. A view added twice under the same name
		/// appears twice here but only once in table.
		/// </summary>
		private ArrayList views = new ArrayList();
		/// <summary>
		/// Maps Viewname to FormView. The role and file-name searches iterate its keys or entries,
		/// whose order Hashtable does not define. When several keys match, which one is found first
		/// is therefore not fixed.
		/// </summary>
		private Hashtable table = new Hashtable();
		/// <summary>
		/// Name looked up when a requested view is missing and the caller allows the default; null
		/// turns that fallback off.
		/// </summary>
		private string defaultViewName;

		/// <summary>
		/// When non-null, view names are treated as solution view names and mapped to layouts. When
		/// null, role-based key matching picks the view directly.
		/// </summary>
		private ISolutionModel solutionModel;

		public FormViewCollection(string theDefaultViewName, ISolutionModel theSolutionModel)
		{
			
			trace_logger.Entering();
			if (logger.IsDebugEnabled) logger.Debug("Default View Name: {0}", theDefaultViewName);
			defaultViewName = theDefaultViewName;
			solutionModel = theSolutionModel;
			trace_logger.Exiting();
		}

		/// <summary>
		/// Maps a user agent to a form factor name by case-insensitive substring. An agent
		/// containing IPHONE gives Small; otherwise one containing IPAD gives Medium; anything
		/// else, including null or empty, gives Large. IPHONE is checked first, so an agent
		/// containing both gives Small.
		/// </summary>
		private string GetFormFactor(string theUserAgent)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled) logger.Debug("User Agent: '{0}'", theUserAgent);
			string theReturn = "";

			theUserAgent = theUserAgent != null  ? theUserAgent.ToUpper() : String.Empty;

			if (theUserAgent.Contains("IPHONE"))
			{
				theReturn = SolutionConstants.FormFactor.Small.ToString();
			}
			else if (theUserAgent.Contains("IPAD"))
			{
				theReturn = SolutionConstants.FormFactor.Medium.ToString();
			}
			else
			{
				theReturn = SolutionConstants.FormFactor.Large.ToString();
			}

			if (logger.IsDebugEnabled) logger.Debug("Result: '{0}'", theReturn);
			trace_logger.Exiting();
			return theReturn;
		}

		/// <summary>
		/// Maps a view name to the InfoPath name of its view's default layout, ignoring locale,
		/// form factor and role. If no solution view has that name, the input comes back unchanged,
		/// suffix included.
		/// </summary>
		private string MapViewNameToSolutionViewLayout(string theViewName)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled) logger.Debug("View Name: {0}", theViewName);

			string theReturn = theViewName;

			// This should only be applied to solution deployment views and not the default single-view view.
			// Therefore, remove the "_Edit" or "_Display" suffix from the view name.
			theViewName = theViewName.Split('_')[0];

			// The match uses only the text before the first underscore, so "Request_Edit" is
			// looked up as "Request" and "My_Request_Edit" as "My".
			IFormViewModel[] formViews = solutionModel.GetForm().GetViews();
			for (int i = 0; i < formViews.Length; i++)
			{
				if (logger.IsDebugEnabled) logger.Debug("Checking view: '{0}'", formViews[i].GetName());
				if (theViewName.Equals(formViews[i].GetName()))
				{
					// We found the name.  Set the return...
					logger.Info("BRANCH: Matching View name found.");
					theReturn = formViews[i].GetDefaultLayout().InfoPathName;
					if (logger.IsDebugEnabled) logger.Debug("Selected layout: '{0}'", solutionModel.GetFormViewLayoutDisplayName(formViews[i].Id, formViews[i].GetDefaultLayout().Id));
					break;
				}
			}

			trace_logger.Exiting();
			return theReturn;
		}

		/// <summary>
		/// Chooses among one solution view's layouts by scoring each against the user's locale, the
		/// device form factor and the user's roles, and returns the winner's InfoPath name. The
		/// site and web pair is disposed before scoring begins, so only the locale ID and role list
		/// survive from it.
		/// </summary>
		private string MapViewNameToSolutionViewLayout(string theViewName, string theLoginName, Guid theSiteGuid, Guid theWebGuid, string theUserAgent)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled) logger.Debug("View Name: {0}", theViewName);
			if (logger.IsDebugEnabled) logger.Debug("Login Name: {0}", theLoginName);
			if (logger.IsDebugEnabled) logger.Debug("Site Guid: {0}", theSiteGuid);
			if (logger.IsDebugEnabled) logger.Debug("Web Guid: {0}", theWebGuid);
			if (logger.IsDebugEnabled) logger.Debug("User Agent: {0}", theUserAgent);

			string theReturn = theViewName;
			// This should only be applied to solution deployment views and not the default single-view view.
			// Therefore, remove the "_Edit" or "_Display" suffix from the view name.
			theViewName = theViewName.Split('_')[0];

			int userLocaleId = 0;
			IList userRoles = null;

			using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theSiteGuid,theWebGuid))
			{
				SPSite site = pair.Site;
				SPWeb web = pair.Web;

				if (logger.IsDebugEnabled) logger.Debug("About to get the user: '{0}'", theLoginName);
				SPUser user = null;
				try
				{
					// Looking up a login that is not a user of the web raises SPException. That
					// exception is swallowed here, so the web's locale is used instead.
					user = web.AllUsers[theLoginName];
				}
				catch (SPException)
				{
					if (logger.IsDebugEnabled) logger.Debug("User not found: '{0}'", theLoginName);
				}

				if (user != null && user.RegionalSettings != null)
				{
					userLocaleId = (int) user.RegionalSettings.LocaleId;
					if (logger.IsDebugEnabled) logger.Debug("User Locale ID: '{0}'", userLocaleId);
				}

				// Zero means there is either no user or no user locale; the web's locale is then
				// used.
				if (userLocaleId == 0)
				{
					// Rgional settings were null, set to web region.
					userLocaleId = (int) web.RegionalSettings.LocaleId;
					if (logger.IsDebugEnabled) logger.Debug("Web Locale ID: '{0}'", userLocaleId);
				}

				using (RemoteInterfaceFactory factory = new RemoteInterfaceFactory())
				{
					// Each role entry is an IList whose element 1 is read as the group name during
					// scoring.
					userRoles = factory.Loader.GetRolesForUser(theLoginName, theSiteGuid, theWebGuid);
				}
			}

			IFormViewModel[] formViews = solutionModel.GetForm().GetViews();

			if (logger.IsDebugEnabled)
			{
				for (int i = 0; i < formViews.Length; i++) logger.Debug("FormViews[{0}] = {1}", i, formViews[i].GetName());
			}

			for (int i = 0; i < formViews.Length; i++)
			{
				if (logger.IsDebugEnabled) logger.Debug("Checking view: '{0}'", formViews[i].GetName());
				if (theViewName.Equals(formViews[i].GetName()))
				{
					// We found the name.  Set the return...
					logger.Info("BRANCH: Matching View name found.");

					// defaultLayoutIndex stays -1 unless the view's default layout is found among
					// its layouts. selectedLayoutIndex stays -1 unless some layout scores above
					// zero.
					int defaultLayoutIndex = -1;
					int selectedLayoutIndex = -1; // Array index
					int selectedLayoutScore = 0; // Ultimate score
					IFormViewLayoutModel[] layouts = formViews[i].GetLayouts();

					// Each layout is given a score for the ViewName.  Layouts receive score based on the matching attributes in the context (locale, form factor, role).
					// The highest score is the winning layout.


					for (int j = 0; j < layouts.Length; j++)
					{
						if (logger.IsDebugEnabled) logger.Debug("Checking layout: '{0}'", solutionModel.GetFormViewLayoutDisplayName(formViews[i].Id, layouts[j].Id));

						string contextLocale = solutionModel.GetFormViewLayoutIndexerValue(formViews[i].Id, layouts[j].Id, SolutionConstants.FORM_VIEW_INDEXER_LOCALE_GUID);
						string contextSize = solutionModel.GetFormViewLayoutIndexerValue(formViews[i].Id, layouts[j].Id, SolutionConstants.FORM_VIEW_INDEXER_FORM_FACTOR_GUID);
						string contextRole = solutionModel.GetFormViewLayoutIndexerValue(formViews[i].Id, layouts[j].Id, SolutionConstants.FORM_VIEW_INDEXER_SHAREPOINT_GROUP_GUID);

                        if (logger.IsDebugEnabled) logger.Debug("Locale: {0}", contextLocale);
						if (logger.IsDebugEnabled) logger.Debug("Size: {0}", contextSize);
						if (logger.IsDebugEnabled) logger.Debug("Group: {0}", contextRole);

						int currentScore = 0;

						// Score it based on the locale

						if (contextLocale == userLocaleId.ToString())
						{
							logger.Info("BRANCH: Locale matches.");
							currentScore += 2;
						}

						// Score it based on form factor

						string formFactor = GetFormFactor(theUserAgent);
						if (logger.IsDebugEnabled) logger.Debug("Form Factor: {0}", formFactor);

						if (contextSize == formFactor)
						{
							logger.Info("BRANCH: Size matches.");
							currentScore += 1;
						}

						// Score it based on the role...

						if (String.IsNullOrEmpty(contextRole) == false)
						{
							logger.Info("BRANCH: Group is non-null.");
							foreach (IList entry in userRoles)
							{
								string siteRoleName = (string) entry[1];
								if (logger.IsDebugEnabled) logger.Debug("Considering group: {0}", siteRoleName);
								if (contextRole == siteRoleName)
								{
									logger.Info("BRANCH: Groups match.");
									currentScore += 4;
									break;
								}
							}
						}

						if (logger.IsDebugEnabled) logger.Debug("Score: {0}", currentScore);

						// The comparison is strictly greater, so on a tie the earlier layout keeps
						// the win, and a layout scoring zero is never selected here.
						if (currentScore > selectedLayoutScore)
						{
							logger.Info("BRANCH: Score beats best score.");
							selectedLayoutScore = currentScore;
							selectedLayoutIndex = j;
						}

						if (formViews[i].GetDefaultLayout().Equals(layouts[j]))
						{
							logger.Info("BRANCH: Default layout matches.");
							defaultLayoutIndex = j;
						}
					}

					// When no layout scores above zero, the view's default layout is used. For
					// example, a user whose locale, device and groups match no layout gets the
					// default.
					if (selectedLayoutIndex < 0)
					{
						logger.Info("BRANCH: Using default layout.");
						selectedLayoutIndex = defaultLayoutIndex;
					}

					theReturn = layouts[selectedLayoutIndex].InfoPathName;

					if (logger.IsDebugEnabled) logger.Debug("Best score: {0}", selectedLayoutScore);
					if (logger.IsDebugEnabled) logger.Debug("Best index: {0}", selectedLayoutIndex);
					if (logger.IsDebugEnabled) logger.Debug("Default index: {0}", defaultLayoutIndex);
					if (logger.IsDebugEnabled) logger.Debug("Selected layout: '{0}'", solutionModel.GetFormViewLayoutDisplayName(formViews[i].Id, layouts[selectedLayoutIndex].Id));

					// Stops at the first view with the stripped name, so later views with the same
					// name are not considered.
					break;
				}
			}

			if (logger.IsDebugEnabled) logger.Debug("Return: {0}", theReturn);
			trace_logger.Exiting();
			return theReturn;
		}

		/// <summary>
		/// Resolves a view for a user. It first tries to replace the requested name with a table
		/// key that starts with that name and contains one of the user's role names, then falls
		/// through to the name-based GetView. Role lookups run with elevated privileges.
		/// </summary>
		public FormView GetView(string theViewName, string theLoginName, Guid theSiteGuid, Guid theWebGuid, bool useDefault, string theUserAgent)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled) logger.Debug("View Name: {0}", theViewName);
			if (logger.IsDebugEnabled) logger.Debug("Login Name: {0}", theLoginName);
			if (logger.IsDebugEnabled) logger.Debug("Site Guid: {0}", theSiteGuid);
			if (logger.IsDebugEnabled) logger.Debug("Web Guid: {0}", theWebGuid);
			if (logger.IsDebugEnabled) logger.Debug("Use Default: {0}", useDefault);
			if (logger.IsDebugEnabled) logger.Debug("User Agent: {0}", theUserAgent);

			FormView theReturn = null;

			if (solutionModel != null)
			{
				logger.Info("Solution mode.");
				// This is an SVSM form.
				// Therefore, the view name is only part of the form view.
				// Additionally, the view name is selected based on roles and locale, etc.

				SVCoreUtility.RunWithElevatedPrivileges(delegate() {
					using (RemoteInterfaceFactory factory = new RemoteInterfaceFactory())
					{
						IList roleResult = factory.Loader.GetRolesForUser(theLoginName, theSiteGuid, theWebGuid);
						foreach (IList entry in roleResult)
						{
							string roleName = (string)entry[1];
							if (logger.IsDebugEnabled) logger.Debug("Considering site group '{0}'.", roleName);

							string newViewName = null;
							foreach (string candidateKey in table.Keys)
							{
								if (logger.IsDebugEnabled) logger.Debug("Considering key '{0}'.", candidateKey);
								// IndexOf is a plain substring search, so a role named "Sales"
								// also matches a key containing "SalesManagers".
								int pos = candidateKey.IndexOf(roleName);
								if (candidateKey.StartsWith(theViewName) && pos > -1)
								{
									logger.Info("Matched the FormView.");
									// Trims the key at the first underscore after the role name,
									// e.g. "Request_Approvers_Edit" with role "Approvers" becomes
									// "Request_Approvers".
									int pos1 = candidateKey.IndexOf("_",pos + roleName.Length);
									if (pos1 > -1)
									{
										newViewName = candidateKey.Substring(0,pos1);
									}
									else
									{
										newViewName = candidateKey;
									}
									if (logger.IsDebugEnabled) logger.Debug("NewViewName: {0}", newViewName);
									break;
								}
							}

							// The first role, in the order the loader returns them, that yields a
							// match decides the name, and the role loop stops there.
							if (String.IsNullOrEmpty(newViewName) == false)
							{
								theViewName = newViewName;
								break;
							}						
						}
					}
				});

				// The narrowed name, or the original one when no role matched, is mapped to a
				// layout's InfoPath name. theReturn is still null at this point, so the view is
				// then looked up by that name below.
				theViewName = MapViewNameToSolutionViewLayout(theViewName, theLoginName, theSiteGuid, theWebGuid, theUserAgent);
			}
			else
			{
				// This is not an SVSM controlled form
				SVCoreUtility.RunWithElevatedPrivileges(delegate() {
					using (RemoteInterfaceFactory factory = new RemoteInterfaceFactory())
					{
						IList roleResult = factory.Loader.GetRolesForUser(theLoginName, theSiteGuid, theWebGuid);
						foreach (IList entry in roleResult)
						{
							string roleName = (string)entry[1];
							if (logger.IsDebugEnabled) logger.Debug("Considering site group '{0}'.", roleName);
							// The break below leaves only this key loop. If a later role also
							// matches a key, its view replaces the one found for an earlier role.
							foreach (string candidateKey in table.Keys)
							{
								if (logger.IsDebugEnabled) logger.Debug("Considering key '{0}'.", candidateKey);
								if (candidateKey.StartsWith(theViewName)
								   && (candidateKey.IndexOf(roleName) != -1))
								{
									logger.Info("Matched the FormView.");
									if (logger.IsDebugEnabled) logger.Debug("Key: {0}", candidateKey);
									theReturn = (FormView)table[candidateKey];
									break;
								}
							}
						}
					}
				});
			}

            // theReturn should still be the null value unless it has been initialized by the above loop. 
            // We also do not want to initialize theReturn by GetView(theViewName, useDefault). If we do,
            // it will create the error view for each group. Let it occur only once.
			if (theReturn == null)
				theReturn = GetView(theViewName, useDefault);

			if (logger.IsDebugEnabled && theReturn != null) logger.Debug("Returning form view: {0}", theReturn.Viewname);
			trace_logger.Exiting();
			return theReturn;
		}


		/// <summary>
		/// Looks the name up as given, with no default fallback and no solution mapping.
		/// </summary>
		public FormView GetView(string theViewName)
		{
			// New calls always want to use the specified view.
			return GetView(theViewName, true, false);
		}

		/// <summary>
		/// Applies the one-argument solution mapping whenever a solution model exists. A name
		/// already mapped by the login overload therefore passes through that mapping again. The
		/// mapping returns it unchanged unless its text before the first underscore names a
		/// solution view.
		/// </summary>
		public FormView GetView(string theViewName, bool useDefault)
		{
			// Legacy calls need to map view names.
			return GetView(theViewName, useDefault, true);
		}

		public FormView GetView(string theViewName, bool useDefault, bool mapViewName)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled) logger.Debug("View Name: {0}", theViewName);
			if (logger.IsDebugEnabled) logger.Debug("Use Default: {0}", useDefault);

			if (mapViewName && (solutionModel != null))
			{
				theViewName = MapViewNameToSolutionViewLayout(theViewName);
			}

			FormView theReturn = null;

			// Names ending in .xsl are matched against the end of each view's file name. So
			// "edit.xsl" finds a file named "forms/edit.xsl" but also one named "myedit.xsl".
			if (theViewName.EndsWith(".xsl"))
			{
				logger.Info("BRANCH: Viewname represents a filename.");
				// This view name is actually a file name.
				foreach (DictionaryEntry formViewEntry in table)
				{
					FormView fv = (FormView)formViewEntry.Value;
					if (fv.Filename.EndsWith(theViewName))
					{
						theReturn = fv;
						if (logger.IsDebugEnabled) logger.Debug("FormView file named '{0}' was found.", fv.Filename);
						break;
					}
				}
			}
			else
			{
				// This is a normal named view.
				theReturn = (FormView)table[theViewName];
			}
			
			// Only a missing view triggers the fallback. If defaultViewName is also absent from
			// the table, null is returned.
			if (theReturn == null)
			{
				if (useDefault == true)
				{
					logger.Info("BRANCH: Getting default view.");
					if (logger.IsDebugEnabled) logger.Debug("FormView named '{0}' was not found.  Attemping to get '{1}' instead.", theViewName, defaultViewName);
					if (defaultViewName != null)
					{
						theReturn = (FormView)table[defaultViewName];
					}
				}
			}

			if (logger.IsDebugEnabled) logger.Debug("Returning: {0}", theReturn);
			trace_logger.Exiting();
			return theReturn;
		}

		/// <summary>
		/// Keys the view by its current Viewname. Changing Viewname afterwards does not re-key the
		/// table, and a later view with the same name replaces this one in lookups.
		/// </summary>
		public void AddView(FormView theView)
		{
			views.Add(theView);
			table[theView.Viewname] = theView;
		}

		/// <summary>
		/// Enumerates the list in insertion order, including views that a later view with the same
		/// name hides in the table.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return views.GetEnumerator();
		}
	}
}
