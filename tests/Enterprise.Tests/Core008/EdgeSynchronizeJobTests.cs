/*
 * Runs an edge synchronize row through its executor against a SOAP endpoint that records each call
 * and answers from two flags. The constructor starts the endpoint, writes an edge rules file
 * naming it as the only host with credentials, and declares a farm with one Manuals library. Each
 * test adds one document there, sets holdsCopy or refusesUpload, runs Synchronize, then checks the
 * recorded calls and the returned result. With both flags false, the endpoint reports that it
 * holds no copy and accepts uploads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Xunit;
using ZenteVex.Service;
using ZenteVex.SVCore;

namespace Enterprise.Tests.Core008
{
    /// <summary>
    /// The "edgesynchronize" row that a document change queues, run as svservice runs it: the
    /// document goes to the edge server (here a SOAP endpoint on this machine) named by the edge
    /// rules file, first by its hash, then, as the edge server holds no copy, packed in a cabinet.
    /// </summary>
    [Collection("SharePoint farm")]
    public class EdgeSynchronizeJobTests : IDisposable
    {
        const string Site = "http://localhost/sites/edgesync", LibraryId = "5a1e0000-0000-4000-8000-000000000081";
        readonly ZenteVexConfiguration configuration;
        readonly SoapService edge;
        readonly string edgeUrl;
        /// <summary>
        /// Calls are kept in arrival order. Answer adds to this list from the endpoint's side, so
        /// each add takes the lock.
        /// </summary>
        readonly List<XmlElement> calls = new List<XmlElement>();
        /// <summary>
        /// Both flags start false: no copy is held and uploads are accepted.
        /// </summary>
        bool holdsCopy, refusesUpload;

        public EdgeSynchronizeJobTests()
        {
            edge = new SoapService("/Server/", Answer);
            edgeUrl = edge.Url;
            configuration = new ZenteVexConfiguration("<add key='EdgeConfiguration' value='{folder}/edge.xml' />"
                + "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />");
            // The file has one host and no rules. The host's URL is the endpoint started above, so
            // a row naming any other server finds no credentials.
            File.WriteAllText(Path.Combine(configuration.Folder, "edge.xml"), "<Edge><Rules /><Hosts><Host Url='" + edgeUrl + "' Username='edge' Password='pw' Domain='DEMO' /></Hosts></Edge>");
            configuration.Farm("5a1e0000-0000-4000-8000-0000000000c1",
                "<Site Id='5a1e0000-0000-4000-8000-000000000080' Url='" + Site + "'><Web Id='5a1e0000-0000-4000-8000-000000000082' Name='' Title='Edge'>"
                + "<List Title='Manuals' Url='Manuals' Template='101' Id='" + LibraryId + "' />"
                + "</Web></Site>");
        }

        public void Dispose()
        {
            edge.Dispose();
            configuration.Dispose();
        }

        /// <summary>An edge server: CopyFile answers whether it holds a copy, AddFile whether it takes the upload.</summary>
        string Answer(XmlDocument request)
        {
            // The path is Envelope, then Body, then the operation element. Taking the first child
            // as the body requires that no SOAP header comes before it.
            XmlElement call = (XmlElement)request.DocumentElement.FirstChild.FirstChild;
            lock (calls) calls.Add(call);
            // AddFile answers the negation of refusesUpload; any other call, here CopyFile,
            // answers holdsCopy. For example, with both flags false, CopyFile gets false and
            // AddFile gets true.
            return "<" + call.LocalName + "Response xmlns='http://tempuri.org/'><" + call.LocalName + "Result>" + ((call.LocalName == "AddFile" ? !refusesUpload : holdsCopy) ? "true" : "false")
                + "</" + call.LocalName + "Result></" + call.LocalName + "Response>";
        }

        ServiceExecutorReturn Synchronize(string theServer)
        {
            // ReferenceId pairs the library id with item 1, the one document each test adds.
            // Server is the edge URL the row targets.
            string xml = "<?xml version='1.0' encoding='utf-16'?><EdgeSynchronizeExecutor xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>"
                + "<Url>" + Site + "</Url><ReferenceId>" + LibraryId + ";1</ReferenceId><Server>" + theServer + "</Server></EdgeSynchronizeExecutor>";
            // The executor is built only from the row's XML, so every value it uses must be in the
            // elements above.
            IServiceExecutor executor = (IServiceExecutor)new XmlSerializer(typeof(EdgeSynchronizeExecutor)).Deserialize(new StringReader(xml));
            return executor.Execute(new ServiceExecutorConfig(1, xml, null,
                GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(), new SVConfigurationContext(Site)));
        }

        [Fact]
        public void TheDocumentIsSentPackedWhenTheEdgeServerHasNoCopy()
        {
            byte[] content = Encoding.ASCII.GetBytes("Manual, edition 2");
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
                web.Lists["Manuals"].RootFolder.Files.Add("manual.txt", content);

            Assert.Equal(ServiceExecutorReturnResult.OK, Synchronize(edgeUrl).Type);
            Assert.Equal(new[] { "CopyFile", "AddFile" }, calls.ConvertAll(c => c.LocalName).ToArray());
            // The hash is the Base64 text of the content's MD5, and it must be the same in both
            // calls.
            string hash = Convert.ToBase64String(MD5.Create().ComputeHash(content));
            Assert.Equal(hash, calls[0]["theHash"].InnerText);
            Assert.Equal(Site + "/Manuals/manual.txt", calls[1]["theUrl"].InnerText);
            Assert.Equal(hash, calls[1]["theHash"].InnerText);
            Assert.Equal("true", calls[1]["theCabinet"].InnerText);
            string cabinet = Path.Combine(configuration.Folder, "sent.cab");
            // theData holds the cabinet as Base64. It is written to disk so that cabextract -p can
            // print the packed file to standard output.
            File.WriteAllBytes(cabinet, Convert.FromBase64String(calls[1]["theData"].InnerText));
            using (Process unpack = Process.Start(new ProcessStartInfo("cabextract", "-q -p \"" + cabinet + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot stall the
                // child process.
                Assert.Equal("Manual, edition 2", unpack.StandardOutput.ReadToEnd());
                unpack.WaitForExit();
            }
        }

        [Fact]
        public void OnlyTheHashGoesToAnEdgeServerWithACopyAndAnUnknownServerIsTriedLater()
        {
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
                web.Lists["Manuals"].RootFolder.Files.Add("manual.txt", Encoding.ASCII.GetBytes("Manual, edition 3"));

            // With a copy held, CopyFile answers true and no AddFile follows.
            holdsCopy = true;
            Assert.Equal(ServiceExecutorReturnResult.OK, Synchronize(edgeUrl).Type);
            Assert.Equal("CopyFile", Assert.Single(calls).LocalName);

            // No credentials in the edge rules for this server: asked again later, nothing sent.
            ServiceExecutorReturn unknown = Synchronize("http://127.0.0.1:1");
            Assert.Equal(ServiceExecutorReturnResult.Reschedule, unknown.Type);
            // There is still only one call, so the unknown server was never contacted.
            Assert.Single(calls);
        }

        [Fact]
        public void AnUploadTheEdgeServerRefusesIsTriedLater()
        {
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
                web.Lists["Manuals"].RootFolder.Files.Add("manual.txt", Encoding.ASCII.GetBytes("Manual, edition 4"));

            // CopyFile answers false and then AddFile answers false, so the row asks to be
            // rescheduled.
            refusesUpload = true;
            Assert.Equal(ServiceExecutorReturnResult.Reschedule, Synchronize(edgeUrl).Type);
            Assert.Equal(new[] { "CopyFile", "AddFile" }, calls.ConvertAll(c => c.LocalName).ToArray());
        }
    }
}
