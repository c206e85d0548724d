/*
 * Checks that the web-service performer resolver, given a WSDL file and a method name, calls that
 * method and turns each user it returns into a four-element row. The constructor starts a local
 * SOAP service that answers GetApprover with a fixed array of three strings. It also writes a WSDL
 * whose single port points at that service and declares a farm with one site and one web. The test
 * queries through the resolver and compares the single row it gets back. xUnit builds a new
 * instance for each test, so each test gets its own service, WSDL and configuration, and Dispose
 * releases them afterwards.
 */
using System;
using System.Collections;
using System.IO;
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
        /// <summary>
        /// The farm definition and the resolver's configuration context both use this site URL, so
        /// the resolver looks in the site the farm declares.
        /// </summary>
        const string Site = "http://localhost/sites/wsquery";
        readonly ZenteVexConfiguration configuration;
        /// <summary>
        /// Kept as a field so Dispose can stop the endpoint after the test.
        /// </summary>
        readonly SoapService service;
        /// <summary>
        /// WSDL file path in the configuration's folder; the resolver reads it through the "wsdl="
        /// entry of its setting.
        /// </summary>
        readonly string wsdl;

        public PerformerWebServiceQueryTests()
        {
            // The service: GetApprover answers one user as name, login and email.
            service = new SoapService("/approvers/", request =>
                "<GetApproverResponse xmlns='urn:approvers'><GetApproverResult><string>Anna Berg</string><string>DEMO\\anna</string><string>anna@localhost</string></GetApproverResult></GetApproverResponse>");
            // The WSDL's soap:address carries this address, so a call built from the WSDL reaches
            // the local service.
            string url = service.Url + "/approvers/";
            configuration = new ZenteVexConfiguration("<add key='TempDirectory' value='{folder}' />"
                + "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />");
            // The site and web Guids declared here are the ones DoQuery receives below; change
            // both places together.
            configuration.Farm("5a1e0000-0000-4000-8000-0000000000f1",
                "<Site Id='5a1e0000-0000-4000-8000-0000000000f0' Url='" + Site + "'><Web Id='5a1e0000-0000-4000-8000-0000000000f2' Name='' Title='Query' /></Site>");
            wsdl = Path.Combine(configuration.Folder, "approvers.wsdl");
            // Minimal document/literal WSDL: GetApprover takes no parameters and returns an
            // ArrayOfString, a sequence of nillable strings. Its namespace and element names match
            // the canned response, so that reply reads back as three strings.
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
        }

        /// <summary>
        /// Runs after each test and releases the service and configuration created by the
        /// constructor.
        /// </summary>
        public void Dispose()
        {
            service.Dispose();
            configuration.Dispose();
        }

        /// <summary>A user returned as name, login and email keeps each in its own place.</summary>
        [Fact]
        public void UserReturnedAsNameLoginAndEmailKeepsEachInItsPlace()
        {
            // The setting is comma-separated key=value pairs; here it names the WSDL file and the
            // web method to call.
            PerformerResolutionManagerWebServiceQueryWithProtocolImpl resolver = new PerformerResolutionManagerWebServiceQueryWithProtocolImpl(
                "wsdl=" + wsdl + ",method=GetApprover", new SVConfigurationContext(Site));

            // Passes the farm's site and web Guids, a login and the method name; every other
            // argument is null.
            IList users = resolver.DoQuery(null, new Guid("5a1e0000-0000-4000-8000-0000000000f0"), new Guid("5a1e0000-0000-4000-8000-0000000000f2"),
                "DEMO\\bert", null, "GetApprover", null, null);

            // Assert.Single fails unless exactly one row comes back; each row is itself a list.
            IList user = (IList)Assert.Single(users);
            // The service sends no id, only three strings, so the row starts with 0, followed by
            // name, login and email in the order the service returned them.
            Assert.Equal(new object[] { 0, "Anna Berg", "DEMO\\anna", "anna@localhost" }, new ArrayList(user).ToArray());
        }
    }
}
