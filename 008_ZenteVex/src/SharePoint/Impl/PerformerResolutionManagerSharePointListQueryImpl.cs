/*
 * Resolves workflow performers by running a query against a SharePoint list and turning one column
 * of each matching item into user records. The constructor splits an argument string into two
 * site/list/column settings, one for the performer query and one for the pool query. DoQuery and
 * GetPool both hand their settings to InternalDoQuery. InternalDoQuery opens the source site,
 * builds CAML from the query expression, runs it, and looks up each login it finds in the users of
 * the web named by the GUIDs. Matched users come back as a list whose elements are each a per-user
 * IList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.View;

namespace ZenteVex.SharePoint.Impl
{
	public class PerformerResolutionManagerSharePointListQueryImpl : PerformerResolutionManagerQueryCommon, IPerformerResolutionManager
	{
		/// <summary>
		/// Source of the performer query; each is null when its key is missing from the argument
		/// string, which makes DoQuery return null.
		/// </summary>
		private string site;
		private string list;
		private string column;

        /// <summary>
        /// Settings for the pool query, read from the keys "poolsite", "poollist" and "poolcolumn";
        /// if any is null or empty, GetPool skips the query.
        /// </summary>
        private string poolSite;
        private string poolColumn;
        private string poolList;

        /// <summary>
        /// Loggers are named from the declaring type via reflection; the trace logger uses a
        /// "Trace." prefix and records entry and exit of each method.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		public	PerformerResolutionManagerSharePointListQueryImpl( string theArguments )
			: base( theArguments )
		{
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Arguments: {0}", theArguments);
            }

            // Keys are looked up exactly as written, so an argument string using "Site" instead of
            // "site" leaves the field null.
            Hashtable arguments = SVUtility.ParseArguments( theArguments );
			site = (string)arguments[ "site" ];
			list = (string)arguments[ "list" ];
			column = (string)arguments[ "column" ];

            poolSite = (string)arguments["poolsite"];
            poolList = (string)arguments["poollist"];
            poolColumn = (string)arguments["poolcolumn"];

            trace_logger.Exiting();
        }

        /// <summary>
        /// Returns null both when a required value is missing and when the query ran but no row
        /// yielded a known user; it never returns an empty list.
        /// </summary>
        private IList InternalDoQuery(SVTransactionContext theTransactionContext, string theReferenceId, string theQuery, 
            string theSourceSite, string theSourceList, string theSourceColumn, string theFormXml, System.Guid theSiteGuid, System.Guid theWebGuid)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Transaction Context: {0}", theTransactionContext);
                logger.Debug("Reference Id: {0}", theReferenceId);
                logger.Debug("Query: {0}", theQuery);
                logger.Debug("Source Site: {0}", theSourceSite);
                logger.Debug("Source List: {0}", theSourceList);
                logger.Debug("Source Column: {0}", theSourceColumn);
                logger.Debug("Form Xml: {0}", theFormXml);
                logger.Debug("Site Guid: {0}", theSiteGuid);
                logger.Debug("Web Guid: {0}", theWebGuid);
            }

            IList theReturn = null;

            // All three source values must be non-empty, e.g. an empty column name skips the query
            // and goes to the warning branch.
            if (theSourceSite != null && theSourceSite.Length > 0 && theSourceList != null && theSourceList.Length > 0 && theSourceColumn != null && theSourceColumn.Length > 0)
            {
                logger.Info("Site, list, and column are non-null strings.  Continuing.");

                // theReturn is a captured local, so the users added inside this delegate are what
                // the method returns afterwards.
                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    // build query.
                    SVDateTime siteTimeZone = new SVDateTime(theSourceSite);

                    // The evaluator carries the source site's time zone information into CAML
                    // generation.
                    ZenteVex.WorkFlow.Eval.Evaluator eval = new ZenteVex.WorkFlow.Eval.Evaluator(siteTimeZone);
                    // Maps each field's display title to its mapped .NET type and internal name
                    // for GenerateCAML; fields whose type maps to null are left out, and a later
                    // field with a duplicate title overwrites an earlier one.
                    Hashtable fields = new Hashtable();

                    // obtain info for the site with elevated privileges.
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("About to open the site '{0}'.", theSourceSite);
                    }

                    using (SiteWebPair sitePair = SVCoreUtility.GetSiteWebPair(theSourceSite))
                    {
                        SPWeb theSite = sitePair.Web;

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("About to get the list '{0}'.", theSourceList);
                        }

                        // This local hides the string field named list, so every later use of list
                        // inside the delegate is this SPList.
                        SPList list = theSite.Lists[theSourceList];

                        logger.Info("About to process the SPFields.");
                        foreach (SPField field in list.Fields)
                        {
                            logger.Info("About to get the type.");
                            Type theType = SVUtility.GetTypeFromFieldType(field.Type);
                            logger.Info("Got the type.");
                            if (theType != null)
                            {
                                logger.Info("Type is non-null.");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Type: {0}", theType.ToString());
                                }
                                fields[field.Title] = new ZenteVex.WorkFlow.Eval.EvalSPField(theType, field.InternalName);
                            }
                        }

                        logger.Info("Processed the SPFields.");

                        logger.Info("About to create the CAML.");
                        string caml = SVUtility.SafeToString(eval.GenerateCAML(theQuery, fields));
                        logger.Info("Created the CAML.");

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("CAML: {0}", caml);
                        }

                        SPQuery query = new SPQuery();

                        string formXmlToUse = null;
                        // For a form list with a reference id, the form XML is read from the
                        // "FormXml" field of the item found by that id in the source web;
                        // otherwise the caller's form XML is used.
                        if (list != null && SVCoreUtility.IsFormExList(list) && theReferenceId != null && theReferenceId.Length > 0)
                        {
                            logger.Info("The list is a form list.");
                            SPListItem item = SVUtility.GetListItem(theReferenceId, theSite);
                            formXmlToUse = (string)item["FormXml"];
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("XML: {0}", formXmlToUse);
                            }
                        }
                        else
                        {
                            formXmlToUse = theFormXml;
                        }

                        // A second web, chosen by the site and web GUIDs, supplies the context for
                        // argument substitution and user lookup, and may differ from the source
                        // site; both pairs are disposed when their using blocks end.
                        using (SiteWebPair argumentPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
                        {
                            SPWeb theArgumentSite = argumentPair.Web;

                            logger.Info("About to process the argument substitutions.");
                            if (list != null)
                            {
                                // The base-class substitution step rewrites the generated CAML
                                // using the argument web, the reference id and the chosen form XML
                                // before it becomes the query text.
                                query.Query = ProcessArgumentSubstitutions(caml, theArgumentSite, null, theReferenceId, formXmlToUse, false, false, true);
                            }
                            else
                            {
                                query.Query = caml;
                            }
                            logger.Info("Processed the argument substitutions.");

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Query: {0}", query.Query);
                            }

                            // execute.
                            SPListItemCollection itemCol = list.GetItems(query);
                            logger.Info("Queried the SPList.");

                            // The user collection is fetched once and reused for every login
                            // lookup below.
                            SVUserCollection allUsers = SVUtility.GetUserCollection(theArgumentSite);

                            logger.Info("About to process the SPListItem collection.");
                            foreach (SPListItem item in itemCol)
                            {
                                // get the login var.
                                logger.Info("About to get the user information from the list item.");

                                // A multi-user column yields a value collection, so one list item
                                // can add several users; any other value goes to the else branch.
                                if (item[theSourceColumn] is SPFieldUserValueCollection)
                                {
                                    logger.Info("BRANCH: Column is a user collection.");
                                    SPFieldUserValueCollection colValue = (SPFieldUserValueCollection)item[theSourceColumn];
                                    foreach (SPFieldUserValue aValue in colValue)
                                    {
                                        // The login name is read through aValue.User. Entries
                                        // whose user cannot be resolved are skipped.
                                        if (aValue.User == null)
                                        {
                                            logger.Info("The user is NULL.");
                                            continue;
                                        }
                                        string LoginName = aValue.User.LoginName;
                                        // GetUser returns the user's data as an IList, or null
                                        // when the login is not in allUsers; such users are
                                        // skipped without error.
                                        IList user = GetUser(LoginName, allUsers);

                                        logger.Info("Got the user information from the list item.");

                                        if (user != null)
                                        {
                                            logger.Info("The user is non-null.");
                                            if (logger.IsDebugEnabled)
                                            {
                                                foreach (object o in user)
                                                {
                                                    if (o != null)
                                                    {
                                                        logger.Debug("User Item: {0}", o.ToString());
                                                    }
                                                }
                                            }

                                            // The result list is created only on the first match,
                                            // which is why the method returns null when nothing
                                            // matched.
                                            if (theReturn == null)
                                            {
                                                theReturn = new ArrayList();
                                            }
                                            // Duplicates are not filtered, so a user named on two
                                            // rows appears twice in the result.
                                            theReturn.Add(user);
                                        }
                                        else
                                        {
                                            logger.Info("The user is NULL.");
                                        }
                                    }
                                }
                                else
                                {
                                    logger.Info("BRANCH: Column is NOT a user collection.");
                                    // The raw column value is cast to string and used as the
                                    // login; a value of another non-null type would make this cast
                                    // throw InvalidCastException.
                                    IList user = GetUser((string)item[theSourceColumn], allUsers);

                                    logger.Info("Got the user information from the list item.");

                                    if (user != null)
                                    {
                                        logger.Info("The user is non-null.");
                                        if (logger.IsDebugEnabled)
                                        {
                                            foreach (object o in user)
                                            {
                                                if (o != null)
                                                {
                                                    logger.Debug("User Item: {0}", o.ToString());
                                                }
                                            }
                                        }

                                        if (theReturn == null)
                                        {
                                            theReturn = new ArrayList();
                                        }
                                        theReturn.Add(user);
                                    }
                                    else
                                    {
                                        logger.Info("The user is NULL.");
                                    }
                                }
                            }

                            logger.Info("Processed the SPListItem collection.");
                        }
                    }
                });
            }
            else
            {
                // Nothing is queried and theReturn stays null.
                logger.Warn("One of the required values was not provided.");
            }

            trace_logger.Exiting();

            return theReturn;
        }

		#region IPerformerResolutionManager Members

		/// <inheritdoc/>
		public override IList DoQuery(SVTransactionContext theTransactionContext, Guid theSiteGuid, Guid theWebGuid, string theLoginName, string theReferenceId, string theQuery, string theArguments, string theFormXml)
		{
            trace_logger.Entering();

			// The query text comes from the inherited Query property and the list settings from
			// the constructor; theQuery, theLoginName and theArguments are not read here.
			IList theReturn = InternalDoQuery( theTransactionContext, theReferenceId, this.Query, site, list, column, theFormXml, theSiteGuid, theWebGuid );
            trace_logger.Exiting();
            return theReturn;
        }

		/// <inheritdoc/>
        public override IList GetPool(PerformerResolutionManagerGetPoolContext theContext)
        {
            trace_logger.Entering();

            // Starts as an empty list, so missing pool settings give an empty result; if the query
            // runs and finds no users, the null from InternalDoQuery replaces it.
            IList theReturn = new ArrayList();

            if (poolSite != null && poolSite.Length > 0
                && poolList != null && poolList.Length > 0
                && poolColumn != null && poolColumn.Length > 0)
            {
                // Same path as DoQuery, but with the pool settings and the inherited PoolQuery,
                // with all request values taken from the context object.
                theReturn = InternalDoQuery(theContext.TransactionContext, theContext.ReferenceId, this.PoolQuery, poolSite, poolList, poolColumn, theContext.FormXml, theContext.SiteGuid, theContext.WebGuid);
            }

            trace_logger.Exiting();

			return theReturn;
        }

        #endregion
    }
}
