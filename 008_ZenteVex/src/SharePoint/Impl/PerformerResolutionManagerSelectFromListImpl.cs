/*
 * Supplies a fixed user list, passed in at construction, as both the markup user list and the
 * performer pool, without querying anything.
 */
namespace ZenteVex.SharePoint.Impl {
	using System.Reflection;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Utilities;
	using ZenteVex.Model;
	using ZenteVex.WorkFlow;
	using ZenteVex.View;
	using ZenteVex.SVCore;


	public class PerformerResolutionManagerSelectFromListImpl : PerformerResolutionManagerListCommon, IPerformerResolutionManager {

		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// The list is stored as given, not copied, so both methods return the same instance and
		/// the caller's later changes show through.
		/// </summary>
		private System.Collections.IList users;

		public PerformerResolutionManagerSelectFromListImpl(System.Collections.IList theUsers) {
			users = theUsers;
		}




		public override System.Collections.IList GetUserList(PerformerResolutionManagerGetMarkupContext theContext) {
			return users;
		}



		/// <summary>
		/// The pool context is ignored, so every request gets the same list, null included when
		/// null was passed in.
		/// </summary>
		public override System.Collections.IList GetPool(PerformerResolutionManagerGetPoolContext theGetPoolContext) {
			return users;
		}
	}
}
