namespace Talberen.Central.Client.WSWorkflow
{
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    /// <summary>
    /// Property names form the wire contract; renaming one stops it from matching the service
    /// unless a Name is given on DataMember.
    /// </summary>
    [DataContract]
    public class WorkflowDC
    {
        [DataMember]
        public string WorkFlowStart { get; set; }

        [DataMember]
        public string WorkFlowHistory { get; set; }
    }

    [DataContract]
    public class TaskDC
    {
        /// <summary>
        /// Every task field arrives as a string, dates and percentages included, so callers must
        /// parse them.
        /// </summary>
        [DataMember] public string CreatedDate { get; set; }
        [DataMember] public string Id { get; set; }
        [DataMember] public string PercentComplete { get; set; }
        [DataMember] public string Priority { get; set; }
        [DataMember] public string Status { get; set; }
        [DataMember] public string UniqueId { get; set; }
        [DataMember] public string WorkflowLink { get; set; }
        [DataMember] public string Title { get; set; }
    }

    [DataContract]
    public class WorkflowTasksCollectionDC
    {
        [DataMember]
        public WorkflowDC WorkFlow { get; set; }

        /// <summary>
        /// If the response omits this member it is left null rather than an empty array.
        /// </summary>
        [DataMember]
        public TaskDC[] TaskCollection { get; set; }
    }

    /// <summary>
    /// The site's WSWorkflow WCF service: an item's workflow and tasks.
    /// </summary>
    [ServiceContract]
    public interface IWSWorkflow
    {
        [OperationContract]
        bool CheckWorkFlowInProgress(string fileUrl);

        [OperationContract]
        WorkflowTasksCollectionDC GetItemWorkflowAndTasks(string fileUrl);
    }

    public class WSWorkflowClient : ClientBase<IWSWorkflow>, IWSWorkflow
    {
        /// <summary>
        /// Only BasicHttpBinding is accepted, so the endpoint must expose that binding.
        /// </summary>
        public WSWorkflowClient(BasicHttpBinding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public bool CheckWorkFlowInProgress(string fileUrl)
        {
            // ClientBase opens the channel on first use; faults surface as exceptions here.
            return Channel.CheckWorkFlowInProgress(fileUrl);
        }

        public WorkflowTasksCollectionDC GetItemWorkflowAndTasks(string fileUrl)
        {
            return Channel.GetItemWorkflowAndTasks(fileUrl);
        }
    }
}
