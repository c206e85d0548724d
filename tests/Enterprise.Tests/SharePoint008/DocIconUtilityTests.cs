using System.IO;
using Xunit;
using Enterprise.Tests.Core008;
using ZenteVex.SharePoint.Impl;

namespace Enterprise.Tests.SharePoint008
{
    /// <summary>The document icons read from the server's docicon.xml under the configured SharePointRoot.</summary>
    [Collection("SharePoint farm")]
    public class DocIconUtilityTests
    {
        [Fact]
        public void IconsAreReadFromAFileWithComments()
        {
            // The icons file must sit under SharePointRoot in template/xml/docicon.xml. The XML
            // comments inside both groups check that the reader skips non-Mapping nodes.
            using (var configuration = new ZenteVexConfiguration("<add key='SharePointRoot' value='{folder}' />"))
            {
                Directory.CreateDirectory(Path.Combine(configuration.Folder, "template", "xml"));
                File.WriteAllText(Path.Combine(configuration.Folder, "template", "xml", "docicon.xml"),
                    "<DocIcons><ByProgID><!-- Word --><Mapping Key='Word.Document' Value='icdoc.gif' /></ByProgID>"
                    + "<ByExtension><!-- PDF --><Mapping Key='pdf' Value='icpdf.gif' /></ByExtension></DocIcons>");
                // The extension is looked up without a leading dot.
                Assert.Equal("icpdf.gif", DocIconUtility.GetByExtension("pdf").Icon);
            }
        }
    }
}
