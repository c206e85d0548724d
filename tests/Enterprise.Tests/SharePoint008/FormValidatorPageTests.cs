using System;
using System.IO;
using System.Net;
using System.Xml;
using Xunit;
using Enterprise.Tests.Core008;
using ZenteVex.PluginHelper;

namespace Enterprise.Tests.SharePoint008
{
    /// <summary>A form validator plug-in, as a customer writes one: the form's title must not be empty.</summary>
    public class TitleRequiredValidator : IFormValidator
    {
        protected virtual string TitlePath { get { return "/form/title"; } }

        public FormValidatorResult ValidateForm(string theXml)
        {
            XmlDocument form = new XmlDocument();
            form.LoadXml(theXml);
            return form.SelectSingleNode(TitlePath).InnerText.Length == 0
                ? new FormValidatorResult(FormValidatorStatus.Error, "A title is needed.", new[] { TitlePath })
                : new FormValidatorResult(FormValidatorStatus.OK, "");
        }
    }

    /// <summary>The same check on a form whose fields are named by an attribute, so the field path holds quotes.</summary>
    public class NamedTitleRequiredValidator : TitleRequiredValidator
    {
        protected override string TitlePath { get { return "/form/field[@name='title']"; } }
    }

    /// <summary>
    /// The form validation page as a form calls it before submitting: it runs the validator plug-ins
    /// named (assembly and class, loaded from the configured plug-in directory) on the form's XML and
    /// answers with the script that reports the errors or submits the form.
    /// </summary>
    [Collection("SharePoint farm")]
    public class FormValidatorPageTests : IDisposable
    {
        const string Assembly = "Validators.dll";
        readonly ZenteVexConfiguration configuration;
        readonly string farm;

        public FormValidatorPageTests()
        {
            // The plug-in directory holds this test assembly; another copy lies beside the directory.
            configuration = new ZenteVexConfiguration("<add key='PluginDirectory' value='{folder}/plugins' />");
            Directory.CreateDirectory(Path.Combine(configuration.Folder, "plugins"));
            File.Copy(typeof(TitleRequiredValidator).Assembly.Location, Path.Combine(configuration.Folder, "plugins", Assembly));
            File.Copy(typeof(TitleRequiredValidator).Assembly.Location, Path.Combine(configuration.Folder, Assembly));
            farm = Path.Combine(configuration.Folder, "farm.xml");
            File.WriteAllText(farm,
                "<Farm><WebApplication Id='5a1e0000-0000-4000-8000-0000000000d1' Name='SharePoint - 80' Url='http://localhost' Path='" + configuration.Folder + "'>"
                + "<Site Url='http://localhost/sites/validation'><Web Name='' Title='Validation' /></Site></WebApplication></Farm>");
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        static string Validate(SiteHost host, string assembly, string title)
        {
            using (HttpWebResponse response = host.Post("/sites/validation/_layouts/form_validator.zentevex.aspx",
                "SVAssembly", assembly, "SVClass", typeof(TitleRequiredValidator).FullName, "SVXml", "<form><title>" + title + "</title></form>",
                "SVOperation", "Submit", "SVInCustomButton", "false"))
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        [Fact]
        public void AnInvalidFormIsReportedWithItsFieldsAndAValidOneSubmitted()
        {
            using (SiteHost host = SiteHost.SharePoint(farm))
            {
                string invalid = Validate(host, Assembly, "");
                Assert.Contains("window.parent.SVFormAddValidationError('/form/title')", invalid);
                Assert.Contains("alert('A title is needed.", invalid);
                Assert.DoesNotContain("SVFormInternalSubmitForm", invalid);

                Assert.Contains("window.parent.SVFormInternalSubmitForm('Submit');", Validate(host, Assembly, "Leave"));

                // A plug-in path that leaves the plug-in directory is not loaded: nothing validates the form.
                string outside = Validate(host, "../" + Assembly, "");
                Assert.Contains("window.parent.SVFormInternalSubmitForm('Submit');", outside);
            }
        }

        [Fact]
        public void AFieldPathWithQuotesAndAFormWithoutTheCustomButtonFlagGiveWorkingScript()
        {
            using (SiteHost host = SiteHost.SharePoint(farm))
            using (HttpWebResponse response = host.Post("/sites/validation/_layouts/form_validator.zentevex.aspx",
                "SVAssembly", Assembly, "SVClass", typeof(NamedTitleRequiredValidator).FullName,
                "SVXml", "<form><field name='title'></field></form>", "SVOperation", "Submit"))
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string script = reader.ReadToEnd();
                Assert.Contains(@"window.parent.SVFormAddValidationError('/form/field[@name=\'title\']')", script);
                Assert.Contains("window.parent.SVInCustomButton = false;\nwindow.parent.EnableButtons();", script.Replace("\r\n", "\n"));
            }
        }
    }
}
