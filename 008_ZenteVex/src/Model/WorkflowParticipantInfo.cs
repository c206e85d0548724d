using System.Collections;

using Microsoft.SharePoint;

namespace ZenteVex.Model
{
	/// <summary>
	/// ActionType defines no member for 0, so default(ActionType) is an unnamed value.
	/// </summary>
	public class WorkflowParticipantInfo
	{
        /// <summary>
		/// This enum defines possible workflow participant action types.
		/// </summary>
		public enum ActionType : short
		{
			/// <summary>
			/// Reassign an existing task to another participant.
			/// </summary>
			Reassign = 1,
			/// <summary>
			/// Accidentally add a new task to a team. Instead of adding a new task, it's reassigned or rejected.
			/// </summary>
			AddToTeam = 2,
		}

        /// <summary>
        /// The list is kept as passed, and null is accepted. Both properties are read-only, so type
        /// and list reference are fixed after construction, but the list's contents can still
        /// change.
        /// </summary>
        public WorkflowParticipantInfo (ActionType theType, IList theActorInfos)
        {
            type = theType;
            actorInfos = theActorInfos;
        }

        private ActionType type;
        public ActionType Type
        {
            get
            {
                return type;
            }
        }

        private IList actorInfos = null;
        public IList ActorInfos
        {
            get
            {
                return actorInfos;
            }
        }
	}
}
