/*
 * Keeps an in-memory table of nodes keyed by reference id for one list and login name, backed by
 * stored items of the node cache type reached through an IItemFactory. The constructor loads the
 * stored items only when a login name is given; otherwise the table stays null and GetNode,
 * AddNode and Initialized throw. Each stored node carries the ticks at which it was cached, and
 * Invalidate writes a per-item boundary ticks record; loading and adding keep a node only when its
 * ticks are above the highest boundary. Overloads without a WFContext open one for webUrl through
 * a ContextWrapper and delegate to the context overload.
 */
using System;
using System.Collections;
using System.Resources;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.View;
using ZenteVex.Core;
using ZenteVex.Item;

namespace ZenteVex.SVCache
{
	/// <summary>
	/// Summary description for NodeCacheDatabaseImpl.
	/// </summary>
	public class NodeCacheDatabaseImpl : INodeCache, INodeListener
	{
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex",
			System.Reflection.Assembly.GetExecutingAssembly());

		private Hashtable entries = null;
		private string listGuid = null;
		private string loginName = null;
		private string webUrl = null;
		private WFContext context = null;

		public NodeCacheDatabaseImpl(WFContext theContext, string theListGuid,
			string theLoginName, string theWebUrl)
		{
			context = theContext;
			listGuid = theListGuid;
			loginName = theLoginName;
			webUrl = theWebUrl;

			// Without a login name nothing is loaded and entries stays null, so the lookup and add
			// methods throw until Initialize is called.
			if (loginName != null)
			{
				if (context != null)
				{
					Initialize(context);
				}
				else
				{
					Initialize();
				}
			}
		}

		public void Initialize(WFContext theContext)
		{
			// A fresh synchronized table replaces any earlier one, so calling Initialize again
			// reloads from storage instead of merging.
			entries = Hashtable.Synchronized(new Hashtable());

			IItem[] items = null;
			IItemFactory itemFactory = (IItemFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IItemFactory));
			// Key slots are list guid, item id and login name, as written by AddNode; the item id
			// slot is left null here.
			string[] parm = new string[]{listGuid, null, loginName};
			items = itemFactory.Query(theContext, Constants.ITEM_KEY_NODE_CACHE_TYPE, parm, null, null, null, null);

