using System;
using Microsoft.SharePoint;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;

namespace ZenteVex.SVCore
{
	/// <summary>
	/// Gives the workflow context of a transaction context, or, where there is none, opens one of
	/// its own for the configuration context (or list) given, and closes it on Dispose.
	/// </summary>
	public class SVTransactionContextWrapper : IDisposable
	{
		private ContextWrapper contextWrapper;
		private bool ownsContextWrapper;

		public SVTransactionContextWrapper(SVTransactionContext theTransactionContext, SVConfigurationContext theConfigurationContext)
		{
			if (theTransactionContext != null && theTransactionContext.ContextWrapper != null)
			{
				contextWrapper = theTransactionContext.ContextWrapper;
			}
			else
			{
				contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext);
				ownsContextWrapper = true;
			}
		}

		public SVTransactionContextWrapper(SVTransactionContext theTransactionContext, SPList theList, string theWebUrl)
		{
			if (theTransactionContext != null && theTransactionContext.ContextWrapper != null)
			{
				contextWrapper = theTransactionContext.ContextWrapper;
			}
			else
			{
				contextWrapper = SVUtility.GetContextWrapper(theList.ParentWeb.Site.ID, theList.ParentWeb.ID, theList.ID);
				ownsContextWrapper = true;
			}
		}

		public WFContext GetContext()
		{
			return contextWrapper.GetContext();
		}

		public void Dispose()
		{
			if (ownsContextWrapper && contextWrapper != null)
			{
				contextWrapper.Dispose();
			}
			contextWrapper = null;
		}
	}
}
