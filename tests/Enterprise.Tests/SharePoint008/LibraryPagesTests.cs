/*
 * Drives the library pages of a hosted site over HTTP and checks the farm file the site saves. The
 * constructor writes a farm with a source site holding Policies and a target site holding Imported
 * (one checked-out file) and Contracts (typed fields). Tests seed data through SPSite in-process,
 * start a SiteHost on the farm, post forms with PostBack or follow redirects, and read the result
 * through SavedWeb. One test calls the form field classes directly instead of going through a
 * page.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Xunit;
using Enterprise.Tests.Core008;
using ZenteVex.Model;
using ZenteVex.SharePoint.Impl;

namespace Enterprise.Tests.SharePoint008
{
    /// <summary>
    /// 008's document library pages as the site serves them (site/start.sh on WebHost), posting back
    /// what their forms send, over a farm file written here; the farm the site saved is read back
    /// through a copy.
    /// </summary>
    [Collection("SharePoint farm")]
    public class LibraryPagesTests : IDisposable
    {
        /// <summary>
        /// The same Department field is in Policies and Imported, so the import can carry its value
        /// across.
        /// </summary>
        const string Department = "<Field Name='Department' DisplayName='Department' Type='Text' />";
        readonly ZenteVexConfiguration configuration;
        readonly string folder;
        readonly string farm;

        public LibraryPagesTests()
        {
            // The product's configuration (the site reads the same registry): the account the pages open other sites with.
            configuration = new ZenteVexConfiguration(
                "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />");
            folder = configuration.Folder;
            // Farm returns the path of the farm file, which SavedWeb copies. Item 4 in Imported
            // has a fixed UniqueId for the launch page and a file checked out by user 3. Parties
            // in Contracts is a multi-value lookup into Imported by its Id.
            farm = configuration.Farm("5a1e0000-0000-4000-8000-0000000000a1",
                "<Site Url='http://localhost/sites/library-source'><Web Name='' Title='Source'>"
                + "<List Title='Policies' Url='Policies' Template='101' Id='5a1e0000-0000-4000-8000-0000000000a2'>" + Department + "</List></Web></Site>"
                + "<Site Url='http://localhost/sites/library-target'><Web Name='' Title='Target'><User Id='3' LoginName='DEMO\\anna' Name='Anna' />"
                + "<List Title='Imported' Url='Imported' Template='101' Id='5a1e0000-0000-4000-8000-0000000000a3'>" + Department
                + "<Item Id='4' UniqueId='5a1e0000-0000-4000-8000-0000000000a4'><File Name='terms.txt' CheckedOutBy='3'>dGVybXM=</File></Item></List>"
                + "<List Title='Contracts' Url='Contracts' Template='101'><Field Name='Signed' DisplayName='Signed' Type='Boolean' />"
                + "<Field Name='Due' DisplayName='Due' Type='DateTime' Required='TRUE' />"
                + "<Field Name='Parties' DisplayName='Parties' Type='Lookup' List='5a1e0000-0000-4000-8000-0000000000a3' Mult='TRUE' /></List></Web></Site>");
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        static string Hidden(HttpWebResponse response, string name)
        {
            // Finds the input by its id in the page HTML and returns its HTML-decoded value; with
            // no match the group value is an empty string. The response is disposed here.
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return WebUtility.HtmlDecode(Regex.Match(reader.ReadToEnd(), "id=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value);
        }

        /// <summary>Posts the page's form back (with its view state) and gives the redirect's target.</summary>
        static string PostBack(SiteHost host, string page, params string[] form)
        {
            // A GET first supplies the current view state, which the POST sends ahead of the given
            // form fields, given as alternating names and values.
            string state = Hidden(host.Get(page), "__VIEWSTATE");
            using (HttpWebResponse response = host.Post(page, new[] { "__VIEWSTATE", state }.Concat(form).ToArray()))
            {
                // Every post made through this helper must answer with a redirect; its Location
                // tells the test where the page sent the browser.
                Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
                return response.Headers["Location"];
            }
        }

        /// <summary>Opens the web of the farm as the site left it.</summary>
        SPWeb SavedWeb(string url)
        {
            // Each call copies the farm file to a new name and points SHAREPOINT_FARM at it, so
            // the web reflects the farm at that moment; callers dispose the returned SPWeb.
            string saved = Path.Combine(folder, "saved-" + Path.GetRandomFileName() + ".xml");
            File.Copy(farm, saved);
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", saved);
            return new SPSite(url).OpenWeb();
        }

        [Fact]
        public void ImportCopiesTheLibraryWithItsFoldersAndFields()
        {
            using (SPSite site = new SPSite("http://localhost/sites/library-source"))
            using (SPWeb web = site.OpenWeb())
            {
                SPFolder root = web.Lists["Policies"].RootFolder;
                // intro.txt gets Department HR and the HR subfolder holds leave.txt, so the import
                // must copy field values and subfolders.
                SPFile intro = root.Files.Add("intro.txt", Encoding.UTF8.GetBytes("intro"));
                intro.Item["Department"] = "HR";
                intro.Item.Update();
                root.SubFolders.Add("HR");
                root.SubFolders["HR"].Files.Add("leave.txt", Encoding.UTF8.GetBytes("leave"));
            }

            // Success is a redirect to the Source value. Path is the source library under the
            // given Authority, and Target is the library name in this site.
            using (SiteHost host = SiteHost.SharePoint(farm))
                Assert.Equal("/sites/library-target/Imported", PostBack(host, "/sites/library-target/_layouts/import_document_library.zentevex.aspx",
                    "Authority", "http://localhost", "Path", "sites/library-source/Policies", "Target", "Imported", "Source", "/sites/library-target/Imported"));

            using (SPWeb web = SavedWeb("http://localhost/sites/library-target"))
            {
                SPFolder root = web.Lists["Imported"].RootFolder;
                SPFile intro = root.Files["intro.txt"];
                Assert.Equal("intro", Encoding.UTF8.GetString(intro.OpenBinary()));
                Assert.Equal("HR", intro.Item["Department"]);
                Assert.Equal("leave", Encoding.UTF8.GetString(root.SubFolders["HR"].Files["leave.txt"].OpenBinary()));
            }
        }

        [Fact]
        public void ImportIntoAFolderThatHoldsOneOfItsFilesFailsInsteadOfSkippingTheRest()
        {
            using (SPSite site = new SPSite("http://localhost/sites/library-source"))
            using (SPWeb web = site.OpenWeb())
            {
                // The source HR folder holds two files, and the target's HR folder already holds
                // leave.txt.
                SPFolder hr = web.Lists["Policies"].RootFolder.SubFolders.Add("HR");
                hr.Files.Add("leave.txt", Encoding.UTF8.GetBytes("leave"));
                hr.Files.Add("rules.txt", Encoding.UTF8.GetBytes("rules"));
            }
            using (SPSite site = new SPSite("http://localhost/sites/library-target"))
            using (SPWeb web = site.OpenWeb())
                web.Lists["Imported"].RootFolder.SubFolders.Add("HR").Files.Add("leave.txt", Encoding.UTF8.GetBytes("old"));

            // A redirect anywhere but Source marks the failure; the test checks only that it is
            // not the success target.
            using (SiteHost host = SiteHost.SharePoint(farm))
                Assert.NotEqual("/sites/library-target/Imported", PostBack(host, "/sites/library-target/_layouts/import_document_library.zentevex.aspx",
                    "Authority", "http://localhost", "Path", "sites/library-source/Policies", "Target", "Imported", "Source", "/sites/library-target/Imported"));
        }

        [Fact]
        public void NewFolderIsMadeInTheRootFolderGivenOnlyOnOk()
        {
            const string Page = "/sites/library-target/_layouts/new_folder.zentevex.aspx";
            using (SiteHost host = SiteHost.SharePoint(farm))
            {
                // Cancel must not create Drafts; where this redirect goes is not checked.
                PostBack(host, Page, "Action", "Cancel", "SVFolderName", "Drafts", "RootFolder", "/sites/library-target/Imported", "Source", "/sites/library-target/Imported");
                Assert.Equal("/sites/library-target/Imported", PostBack(host, Page,
                    "Action", "OK", "SVFolderName", "Contracts", "RootFolder", "/sites/library-target/Imported", "Source", "/sites/library-target/Imported"));
            }

            using (SPWeb web = SavedWeb("http://localhost/sites/library-target"))
            {
                SPFolderCollection folders = web.Lists["Imported"].RootFolder.SubFolders;
                // Forms is filtered out because the library's own forms folder is among its
                // subfolders; only Contracts may remain.
                Assert.Equal(new[] { "Contracts" }, folders.Cast<SPFolder>().Select(f => f.Name).Where(n => n != "Forms").ToArray());
            }
        }

        [Fact]
        public void LaunchByGuidsOpensTheDocumentOrItsProperties()
        {
            // The list and item GUIDs are those of Imported and its item 4 in the farm file.
            const string Page = "/sites/library-target/_layouts/launch_file_guids.zentevex.aspx?ListGuid=5a1e0000-0000-4000-8000-0000000000a3&ItemGuid=5a1e0000-0000-4000-8000-0000000000a4";
            using (SiteHost host = SiteHost.SharePoint(farm))
            {
                using (HttpWebResponse document = host.Get(Page))
                    Assert.Equal("/sites/library-target/Imported/terms.txt", document.Headers["Location"]);
                using (HttpWebResponse properties = host.Get(Page + "&Display=Properties"))
                    Assert.Equal("/sites/library-target/Imported/Forms/DispForm.aspx?ID=4", properties.Headers["Location"]);
            }
        }

        /// <summary>
        /// The library's columns on the upload and check-in forms take what a browser posts: an
        /// unchecked Yes/No box (posted as nothing) saves No, a multiple lookup left empty saves no
        /// value, and a required date that is given passes.
        /// </summary>
        [Fact]
        public void FormColumnsTakeWhatTheBrowserPosts()
        {
            using (SPSite site = new SPSite("http://localhost/sites/library-target"))
            using (SPWeb web = site.OpenWeb())
            {
                SPFieldCollection fields = web.Lists["Contracts"].Fields;
                // Keys are svform_, then the field name, then the control's suffix. No Signed key
                // is posted, just as a browser sends nothing for an unchecked box.
                var posted = new KeyValuePairCollectionHashtableImpl(new Hashtable {
                    { "svform_Due_DateTimeFieldDate", "3/14/2024" }, { "svform_Parties_MultiLookupPicker", "" } });
                ArrayList pairs = new ArrayList();
                new SharePointFieldFormElementBooleanImpl(fields["Signed"]).Marshall(posted, pairs);
                new SharePointFieldFormElementLookupMultiImpl(fields["Parties"]).Marshall(posted, pairs);
                Assert.Equal(new[] { "Signed=False", "Parties=" }, pairs.Cast<SVKeyValuePair>().Select(p => p.Key + "=" + p.Value));
                // Validate returns null when the posted value raises no error.
                Assert.Null(new SharePointFieldFormElementDateTimeImpl(fields["Due"]).Validate(posted));
            }
        }

        [Fact]
        public void EditFormAfterAnUploadChecksTheDocumentInAndGoesBack()
        {
            // Opening the edit form with Mode=Upload and ID=4 checks the file in and redirects to
            // Source without any post.
            using (SiteHost host = SiteHost.SharePoint(farm))
            using (HttpWebResponse response = host.Get("/sites/library-target/Imported/Forms/EditForm.aspx?Mode=Upload&RootFolder=/sites/library-target/Imported&ID=4&Source=/sites/library-target/Imported"))
                Assert.Equal("/sites/library-target/Imported", response.Headers["Location"]);

            using (SPWeb web = SavedWeb("http://localhost/sites/library-target"))
                Assert.Null(web.Lists["Imported"].RootFolder.Files["terms.txt"].CheckedOutBy);
        }
    }
}
