namespace ZenteVex.Model
{
    /// <summary>
    /// Holds only nested enums. An instance has no members of its own.
    /// </summary>
    public class WorkflowConstants
    {
        public WorkflowConstants()
        {
        }

        /// <summary>
        /// Backed by short, with each member given an explicit number. Reordering members therefore
        /// leaves their values unchanged. A numeric value stored or passed elsewhere depends on
        /// these numbers, so a new column needs a new number, not a reused one.
        /// </summary>
        public enum Column : short
        {
            /// <summary>
            /// Default column.
            /// </summary>
            None = 0,
            /// <summary>
            /// {Self} contextName.
            /// </summary>
            FileName = 1,
            /// <summary>
            /// {Self} contextPath.
            /// </summary>
            DirectoryName = 2,
            /// <summary>
            /// {Self} listName.
            /// </summary>
            ListName = 3,
            /// <summary>
            /// {Self} siteUrl.
            /// </summary>
            SiteUrl = 4,

            /// <summary>
            /// {Self} assignmentStatus.
            /// </summary>
            AssignmentStatus = 5,
            /// <summary>
            /// {Self} dueDate.
            /// </summary>
            DueDate = 6,
            /// <summary>
            /// {Self} assignedDate.
            /// </summary>
            AssignedDate = 7,
            /// <summary>
            /// {Self} completionDate.
            /// </summary>
            CompletionDate = 8,

            /// <summary>
            /// {Self} processDefinitionName.
            /// </summary>
            ProcessName = 9,
            /// <summary>
            /// {Self} processStatus.
            /// </summary>
            ProcessStatus = 10,
            /// <summary>
            /// {Self} creationDate.
            /// </summary>
            CreationDate = 11,

            /// <summary>
            /// The name of the swim lane.
            /// </summary>
            ActorName = 12,
            /// <summary>
            /// The ID of the swim lane.
            /// </summary>
            ActorId = 13,

            /// <summary>
            /// The display name of the requested item.
            /// </summary>
            DisplayName = 14,

            /// <summary>
            /// {Self} contextItem1.
            /// </summary>
            Originator = 15,

            /// <summary>
            /// The title of the corresponding row in "Process" sheet.
            /// </summary>
            SwimLane = 16,

            /// <summary>
            /// The short item name: either itemName (without slashes) or, if missing, fileName. 
            /// </summary>
            ShortItemName = 17,

            /// <summary>
            /// The name of the assignment's activity.
            /// </summary>
            ActivityName = 18
        }

        /// <summary>
        /// Backed by short. None is 0, so an unset OrderDirection reads as None rather than
        /// Ascending.
        /// </summary>
        public enum OrderDirection : short
        {
            None = 0,
            Ascending = 1,
            Descending = 2
        }
    }
}
