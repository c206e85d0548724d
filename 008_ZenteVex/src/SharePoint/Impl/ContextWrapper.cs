using System;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// Carries an open workflow context from the SVUtility.GetContextWrapper calls to the code
	/// that uses it; disposing the wrapper closes the context's database connection.
	/// </summary>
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
