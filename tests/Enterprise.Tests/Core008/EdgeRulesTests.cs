using System;
using System.IO;
using System.Web;
using Xunit;
using ZenteVex.Core;
using ZenteVex.EdgeSupport;

namespace Enterprise.Tests.Core008
{
    /// <summary>
    /// The edge server rules file named by the EdgeConfiguration setting, read through the
    /// implementation that StructureMap.config names.
    /// </summary>
    [Collection("SharePoint farm")]
    public class EdgeRulesTests : IDisposable
    {
        readonly ZenteVexConfiguration configuration;

        public EdgeRulesTests()
        {
            // {folder} stands for the configuration's own folder, where the next line writes
            // edge.xml.
            configuration = new ZenteVexConfiguration("<add key='EdgeConfiguration' value='{folder}/edge.xml' />");
            File.WriteAllText(Path.Combine(configuration.Folder, "edge.xml"), "<Edge><Rules>"
                + "<Rule IPAddress='10.1.0.0' SubnetMask='255.255.0.0' Host='http://127.0.0.1:8081' />"
                + "<Rule IPAddress='192.168.7.0' SubnetMask='255.255.255.0' Host='http://127.0.0.1:8082' />"
                + "</Rules><Hosts><Host Url='http://127.0.0.1:8081' Username='edge' Password='pw' Domain='DEMO' /></Hosts></Edge>");
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        /// <summary>A request from one client address.</summary>
        class ClientRequest : HttpWorkerRequest
        {
            readonly string address;
            public ClientRequest(string theAddress) { address = theAddress; }
            public override string GetRemoteAddress() { return address; }
            public override string GetUriPath() { return "/"; }
            public override string GetQueryString() { return ""; }
            public override string GetRawUrl() { return "/"; }
            public override string GetHttpVerbName() { return "GET"; }
            public override string GetHttpVersion() { return "HTTP/1.1"; }
            public override int GetRemotePort() { return 40000; }
            public override string GetLocalAddress() { return "127.0.0.1"; }
            public override int GetLocalPort() { return 80; }
            public override void SendStatus(int statusCode, string statusDescription) { }
            public override void SendKnownResponseHeader(int index, string value) { }
            public override void SendUnknownResponseHeader(string name, string value) { }
            public override void SendResponseFromMemory(byte[] data, int length) { }
            public override void SendResponseFromFile(string filename, long offset, long length) { }
            public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }
            public override void FlushResponse(bool finalFlush) { }
            public override void EndOfRequest() { }
        }

        static string[] HostsFor(IEdgeConfiguration theConfiguration, string theAddress)
        {
            // HttpContext builds Request from the worker request, so the lookup sees the given
            // address as the client's.
            return theConfiguration.GetEdgeHosts(new HttpContext(new ClientRequest(theAddress)).Request);
        }

        [Fact]
        public void ClientAddressPicksTheEdgeServersWhoseNetworkItIsIn()
        {
            IEdgeConfiguration edge = (IEdgeConfiguration)InstanceFactory.GetInstance().GetClassInstance(typeof(IEdgeConfiguration));

            Assert.Equal(new[] { "http://127.0.0.1:8081" }, HostsFor(edge, "10.1.200.3"));
            Assert.Equal(new[] { "http://127.0.0.1:8082" }, HostsFor(edge, "192.168.7.40"));
            Assert.Empty(HostsFor(edge, "10.2.0.1"));
            Assert.Empty(HostsFor(edge, "192.168.8.40"));

            Assert.Equal(new[] { "edge", "pw", "DEMO" }, edge.GetCredentials("http://127.0.0.1:8081"));
            // The second host appears in a rule but has no Hosts entry, so it has no credentials.
            Assert.Null(edge.GetCredentials("http://127.0.0.1:8082"));
        }
    }
}
