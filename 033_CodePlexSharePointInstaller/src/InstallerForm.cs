// Added: part of the frame (Program, InstallerForm, InstallerControl, InstallConfiguration) that stands in for the
// installer framework hosting the product's installer pages. That framework's system-check, target, installing and
// finished pages are not in the first commit, so the wizard is the licence page and the two database pages and
// deploys nothing: the product's deployment helpers (CompatibilityDeployer, MergeZentevexConfigImpl,
// Helper.WaitForTimerJob) are not called.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CodePlex.SharePointInstaller
{
    /// <summary>
    /// The installer wizard window: a title, the page area and the Back and Next buttons. Pages
    /// are shown in the order of ContentControls; Next on the last page closes the window.
    /// </summary>
    public class InstallerForm : Form
    {
        private readonly List<InstallerControl> contentControls = new List<InstallerControl>();
        private readonly InstallOptions options = new InstallOptions();
        private readonly WFConfigurations wfConfigurations = new WFConfigurations();
        private InstallOperation operation;
        private int currentIndex = -1;

        private Label titleLabel;
        private Panel contentPanel;
        private Button prevButton;
        internal Button nextButton;

        public InstallerForm()
        {
            InitializeComponent();
        }

        public IList<InstallerControl> ContentControls
        {
            get { return contentControls; }
        }

        public WFConfigurations CurrentWFConfigurtions
        {
            get { return wfConfigurations; }
        }

        public InstallOperation Operation
        {
            get { return operation; }
            set { operation = value; }
        }

        public Button PrevButton
        {
            get { return prevButton; }
        }

        /// <summary>
        /// Sets the title of the page that Next leads to.
        /// </summary>
        public void DisplayNextTitle(string title)
        {
            if (currentIndex + 1 < contentControls.Count)
            {
                contentControls[currentIndex + 1].Title = title;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (contentControls.Count > 0)
            {
                ShowControl(0);
            }
        }

        private void ShowControl(int index)
        {
            currentIndex = index;
            InstallerControl control = contentControls[index];
            contentPanel.Controls.Clear();
            control.Dock = DockStyle.Fill;
            contentPanel.Controls.Add(control);
            titleLabel.Text = control.Title;
            nextButton.Enabled = true;
            prevButton.Enabled = index > 0;
            control.Open(options);
        }

        private void nextButton_Click(object sender, EventArgs e)
        {
            InstallerControl control = contentControls[currentIndex];
            if (!control.ShouldAllowGoingNext())
            {
                return;
            }
            control.UpdateWFConfiguration();
            if (currentIndex + 1 < contentControls.Count)
            {
                ShowControl(currentIndex + 1);
            }
            else
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void prevButton_Click(object sender, EventArgs e)
        {
            if (currentIndex > 0)
            {
                ShowControl(currentIndex - 1);
            }
        }

        private void InitializeComponent()
        {
            this.titleLabel = new Label();
            this.contentPanel = new Panel();
            this.prevButton = new Button();
            this.nextButton = new Button();
            this.SuspendLayout();
            // 
            // titleLabel
            // 
            this.titleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold);
            this.titleLabel.Location = new System.Drawing.Point(12, 9);
            this.titleLabel.Name = "titleLabel";
            this.titleLabel.Size = new System.Drawing.Size(496, 24);
            // 
            // contentPanel
            // 
            this.contentPanel.Location = new System.Drawing.Point(12, 40);
            this.contentPanel.Name = "contentPanel";
            this.contentPanel.Size = new System.Drawing.Size(496, 400);
            // 
            // prevButton
            // 
            this.prevButton.Location = new System.Drawing.Point(352, 450);
            this.prevButton.Name = "prevButton";
            this.prevButton.Size = new System.Drawing.Size(75, 23);
            this.prevButton.Text = "< Back";
            this.prevButton.Click += new EventHandler(this.prevButton_Click);
            // 
            // nextButton
            // 
            this.nextButton.Location = new System.Drawing.Point(433, 450);
            this.nextButton.Name = "nextButton";
            this.nextButton.Size = new System.Drawing.Size(75, 23);
            this.nextButton.Text = "Next >";
            this.nextButton.Click += new EventHandler(this.nextButton_Click);
            // 
            // InstallerForm
            // 
            this.AcceptButton = this.nextButton;
            this.ClientSize = new System.Drawing.Size(520, 485);
            this.Controls.Add(this.titleLabel);
            this.Controls.Add(this.contentPanel);
            this.Controls.Add(this.prevButton);
            this.Controls.Add(this.nextButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "InstallerForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }
    }
}
