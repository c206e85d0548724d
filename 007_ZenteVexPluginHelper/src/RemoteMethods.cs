/*
 * Reads and writes SharePoint list items and group members for a site and web given by GUIDs. Each
 * public method opens a site/web pair in a using block, so the pair is disposed when the call
 * ends. List items are found through a reference ID made of a list GUID, a ';' and an item ID.
 * Being a MarshalByRefObject, an instance can live in another AppDomain and be called through a
 * proxy.
 */
using System;
using System.Web;
using System.Collections;
using System.Reflection;
using Microsoft.SharePoint;
using ZenteVex.SVCore;

namespace ZenteVex.PluginHelper
{
	/// <summary>
	/// Summary description for RemoteMethods
	/// </summary>
	public class RemoteMethods : MarshalByRefObject, IRemoteMethods
	{
		#region IRemoteMethods Members

		/// <summary>
		/// Returns the URL prefix of the item's attachments folder, with the item found by
		/// GetListItem from the reference ID.
		/// </summary>
		public string GetAttachmentUrlPrefix(Guid theSiteGuid, Guid theWebGuid, string theReferenceId)
		{
			trace_logger.Entering();

			string result = null;

			if (logger.IsDebugEnabled)
				logger.Debug("Reference ID: {0}", theReferenceId);

			using(SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
			{
				SPSite site = siteWebPair.Site;
				SPWeb web = siteWebPair.Web;

				SPListItem listItem = this.GetListItem(theReferenceId, web);
				if (logger.IsDebugEnabled)
				{
                    logger.Debug("List Item: {0}", listItem);
                    logger.Debug("List Item Attachments: {0}", listItem.Attachments);
				}

                result = listItem.Attachments.UrlPrefix;
				if (logger.IsDebugEnabled)
					logger.Debug("Attachment URL Prefix: {0}", result);

			} // using SiteWebPair

			trace_logger.Exiting();

			return result;
		} // GetAttachmentUrlPrefix()

        /// <summary>
        /// Splits the reference at its first ';'. The left part is parsed as the list GUID and the
        /// right part as the integer item ID, so "&lt;list guid&gt;;12" gives item 12 of that list.
        /// Returns null when there is no ';' or the list lookup yields null. Any exception from
        /// parsing or lookup is logged as an error and rethrown.
        /// </summary>
        private SPListItem GetListItem(string theReferenceId, SPWeb theWeb)
        {
            trace_logger.Entering();

            try
            {
                SPListItem listItem = null;
                int listItemSepPos = theReferenceId.IndexOf(";");
                if (listItemSepPos != -1)
                {
                    string listGuid = theReferenceId.Substring(0, listItemSepPos);
                    string listItemIdentifier = theReferenceId.Substring(listItemSepPos + 1);

                    SPList list = theWeb.Lists[new Guid(listGuid)];
                    if (list != null)
                    {
                        int itemId = Convert.ToInt32(listItemIdentifier);
                        if (listItem == null)
                            listItem = list.GetItemById(Convert.ToInt32(listItemIdentifier));
                    }
                }
                trace_logger.Exiting();
                return listItem;
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw e;
            }
        } // GetListItem()

		/// <summary>
		/// Copies each key/value pair in theFields onto the item field with that name.
		/// </summary>
		public void UpdateFieldsSimple(Hashtable theFields, string theReferenceId, Guid theSiteGuid, Guid theWebGuid)
		{
			using(SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
			{
				SPSite site = siteWebPair.Site;
				SPWeb web = siteWebPair.Web;

				SPListItem listItem = GetListItem(theReferenceId, web);

				foreach (string fieldName in theFields.Keys)
				{
					// A field that fails to set is logged as a warning and skipped, so the
					// remaining fields are still written.
					try
					{
						listItem[fieldName] = theFields[fieldName];
					}
					catch (Exception e)
					{
						logger.Warn("Exception thrown (continuing): {0}", e.ToString());
					} // try
				} // foreach

				// A single Update after the loop saves every successful assignment together.
				listItem.Update();
			} // using SiteWebPair
		} // UpdateFieldsSimple()

		/// <summary>
		/// Appends one four-element list per user, holding ID, Name, LoginName and Email in that
		/// order. Domain groups are left out.
		/// </summary>
		private void AddUsers(SPUserCollection theUsers, ArrayList theList)
		{
			foreach (SPUser user in theUsers)
			{
				if (!user.IsDomainGroup)
				{
					IList userIdList = new ArrayList();
					userIdList.Add(user.ID);
					userIdList.Add(user.Name);
					userIdList.Add(user.LoginName);
					userIdList.Add(user.Email);
					theList.Add(userIdList);
				} // if
			} // foreach
		} // AddUsers()

		/// <summary>
		/// Returns these lists for the members of the web's group named theRoleName. An unknown
		/// group gives an empty list and a warning instead of an error.
		/// </summary>
		public IList GetUsersForRole(string theRoleName, Guid theSiteGuid, Guid theWebGuid)
		{
			ArrayList result = new ArrayList();

			using(SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
			{
				SPSite site = siteWebPair.Site;
				SPWeb web = siteWebPair.Web;

				SPGroup group = null;
				// An SPException from the group lookup is swallowed, so a missing group falls
				// through to the null check.
				try
				{
					group = web.Groups[theRoleName];
				}
				catch (SPException)
				{
				} // try
				if (group != null)
					AddUsers(group.Users, result);
				else
					logger.Warn("ZenteVex.SharePoint.Impl.RemoteMethods.GetUsersForRole: Did not find an SPGroup for '" + theRoleName + "'.");
			} // using SiteWebPair

			return result;
		} // GetUsersForRole()

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Nothing is held to release; the method exists so RemoteInterfaceFactory.Dispose can call
		/// it through the interface.
		/// </summary>
		public void Dispose()
		{
		} // Dispose()

		#endregion

		/// <summary>
		/// logger
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
	}
}
