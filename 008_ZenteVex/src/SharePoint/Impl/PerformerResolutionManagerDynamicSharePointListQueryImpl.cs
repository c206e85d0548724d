using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.View;
using ZenteVex.WorkFlow;
using ZenteVex.WorkFlow.Eval;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Xml;


namespace ZenteVex.SharePoint.Impl
{


	public class PerformerResolutionManagerDynamicSharePointListQueryImpl:
		PerformerResolutionManagerDynamicCommon,
		IPerformerResolutionManager
	{
		// Declare logging facilities for the class.
		private static SVLogger logger =
			SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger =
			SVLogManager.GetLogger
			(
				"Trace." +
				MethodBase.GetCurrentMethod().DeclaringType.ToString()
			);
		private static SVLogger timer_logger =
			SVLogManager.GetLogger
			(
				"Timer." +
				MethodBase.GetCurrentMethod().DeclaringType.ToString()
			);


		// Declare Resources
		private static ResourceManager rm =
			new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());


		// Private class variables.
		private string site;
		private string list;
		private string query;
		private string column;


		public PerformerResolutionManagerDynamicSharePointListQueryImpl(string theArguments,
			SVConfigurationContext theConfigurationContext)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Arguments: {0}", theArguments);
			}

			// Parse the arguments into a hashtable.
			Hashtable args = SVUtility.ParseArguments(theArguments);

			// And extract and store the relevant individual arguments.
			this.site = (string)args["site"];
			this.list = (string)args["list"];
			this.query = (string)args["query"];
			this.column = (string)args["column"];

			// changefields is stored on the base class and is not used by this class directly.
			this.changeFields = (string)args["changefields"];

			trace_logger.Exiting();
		}


		public override XmlDocument GetUsers(IKeyValuePairCollection theFieldValues)
		{
			trace_logger.Entering();


			// First, process any argument substitutions necessary for the current
			// workflow.
			// NOTE: We do NOT resolve theFieldValues by passing a false for the third argument.
			string theSite = SVUtility.ProcessArgumentSubstitutions(this.site, theFieldValues, false);
			string theList = SVUtility.ProcessArgumentSubstitutions(this.list, theFieldValues, false);
			// The query is deliberately not substituted here; that happens after CAML generation.
			string theQuery = this.query;
			string theColumn = SVUtility.ProcessArgumentSubstitutions(this.column, theFieldValues, false);

			XmlDocument theReturn = new XmlDocument();

			// The date context is built from the unsubstituted site argument, not theSite.
			SVDateTime svDT = new SVDateTime(theSite);

			// The site, list and query are all accessed with elevated privileges, so the items
			// read do not depend on the current user's permissions.
			SVCoreUtility.RunWithElevatedPrivileges(delegate()
			{
				using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(theSite))
				{
					SPSite site = swp.Site;
					SPWeb web = swp.Web;
					Evaluator evaluator = new Evaluator(svDT);

					SPList spList = web.Lists[theList];

					// Build the typeHashtable for the evaluator.
					Hashtable typeHashtable = SVUtility.GetEvaluatorTypeHashtable(spList);

					// Create the CAML.
					logger.Info("About to create the CAML.");
					// The stored query arrives with XML-escaped double quotes; they are restored
					// before the evaluator parses it into CAML.
					theQuery = theQuery.Replace("&quot;", "\"");
					string caml = evaluator.GenerateCAML(theQuery, typeHashtable);
					// A null result becomes an empty query, which places no filter on the items
					// returned.
					if (caml == null)
					{
						caml = "";
					}
					// Substitutions are applied to the generated CAML rather than to the filter
					// text, so substituted values are not parsed by the evaluator; they are
					// XML-escaped, as the evaluator escapes its own string values.
					Hashtable escapedFieldValues = new Hashtable();
					foreach (string key in theFieldValues.GetKeys())
					{
						escapedFieldValues[key] = System.Security.SecurityElement.Escape(theFieldValues.GetValue(key));
					}
					caml = SVUtility.ProcessArgumentSubstitutions(caml, new KeyValuePairCollectionHashtableImpl(escapedFieldValues), false);
					logger.Info("Created the CAML.");
					if (logger.IsDebugEnabled)
					{
						logger.Debug("CAML: {0}", caml);
					}

					// Perform the query.
					SPQuery spQuery = new SPQuery();
					spQuery.Query = caml;
					logger.Info("About to query the SPList.");
					SPListItemCollection listItems = spList.GetItems(spQuery);
					logger.Info("Queried the SPList.");
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Returned collection count: {0}", listItems.Count);
					}
					

					// When nothing matches, the empty XmlDocument is returned with no root
					// element, not an empty ArrayOfActorInfo.
					if (listItems.Count > 0)
					{
						// Build an XML representation from the list query.
						StringWriter theStringWriter = new StringWriter();
						XmlTextWriter theXMLWriter = new XmlTextWriter(theStringWriter);

						theXMLWriter.WriteStartDocument();
						theXMLWriter.WriteStartElement("ArrayOfActorInfo");

						for (int i = 0, j = listItems.Count; i < j; i++)
						{
							SPListItem entry = listItems[i];

							// Items with no value in the column are skipped and produce no
							// ActorInfo.
							if (entry[theColumn] != null)
							{
								// Determine if the column from which we are to pull values
								// is standard or is a collection.
								if (entry[theColumn] is SPFieldUserValueCollection)
								{
									logger.Info("BRANCH: Column is a user collection.");
									SPFieldUserValueCollection fuvc =
										(SPFieldUserValueCollection) entry[theColumn];

									foreach (SPFieldUserValue fuv in fuvc)
									{
										// base.GetUserInfo is called with a single string, so this
										// resolves to the base class method, not the private array
										// overload below.
										var lookupId = fuv.User.LoginName;
										// We need to retrieve the actor name and other optional info.
										var userInfo = base.GetUserInfo(lookupId, site.ID, web.ID);

										// Generate the output from the parsed form values.
										theXMLWriter.WriteStartElement("ActorInfo");
										theXMLWriter.WriteElementString("UserLoginName", (string)userInfo[0]);
										theXMLWriter.WriteElementString("UserEmail", (string)userInfo[1]);
										theXMLWriter.WriteElementString("UserName", (string)userInfo[2]);
										theXMLWriter.WriteEndElement();
									}
								}
								else
								{
									logger.Info("BRANCH: Column is a NOT user collection.");
									// THE COLUMN IS A REGULAR COLUMN AND NOT A USER COLLECTION
									string lookupId = entry[theColumn].ToString();
									// We need to retrieve the actor name and other optional info.
									var userInfo = base.GetUserInfo(lookupId, site.ID, web.ID);

									// Generate the output from the parsed form values.
									theXMLWriter.WriteStartElement("ActorInfo");
									theXMLWriter.WriteElementString("UserLoginName", (string)userInfo[0]);
									theXMLWriter.WriteElementString("UserEmail", (string)userInfo[1]);
									theXMLWriter.WriteElementString("UserName", (string)userInfo[2]);
									theXMLWriter.WriteEndElement();
								}
							}
						}

						theXMLWriter.WriteEndElement();
						theXMLWriter.WriteEndDocument();

						theXMLWriter.Close();
						string theXMLText = theStringWriter.ToString();

						// Load the XML String.
						theReturn.LoadXml(theXMLText);
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Return XML: {0}", theXMLText);
						}
					}

				}
			});



			trace_logger.Exiting();
			return theReturn;
		}

		/// <summary>
		/// Sorts each value by shape: one containing "@" is the e-mail, otherwise one containing a
		/// backslash is the login, anything else is the name. When several values share a shape,
		/// the last one wins.
		/// </summary>
		private ArrayList GetUserInfo(string[] theArray, Guid theSiteGuid, Guid theWebGuid)
		{
			trace_logger.Entering();
		
			string actorLoginName = null;
			string actorEmail = null;
			string actorName = null;
			ArrayList theUserInfo = null;

			for (int i=0;i<theArray.Length;i++)
			{
				string theValue = theArray[i];
				if (theValue.IndexOf("@") != -1)
				{
					actorEmail = theValue;
				}
				else
				{
					if (theValue.IndexOf("\\") != -1)
					{
						actorLoginName = theValue;
					}
					else
					{
						actorName = theValue;
					}
				}
			}
			if (actorLoginName != null)
			{
				// SharePoint is queried only when a login is known and the name or e-mail is still
				// missing; values already supplied are never overwritten.
				if ((actorName == null) || (actorEmail == null))
				{
					IList user = this.GetUser(actorLoginName, theSiteGuid, theWebGuid);
					if (user != null)
					{
						logger.Info("Found the user from SharePoint.");
						if (actorName == null)
						{
							// Index 1 of the user record is read as the name and index 3 as the
							// e-mail.
							actorName = (string)user[1];
						}
						if (actorEmail == null)
						{
							actorEmail = (string)user[3];
						}
					}
					else
					{
						logger.Info("DID NOT find the user in SharePoint.");
					}
				}
			}
			// Without a login the result is null, even if a name or e-mail was found.
			if (actorLoginName != null)
			{
				theUserInfo = new ArrayList();
				if (logger.IsDebugEnabled)
				{
					logger.Debug("About to insert the following:");
					logger.Debug("Login Name: {0}", actorLoginName);
					logger.Debug("Email: {0}", SVUtility.SafeToString(actorEmail));
					logger.Debug("Full Name: {0}", SVUtility.SafeToString(actorName));

				}
				// The order is login, e-mail, name, which is the index order the XML writer reads.
				// Missing parts pass through SafeToString.
				theUserInfo.Add(actorLoginName);
				theUserInfo.Add(SVUtility.SafeToString(actorEmail));
				theUserInfo.Add(SVUtility.SafeToString(actorName));
			}

			trace_logger.Exiting();
			return theUserInfo;
		}
		


		/// <summary>
		/// Returns null, since this resolver has no candidate pool.
		/// </summary>
		public IList GetPool(PerformerResolutionManagerGetPoolContext theContext)
		{
			// there is no pool retrieval.
			IList resolvedLogins = null;
			return resolvedLogins;
		}


	}
}
