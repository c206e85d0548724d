/*
 * Returns list item XML for a SharePoint list view, optionally through a per-list
 * ListItemCacheEntry kept in the ASP.NET cache under the list id. If caching is disabled or there
 * is no HTTP context, every call fetches all items from a remote AppDomain loader under elevated
 * privileges. On a cache miss the full fetch fills a new entry. On a hit, change records stored as
 * ItemProperty objects drive which items are refetched or removed. The records are then stamped
 * with this machine's host name, and old ones are purged.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.Caching;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using StructureMap;

namespace ZenteVex.SharePoint.Impl
{
	[Pluggable("ZenteVex.SharePoint.Impl.ListItemDataRetrieverCacheImpl", "")]
	public class ListItemDataRetrieverCacheImpl : IListItemDataRetriever
	{
		private static DateTime lastTry = DateTime.MinValue;
		private static Hashtable TEST_CACHE = new Hashtable();
		private static readonly SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static readonly SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static readonly SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Starts false, so GetXmls bypasses the cache until SetEnabled(true) is called.
		/// </summary>
		private bool enabled;

		public ListItemDataRetrieverCacheImpl()
		{
			enabled = false;
		}

		#region IListItemDataRetriever Members

		public void SetEnabled(bool b)
		{
			enabled = b;
		}

		/// <summary>
		/// Calls GetListItemsXml twice with the integers 1 and 2 and concatenates both result
		/// arrays in that order; malformed id strings make the Guid constructor throw before any
		/// data is returned.
		/// </summary>
		private String[] GetAllXmls(
			String theSiteId,
			String theWebId,
			String theListId,
			String theViewId
		)
		{
			trace_logger.Entering();

			ArrayList theArrayList = new ArrayList();

			logger.Info("About to retrieve data from remote AppDomain.");
			theArrayList.Clear();
			// The factory is created and disposed inside the elevated delegate, so both loader
			// calls share one factory.
			SVCoreUtility.RunWithElevatedPrivileges(delegate() {
				using (RemoteInterfaceFactory factory = new RemoteInterfaceFactory())
				{
					for (int i = 1; i <= 2; i++)
					{
						theArrayList.AddRange(
							factory.Loader.GetListItemsXml(
								new Guid(theSiteId),
								new Guid(theWebId),
								new Guid(theListId),
								new Guid(theViewId),
								i
							)
						);
					}
				}
			});
			logger.Info("Retrieved data from remote AppDomain.");
			trace_logger.Exiting();

			return (String[])theArrayList.ToArray(typeof(String));
		}

		public String[] GetXmls(
			String theSiteId,
			String theWebId,
			String theListId,
			String theViewId,
			int[] theModerationTypes
		)
		{
			trace_logger.Entering();

			String[] returnValue = new String[0];

			bool bBlog = false;
			// The try swallows the NullReferenceException raised when HttpContext.Current is null
			// and its Cache is read.
			if (logger.IsDebugEnabled)
			{
				try
				{
					logger.Debug("Cache enabled = {0}", enabled);
					logger.Debug("HttpContext.Current = {0}", HttpContext.Current);
					logger.Debug("HttpContext.Current.Cache = {0}", HttpContext.Current.Cache);
				}
				catch (Exception) { }
			}
			if (enabled && HttpContext.Current != null && HttpContext.Current.Cache != null)
			{
				logger.Info("About to search cache for items.");
				bool bCacheTest = false;
				Cache cache = null;
				ListItemCacheEntry entry = null;
				// The configuration is loaded for this site and web; theContext is reused below to
				// obtain the workflow context.
				IConfigurationFactory cf = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
				SVConfigurationContext theContext = new SVConfigurationContext(new Guid(theSiteId), new Guid(theWebId));
				cf.GetConfiguration(theContext);

				// Locking the shared cache object makes lookup and insertion for a list atomic,
				// but a miss runs the full remote fetch while holding the lock, so other requests
				// wait for it.
				lock (HttpContext.Current.Cache)
				{
					if (bCacheTest)
					{
						entry = (ListItemCacheEntry)TEST_CACHE[theListId];
						if (entry == null)
						{
							logger.Info("Item not found.  Retrieving then inserting into test cache.");
							entry = new ListItemCacheEntry(theListId);
							returnValue = GetAllXmls(
								theSiteId,
								theWebId,
								theListId,
								theViewId
							);
							entry.Update(returnValue);
							TEST_CACHE[theListId] = entry;
							bBlog = true;
							logger.Info("Inserted into test cache.");
						}
					}
					else
					{
						cache = HttpContext.Current.Cache;
						entry = (ListItemCacheEntry)cache[theListId];
						if (entry == null)
						{
							logger.Info("Item not found.  Retrieving then inserting into cache.");
							entry = new ListItemCacheEntry(theListId);
							returnValue = GetAllXmls(
								theSiteId,
								theWebId,
								theListId,
								theViewId
							);
							entry.Update(returnValue);
							cache[theListId] = entry;
							bBlog = true;
							logger.Info("Inserted into cache.");
						}
					}
				}
				// bBlog is true only when the entry was just filled; that path returns the full
				// fetched array and skips moderation-type filtering.
				if (!bBlog)
				{
					logger.Info("Cache hit.  About to invalidate dirty items.");
					// Locking the entry keeps concurrent requests from interleaving updates and
					// removals on the same list's cached items.
					lock (entry)
					{
						using (ContextWrapper w = SVUtility.GetContextWrapper(theContext))
						{
							SPSecurity.CodeToRunElevated db_code = null;
							WFContext theWfContext = w.GetContext();
							logger.Info("About to retrieve ItemProperty[].");
							// The lowercased host name wrapped in semicolons is the same token
							// appended to each record's Misc below.
							ItemProperty[] properties = ItemProperty.Query(
								theWfContext,
								Constants.ITEM_PROPERTY_CACHE_TYPE,
								theListId,
								";" + System.Net.Dns.GetHostName().ToLower() + ";",
								true
							);
							logger.Info("Retrieved ItemProperty[].");

							Hashtable theUpdateList = new Hashtable();
							Hashtable theDeleteList = new Hashtable();
							for (int i = 0; i < properties.Length; i++)
							{
								String theKey = properties[i].Key;
								// Builds "listId;key"; for list "L" and key "7" this gives "L;7",
								// which ReferenceId later parses back to an item id.
								String refId = theListId + ";" + theKey;
								// A record whose Value is exactly "delete" marks a removal, and
								// any other value marks an update; using Hashtable keys collapses
								// repeated records for one item.
								if (properties[i].Value == "delete")
								{
									theDeleteList[refId] = 1;
								}
								else
								{
									theUpdateList[refId] = 1;
								}
								// Appending this host's token records that this server has applied
								// the change, and Update persists it.
								properties[i].Misc = properties[i].Misc + ";" + System.Net.Dns.GetHostName().ToLower() + ";";
								properties[i].Update(theWfContext);
							}
							logger.Info("About to process the update list.");
							if (theUpdateList.Count > 0)
							{
								if (db_code == null)
								{
									db_code = delegate() {
										using (RemoteInterfaceFactory factory = new RemoteInterfaceFactory())
										{
											// The array is sized to the number of distinct dirty
											// keys and filled from them in enumeration order.
											int[] theItems = new int[theUpdateList.Count];
											int i = 0;
											IEnumerator it = theUpdateList.Keys.GetEnumerator();
											while (it.MoveNext())
											{
												ReferenceId id = new ReferenceId((String)it.Current);
												theItems[i++] = id.GetItemId();
											}
											logger.Info("About to retrieve dirty item data via remote AppDomain.");
											String[] xmls = factory.Loader.GetListItemsXml(
												new Guid(theSiteId),
												new Guid(theWebId),
												new Guid(theListId),
												new Guid(theViewId),
												theItems
											);
											logger.Info("Retrieved dirty item data via remote AppDomain.");
											logger.Info("About to update the cache with XML items.");
											// Only the refetched dirty items are merged into the
											// entry; untouched cached items stay as they were.
											entry.Update(xmls);
											logger.Info("Updated the cache with XML items.");
										}
									};
								}
								SVCoreUtility.RunWithElevatedPrivileges(db_code);
							}
							logger.Info("Processed the update list.");
							logger.Info("About to process the delete list.");
							if (theDeleteList.Count > 0)
							{
								ArrayList theArrayList = new ArrayList(theDeleteList.Keys);
								// Removal uses the same "listId;key" strings built above.
								entry.Remove((String[])theArrayList.ToArray(typeof(String)));
							}
							logger.Info("Processed the delete list.");
							logger.Info("About to purge ItemProperty[].");
							// Purges cache-type records older than two hours, passing no list id.
							ItemProperty.DeleteBeforeDate(
								theWfContext,
								Constants.ITEM_PROPERTY_CACHE_TYPE,
								DateTime.Now.Subtract(new TimeSpan(2, 0, 0))
							);
							logger.Info("Purged ItemProperty[].");
						}
						logger.Info("Setting return to updated cached entries.");
						// A hit returns the entry's contents filtered by the requested moderation
						// types.
						returnValue = (String[])entry.GetList(theModerationTypes).ToArray(typeof(String));
					}
				}
			}
			else
			{
				logger.Info("Setting return to immediately retrieved items.");
				// Without the cache, theModerationTypes is not used and the whole list is
				// returned.
				returnValue = GetAllXmls(
					theSiteId,
					theWebId,
					theListId,
					theViewId
				);
			}

			trace_logger.Exiting();

			return returnValue;
		}

		#endregion
	}
}
