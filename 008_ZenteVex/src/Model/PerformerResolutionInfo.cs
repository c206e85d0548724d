/*
 * Pairs a performer definition name with an array of ActorInfo values through plain get/set
 * properties; the parameterless constructor leaves both null, and the array reference is stored as
 * passed, not copied.
 */
namespace ZenteVex.Model
{
    public class PerformerResolutionInfo
    {
        private string      performerDefName;
        private ActorInfo[] actorInfos;
        private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger("ZenteVex.Model.PerformerResolutionInfo");
        public PerformerResolutionInfo()
        {
        }

        public PerformerResolutionInfo(string thePerformerDefName, ActorInfo[] theActorInfos)
        {
            this.performerDefName = thePerformerDefName;
            this.actorInfos       = theActorInfos;
        }

        public string PerformerDefName
        {
            get { return performerDefName; }
            set { performerDefName = value; }
        }

        public ActorInfo[] ActorInfos
        {
            get { return actorInfos; }
            set { actorInfos = value; }
        }
    }
}
