// Added: part of the frame (Program, InstallerForm, InstallerControl, InstallConfiguration) that stands in for the
// installer framework hosting the product's installer pages. That framework's system-check, target, installing and
// finished pages are not in the first commit, so the wizard is the licence page and the two database pages and
// deploys nothing: the product's deployment helpers (CompatibilityDeployer, MergeZentevexConfigImpl,
// Helper.WaitForTimerJob) are not called.
using System.Windows.Forms;

namespace CodePlex.SharePointInstaller
{
    /// <summary>
    /// One page of the installer wizard. InstallerForm shows the pages one at a time in its page
    /// area and calls these members as the user moves between them.
    /// </summary>
    public class InstallerControl : UserControl
    {
        private string title = string.Empty;

        /// <summary>
        /// Title the form shows above the page.
        /// </summary>
        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        /// <summary>
        /// The wizard form that holds the page.
        /// </summary>
        public InstallerForm Form
        {
            get { return (InstallerForm)FindForm(); }
        }

        /// <summary>
        /// Called each time the page is shown.
        /// </summary>
        protected internal virtual void Open(InstallOptions options)
        {
            HandleEnableDisableButtons();
        }

        protected internal virtual void HandleEnableDisableButtons()
        {
        }

        /// <summary>
        /// Called when Next is accepted, to store the page's fields in the form's configuration.
        /// </summary>
        protected internal virtual void UpdateWFConfiguration()
        {
        }

        /// <summary>
        /// Called when Next is pressed; false keeps the page shown.
        /// </summary>
        protected internal virtual bool ShouldAllowGoingNext()
        {
            return true;
        }
    }
}
