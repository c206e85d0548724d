using System;
using Microsoft.SharePoint;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;

namespace ZenteVex.SVCore
{
	/// <summary>
	/// Carries one open workflow database context through a request, with the assignment, process
	/// and process definitions already fetched, so that the calls it is handed to share them
	/// instead of opening and fetching their own. Dispose closes the context.
	/// </summary>
	public class SVTransactionContext : IDisposable
	{
		private ContextWrapper contextWrapper;
		private WFAssignment assignment;
		private WFProcess process;
		private WFProcessDef[] processDefs;

		public SVTransactionContext(ContextWrapper theContextWrapper)
		{
			contextWrapper = theContextWrapper;
		}

		public ContextWrapper ContextWrapper
		{
			get { return contextWrapper; }
		}

		public WFAssignment Assignment
		{
			get { return assignment; }
			set { assignment = value; }
		}

		public WFProcess Process
		{
			get { return process; }
			set { process = value; }
		}

		public WFProcessDef[] ProcessDefs
		{
			get { return processDefs; }
			set { processDefs = value; }
		}

		public WFContext GetContext()
		{
			return contextWrapper.GetContext();
		}

		/// <summary>
		/// The web of the current request when it is the one asked for; null otherwise.
		/// </summary>
		public SPWeb GetWeb(Guid theWebId)
		{
			if (SPContext.Current != null && SPContext.Current.Web != null && SPContext.Current.Web.ID == theWebId)
			{
				return SPContext.Current.Web;
			}
			return null;
		}

		public void Dispose()
		{
			if (contextWrapper != null)
			{
				contextWrapper.Dispose();
				contextWrapper = null;
			}
		}
	}
}
