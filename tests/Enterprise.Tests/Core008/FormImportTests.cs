using System;
using System.Collections;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Talberen.Solution;
using Xunit;
using ZenteVex.Core;
using ZenteVex.Form;
using ZenteVex.SVCore;

namespace Enterprise.Tests.Core008
{
    /// <summary>
    /// A form template as the form source hands it to the form processor that StructureMap.config
    /// names: the .xsn that the solution designer packs is expanded into the form's cache folder;
    /// the form's own search-and-replace settings are in the workflow database (not here).
    /// </summary>
    [Collection("SharePoint farm")]
    public class FormImportTests : IDisposable
    {
        const string Site = "http://localhost/sites/formimport";
        readonly ZenteVexConfiguration configuration;

        public FormImportTests()
        {
            configuration = new ZenteVexConfiguration(ZenteVexConfiguration.UnreachableDatabase);
            configuration.Farm("5a1e0000-0000-4000-8000-0000000000c1",
                "<Site Id='5a1e0000-0000-4000-8000-000000000050' Url='" + Site + "'><Web Id='5a1e0000-0000-4000-8000-000000000052' Name='' Title='Forms'>"
                + "<List Title='Order' Url='Order' Template='32111' Id='5a1e0000-0000-4000-8000-000000000051' />"
                + "</Web></Site>");
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        [Fact]
        public void TheTemplateIsExpandedUpToTheFormsSettings()
        {
            ISolutionModel solution = SolutionFactory.Create(new SolutionVersion(1, 0, 0), Path.Combine(configuration.Folder, "solution"),
                new Hashtable { ["PublishUrl"] = Site });
            string cache = Path.Combine(configuration.Folder, "cache");
            Directory.CreateDirectory(cache);
            string xsn = Path.Combine(cache, "Order.xsn");
            solution.CreateInfoPathFile(xsn);
            string publicFolder = Path.Combine(configuration.Folder, "public");

            IFormProcessor processor = (IFormProcessor)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormProcessor));
            Exception failure = Assert.ThrowsAny<Exception>(() => processor.Process(xsn, publicFolder, true, solution, new SVConfigurationContext(Site), null));

            // Expanded, then stopped at the form's settings in the workflow database (its connection is refused, or left
            // unnamed where an earlier lookup in this process read the settings without one): the cache is left empty for the next try.
            Assert.True(failure is SqlException || failure.Message == "The ConnectionString property has not been initialized.", failure.ToString());
            Assert.Empty(Directory.GetFileSystemEntries(cache));
        }
    }
}
