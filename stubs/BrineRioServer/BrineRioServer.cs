// Stand-in for the BrineRio server, which publishes transaction and query scripts as web services. The
// server can't be had: this program serves its meta, transaction and query services (the contracts the
// client proxies call) over WCF on 127.0.0.1, keeps each published script under the folder given by
// --store (the list of published services lives as long as the program), and answers with the address the published service's WSDL is served under.
// Usage: mono BrineRioServer.exe --port 8090 --store <folder>   (base address http://127.0.0.1:8090/BrineRio)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using BrineRio.ClientTools.WcfProxies.MetaServiceReference;
using BrineRio.ClientTools.WcfProxies.QueryServiceReference;
using BrineRio.ClientTools.WcfProxies.TransactionServiceReference;

namespace BrineRioServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class Server : IMetaService, ITransactionService, IQueryService
    {
        readonly string baseAddress;
        readonly string store;

        public Server(string baseAddress, string store)
        {
            this.baseAddress = baseAddress;
            this.store = store;
            Directory.CreateDirectory(store);
        }

        readonly List<PublishedServiceData> services = new List<PublishedServiceData>();

        /// <summary>Keeps the script and records the service; a service of that name is replaced only when overwriting is allowed.</summary>
        string Publish(ProductEnum product, string name, string description, string centralUrl, string user, bool overwrite, byte[] script, string extension)
        {
            if (string.IsNullOrEmpty(name)) throw new FaultException("A service name is required.");
            if (script == null || script.Length == 0) throw new FaultException("The script of service " + name + " is empty.");
            PublishedServiceData existing = services.FirstOrDefault(s => s.ServiceName.Equals(name, StringComparison.OrdinalIgnoreCase) && s.ProductId == product);
            if (existing != null && !overwrite) throw new FaultException("The service " + name + " is already published.");
            services.Remove(existing);
            File.WriteAllBytes(Path.Combine(store, name + extension), script);
            var published = new PublishedServiceData
            {
                ServiceName = name, ServiceDescription = description, ProductId = product, CentralUrl = centralUrl, CreatedUser = user,
                ServiceUrl = baseAddress + "/Services/" + Uri.EscapeDataString(name) + ".svc?wsdl"
            };
            services.Add(published);
            return published.ServiceUrl;
        }

        public string Publish(TransactionPublishParameters parameters, string serviceType)
        {
            return Publish(ProductEnum.SAPTransaction, parameters.ServiceName, parameters.ServiceDescription, parameters.CentralUrl, parameters.SapUser, parameters.OverwriteEnabled, parameters.TxRFile, ".txr");
        }

        public string Publish(QueryPublishParameters parameters)
        {
            return Publish(ProductEnum.SAPQuery, parameters.ServiceName, parameters.ServiceDescription, parameters.CentralSiteUrl, parameters.SapUser, parameters.OverwriteEnabled, parameters.QueryStream, ".qvw");
        }

        public PublishedServiceData[] GetSpecificServices(ServiceSearchInfo[] searchInfo)
        {
            return services.Where(s => searchInfo.Any(i => i.ProductId == s.ProductId && s.ServiceName.Equals(i.ServiceName, StringComparison.OrdinalIgnoreCase))).ToArray();
        }

        public PublishedServiceData[] GetPublishedServicesList(GetPublishedServiceData filter)
        {
            return services.Where(s => s.ProductId == filter.ProductId
                && (string.IsNullOrEmpty(filter.ServiceName) || s.ServiceName.Equals(filter.ServiceName, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(filter.CreatedUser) || string.Equals(s.CreatedUser, filter.CreatedUser, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(filter.CentralUrl) || string.Equals(s.CentralUrl, filter.CentralUrl, StringComparison.OrdinalIgnoreCase))).ToArray();
        }

        public bool DeletePublishedService(string serviceName, ProductEnum productId, string userName)
        {
            int removed = services.RemoveAll(s => s.ProductId == productId && s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
            return removed > 0;
        }

        public static int Main(string[] args)
        {
            int port = 8090;
            string store = Path.Combine(Directory.GetCurrentDirectory(), "brinerio");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--store") store = Path.GetFullPath(args[i + 1]);
            }
            string baseAddress = "http://127.0.0.1:" + port + "/BrineRio";
            var binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            // One host a service: Mono's WCF dispatches the requests of one HTTP listener to one endpoint.
            var server = new Server(baseAddress, store);
            foreach (Type contract in new[] { typeof(IMetaService), typeof(ITransactionService), typeof(IQueryService) })
            {
                var host = new ServiceHost(server, new Uri(baseAddress + "/" + contract.Name.Substring(1) + ".svc"));
                host.AddServiceEndpoint(contract, binding, string.Empty);
                host.Open();
            }
            Console.WriteLine("Listening on " + baseAddress);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }
}
