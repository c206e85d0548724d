namespace BrineRio.ClientTools.WcfProxies
{
    using System;
    using System.Net;
    using System.ServiceModel;

    /// <summary>
    /// Server generations whose services the proxies can call.
    /// </summary>
    public enum ServerVersion
    {
        Default = 0,
        Version2014SP1
    }

    /// <summary>
    /// Where a BrineRio server runs and who calls it: the configured runner URL (for example
    /// "http://server/BrineRio") is the base address of its MetaService, TransactionService and
    /// QueryService endpoints.
    /// </summary>
    public class ServiceConfiguration
    {
        public ServiceConfiguration(string serviceUrl)
        {
            ServiceUrl = serviceUrl;
        }

        public string ServiceUrl { get; private set; }

        public NetworkCredential UserCredentials { get; set; }

        public ServerVersion ServerVersion { get; set; }

        /// <summary>
        /// Opens a client channel of the contract to the named service under the base address.
        /// </summary>
        internal TChannel CreateChannel<TChannel>(string serviceName)
        {
            var binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            if (ServiceUrl.StartsWith(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                binding.Security.Mode = BasicHttpSecurityMode.Transport;
            }
            var address = new EndpointAddress(ServiceUrl.TrimEnd('/') + "/" + serviceName + ".svc");
            var factory = new ChannelFactory<TChannel>(binding, address);
            if (UserCredentials != null)
            {
                factory.Credentials.Windows.ClientCredential = UserCredentials;
            }
            return factory.CreateChannel();
        }

        /// <summary>
        /// Runs one call on a new channel and closes it, aborting a faulted channel.
        /// </summary>
        internal TResult Call<TChannel, TResult>(string serviceName, Func<TChannel, TResult> call)
        {
            TChannel channel = CreateChannel<TChannel>(serviceName);
            var communicationObject = (ICommunicationObject)channel;
            try
            {
                TResult result = call(channel);
                communicationObject.Close();
                return result;
            }
            catch
            {
                communicationObject.Abort();
                throw;
            }
        }
    }
}
