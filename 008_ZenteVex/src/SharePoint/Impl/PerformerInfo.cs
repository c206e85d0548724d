using System.Collections;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    /// The class that holds the information about a performer.
    /// </summary>
    public class PerformerInfo
    {
        /// <summary>
        /// The performer def name that the actorInfos corresponds to.
        /// </summary>
        private string performerDefName;
		
        /// <summary>
        /// The actor info list.
        /// </summary>
		private IList actorInfos;
		
        /// <summary>
        /// The sitegroup actors list.
        /// </summary>
		private IList siteActorInfos;
		
        /// <summary>
        /// The type for the performer stored here.
        /// </summary>
		private WFPerformerType performerType;
        
        /// <summary>
        /// The list of user names that are assigned manually.
        /// </summary>
        private IList assignedUsers;

        /// <summary>
        /// Constructs a PerformerInfo object.
        /// </summary>
        internal PerformerInfo(string thePerformerDefName, IList theActorInfos, WFPerformerType thePerformerType, IList theSiteActorInfos,
            IList theAssignedUsers )
        {
            // The lists are stored as given, not copied, so changes the caller makes to them show
            // through these properties.
            performerDefName = thePerformerDefName;
            actorInfos = theActorInfos;
			performerType = thePerformerType;
            siteActorInfos = theSiteActorInfos;
            assignedUsers = theAssignedUsers;
        }

        /// <summary>
        /// Gets the performer def name that the actorInfos corresponds to.
        /// </summary>
        internal string PerformerDefName
        {
            // Fields are set only by the constructor and exposed read-only, but the returned lists
            // themselves can still be changed.
            get
            {
                return performerDefName;
            }
        }

        /// <summary>
        /// Gets the list of user names that are assigned manually.
        /// </summary>
        internal IList AssignedUsers
        {
            get
            {
                return assignedUsers;
            }
        }

        /// <summary>
        /// Gets the actor info list.
        /// </summary>
        internal IList ActorInfos
        {
            get
            {
                return actorInfos;
            }
        }
		
		/// <summary>
		/// Gets the performer type.
		/// </summary>
		internal WFPerformerType PerformerType
		{
			get
			{
				return performerType;
			}
		}

        /// <summary>
        /// Gets the sitegroup actors list.
        /// </summary>
        internal IList SiteActorInfos
        {
            get
            {
                return siteActorInfos;
            }
        }
    }
}
