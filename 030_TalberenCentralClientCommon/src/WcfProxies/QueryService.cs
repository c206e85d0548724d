namespace BrineRio.ClientTools.WcfProxies.QueryServiceReference
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// Property names and the CLR namespace are the wire names; renaming them changes the contract
    /// the server expects.
    /// </summary>
    [DataContract]
    public class QueryPublishParameters
    {
        [DataMember]
        public string CentralSiteUrl { get; set; }

        [DataMember]
        public string SapSystem { get; set; }

        [DataMember]
        public string SapClient { get; set; }

        [DataMember]
        public string SapUser { get; set; }

        [DataMember]
        public string ServiceName { get; set; }

        [DataMember]
        public string ServiceDescription { get; set; }

        /// <summary>
        /// The whole script travels inline as bytes in the request.
        /// </summary>
        [DataMember]
        public byte[] QueryStream { get; set; }

        [DataMember]
        public string QueryScriptUrl { get; set; }

        [DataMember]
        public string QueryScriptVersion { get; set; }

        /// <summary>
        /// SystemUsageLevel travels as a string here, not as an enum.
        /// </summary>
        [DataMember]
        public string SystemUsageLevel { get; set; }

        [DataMember]
        public bool EnableCache { get; set; }

        [DataMember]
        public int CacheTimeout { get; set; }

        [DataMember]
        public bool OverwriteEnabled { get; set; }

        [DataMember]
        public bool GenerateAsyncMethods { get; set; }
    }

    [ServiceContract]
    public interface IQueryService
    {
        /// <summary>
        /// Publishes a query script as a web service and returns its WSDL address.
        /// </summary>
        [OperationContract]
        string Publish(QueryPublishParameters parameters);
    }
}

namespace BrineRio.ClientTools.WcfProxies
{
    using BrineRio.ClientTools.WcfProxies.QueryServiceReference;

    public class QueryService
    {
        private readonly ServiceConfiguration mConfiguration;

        public QueryService(ServiceConfiguration configuration)
        {
            mConfiguration = configuration;
        }

        public string Publish(QueryPublishParameters parameters)
        {
            // Returns the WSDL address of the published service; server faults surface as
            // exceptions.
            return mConfiguration.Call<IQueryService, string>("QueryService", c => c.Publish(parameters));
        }
    }
}
