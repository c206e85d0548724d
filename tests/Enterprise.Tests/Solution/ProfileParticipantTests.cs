using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Talberen.Solution;
using Xunit;

namespace Enterprise.Tests.Solution
{
    /// <summary>A deployment profile's value for a participant's site, found in and pushed to the workflow.</summary>
    public class ProfileParticipantTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder, which
        /// Dispose removes.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "participant-" + Path.GetRandomFileName());

        public void Dispose() => Directory.Delete(root, true);

        /// <summary>
        /// Only the first Participant of the first Process is read.
        /// </summary>
        static string Arguments(string workflow) => (string)XDocument.Load(workflow).Root.Element("Process").Element("Participant").Attribute("RoleResolutionArguments");

        [Fact]
        public void ProfilePushedToTheWorkflowSetsItsParticipantSite()
        {
            var model = (SolutionModel)SolutionFactory.Create(new SolutionVersion(1, 0, 0), Path.Combine(root, "sln"), new Hashtable { ["PublishUrl"] = "http://127.0.0.1/sites/dev" });
            string workflow = model.GetLaunchableWorkflowPath();
            XDocument process = XDocument.Load(workflow);
            // The Url inside RoleResolutionArguments is what becomes the participant's deployment
            // variant and its default value.
            process.Root.Element("Process").Add(new XElement("Participant", new XAttribute("Name", "Approvers"), new XAttribute("Role", ""), new XAttribute("User", ""), new XAttribute("RoleResolution", "SharePointGroup"),
                new XAttribute("RoleResolutionArguments", "\"Url=http://127.0.0.1/sites/dev\",\"Group=Approvers\"")));
            process.Save(workflow);
            // "SharePointGroup|Url" names a role resolution and the argument of it that is offered
            // as a variant.
            model.SetParticipantResolverVariantNames("SharePointGroup|Url");
            model.Update();

            IDeploymentVariant site = model.GetDeploymentVariants().Single(v => v is DeploymentVariantExecutorWorkflowParticipantImpl);
            Assert.Equal("http://127.0.0.1/sites/dev", site.GetDefaultValue());
            IDeploymentProfile production = model.GetDeploymentProfiles().Single(p => p.GetName() == "Production");
            // The profile is loaded before its entry is changed and committed after; only then is
            // it made active and pushed.
            model.LoadDeploymentProfile(production.Id, model.GetDeploymentVariants());
            ((DeploymentProfileEntry)production.GetEntry(site)).Value = "http://127.0.0.1/sites/prod";
            model.CommitDeploymentProfile(production.Id);
            model.ActiveDeploymentProfileId = production.Id;

            Assert.True(model.PushVariantValuesToWorkflow(production.Id));
            // Only the participant's site changes; its other arguments stay.
            Assert.Equal("\"Url=http://127.0.0.1/sites/prod\",\"Group=Approvers\"", Arguments(workflow));
        }

        [Fact]
        public void ParticipantSiteIsFoundWithWindowsLineEndsAndNoSwimlaneUser()
        {
            var model = (SolutionModel)SolutionFactory.Create(new SolutionVersion(1, 0, 0), Path.Combine(root, "sln"), new Hashtable { ["PublishUrl"] = "http://127.0.0.1/sites/dev" });
            string workflow = model.GetLaunchableWorkflowPath();
            XDocument process = XDocument.Load(workflow);
            // Unlike the first test, this participant has no Role or User attribute at all.
            process.Root.Element("Process").Add(new XElement("Participant", new XAttribute("Name", "Approvers"), new XAttribute("RoleResolution", "SharePointGroup"),
                new XAttribute("RoleResolutionArguments", "\"Url=http://127.0.0.1/sites/dev\",\"Group=Approvers\"")));
            process.Save(workflow);
            // The rules are split on "\r\n", and the trailing empty line must not keep
            // "SharePointGroup|Url" from matching.
            model.SetParticipantResolverVariantNames("SharePointGroup|Url\r\nSiteGroup|Url\r\n");
            model.Update();

            Assert.Equal("http://127.0.0.1/sites/dev", model.GetDeploymentVariants().Single(v => v is DeploymentVariantExecutorWorkflowParticipantImpl).GetDefaultValue());
        }
    }
}
