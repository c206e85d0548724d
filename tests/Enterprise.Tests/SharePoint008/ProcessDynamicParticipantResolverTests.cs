/*
 * Checks that the dynamic SharePoint-list resolver fills the posted form values into its filter
 * and returns the users of the matching items as ActorInfo XML. The constructor declares a site
 * with two users and an Approvers list whose items each pair a department with a login. The test
 * posts a department that contains an ampersand and expects only the first item's approver back.
 */
using System;
using System.Collections;
using System.Xml;
using Xunit;
using Enterprise.Tests.Core008;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace Enterprise.Tests.SharePoint008
{
    /// <summary>
    /// The users that process_dynamic_participant_resolver offers for a swimlane resolved from a
    /// SharePoint list: the items that the swimlane's filter selects with the posted form fields,
    /// each giving the user in its column.
    /// </summary>
    [Collection("SharePoint farm")]
    public class ProcessDynamicParticipantResolverTests : IDisposable
    {
        /// <summary>
        /// Shared by the farm definition and the resolver setting, so both refer to the same site.
        /// </summary>
        const string Site = "http://localhost/sites/dynamic";
        readonly ZenteVexConfiguration configuration;

        public ProcessDynamicParticipantResolverTests()
        {
            configuration = new ZenteVexConfiguration(
                "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />");
            // In the farm markup the department is written as an XML entity, so the stored field
            // value is plain text with a literal ampersand.
            configuration.Farm("5a1e0000-0000-4000-8000-0000000000d1",
                "<Site Url='" + Site + "'><Web Name='' Title='Dynamic'>"
                + "<User Id='7' LoginName='DEMO\\anna' Name='Anna' Email='anna@localhost' IsSiteAdmin='true' />"
                + "<User Id='8' LoginName='DEMO\\bert' Name='Bert' Email='bert@localhost' />"
                + "<List Title='Approvers' Url='Lists/Approvers' Template='100'>"
                + "<Field Name='Department' DisplayName='Department' Type='Text' /><Field Name='Approver' DisplayName='Approver' Type='Text' />"
                + "<Item Id='1'><Value Name='Department'>R&amp;D</Value><Value Name='Approver'>DEMO\\anna</Value></Item>"
                + "<Item Id='2'><Value Name='Department'>Sales</Value><Value Name='Approver'>DEMO\\bert</Value></Item>"
                + "</List></Web></Site>");
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        /// <summary>A department with an ampersand selects its own approver, as any other department does.</summary>
        [Fact]
        public void FieldValueWithAmpersandSelectsItsItem()
        {
            // The setting names the list and the column that holds the user. In the query, the
            // bracketed name on the left is a list field and the quoted bracketed name on the
            // right is a form key, as the Dept entry below shows.
            PerformerResolutionManagerDynamicSharePointListQueryImpl resolver = new PerformerResolutionManagerDynamicSharePointListQueryImpl(
                "site=" + Site + ",list=Approvers,column=Approver,query=\"[Department] == '[Dept]'\"", new SVConfigurationContext(Site));
            Hashtable form = new Hashtable();
            // The key matches the bracketed name in the query; the value carries the raw
            // ampersand.
            form["Dept"] = "R&D";

            XmlDocument users = resolver.GetUsers(new KeyValuePairCollectionHashtableImpl(form));

            // The result is XML with one ActorInfo per selected item, each holding a
            // UserLoginName.
            XmlNodeList logins = users.SelectNodes("/ArrayOfActorInfo/ActorInfo/UserLoginName");
            // Exactly one login: the Sales item must not match, and the ampersand must not break
            // the comparison.
            Assert.Equal(1, logins.Count);
            Assert.Equal("DEMO\\anna", logins[0].InnerText);
        }
    }
}
