using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using Enterprise.Tests.Core008;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace Enterprise.Tests.SharePoint008
{
    /// <summary>
    /// A swimlane resolved by a web method that the configured WSDL describes: the users that the
    /// service returns, each as id, name, login and email, as every performer query hands them on.
    /// </summary>
    [Collection("SharePoint farm")]
    public class PerformerWebServiceQueryTests : IDisposable
    {
        const string Site = "http://localhost/sites/wsquery";
        readonly ZenteVexConfiguration configuration;
        readonly HttpListener service = new HttpListener();
        readonly string wsdl;

        public PerformerWebServiceQueryTests()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/approvers/";
            free.Stop();
            configuration = new ZenteVexConfiguration("<add key='TempDirectory' value='{folder}' />"
                + "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />");
            configuration.Farm("5a1e0000-0000-4000-8000-0000000000f1",
                "<Site Id='5a1e0000-0000-4000-8000-0000000000f0' Url='" + Site + "'><Web Id='5a1e0000-0000-4000-8000-0000000000f2' Name='' Title='Query' /></Site>");
            wsdl = Path.Combine(configuration.Folder, "approvers.wsdl");
            File.WriteAllText(wsdl, "<definitions xmlns='http://schemas.xmlsoap.org/wsdl/' xmlns:soap='http://schemas.xmlsoap.org/wsdl/soap/'"
                + " xmlns:s='http://www.w3.org/2001/XMLSchema' xmlns:tns='urn:approvers' targetNamespace='urn:approvers'>"
                + "<types><s:schema elementFormDefault='qualified' targetNamespace='urn:approvers'>"
                + "<s:element name='GetApprover'><s:complexType /></s:element>"
                + "<s:element name='GetApproverResponse'><s:complexType><s:sequence><s:element minOccurs='0' name='GetApproverResult' type='tns:ArrayOfString' /></s:sequence></s:complexType></s:element>"
                + "<s:complexType name='ArrayOfString'><s:sequence><s:element minOccurs='0' maxOccurs='unbounded' name='string' nillable='true' type='s:string' /></s:sequence></s:complexType>"
                + "</s:schema></types>"
                + "<message name='GetApproverSoapIn'><part name='parameters' element='tns:GetApprover' /></message>"
                + "<message name='GetApproverSoapOut'><part name='parameters' element='tns:GetApproverResponse' /></message>"
                + "<portType name='ApproversSoap'><operation name='GetApprover'><input message='tns:GetApproverSoapIn' /><output message='tns:GetApproverSoapOut' /></operation></portType>"
                + "<binding name='ApproversSoap' type='tns:ApproversSoap'><soap:binding transport='http://schemas.xmlsoap.org/soap/http' />"
                + "<operation name='GetApprover'><soap:operation soapAction='urn:approvers/GetApprover' style='document' /><input><soap:body use='literal' /></input><output><soap:body use='literal' /></output></operation></binding>"
                + "<service name='Approvers'><port name='ApproversSoap' binding='tns:ApproversSoap'><soap:address location='" + url + "' /></port></service>"
                + "</definitions>");
            service.Prefixes.Add(url);
            service.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            service.Close();
            configuration.Dispose();
        }

        /// <summary>The service: GetApprover answers one user as name, login and email.</summary>
        void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = service.GetContext();
                    byte[] answer = Encoding.UTF8.GetBytes("<?xml version='1.0' encoding='utf-8'?><soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Body>"
                        + "<GetApproverResponse xmlns='urn:approvers'><GetApproverResult><string>Anna Berg</string><string>DEMO\\anna</string><string>anna@localhost</string></GetApproverResult></GetApproverResponse>"
                        + "</soap:Body></soap:Envelope>");
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }
            catch (HttpListenerException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>A user returned as name, login and email keeps each in its own place.</summary>
        [Fact]
        public void UserReturnedAsNameLoginAndEmailKeepsEachInItsPlace()
        {
            PerformerResolutionManagerWebServiceQueryWithProtocolImpl resolver = new PerformerResolutionManagerWebServiceQueryWithProtocolImpl(
                "wsdl=" + wsdl + ",method=GetApprover", new SVConfigurationContext(Site));

            IList users = resolver.DoQuery(null, new Guid("5a1e0000-0000-4000-8000-0000000000f0"), new Guid("5a1e0000-0000-4000-8000-0000000000f2"),
                "DEMO\\bert", null, "GetApprover", null, null);

            IList user = (IList)Assert.Single(users);
            Assert.Equal(new object[] { 0, "Anna Berg", "DEMO\\anna", "anna@localhost" }, new ArrayList(user).ToArray());
        }
    }
}