			if (items != null)
			{
				foreach (IItem item in items)
				{
					IItemKey[] keys = item.GetKeys();
					// Only the first key is read: its second string is the item id and its first
					// long is the ticks the node was cached at, matching the parm and longs arrays
					// AddNode stores.
					IItemKey key = keys[0];
					string val = item.GetValue();
					INode node = (INode) SVUtility.Deserialize(typeof(NodeDatabaseImpl), val);
					int myItemId = Convert.ToInt32(key.GetKeys()[1]);
					string refID = SVUtility.GetReferenceId(listGuid, myItemId.ToString());
					// Seeing a second stored item for the same reference id drops the table entry
					// and deletes this user's stored items for that item.
					if (entries[refID] != null)
					{
						entries.Remove(refID);
						DeleteNodes(theContext, refID, loginName);
					}
					else
					{
						string[] parms = new string[]{parm[0], myItemId.ToString()};
						// The node is kept only if it was cached strictly after the highest
						// boundary: boundary 500 with node ticks 600 keeps it, while ticks 500 or
						// less deletes the stored item.
						long uiBoundaryTicks = itemFactory.QueryMax(theContext, Constants.ITEM_KEY_NODE_CACHE_BOUNDARY_TICKS_TYPE, parms);
						if (uiBoundaryTicks < key.GetLongs()[0])
						{
							entries[refID] = node;
						}
						else
						{
							item.Delete(theContext);
						}
					}
				}
			}
		}

		public void Initialize()
		{
			// The using block disposes the wrapper, and the context with it, once loading has
			// finished.
			SVConfigurationContext svContext = new SVConfigurationContext(webUrl);

			using (ContextWrapper cw = SVUtility.GetContextWrapper(svContext))
			{
				WFContext theContext = cw.GetContext();
				Initialize(theContext);
			}
		}

		public INode GetNode(string theReferenceId)
		{
			if (entries == null)
			{
				// A null table means the cache was built without a login name.
				throw new Exception(rm.GetString("SVCache.NodeCacheDatabaseImpl.NullUserName"));
			}
			return (INode)entries[theReferenceId];
		}

		public void AddNode(WFContext theContext, string theReferenceId, INode theNode, long theTicks)
		{
			if (entries == null)
			{
				throw new Exception(rm.GetString("SVCache.NodeCacheDatabaseImpl.NullUserName"));
			}

			// Both supported node types follow the same steps, differing only in which
			// NodeDatabaseImpl constructor builds the snapshot; any other type throws.
			if (theNode is NodeFileSPListItemImpl)
			{
				NodeFileSPListItemImpl nFile = (NodeFileSPListItemImpl)theNode;
				IItemFactory itemFactory = (IItemFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IItemFactory));
				ReferenceId refID = new ReferenceId(theReferenceId);
				string[] parm = new string[2];
				parm[0] = refID.GetListGuid();
				parm[1] = refID.GetItemId().ToString();
				// If the node's ticks are not above the latest boundary from Invalidate, nothing
				// is stored or cached and the call just returns.
				long uiBoundaryTicks = itemFactory.QueryMax(theContext, Constants.ITEM_KEY_NODE_CACHE_BOUNDARY_TICKS_TYPE, parm);
				if (uiBoundaryTicks < theTicks)
				{
					parm = new string[3];
					parm[0] = refID.GetListGuid();
					parm[1] = refID.GetItemId().ToString();
					parm[2] = loginName;
					long[] longs = new long[]{theTicks};

					NodeDatabaseImpl result = new NodeDatabaseImpl(nFile);
					// The serialized NodeDatabaseImpl snapshot is what Initialize later
					// deserializes, while the table keeps the original node object.
					string val = SVUtility.Serialize(typeof(NodeDatabaseImpl), result);
					itemFactory.CreateItem(theContext, Constants.ITEM_KEY_NODE_CACHE_TYPE, parm, null, longs, val);
					entries[theReferenceId] = theNode;
				}
			}
			else if (theNode is NodeFileImpl)
			{
				NodeFileImpl nFile = (NodeFileImpl)theNode;
				IItemFactory itemFactory = (IItemFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IItemFactory));
				ReferenceId refID = new ReferenceId(theReferenceId);
				string[] parm = new string[2];
				parm[0] = refID.GetListGuid();
				parm[1] = refID.GetItemId().ToString();
				long uiBoundaryTicks = itemFactory.QueryMax(theContext, Constants.ITEM_KEY_NODE_CACHE_BOUNDARY_TICKS_TYPE, parm);
				if (uiBoundaryTicks < theTicks)
				{
					parm = new string[3];
					parm[0] = refID.GetListGuid();
					parm[1] = refID.GetItemId().ToString();
					parm[2] = loginName;
					long[] longs = new long[]{theTicks};

					NodeDatabaseImpl result = new NodeDatabaseImpl(nFile);
					string val = SVUtility.Serialize(typeof(NodeDatabaseImpl), result);
					itemFactory.CreateItem(theContext, Constants.ITEM_KEY_NODE_CACHE_TYPE, parm, null, longs, val);
					entries[theReferenceId] = theNode;
				}
			}
			else
			{
				throw new Exception(rm.GetString("SVCache.NodeCacheDatabaseImpl.TypeUnsupported"));
			}
		}

		public void AddNode(string theReferenceId, INode theNode, long theTicks)
		{
			// Unsupported node types are ignored here without opening a context, whereas the
			// context overload throws for them.
			if ((theNode is NodeFileSPListItemImpl) || (theNode is NodeFileImpl))
			{
				SVConfigurationContext svContext = new SVConfigurationContext(webUrl);

				using (ContextWrapper cw = SVUtility.GetContextWrapper(svContext))
				{
					WFContext theContext = cw.GetContext();
					AddNode(theContext, theReferenceId, theNode, theTicks);
				}
			}
		}

		/// <summary>
		/// Unlike the overload that takes a login name, the query passes only the list guid and
		/// item id.
		/// </summary>
		public void DeleteNodes(WFContext theContext, string theReferenceId)
		{
			IItemFactory itemFactory = (IItemFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IItemFactory));
			ReferenceId refID = new ReferenceId(theReferenceId);
			string[] parm = new string[2];
			parm[0] = refID.GetListGuid();
			parm[1] = refID.GetItemId().ToString();
			IItem[] items = itemFactory.Query(theContext, Constants.ITEM_KEY_NODE_CACHE_TYPE, parm, null, null, null, null);

			foreach (IItem item in items)
			{
				item.Delete(theContext);
			}

			// Stored items are deleted even when the table is null because no login name was
			// given.
			if (entries != null)
			{
				entries.Remove(theReferenceId);
			}
		}

		public void DeleteNodes(WFContext theContext, string theReferenceId, string theLoginName)
		{
			IItemFactory itemFactory = (IItemFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IItemFactory));
			ReferenceId refID = new ReferenceId(theReferenceId);
			string[] parm = new string[3];
			parm[0] = refID.GetListGuid();
			parm[1] = refID.GetItemId().ToString();
			parm[2] = theLoginName;
			IItem[] items = itemFactory.Query(theContext, Constants.ITEM_KEY_NODE_CACHE_TYPE, parm, null, null, null, null);

			foreach (IItem item in items)
			{
				item.Delete(theContext);
			}

			if (entries != null)
			{
				entries.Remove(theReferenceId);
			}
		}

		public void DeleteNodes(string theReferenceId)
		{
			SVConfigurationContext svContext = new SVConfigurationContext(webUrl);

			using (ContextWrapper cw = SVUtility.GetContextWrapper(svContext))
			{
				WFContext theContext = cw.GetContext();
				DeleteNodes(theContext, theReferenceId);
			}
		}

		/// <summary>
		/// Clears the stored and cached copies, then records the current local time as the new
		/// boundary so any node cached with earlier ticks is refused by AddNode and dropped by
		/// Initialize.
		/// </summary>
		public void Invalidate(WFContext theContext, string theReferenceId)
		{
			IItemFactory itemFactory = (IItemFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IItemFactory));
			ReferenceId refID = new ReferenceId(theReferenceId);
			string[] parm = new string[2];
			parm[0] = refID.GetListGuid();
			parm[1] = refID.GetItemId().ToString();
			IItem[] items = itemFactory.Query(theContext, Constants.ITEM_KEY_NODE_CACHE_TYPE, parm, null, null, null, null);

			foreach (IItem item in items)
			{
				item.Delete(theContext);
			}

			if (entries != null)
			{
				entries.Remove(theReferenceId);
			}

			long[] longs = new Int64[1] {DateTime.Now.Ticks};
			itemFactory.CreateItem(theContext, Constants.ITEM_KEY_NODE_CACHE_BOUNDARY_TICKS_TYPE, parm, null, longs, "");
			// Boundaries below the one just written are deleted; the new one is not less than
			// itself, so it alone remains.
			IItemKey[] keys = itemFactory.QueryKeysLessThan(theContext, Constants.ITEM_KEY_NODE_CACHE_BOUNDARY_TICKS_TYPE, parm, longs[0]);
			if (keys != null)
			{
				for (int j=0 ; j < keys.Length ; j++)
				{
					keys[j].Delete(theContext);
				}
			}
		}

	#region INodeListener Members
		/// <summary>
		/// Uses the context passed to the constructor instead of opening one.
		/// </summary>
		public void Initialized(string theReferenceId, INode theNode, long theTicks)
		{
			if (entries == null)
			{
				throw new Exception(rm.GetString("SVCache.NodeCacheDatabaseImpl.NullUserName"));
			}
			AddNode(context, theReferenceId, theNode, theTicks);
		}
	#endregion
	}
}
