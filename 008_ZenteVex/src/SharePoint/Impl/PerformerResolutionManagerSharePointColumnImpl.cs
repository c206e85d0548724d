/*
 * Resolves a workflow performer by reading one named column of the SharePoint list item that a
 * process refers to, then turning that column's value into a user entry through the inherited
 * GetUser. The column name is parsed once from the constructor's argument string and kept in a
 * field. DoQuery runs the lookup through the elevation helper and returns a list holding that
 * single result, or an empty list if anything throws. GetPool offers no candidates.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.View;
using ZenteVex.WorkFlow;


namespace ZenteVex.SharePoint.Impl
{
	public class PerformerResolutionManagerSharePointColumnImpl
		: PerformerResolutionManagerQueryCommon, IPerformerResolutionManager
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger
			("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger
			("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// Name of the list column to read, taken from the "column" pair of the arguments; stays
		/// null when that pair is absent, since a Hashtable returns null for a missing key.
		/// </summary>
		private string column;

		public
			PerformerResolutionManagerSharePointColumnImpl(string theArguments)
			: base(theArguments)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
				logger.Debug("Arguments: {0}", theArguments);

			Hashtable nameValuePairs = SVUtility.ParseArguments(theArguments);
			column = (string) nameValuePairs["column"];

			trace_logger.Exiting();
		}

		public override IList DoQuery
			(SVTransactionContext theTransactionContext, Guid theSiteGuid, Guid theWebGuid,
				string theLoginName, string theReferenceId, string theQuery, string theArguments,
				string theFormXml)
		{
			SPSecurity.CodeToRunElevated elevCode = null;

            trace_logger.Entering();

            IList returnList = new ArrayList();

			try
			{
                if (elevCode == null)
                {
                    elevCode = delegate()
                     {
                         using (SiteWebPair siteWebPair = SVCore.SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
                         {
                             SPSite site = siteWebPair.Site;
                             SPWeb web = siteWebPair.Web;

                             // The reference id locates the item. The column value is cast to
                             // string, so a field holding any other type makes the cast throw.
                             SPListItem listItem = SVUtility.GetListItem(theReferenceId, web);
                             IList entry = GetUser((string)listItem[column], web);

                             returnList.Add(entry);
                         }
                     };
                }

                SVCore.SVCoreUtility.RunWithElevatedPrivileges(elevCode);
			}
			catch (Exception ex)
			{
				// Failures are logged as warnings and swallowed, so callers receive the empty list
				// instead of an exception.
				logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
							logger.Warn("Returning empty from DoQuery.");
			}

			trace_logger.Exiting();
			return returnList;
		}

		/// <summary>
		/// This resolver has no pool, so it returns a new empty list on every call.
		/// </summary>
		public override IList GetPool(PerformerResolutionManagerGetPoolContext theContext)
		{
			trace_logger.Entering();

			IList returnList = new ArrayList();

			trace_logger.Exiting();
			return returnList;
		}
	}
}
