using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Talberen.Athena.AthenaEngine;
using Talberen.Athena.AthenaEngine.QueryResultWriter;
using Xunit;

namespace Enterprise.Tests.Athena
{
    /// <summary>Query results written to a list of a SharePoint site (the client object model stand-in's farm).</summary>
    public class SharePointListWriterTests : IDisposable
    {
        const string Site = "http://127.0.0.1/sites/athena-results";
        readonly AthenaQueryTests host = new AthenaQueryTests();
        /// <summary>
        /// A random name gives each test instance its own farm file, so one test's writes never
        /// show up in another's.
        /// </summary>
        readonly string farm = Path.Combine(Path.GetTempPath(), "athena-farm-" + Path.GetRandomFileName() + ".xml");
        /// <summary>
        /// Kept so Dispose can put back the value the process had before; a null value removes the
        /// variable.
        /// </summary>
        readonly string previousFarm = Environment.GetEnvironmentVariable("SHAREPOINT_CLIENT_FARM");

        public SharePointListWriterTests()
        {
            // Customers starts with one item, so a run without clearing keeps it first. Numbers
            // has no KNA1_NAME1 field and Archive grants only ViewListItems, so runs against
            // either must fail.
            File.WriteAllText(farm, $@"<Farm><Web Url=""{Site}"" Title=""Results"">
  <List Title=""Customers"" Url=""Lists/Customers"" BaseType=""GenericList"">
    <Field InternalName=""KNA1_KUNNR"" Type=""Text""/><Field InternalName=""KNA1_NAME1"" Type=""Text""/>
    <Item Id=""1""><Value Name=""KNA1_KUNNR"">0000009999</Value><Value Name=""KNA1_NAME1"">Old run</Value></Item></List>
  <List Title=""Numbers"" Url=""Lists/Numbers"" BaseType=""GenericList""><Field InternalName=""KNA1_KUNNR"" Type=""Text""/></List>
  <List Title=""Archive"" Url=""Lists/Archive"" BaseType=""GenericList"" Permissions=""ViewListItems"">
    <Field InternalName=""KNA1_KUNNR"" Type=""Text""/><Field InternalName=""KNA1_NAME1"" Type=""Text""/></List></Web></Farm>");
            Environment.SetEnvironmentVariable("SHAREPOINT_CLIENT_FARM", farm);
        }

        public void Dispose()
        {
            host.Dispose();
            Environment.SetEnvironmentVariable("SHAREPOINT_CLIENT_FARM", previousFarm);
            File.Delete(farm);
        }

        AthenaQuery Query(string list, bool clear)
        {
            AthenaQuery query = host.NewQuery("DE", ResultWriterType.SharePointList, Site);
            var writer = (SharePointListWriter)query.MobjResultWriter;
            writer.ResultDestination = list;
            writer.UseWinAuthentication = true;
            query.MobjAdvanceRunInfo.IsClearResultSource = clear;
            return query;
        }

        /// <summary>
        /// Loads the file again on every call, so it shows what the last run wrote. Single throws
        /// if the title is missing or an item has no KNA1_NAME1 value.
        /// </summary>
        string[] Names(string list) => XElement.Load(farm).Descendants("List").Single(l => (string)l.Attribute("Title") == list)
            .Elements("Item").Select(i => (string)i.Elements("Value").Single(v => (string)v.Attribute("Name") == "KNA1_NAME1")).ToArray();

        [Fact]
        public void RunAddsTheRowsToTheListAfterClearingIt()
        {
            Assert.True(Query("Customers", true).Run(AthenaQueryTests.Connector()));
            // Three rows in this order and no "Old run": clearing removed the item the farm file
            // started with.
            Assert.Equal(new[] { "Becker Berlin", "Hansa Hamburg", "Main Frankfurt" }, Names("Customers"));
        }

        [Fact]
        public void RunStopsBeforeWritingWhenAColumnHasNoFieldOrTheUserMayNotAdd()
        {
            Assert.Contains("KNA1.NAME1", Assert.ThrowsAny<Exception>(() => Query("Numbers", false).Run(AthenaQueryTests.Connector())).Message);
            Assert.Contains("Sp site add permission denied: Archive.", Assert.ThrowsAny<Exception>(() => Query("Archive", false).Run(AthenaQueryTests.Connector())).Message);
            // Neither failed run left an item in Numbers or Archive, so both stopped before the
            // first row.
            Assert.Empty(XElement.Load(farm).Descendants("List").Where(l => (string)l.Attribute("Title") != "Customers").Elements("Item"));

            // Without clearing, the earlier rows stay.
            Assert.True(Query("Customers", false).Run(AthenaQueryTests.Connector()));
            Assert.Equal(new[] { "Old run", "Becker Berlin", "Hansa Hamburg", "Main Frankfurt" }, Names("Customers"));
        }
    }
}
