/*
 * Deletes every cached node item and every cache-boundary item for the configured context. A
 * context wrapper supplies the workflow context, and the item factory comes from the instance
 * factory. Each query filters only on the item type, with all other filters null, and each
 * returned item is deleted in turn.
 */
using ZenteVex.Item;
using ZenteVex.WorkFlow;
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
	/// <summary>
	/// Summary description for OperationPurgeCacheImpl.
	/// </summary>
	public class OperationPurgeCacheImpl: OperationCommon, IOperation
	{
		private SVConfigurationContext configurationContext;
		public OperationPurgeCacheImpl(SVConfigurationContext theConfigurationContext)
		{
			configurationContext = theConfigurationContext;
		}

		public void Execute()
		{
			using (ContextWrapper cw = SVUtility.GetContextWrapper(configurationContext))
			{
				WFContext wfContext = cw.GetContext();
				IItemFactory itemFactory = (IItemFactory)InstanceFactory.GetInstance().GetClassInstance( typeof(IItemFactory) );
				foreach(IItem item in itemFactory.Query( wfContext, Constants.ITEM_KEY_NODE_CACHE_TYPE, null, null, null, null, null ) )
				{
					item.Delete(wfContext);
				}
				foreach(IItem item in itemFactory.Query( wfContext, Constants.ITEM_KEY_NODE_CACHE_BOUNDARY_TICKS_TYPE, null, null, null, null, null ) )
				{
					item.Delete(wfContext);
				}
			}
		}	
	}
}
