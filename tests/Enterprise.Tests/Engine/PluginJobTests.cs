/*
 * Runs workflow action plug-ins against a farm described in XML, one test per plug-in behaviour,
 * and checks their effects on files and list items. The constructor builds a fresh configuration
 * for each test. Its farm holds an Orders list with one item carrying the form XML, plus the
 * libraries and lists that the plug-ins read or write. RaiseEvent loads the plug-in assembly by
 * its full name and calls its factory's EventRaised through reflection, with item 1 of Orders as
 * the current item, so every plug-in acts on that item. Results are then read back through new
 * SPSite and SPWeb objects.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;
using Enterprise.Tests.Core008;
using Microsoft.SharePoint;
using Xunit;

namespace Enterprise.Tests.Engine
{
    /// <summary>
    /// Action steps that work on files and on the item's form XML, dispatched as the engine does: DalsaLin by the
    /// name the engine asks for, its WFPluginFactory finding the class by name in the plug-in directory's plugindesc.xml.
    /// </summary>
    [Collection("SharePoint farm")]
    public class PluginJobTests : IDisposable
    {
        const string Site = "http://localhost/sites/pluginjobs";
        const string ListId = "5a1e0000-0000-4000-8000-0000000000f1";
        /// <summary>
        /// Two my:line rows with quantities 2 and 3, so the stylesheet's sum is 5; the second item
        /// name holds double quotes to exercise CSV quoting.
        /// </summary>
        const string Form = "<my:myFields xmlns:my='http://schemas.example/order'><my:customer>Acme</my:customer>"
            + "<my:line><my:item>Pen</my:item><my:qty>2</my:qty></my:line><my:line><my:item>Ink \"blue\"</my:item><my:qty>3</my:qty></my:line></my:myFields>";
        /// <summary>
        /// Text output with the sum of every my:qty: for Form this yields total=5.
        /// </summary>
        const string Xsl = "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform' xmlns:my='http://schemas.example/order'>"
            + "<xsl:output method='text'/><xsl:template match='/'>total=<xsl:value-of select='sum(//my:qty)'/></xsl:template></xsl:stylesheet>";
        readonly ZenteVexConfiguration configuration;

        /// <summary>
        /// Embeds the text as UTF-8 in Base64 inside a File element of the farm XML; the name goes
        /// between single quotes, so it must not contain one.
        /// </summary>
        static string File64(string name, string text)
        {
            return "<File Name='" + name + "'>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "</File>";
        }

        public PluginJobTests()
        {
            // PluginDirectory is the test's own output directory, so the plug-ins are taken from
            // the build output.
            configuration = new ZenteVexConfiguration("<add key='PluginDirectory' value='" + AppDomain.CurrentDomain.BaseDirectory + "' />"
                + "<add key='UseSharePointToken' value='false' />"
                + "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />");
            // Form is escaped with SecurityElement.Escape because it sits as text inside a Value
            // element of the farm XML. Reports has an empty 2024 folder for the upload tests.
            // Lines starts with one row (Pen, qty 1, no customer) that the key-based export must
            // update rather than duplicate.
            configuration.Farm(
                "<Farm><WebApplication Name='SharePoint - 80' Url='http://localhost'>"
                + "<Site Id='5a1e0000-0000-4000-8000-0000000000f2' Url='" + Site + "'><Web Id='5a1e0000-0000-4000-8000-0000000000f3' Name='' Title='Plugins'>"
                + "<User Id='1' LoginName='DEMO\\admin' Name='Admin' Email='admin@localhost' />"
                + "<List Title='Orders' Url='Lists/Orders' Template='100' Id='" + ListId + "'>"
                + "<Field Name='FormXml' DisplayName='FormXml' Type='Note' /><Field Name='Summary' DisplayName='Summary' Type='Note' />"
                + "<Field Name='ExitCode' DisplayName='ExitCode' Type='Number' /><Field Name='Output' DisplayName='Output' Type='Note' />"
                + "<Field Name='Owner' DisplayName='Owner' Type='User' /><Item Id='1'><Value Name='Title'>First</Value><Value Name='Owner'>1;#Admin</Value><Value Name='FormXml'>" + SecurityElement.Escape(Form) + "</Value></Item>"
                + "</List>"
                + "<List Title='Styles' Url='Styles' Template='101'><Item Id='1'>" + File64("total.xsl", Xsl) + "</Item></List>"
                + "<List Title='Reports' Url='Reports' Template='101'><Folder Url='2024' /></List>"
                + "<List Title='Lines' Url='Lists/Lines' Template='100'><Field Name='item' DisplayName='item' Type='Text' /><Field Name='qty' DisplayName='qty' Type='Text' />"
                + "<Field Name='customer' DisplayName='customer' Type='Text' /><Field Name='Owner' DisplayName='Owner' Type='User' /><Item Id='1'><Value Name='item'>Pen</Value><Value Name='qty'>1</Value></Item></List>"
                + "<List Title='Templates' Url='Templates' Template='101'><Item Id='1'>" + File64("letter.txt", "Dear NAME, your order NUMBER ships.") + "</Item></List>"
                + "</Web></Site></WebApplication></Farm>");
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        /// <summary>
        /// What WFAssignment hands the factory for an action step on item 1 of Orders, outside a web request (as when
        /// svservice completes the assignment before it).
        /// </summary>
        static bool RaiseEvent(string pluginName, string arguments)
        {
            // Loaded by full name, so only the assembly with this version and public key token
            // matches.
            Assembly plugins = Assembly.Load("DalsaLin, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68");
            Type factoryType = plugins.GetType("ZenteVex.Plugin.WFPluginFactory");
            // The false argument restricts the lookup to a public constructor.
            object factory = Activator.CreateInstance(factoryType, false);
            // Site-relative URL, an empty GUID, the list title, the list GUID and item id joined
            // by a semicolon, and the authority: together they make item 1 of Orders the current
            // item.
            object[] definition = { "/sites/pluginjobs", Guid.Empty.ToString(), "Orders", ListId + ";1", "http://localhost" };
            // The arguments string is the third entry, a comma-separated list of key=value pairs;
            // the other values are passed as they are.
            object[] step = { 7L, 8L, arguments, null, null, 3 };
            try
            {
                return (bool)factoryType.GetMethod("EventRaised").Invoke(factory,
                    new object[] { "DalsaLin", "", pluginName, definition, step, null });
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the plug-in's own exception so tests can assert on its message rather
                // than on the reflection wrapper.
                throw e.InnerException;
            }
        }

        static SPListItem Order(SPWeb web)
        {
            return web.Lists["Orders"].GetItemById(1);
        }

        [Fact]
        public void XslTransformationWritesTheTransformedColumnToTheFileAndTheColumn()
        {
            // Both a file and a column are given, so the same result goes to each.
            string file = Path.Combine(configuration.Folder, "out", "total.xml");
            Assert.True(RaiseEvent("XslTransformation", "xmlcolumn=FormXml,xslsite=" + Site + ",xsldocumentlibrary=Styles,xslfile=total.xsl,file=" + file + ",column=Summary"));

            // With these targets the result starts with an XML declaration and CRLF, although the
            // stylesheet's output method is text; 5 is 2 + 3 from the two qty elements.
            const string Declared = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\" ?>\r\ntotal=5";
            Assert.Equal(Declared, File.ReadAllText(file));
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
                Assert.Equal(Declared, Order(web)["Summary"]);

            // Without the declaration, to the column alone.
            Assert.True(RaiseEvent("XslTransformation", "xmlcolumn=FormXml,xslsite=" + Site + "/,xsldocumentlibrary=Styles,xslfile=total.xsl,column=Summary,omitxmldeclaration=yes"));
            // The second call's site URL ended in a slash and still resolved the stylesheet
            // library.
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
                Assert.Equal("total=5", Order(web)["Summary"]);
        }

        [Fact]
        public void XslTransformationNeedsAFileOrAColumnAndTheStyleSheet()
        {
            // Leaving out both file and column gives this exact message; leaving out xslfile gives
            // a message naming that key.
            Assert.Equal("[XslTransformationPlugin] Missing Parameters, please review your workflow.xml file",
                Assert.ThrowsAny<Exception>(() => RaiseEvent("XslTransformation", "xmlcolumn=FormXml,xslsite=" + Site + ",xsldocumentlibrary=Styles,xslfile=total.xsl")).Message);
            Assert.Contains("xslfile", Assert.ThrowsAny<Exception>(() => RaiseEvent("XslTransformation", "xmlcolumn=FormXml,xslsite=" + Site + ",xsldocumentlibrary=Styles,column=Summary")).Message);
        }

        [Fact]
        public void ReplaceStringFillsTheTemplateIntoAFileOrALibrary()
        {
            // The template from the library, to the file system.
            string file = Path.Combine(configuration.Folder, "letter.txt");
            // NAME becomes the customer name and NUMBER 42; with index 2 absent, the word ships is
            // left in place.
            Assert.True(RaiseEvent("ReplaceString", "sourcepath=" + Site + "/Templates/letter.txt,destinationpath=" + file
                + ",search0=NAME,replace0=Acme,search1=NUMBER,replace1=42,search3=ships,replace3=waits"));
            // The numbered pairs end at the first one missing.
            Assert.Equal("Dear Acme, your order 42 ships.", File.ReadAllText(file));

            // The template from the file system, into a library.
            Assert.True(RaiseEvent("ReplaceString", "sourcepath=" + file + ",destinationsite=" + Site + ",destinationfolder=Templates,destinationname=acme.txt,search0=Acme,replace0=Beta"));
            // destinationfolder names the library and destinationname the new file; the customer
            // name from the first output becomes Beta.
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
                Assert.Equal("Dear Beta, your order 42 ships.", Encoding.UTF8.GetString(web.GetFile("Templates/acme.txt").OpenBinary()));
        }

        [Fact]
        public void ExportRepeatingGroupToFileWritesTheFormsRowsAsCsv()
        {
            string file = Path.Combine(configuration.Folder, "lines.csv");
            // Each //my:line match becomes a CSV row, and the merge XPath adds the single customer
            // value to every row.
            Assert.True(RaiseEvent("ExportRepeatingGroupToFile", "filepath=" + file + ",repeatingelement=//my:line,merge=/my:myFields/my:customer"));

            // The header holds the child names plus the merged element's name. Every value is
            // quoted, embedded quotes are doubled, and each row, the last included, ends with
            // Environment.NewLine.
            Assert.Equal(string.Join(Environment.NewLine, "\"item\",\"qty\",\"customer\"", "\"Pen\",\"2\",\"Acme\"", "\"Ink \"\"blue\"\"\",\"3\",\"Acme\"", ""),
                File.ReadAllText(file));
        }
    
        [Fact]
        public void CommandLineRunsTheProgramAndKeepsItsExitCodeAndOutputOnTheItem()
        {
            // The arguments pair is wrapped in double quotes inside the argument string; the shell
            // prints one line and exits with 3.
            Assert.True(RaiseEvent("CommandLine", "command=/bin/sh,\"arguments=-c 'echo exported; exit 3'\",exitcodecolumn=ExitCode,outputcolumn=Output"));

            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
            {
                SPListItem item = Order(web);
                // The exit code sits in a Number column, so it is converted to int before the
                // comparison.
                Assert.Equal(3, Convert.ToInt32(item["ExitCode"]));
                // Output is stored as written, including the trailing newline from echo.
                Assert.Equal("exported\n", item["Output"]);
            }
        }

        [Fact]
        public void UploadDocumentPutsTheFileIntoTheLibraryFolderAndReplacesItOnlyWhenAsked()
        {
            string file = Path.Combine(configuration.Folder, "q1.txt");
            File.WriteAllText(file, "first");
            // The site has a trailing slash and the folder has slashes on both ends; the later
            // calls leave these out and reach the same folder.
            Assert.True(RaiseEvent("UploadDocument", "site=" + Site + "/,list=Reports,folder=/2024/,file=" + file));

            File.WriteAllText(file, "second");
            // Without replace, uploading a name that already exists fails with a message
            // containing already exists.
            Assert.Contains("already exists", Assert.ThrowsAny<Exception>(() => RaiseEvent("UploadDocument", "site=" + Site + ",list=Reports,folder=2024,file=" + file)).Message);
            Assert.True(RaiseEvent("UploadDocument", "site=" + Site + ",list=Reports,folder=2024,file=" + file + ",replace=yes"));

            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
                Assert.Equal("second", Encoding.UTF8.GetString(web.GetFile("Reports/2024/q1.txt").OpenBinary()));
        }
    
        [Fact]
        public void PluginHelperSavesANewFileIntoTheLibraryFolder()
        {
            // Called directly rather than through RaiseEvent, with null passed to the constructor;
            // the folder is given relative to the site.
            new ZenteVex.PluginHelper.PluginUtil(null).saveFile(Encoding.UTF8.GetBytes("q2"), "q2.txt", Site, "Reports/2024");

            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
                Assert.Equal("q2", Encoding.UTF8.GetString(web.GetFile("Reports/2024/q2.txt").OpenBinary()));
        }
    
        [Fact]
        public void ExportRepeatingGroupUpdatesTheRowsItsKeyFindsAndAddsTheOthers()
        {
            // site=. targets the current item's web. keycolumn=item matches rows by the item
            // column: Pen updates row 1 from qty 1 to 2, and Ink, which is not found, is added as
            // row 2.
            Assert.True(RaiseEvent("ExportRepeatingGroup", "site=.,list=Lines,repeatingelement=//my:line,keycolumn=item,merge=/my:myFields/my:customer"));

            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
            {
                SPList lines = web.Lists["Lines"];
                Assert.Equal(2, lines.Items.Count);
                SPListItem pen = lines.GetItemById(1);
                // The customer comes from the merge XPath and is filled on the updated row as well
                // as on the new one.
                Assert.Equal(new object[] { "Pen", "2", "Acme" }, new[] { pen["item"], pen["qty"], pen["customer"] });
                SPListItem ink = lines.GetItemById(2);
                Assert.Equal(new object[] { "Ink \"blue\"", "3", "Acme" }, new[] { ink["item"], ink["qty"], ink["customer"] });
            }
        }

        [Fact]
        public void SetColumnWritesADollarValueAndAnEmptyValue()
        {
            // The dollar sign is stored literally.
            Assert.True(RaiseEvent("SetColumn", "Summary=$5.00"));
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
                Assert.Equal("$5.00", Order(web)["Summary"]);

            // An empty value sets the column to an empty string, not null.
            Assert.True(RaiseEvent("SetColumn", "Summary="));
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
                Assert.Equal("", Order(web)["Summary"]);
        }

        [Fact]
        public void SetColumnWithProcessInheritanceWithoutAProcessNameSetsTheCurrentItem()
        {
            // No process name is among the arguments, so the column is set on the current item.
            Assert.True(RaiseEvent("SetColumnWithProcessInheritance", "Summary=Shipped"));
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
                Assert.Equal("Shipped", Order(web)["Summary"]);
        }

        [Fact]
        public void SetReferencedSharePointItemsColumnTakesTheCurrentSiteForAReferenceWithoutOne()
        {
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
            {
                SPListItem order = Order(web);
                SPList lines = web.Lists["Lines"];
                // Two references. The first names site, list and item; the second has no site
                // element, so the plug-in must use the current site for it. The item GUIDs are the
                // items' UniqueId values.
                order["FormXml"] = "<my:refs xmlns:my='http://schemas.example/order'>"
                    + "<my:ref><my:site>" + site.ID + "</my:site><my:list>" + ListId + "</my:list><my:item>" + order.UniqueId + "</my:item></my:ref>"
                    + "<my:ref><my:list>" + lines.ID + "</my:list><my:item>" + lines.GetItemById(1).UniqueId + "</my:item></my:ref></my:refs>";
                order.Update();
            }
            // Title is set on the item of each reference, one in Orders and one in Lines.
            Assert.True(RaiseEvent("SetReferencedSharePointItemsColumn", "siteguidxpath=//my:site,listguidxpath=//my:list,itemguidxpath=//my:item,column=Title,value=Shipped"));

            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
            {
                Assert.Equal("Shipped", Order(web)["Title"]);
                Assert.Equal("Shipped", web.Lists["Lines"].GetItemById(1)["Title"]);
            }
        }

        [Fact]
        public void UpdateSharePointListCopiesAUserColumnAsTheSameUser()
        {
            // Inserts a new row into Lines, which becomes item 2; its Owner user column is copied
            // from the Orders item.
            Assert.True(RaiseEvent("UpdateSharePointList", "operation=insert,site=" + Site + ",list=Lines"));

            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
                Assert.Equal("1;#DEMO\\admin", web.Lists["Lines"].GetItemById(2)["Owner"].ToString());
        }

        [Fact]
        public void UpdateSharePointListDeletesTheItemWhoseTitleHoldsAnAmpersand()
        {
            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
            {
                SPListItem order = Order(web);
                // The same Title with an ampersand goes on the current item and on a new Lines
                // row, item 2.
                order["Title"] = "R&D";
                order.Update();
                SPListItem line = web.Lists["Lines"].Items.Add();
                line["Title"] = "R&D";
                line.Update();
            }
            // The quoted [Title] on the right is filled from the current item's Title, so the
            // query matches the R&D row.
            Assert.True(RaiseEvent("UpdateSharePointList", "operation=delete,site=" + Site + ",list=Lines,query=[Title] == '[Title]'"));

            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
            {
                SPList lines = web.Lists["Lines"];
                // Only the R&D row is deleted; Pen remains.
                Assert.Equal(1, lines.Items.Count);
                Assert.Equal("Pen", lines.GetItemById(1)["item"]);
            }
        }
    }
}
