using System;
using System.Data.SqlClient;
using System.Text;
using Microsoft.SharePoint;
using Xunit;
using Enterprise.Tests.Core008;
using ZenteVex.Core;
using ZenteVex.Model;

namespace Enterprise.Tests.SharePoint008
{
    /// <summary>
    /// The upload check of the upload pages, through the validator that StructureMap.config names:
    /// a new file may always be uploaded; over an existing one the workflow database is asked
    /// whether a process runs on its item (not here).
    /// </summary>
    [Collection("SharePoint farm")]
    public class UploadValidatorTests : IDisposable
    {
        const string Site = "http://localhost/sites/docs";
        const string SiteId = "5a1e0000-0000-4000-8000-0000000000d1";
        const string WebId = "5a1e0000-0000-4000-8000-0000000000d2";
        readonly ZenteVexConfiguration configuration;

        public UploadValidatorTests()
        {
            // The workflow database cannot be reached, so any question put to it fails with a
            // SqlException. That failure is the test's proof that it was asked.
            configuration = new ZenteVexConfiguration(ZenteVexConfiguration.UnreachableDatabase);
            configuration.Farm("5a1e0000-0000-4000-8000-0000000000c1",
                "<Site Id='" + SiteId + "' Url='" + Site + "'><Web Id='" + WebId + "' Name='' Title='Docs'>"
                + "<List Title='Shared Documents' Url='Shared Documents' Template='101' Id='5a1e0000-0000-4000-8000-000000000031' />"
                + "</Web></Site>");
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        [Fact]
        public void ANewFileMayBeUploadedAndAnExistingOneAsksTheWorkflowDatabase()
        {
            // The validator comes from the instance factory, so this checks whatever type
            // StructureMap.config maps IUploadValidator to.
            IUploadValidator validator = (IUploadValidator)InstanceFactory.GetInstance().GetClassInstance(typeof(IUploadValidator));

            // Nothing exists at this path yet, so the answer comes without the database; asking it
            // would have thrown here.
            Assert.True(validator.IsUploadValid(SiteId, WebId, "Shared Documents/plan.txt"));

            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
            {
                // With plan.txt in the library, the same check becomes an upload over an existing
                // file.
                web.Lists["Shared Documents"].RootFolder.Files.Add("plan.txt", Encoding.UTF8.GetBytes("plan"));
            }
            Exception error = Assert.ThrowsAny<Exception>(() => validator.IsUploadValid(SiteId, WebId, "Shared Documents/plan.txt"));
            // The SqlException may arrive wrapped, so inner exceptions are followed until one is
            // found or the chain ends.
            while (error.InnerException != null && !(error is SqlException))
            {
                error = error.InnerException;
            }
            Assert.IsType<SqlException>(error);
        }
    }
}
