namespace BrineRio.ClientTools.WcfProxies.MetaServiceReference
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// Server products, numbered as the product ids of the Central runner configuration
    /// (1001 transactions, 1003 queries). Callers name them in three ways.
    /// </summary>
    public enum ProductEnum
    {
        /// <summary>
        /// These numbers are the values sent to the server; changing them changes what the server
        /// receives.
        /// </summary>
        SAPTransaction = 1001,
        SAPQuery = 1003,
        /// <summary>
        /// Aliases share values, so Transaction == SAPTransaction; compare values, not names.
        /// </summary>
        Transaction = SAPTransaction,
        Query = SAPQuery,
        Talberen_Transaction = SAPTransaction,
        Talberen_Query = SAPQuery
    }

    /// <summary>
    /// Without explicit names, the property names and this CLR namespace make up the wire contract;
    /// renaming either breaks calls to the server.
    /// </summary>
    [DataContract]
    public class ServiceSearchInfo
    {
        [DataMember]
        public string ServiceName { get; set; }

        [DataMember]
        public ProductEnum ProductId { get; set; }
    }

    [DataContract]
    public class GetPublishedServiceData
    {
        [DataMember]
        public string CentralUrl { get; set; }

        [DataMember]
        public string CreatedUser { get; set; }

        [DataMember]
        public string ServiceName { get; set; }

        [DataMember]
        public ProductEnum ProductId { get; set; }
    }

    [DataContract]
    public class PublishedServiceData
    {
        [DataMember]
        public string ServiceName { get; set; }

        [DataMember]
        public string ServiceDescription { get; set; }

        [DataMember]
        public ProductEnum ProductId { get; set; }

        [DataMember]
        public string CentralUrl { get; set; }

        [DataMember]
        public string CreatedUser { get; set; }

        /// <summary>
        /// The WSDL address of the published service.
        /// </summary>
        [DataMember]
        public string ServiceUrl { get; set; }
    }

    [ServiceContract]
    public interface IMetaService
    {
        [OperationContract]
        PublishedServiceData[] GetSpecificServices(ServiceSearchInfo[] searchInfo);

        [OperationContract]
        PublishedServiceData[] GetPublishedServicesList(GetPublishedServiceData filter);

        /// <summary>
        /// Returns the server's answer; a failed call throws rather than returning false.
        /// </summary>
        [OperationContract]
        bool DeletePublishedService(string serviceName, ProductEnum productId, string userName);
    }
}

namespace BrineRio.ClientTools.WcfProxies
{
    using BrineRio.ClientTools.WcfProxies.MetaServiceReference;

    /// <summary>
    /// Client of a server's meta service: which services are published, and deleting them.
    /// </summary>
    public class MetaService
    {
        private readonly ServiceConfiguration mConfiguration;

        /// <summary>
        /// The proxy holds no channel; each call opens and closes its own.
        /// </summary>
        public MetaService(ServiceConfiguration configuration)
        {
            mConfiguration = configuration;
        }

        public PublishedServiceData[] GetSpecificServices(ServiceSearchInfo[] searchInfo)
        {
            // "MetaService" becomes "<ServiceUrl>/MetaService.svc".
            return mConfiguration.Call<IMetaService, PublishedServiceData[]>("MetaService", c => c.GetSpecificServices(searchInfo));
        }

        public PublishedServiceData[] GetPublishedServicesList(GetPublishedServiceData filter)
        {
            return mConfiguration.Call<IMetaService, PublishedServiceData[]>("MetaService", c => c.GetPublishedServicesList(filter));
        }

        public bool DeletePublishedService(string serviceName, ProductEnum productId, string userName)
        {
            return mConfiguration.Call<IMetaService, bool>("MetaService", c => c.DeletePublishedService(serviceName, productId, userName));
        }
    }
}
