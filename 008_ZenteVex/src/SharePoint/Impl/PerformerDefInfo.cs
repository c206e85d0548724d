/*
 * Holds a performer definition's name, its actor info list and its performer type. All three are
 * set once in the constructor and exposed only through internal read-only properties.
 */
using System.Collections;
using System.Collections.Generic;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{
    public class PerformerDefInfo
    {
        public PerformerDefInfo(string thePerformerDefName, IList theActorInfos, WFPerformerType thePerformerType)
        {
            performerDefName = thePerformerDefName;
            actorInfos = theActorInfos;
            performerType = thePerformerType;
        }

        internal string PerformerDefName { get { return performerDefName; } }

        /// <summary>
        /// This returns the same list reference the constructor received, so changes the caller
        /// makes to it stay visible.
        /// </summary>
        internal IList ActorInfos { get { return actorInfos; } }

        internal WFPerformerType PerformerType { get { return performerType; } }

        private string performerDefName;
        private IList actorInfos;
        private WFPerformerType performerType;
    }
}
