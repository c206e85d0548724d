using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace Enterprise.Tests.Migrate
{
    /// <summary>
    /// svmigrate's backup through its own Main on the SharePoint stand-in: the site, its webs and their lists are
    /// written to the backup file by GUID, under the host given with -w; a list without an Id in the farm file keeps
    /// its GUID from load to load, so a second run writes the same backup.
    /// </summary>
    [Collection("SharePoint farm")]
    public class SvMigrateTests
    {
        static void Main(params string[] args)
        {
            Assembly.Load("svmigrate").EntryPoint.Invoke(null, new object[] { args });
        }

        const string Site = "5a1b2c3d-0000-4000-8000-000000000001";
        const string RootWeb = "5a1b2c3d-0000-4000-8000-000000000002";
        const string Forms = "5a1b2c3d-0000-4000-8000-000000000003";
        const string TeamWeb = "5a1b2c3d-0000-4000-8000-000000000004";
        const string Other = "5a1b2c3d-0000-4000-8000-000000000006";

        [Fact]
        public void BackupWritesTheGuidsOfTheSiteItsWebsAndLists()
        {
            string folder = Path.Combine(Path.GetTempPath(), "svmigrate-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string farm = Path.Combine(folder, "farm.xml");
            File.WriteAllText(farm,
                "<Farm><WebApplication Name='SharePoint - 80' Url='http://localhost' Path='" + folder + "'>"
                + "<Site Id='" + Site + "' Url='http://localhost/sites/mig'><Web Id='" + RootWeb + "' Name='' Title='Migrate'>"
                + "<List Id='" + Forms + "' Title='Forms' Url='Forms' Template='101' />"
                + "<Web Id='" + TeamWeb + "' Name='team' Title='Team'><List Title='Tasks' Url='Lists/Tasks' Template='107' /></Web>"
                + "</Web></Site>"
                + "<Site Id='" + Other + "' Url='http://localhost/sites/other'><Web Name='' Title='Other' /></Site>"
                + "</WebApplication></Farm>");
            string backup = Path.Combine(folder, "backup.xml");
            string previousFarm = Environment.GetEnvironmentVariable("SHAREPOINT_FARM");
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", farm);
            try
            {
                Main("-w", "http://127.0.0.1/sites/mig", "-f", backup);

                XElement[] sites = XDocument.Parse(File.ReadAllText(backup)).Descendants("SiteInfos").Elements().ToArray();
                XElement site = Assert.Single(sites);
                Assert.Equal(Site, (string)site.Element("Guid"));
                Assert.Equal("http://127.0.0.1/sites/mig", (string)site.Element("Url"));
                XElement[] webs = site.Element("WebInfos").Elements().ToArray();
                Assert.Equal(new[] { RootWeb, TeamWeb }, webs.Select(w => (string)w.Element("Guid")));
                Assert.Equal("http://127.0.0.1/sites/mig/team", (string)webs[1].Element("Url"));
                XElement[] lists = webs.SelectMany(w => w.Element("ListInfos").Elements()).ToArray();
                Assert.Equal(new[] { "Forms", "Tasks" }, lists.Select(l => (string)l.Element("Name")));
                Assert.Equal(Forms, (string)lists[0].Element("Guid"));

                // Another load of the farm (from a copy of its file) gives the same GUIDs.
                File.Copy(farm, farm + ".copy");
                Environment.SetEnvironmentVariable("SHAREPOINT_FARM", farm + ".copy");
                Main("-w", "http://127.0.0.1/sites/mig", "-f", backup + ".2");
                Assert.Equal(File.ReadAllText(backup), File.ReadAllText(backup + ".2"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SHAREPOINT_FARM", previousFarm);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DomainRenameThatFailsAtTheDatabaseEndsWithTheError()
        {
            string config = Path.Combine(Path.GetTempPath(), "svmigrate-" + Path.GetRandomFileName() + ".config");
            File.WriteAllText(config, "<configuration><appSettings><add key='SqlConnection' value='Data Source=127.0.0.1,1;"
                + "Initial Catalog=ZenteVex;User ID=sv;Password=pw;Connect Timeout=2' /></appSettings></configuration>");
            try
            {
                Exception e = Assert.Throws<TargetInvocationException>(() => Main("-olddomain", "DEMO", "-newdomain", "NEW", "-c", config));
                Assert.IsType<SqlException>(e.InnerException);
            }
            finally
            {
                File.Delete(config);
            }
        }
    }
}
