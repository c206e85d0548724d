using System;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// Holds an open workflow context (see SVUtility.GetContextWrapper) for a using block: Dispose
	/// closes its connection.
	/// </summary>
	[Serializable]
	public class ContextWrapper : IDisposable
	{
		private WFContext context;

		public ContextWrapper(WFContext theContext)
		{
			context = theContext;
		}

		public WFContext GetContext()
		{
			return context;
		}

		public void Dispose()
		{
			if (context != null)
			{
				context.closeConnection();
				context = null;
			}
		}
	}
}
