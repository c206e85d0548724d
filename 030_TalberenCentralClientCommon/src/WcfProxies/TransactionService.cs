namespace BrineRio.ClientTools.WcfProxies.TransactionServiceReference
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// Property names, including the mixed case of TxRFile and TxrScriptName, are the wire names
    /// and must stay as the server knows them.
    /// </summary>
    [DataContract]
    public class TransactionPublishParameters
    {
        [DataMember]
        public string CentralUrl { get; set; }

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
        /// The whole script file travels inline as bytes.
        /// </summary>
        [DataMember]
        public byte[] TxRFile { get; set; }

        [DataMember]
        public string TxrScriptName { get; set; }

        [DataMember]
        public bool OverwriteEnabled { get; set; }

        [DataMember]
        public bool GenerateAsyncMethods { get; set; }
    }

    [ServiceContract]
    public interface ITransactionService
    {
        /// <summary>
        /// Publishes a transaction script as a web service and returns its WSDL address.
        /// </summary>
        [OperationContract]
        string Publish(TransactionPublishParameters parameters, string serviceType);
    }
}

namespace BrineRio.ClientTools.WcfProxies
{
    using BrineRio.ClientTools.WcfProxies.TransactionServiceReference;

    public class TransactionService
    {
        private readonly ServiceConfiguration mConfiguration;

        public TransactionService(ServiceConfiguration configuration)
        {
            mConfiguration = configuration;
        }

        public string Publish(TransactionPublishParameters parameters, string serviceType)
        {
            // Each call opens its own channel to "<ServiceUrl>/TransactionService.svc"; the result
            // is the WSDL address.
            return mConfiguration.Call<ITransactionService, string>("TransactionService", c => c.Publish(parameters, serviceType));
        }
    }
}
