/*
 * Checks the file links that the explorer's tree writes into its page markup for files below the
 * folder it shows. Each test builds a small in-memory tree of directory and file nodes. It then
 * creates the tree with a list name, a folder path and a display mode, renders it with GetMarkup,
 * and looks for the file's path relative to that folder as a quoted string.
 */
using System;
using System.Collections;
using Xunit;
using Enterprise.Tests.Core008;
using ZenteVex.View;

namespace Enterprise.Tests.SharePoint008
{
    /// <summary>The explorer's tree of a document library folder, as its script is written into the page.</summary>
    [Collection("SharePoint farm")]
    public class TreeTreeTableServerImplTests : IDisposable
    {
        const string Site = "http://localhost/sites/explorer";
        readonly ZenteVexConfiguration configuration;

        public TreeTreeTableServerImplTests()
        {
            configuration = new ZenteVexConfiguration("<add key='UseSharePointToken' value='false' />");
            configuration.Farm("5a1e0000-0000-4000-8000-0000000000e2", "<Site Url='" + Site + "'><Web Name='' Title='Explorer' /></Site>");
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        [Fact]
        public void TreeModeLinksAFileOfASubfolderUnderThatSubfolder()
        {
            // A pending document of Contracts/2010/Spring, shown under its folder in the tree of Contracts/2010.
            NodeDirectoryImpl root = new NodeDirectoryImpl(1, "2010", null);
            // A child names its parent in its constructor and is also added to the parent's
            // children; both links are set here.
            NodeDirectoryImpl spring = new NodeDirectoryImpl(2, "Spring", root);
            root.AddChild(spring);
            // File properties go in a hashtable: the index id and the checked-out flag, which is
            // the string "false".
            spring.AddChild(new NodeFileImpl(3, "offer.doc", spring, new Hashtable { { "IndexId", 3 }, { "CheckedOutToCurrentUser", "false" } }));
            // The folder shown is "Contracts/2010" in "tree" mode, so the expected link is the
            // path below that folder with the subfolder included, not just the file name.
            TreeTreeTableServerImpl tree = new TreeTreeTableServerImpl("Contracts", root, "t1", Site, "Contracts", "{list}", "DispForm.aspx", "EditForm.aspx",
                10, 1, null, 0, "Contracts/2010", "tree", "/sites/explorer", false, null, null, null, null, "{list}", true, OverflowBehaviorType.AllPages, null);

            string markup = tree.GetMarkup("");

            Assert.Contains("\"2010/Spring/offer.doc\"", markup);
        }

        [Fact]
        public void FlatModeOfARootSiteLinksAFileUnderItsFolder()
        {
            NodeDirectoryImpl root = new NodeDirectoryImpl(1, "Contracts", null);
            // The file carries a server-relative URL. With "/" as the site path and "flat" mode,
            // the link is that URL less the list folder: "/Contracts/2010/offer.doc" becomes
            // "2010/offer.doc".
            root.AddChild(new NodeFileImpl(2, "offer.doc", root, new Hashtable { { "IndexId", 2 }, { "ServerUrl", "/Contracts/2010/offer.doc" } }));
            TreeTreeTableServerImpl tree = new TreeTreeTableServerImpl("Contracts", root, "t1", Site, "Contracts", "{list}", "DispForm.aspx", "EditForm.aspx",
                10, 1, null, 0, "Contracts", "flat", "/", false, null, null, null, null, "{list}", true, OverflowBehaviorType.AllPages, null);

            Assert.Contains("\"2010/offer.doc\"", tree.GetMarkup(""));
        }
    }
}
