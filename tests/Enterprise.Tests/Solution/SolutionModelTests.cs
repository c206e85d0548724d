using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Talberen.Solution;
using Xunit;

namespace Enterprise.Tests.Solution
{
    public class SolutionModelTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "sln-" + Path.GetRandomFileName());

        public void Dispose() => Directory.Delete(root, true);

        string TempDir() => Path.Combine(root, Path.GetRandomFileName());

        ISolutionModel NewSolution()
        {
            var replacements = new Hashtable { ["PublishUrl"] = "http://127.0.0.1/sites/dev" };
            return SolutionFactory.Create(new SolutionVersion(1, 0, 0), TempDir(), replacements);
        }

        /// <summary>
        /// A layout is keyed by a locale LCID and a form factor; a query with both picks a layout.
        /// </summary>
        static FormViewIndexerValue[] Indexers(string lcid, SolutionConstants.FormFactor factor) => new[] {
            new FormViewIndexerValue(SolutionConstants.FORM_VIEW_INDEXER_LOCALE, lcid),
            new FormViewIndexerValue(SolutionConstants.FORM_VIEW_INDEXER_FORM_FACTOR, factor.ToString()) };

        /// <summary>
        /// The Site variant's default value is the PublishUrl the solution was created with.
        /// </summary>
        static IDeploymentVariant SiteVariant(ISolutionModel model) =>
            model.GetDeploymentVariants().Single(v => v.GetSummary() == "Site");

        [Fact]
        public void SolutionIsCreatedEditedValidatedSavedAndOpenedAgain()
        {
            ISolutionModel model = NewSolution();
            Assert.Equal("http://127.0.0.1/sites/dev", SiteVariant(model).GetDefaultValue());

            // views: a second view with its own layout for another locale and form factor, then renamed
            IFormViewModel view = model.CreateFormView("Approval");
            IFormViewLayoutModel layout = model.CreateFormViewLayout(view.Id, Indexers("1031", SolutionConstants.FormFactor.Small));
            model.RenameFormView(view.Id, "Review");

            // deployment profile: the Development profile sends the workflow to another site
            IDeploymentProfile development = model.GetDeploymentProfiles().Single(p => p.GetName() == "Development");
            // The order matters: the profile is loaded, its entry is set, then it is committed,
            // made active, and pushed to the workflow.
            model.LoadDeploymentProfile(development.Id, model.GetDeploymentVariants());
            ((DeploymentProfileEntry)development.GetEntry(SiteVariant(model))).Value = "http://127.0.0.1/sites/prod";
            model.CommitDeploymentProfile(development.Id);
            model.ActiveDeploymentProfileId = development.Id;
            // The push writes the profile's value into the workflow, which is why the reopened
            // solution has the new site as its default.
            Assert.True(model.PushVariantValuesToWorkflow(development.Id));
            model.Update();

            Assert.True(model.Validate(out List<string> errors, false), string.Join("; ", errors));

            string file = Path.Combine(TempDir(), "Order.wssln");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The default profile's id goes to Save, yet the reopened solution still has
            // Development as its active profile.
            model.Save(SolutionConstants.DEFAULT_DEPLOYMENT_PROFILE_GUID, file);

            ISolutionModel opened = SolutionFactory.Create(TempDir(), file);
            IFormViewModel review = opened.GetFormViewById(view.Id);
            Assert.Equal("Review", ((FormViewModel)review).GetName());
            Assert.Equal(layout.InfoPathName, review.GetLayouts().Single().InfoPathName);
            Assert.Equal("http://127.0.0.1/sites/prod", SiteVariant(opened).GetDefaultValue());
            Assert.Equal(development.Id, opened.ActiveDeploymentProfileId);
            Assert.Equal("http://127.0.0.1/sites/prod", ((DeploymentProfile)opened.GetDeploymentProfileById(development.Id)).GetValue(SiteVariant(opened)));

            var manifest = new XmlDocument();
            manifest.Load(Path.Combine(opened.GetSolutionFormPath(), SolutionModel.MANIFEST_FILENAME));
            var ns = SolutionUtility.LoadXmlNamespace(manifest);
            // The renamed view is written under a name that starts with "Review_", and its main
            // pane uses the layout's InfoPath file.
            Assert.NotNull(manifest.SelectSingleNode("//xsf:view[starts-with(@name,'Review_')]/xsf:mainpane[@transform='" + layout.InfoPathName + "']", ns));
            Assert.True(File.Exists(Path.Combine(opened.GetSolutionFormPath(), layout.InfoPathName)));
        }

        [Fact]
        public void SaveAfterAFailedSaveSucceeds()
        {
            ISolutionModel model = NewSolution();
            // Saving into a folder that does not exist fails with an IOException. The same model
            // must still save afterwards.
            Assert.ThrowsAny<IOException>(() => model.Save(SolutionConstants.DEFAULT_DEPLOYMENT_PROFILE_GUID, Path.Combine(TempDir(), "missing", "Order.wssln")));

            string file = Path.Combine(TempDir(), "Order.wssln");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            model.Save(SolutionConstants.DEFAULT_DEPLOYMENT_PROFILE_GUID, file);
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void VariantGoneAgainAfterItCameBackLeavesTheProfileOnCommit()
        {
            ISolutionModel model = NewSolution();
            IDeploymentVariant site = SiteVariant(model);
            DeploymentProfile staging = (DeploymentProfile)model.GetDeploymentProfiles().Single(p => p.GetName() == "Staging");
            model.LoadDeploymentProfile(staging.Id, model.GetDeploymentVariants());
            // The profile's variants are loaded three times (none, then the site, then none
            // again); the last load is what counts.
            staging.Load(new IDeploymentVariant[0]);
            staging.Load(new[] { site });
            staging.Load(new IDeploymentVariant[0]);

            model.CommitDeploymentProfile(staging.Id);
            // At commit, the site's signature must be dropped, even though it was present in
            // between.
            Assert.DoesNotContain(site.GetSignature(), staging.Variants.Cast<string>());
        }

        [Fact]
        public void InfoPathFileIsPackedFromTheFormFiles()
        {
            ISolutionModel model = NewSolution();
            string xsn = Path.Combine(TempDir(), "form.xsn");
            Directory.CreateDirectory(Path.GetDirectoryName(xsn));
            model.CreateInfoPathFile(xsn);

            string expanded = TempDir();
            Directory.CreateDirectory(expanded);
            // The package is expanded again so that each form file can be compared with its
            // source.
            SolutionUtility.ExpandCab(expanded, xsn);
            foreach (string name in new[] { "manifest.xsf", "myschema.xsd", "template.xml", "sampledata.xml", "view1.xsl", "script.js" })
                Assert.Equal(File.ReadAllText(Path.Combine(model.GetSolutionFormPath(), name)), File.ReadAllText(Path.Combine(expanded, name)));
        }

        [Fact]
        public void DeploymentProfilesKeepTheirNamingAndDeletionRules()
        {
            ISolutionModel model = NewSolution();
            Assert.False(model.IsDeploymentProfileCreatable("1st", out string message));
            Assert.StartsWith("Invalid deployment name!", message);
            // The name check ignores a leading space and letter case, so " production" clashes
            // with Production.
            Assert.False(model.IsDeploymentProfileCreatable(" production", out message));
            Assert.Equal("Duplicate name", message);
            Assert.True(model.IsDeploymentProfileCreatable("Quality assurance", out message));
            // Creating a profile with this name and an empty second argument throws.
            Assert.Throws<Exception>(() => model.CreateDeploymentProfile("QA-1", ""));

            // The default profile can never be deleted, nor, as below, the active one.
            Assert.False(model.IsDeploymentProfileDeletable(SolutionConstants.DEFAULT_DEPLOYMENT_PROFILE_GUID, out message));
            IDeploymentProfile staging = model.GetDeploymentProfiles().Single(p => p.GetName() == "Staging");
            model.ActiveDeploymentProfileId = staging.Id;
            Assert.False(model.IsDeploymentProfileDeletable(staging.Id, out message));
            Assert.Equal("Active Deployment could not be deleted because InfoPath was launched.", message);

            // A random id matches no profile. Validate then reports only that, and a push returns
            // false.
            model.ActiveDeploymentProfileId = Guid.NewGuid();
            Assert.False(model.Validate(out List<string> errors, false));
            Assert.Equal(new[] { "Solution: No active deployment profile exist" }, errors);
            Assert.False(model.PushVariantValuesToWorkflow(SolutionConstants.DEFAULT_DEPLOYMENT_PROFILE_GUID));
        }

        [Fact]
        public void ViewsKeepTheirNamingLayoutAndDeletionRules()
        {
            ISolutionModel model = NewSolution();
            IFormViewModel defaultView = model.GetForm().GetDefaultFormView();
            Assert.False(model.IsFormViewDeletable(defaultView.Id, out string message));
            // "Default" is already taken by the default view.
            Assert.False(model.IsFormViewCreatable("Default", out message, true));
            Assert.Equal("Duplicate name", message);
            // A name of only spaces is invalid.
            Assert.False(model.IsFormViewCreatable("  ", out message, true));
            Assert.Equal("Invalid name", message);

            FormViewIndexerValue[] german = Indexers("1031", SolutionConstants.FormFactor.Large);
            IFormViewLayoutModel layout = model.CreateFormViewLayout(defaultView.Id, german);
            // A second layout with the same indexers is refused.
            Assert.False(model.IsFormViewLayoutCreatable(defaultView.Id, german, out message));
            Assert.Equal("Duplicate FormView Layout Indexers", message);
            Assert.Equal(layout.Id, model.QueryFormViewLayout(defaultView.Id, german).Id);
            // No layout exists for 1036 and Small, so the query falls back to the view's default
            // layout.
            Assert.Equal(((FormViewModel)defaultView).GetDefaultLayout().Id,
                model.QueryFormViewLayout(defaultView.Id, Indexers("1036", SolutionConstants.FormFactor.Small)).Id);

            Assert.True(model.IsFormViewLayoutDeletable(layout.Id, out message));
            model.DeleteFormViewLayout(layout.Id);
            // Deleting a layout also deletes its InfoPath file from the form folder.
            Assert.False(File.Exists(Path.Combine(model.GetSolutionFormPath(), layout.InfoPathName)));
        }
    }
}
