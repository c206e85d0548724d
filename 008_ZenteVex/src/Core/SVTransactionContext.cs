using ZenteVex.SharePoint.Impl;

namespace ZenteVex.SVCore
{
	/// <summary>
	/// Carries one open workflow database context through a request, so that the calls it is
	/// handed to share the connection and transaction instead of opening their own. The creator
	/// owns and disposes the ContextWrapper.
	/// </summary>
	public class SVTransactionContext
	{
		private ContextWrapper contextWrapper;

		public SVTransactionContext(ContextWrapper theContextWrapper)
		{
			contextWrapper = theContextWrapper;
		}

		public ContextWrapper ContextWrapper
		{
			get { return contextWrapper; }
		}
	}
}
