/*
 * Exercises a Central site's document calls as one signed-in account. Save puts a small file into
 * the ShuttleFiles library and then sets its metadata. The tests use such files to check out and
 * check in, to ask the user's roles on a file, and to ask FileExists whether a file may get a new
 * version. The site comes from a class fixture shared by every test here, while the constructor
 * gives each test a newly logged-in context, so documents one test saves stay on the site for the
 * next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using CentralContext = Talberen.Central.Client.CentralContext;
using PoliciesAdaptor = Talberen.Central.Client.PoliciesAdaptor;
using EnumSPVersion = Talberen.Central.Client.Common.EnumSPVersion;
using EnuUserRolesOnFile = Talberen.Central.Documents.Document.EnuUserRolesOnFile;
using WindowsAuthentication = Talberen.Central.Client.WindowsAuthentication;
using Xunit;

namespace Enterprise.Tests.Central
{
    /// <summary>Documents of the Central site's libraries: check-out and check-in, and whether a file may get a new version.</summary>
    public class DocumentTests : IClassFixture<CentralSite>
    {
        readonly CentralSite site;
        readonly CentralContext context = new CentralContext();

        public DocumentTests(CentralSite site)
        {
            this.site = site;
            context.Login(new WindowsAuthentication { ApplicationUrl = new Uri(site.Url), UserName = "CENTRAL\\ann",
                ClientCredentials = new NetworkCredential("ann", "secret", "CENTRAL") }, 1001);
        }

        /// <summary>
        /// Each file's content is its own name, and it is uploaded with no properties. Its metadata
        /// is set by a second call afterwards, and the local temporary copy is deleted once both
        /// calls are done.
        /// </summary>
        string Save(string name, Dictionary<string, object> metadata)
        {
            string local = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllText(local, name);
            string url = site.Url + "/ShuttleFiles/" + name;
            context.SaveDocument(url, local, new Dictionary<string, object>(), Guid.Empty, "Shuttle Files");
            context.SetDocumentMetaInfo(url, metadata);
            File.Delete(local);
            return url;
        }

        [Fact]
        public void DocumentCheckedOutIsLockedUntilCheckedIn()
        {
            string url = Save("customer.txr", new Dictionary<string, object>());
            context.CheckOutDocument(url);
            // A second check-out of the same document must fail, with a message saying the
            // document is checked out.
            Assert.Contains("checked out", Assert.ThrowsAny<Exception>(() => context.CheckOutDocument(url)).Message);

            // Checking in and then out again shows the lock was released. The last check-in leaves
            // the document free on the shared site.
            context.CheckInDocument(url);
            context.CheckOutDocument(url);
            context.CheckInDocument(url);
        }

        /// <summary>The roles on a file that the run policies pass to the server, for the signed-in user.</summary>
        class FileRoles : PoliciesAdaptor
        {
            public FileRoles(WindowsAuthentication authentication) : base(authentication) { }
            /// <summary>
            /// Each helper passes one role name and leaves the other empty, so the inherited lookup
            /// is tested for one role at a time.
            /// </summary>
            public int Of(string createdBy) => GetUserRolesListOnFile(createdBy, string.Empty, null, EnumSPVersion.V15);
            public int OfReviewer(string reviewer) => GetUserRolesListOnFile(string.Empty, reviewer, null, EnumSPVersion.V15);
        }

        [Fact]
        public void CreatorRoleGoesOnlyToTheUserWhoseWholeNameIsTheAuthor()
        {
            var roles = new FileRoles(new WindowsAuthentication { UserName = "CENTRAL\\ann" });
            Assert.Equal((int)EnuUserRolesOnFile.Creator, roles.Of("CENTRAL\\ann"));
            // The second name has the first as a prefix, so a prefix or containment match would
            // grant the role; only the whole name may count.
            Assert.Equal((int)EnuUserRolesOnFile.None, roles.Of("CENTRAL\\anne"));
        }

        [Fact]
        public void ReviewerRoleGoesOnlyToTheUserWhoseWholeNameIsTheReviewer()
        {
            var roles = new FileRoles(new WindowsAuthentication { UserName = "CENTRAL\\ann" });
            // The reviewer value comes in lookup form, an id, then ;#, then the account. Only the
            // whole account after that marker is compared.
            Assert.Equal((int)(EnuUserRolesOnFile.None | EnuUserRolesOnFile.Reviewer), roles.OfReviewer("12;#CENTRAL\\ann"));
            Assert.Equal((int)EnuUserRolesOnFile.None, roles.OfReviewer("12;#CENTRAL\\anne"));
        }

        [Fact]
        public void SignedInUserIsTheCreatorOnlyOfAFileWhoseAuthorIsTheirWholeName()
        {
            // The same whole-name rule applies through the context, for the account it logged in
            // with.
            Assert.True(context.IsCurentUserCreatorOfFile("CENTRAL\\ann"));
            Assert.False(context.IsCurentUserCreatorOfFile("CENTRAL\\anne"));
        }

        [Fact]
        public void SignedInUserIsTheReviewerOnlyOfAFileWhoseReviewerIsTheirWholeName()
        {
            Assert.True(context.IsCurentUserReviewerOfFile("12;#CENTRAL\\ann"));
            Assert.False(context.IsCurentUserReviewerOfFile("12;#CENTRAL\\anne"));
        }

        [Fact]
        public void NewVersionIsAllowedOnlyForAFileWhoseShuttleFileNeedsNoRunner()
        {
            // A missing file returns false but still sets versioning to true.
            Assert.False(context.FileExists(site.Url + "/ShuttleFiles/missing.xls", out bool versioning));
            Assert.True(versioning);

            string shuttle = Save("material.txr", new Dictionary<string, object>());
            // A file without ShuttleFilePath metadata throws instead of returning an answer.
            Assert.Equal("The document has no ShuttleFilePath metadata property.", Assert.ThrowsAny<Exception>(() => context.FileExists(shuttle, out versioning)).Message);

            // An input file whose ShuttleFilePath points at the saved .txr file exists, and
            // versioning comes back false.
            string input = Save("material.xls", new Dictionary<string, object> { { "ShuttleFilePath", shuttle } });
            Assert.True(context.FileExists(input, out versioning));
            Assert.False(versioning);
        }
    }
}
