using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Web;
using Enterprise.Tests.Core008;
using Xunit;

namespace Enterprise.Tests.Engine
{
    /// <summary>
    /// The user-profile lookups the forms and the performer resolution make, through SVPortalSupport loaded by name
    /// as they load it: a profile property names a user of the web (the manager of the originator), or gives a value.
    /// </summary>
    [Collection("SharePoint farm")]
    public class UserProfileJobTests : IDisposable
    {
        /// <summary>
        /// The site URL is the request URL in GetUser and the URL argument of both lookups, so the
        /// web the users are looked up in comes from it.
        /// </summary>
        const string Site = "http://localhost/sites/profiles";
        static readonly Guid SiteId = new Guid("5a1e0000-0000-4000-8000-0000000000d1");
        static readonly Guid WebId = new Guid("5a1e0000-0000-4000-8000-0000000000d2");
        readonly ZenteVexConfiguration configuration;
        readonly object retriever;

        public UserProfileJobTests()
        {
            // Each test gets its own configuration, disposed in Dispose.
            configuration = new ZenteVexConfiguration("<add key='UseSharePointToken' value='false' />"
                + "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />");
            // Anna's manager, bob, is a user of the web, so his lookup succeeds. Carl's manager,
            // DEMO\nobody, is not a user, so that lookup gives null. Bob has no profile properties
            // at all.
            configuration.Farm(
                "<Farm><Properties>"
                + "<Property Key='UserProfile|DEMO\\anna|Manager' Value='DEMO\\bob' /><Property Key='UserProfile|DEMO\\anna|Department' Value='Sales' />"
                + "<Property Key='UserProfile|DEMO\\carl|Manager' Value='DEMO\\nobody' />"
                + "</Properties><WebApplication Name='SharePoint - 80' Url='http://localhost'>"
                + "<Site Id='" + SiteId + "' Url='" + Site + "'><Web Id='" + WebId + "' Name='' Title='Profiles'>"
                + "<User Id='1' LoginName='DEMO\\admin' Name='Admin' Email='admin@localhost' IsSiteAdmin='true' />"
                + "<User Id='2' LoginName='DEMO\\anna' Name='Anna' Email='anna@localhost' />"
                + "<User Id='3' LoginName='DEMO\\bob' Name='Bob' Email='bob@localhost' />"
                + "<User Id='4' LoginName='DEMO\\carl' Name='Carl' Email='carl@localhost' />"
                + "</Web></Site></WebApplication></Farm>");
            // Loaded by name and type name, as the product loads it. With false, only a public
            // parameterless constructor is used.
            retriever = Activator.CreateInstance(Assembly.LoadWithPartialName("SVPortalSupport").GetType("ZenteVex.SharePoint.Portal.Impl.UserProfileRetriever"), false);
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        /// <summary>GetUser as the performer resolution calls it, in a request of the site (a form being opened).</summary>
        IList GetUser(string theUser, string theColumn)
        {
            // GetUser needs a current request on the site. The context is cleared in finally, so
            // no later test sees it.
            HttpContext.Current = new HttpContext(new HttpRequest("", Site + "/default.aspx", ""), new HttpResponse(TextWriter.Null));
            try
            {
                // The argument order is site id, web id, user login, profile property, site URL.
                return (IList)retriever.GetType().GetMethod("GetUser").Invoke(retriever, new object[] { SiteId, WebId, theUser, theColumn, Site });
            }
            finally
            {
                HttpContext.Current = null;
            }
        }

        string GetAttribute(string theUser, string theColumn)
        {
            return (string)retriever.GetType().GetMethod("GetAttribute").Invoke(retriever, new object[] { Site, theUser, theColumn });
        }

        [Fact]
        public void ProfilePropertyNamesTheUserOfTheWeb()
        {
            IList manager = GetUser("DEMO\\anna", "Manager");
            // The first four entries are id, display name, login and email, taken from the web's
            // user record for the manager.
            Assert.Equal(new object[] { 3, "Bob", "DEMO\\bob", "bob@localhost" }, new[] { manager[0], manager[1], manager[2], manager[3] });
            Assert.Equal("Sales", GetAttribute("DEMO\\anna", "Department"));
        }

        [Fact]
        public void WhatCannotBeFoundGivesNull()
        {
            // A user not in the web, a property the profile lacks, no property asked for.
            Assert.Null(GetUser("DEMO\\carl", "Manager"));
            Assert.Null(GetUser("DEMO\\bob", "Manager"));
            Assert.Null(GetUser("DEMO\\anna", ""));
            // GetAttribute gives null both for a property the profile lacks and for a user with no
            // profile.
            Assert.Null(GetAttribute("DEMO\\bob", "Department"));
            Assert.Null(GetAttribute("DEMO\\zoe", "Department"));
        }
    }
}
