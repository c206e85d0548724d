namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// What a workflow participant control shows for a swimlane that is already assigned: the
	/// values of its DisplayType property (PerformerResolutionManagerGetMarkupContext.DisplayType).
	/// </summary>
	public class ContextDisplayType
	{
		public const int DisplayNothingWhenAlreadyAssigned = 0;
		public const int DisplayParticipantsWhenAlreadyAssigned = 1;
		public const int DisplayReassignWhenAlreadyAssigned = 2;
		public const int DisplayReassignToTeamWhenAlreadyAssigned = 3;
	}

	/// <summary>
	/// What a workflow participant control does with the swimlane's participants: the values of
	/// its SwimlaneBehavior property.
	/// </summary>
	public class SwimlaneBehavior
	{
		public const int DoNotModifySwimlane = 0;
		public const int ReplaceSwimlaneParticipant = 1;
		public const int AddReassignmentToSwimlane = 2;
	}
}
