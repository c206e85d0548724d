using System;
using System.Security.Principal;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// This class enables IIS to revert to the current application
	/// pool identity. It's nessessary in some cases (like for example
	/// with WSS) as IIS otherwise uses the identity of the logged on
	/// user.
	/// </summary>
	/// <example>To enable impersonation in IIS, you can use it 
	/// like illustrated here:
	/// <code>public void ViewActivities()
	/// {
	///		using (new RevertToAppPool().UseAppPoolIdentity())
	///		{
	///			... Code here will run under application pool identity.
	///		}
	///	}</code>
	/// </example>
	public class RevertToAppPool : IDisposable
	{
		private WindowsImpersonationContext ctx;

		/// <summary>Engages an impersonation operation.</summary>
		public RevertToAppPool UseAppPoolIdentity()
		{
			try {
				// Reverting is skipped when already running as SYSTEM. Any failure leaves ctx
				// null, so the code goes on under the current identity.
				if (!WindowsIdentity.GetCurrent().IsSystem) {
					// Impersonating a null token drops the caller's identity and runs under the
					// process identity; the context that is kept lets Undo restore the caller.
					this.ctx = WindowsIdentity.Impersonate(IntPtr.Zero);
				}
			} catch { }

			return this;
		}

		/// <summary>Terminates an impersonation operation.</summary>
		public void ReturnToImpersonatingCurrentUser()
		{
			try {
				// A failed Undo is ignored, which can leave the thread on the process identity.
				if (this.ctx != null) { this.ctx.Undo(); }
			} catch { }
		}

#region IDisposable Members

		/// <summary>Terminates an impersonation operation.</summary>
		public void Dispose() { this.ReturnToImpersonatingCurrentUser(); }

#endregion
	}
}
