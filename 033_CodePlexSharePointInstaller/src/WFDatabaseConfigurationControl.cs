using Microsoft.SharePoint.Administration;
using System;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using CodePlex.SharePointInstaller.Resources;
using ZenteVex.SVCore;

namespace CodePlex.SharePointInstaller
{
    /// <summary>
    /// User control used to configure database.
    /// </summary>
    public partial class WFDatabaseConfigurationControl : InstallerControl
    {
        #region instatiate logger

        /// <summary>
        /// The logger is named after this class through reflection. The trace logger uses the same
        /// name with a "Trace." prefix, so the two can be routed apart.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger(string.Concat("Trace.", System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString()));
       
        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public WFDatabaseConfigurationControl()
        {
            /// <summary>
            /// Initialize component.
            /// </summary>
            InitializeComponent();

            /// <summary>
            /// Adding strings to the controls
            /// </summary>
            lblDatabaseInstance.Text = CommonUIStrings.WFDatabaseConfigurationControlLabelDatabaseInstance;

            lblDatabaseName.Text = CommonUIStrings.WFDatabaseConfigurationControlLabelDatabaseName;
            lblAuthentication.Text = CommonUIStrings.WFDatabaseConfigurationControlLabelAuthentication;
            radioSQLServer.Text = CommonUIStrings.WFDatabaseConfigurationControlRadioSqlServer;
            radioWindows.Text = CommonUIStrings.WFDatabaseConfigurationControlRadioWindows;
            lblUsername.Text = CommonUIStrings.WFDatabaseConfigurationControlLabelUsername;
            lblPassword.Text = CommonUIStrings.WFDatabaseConfigurationControlLabelPassword;
            lblDomain.Text = CommonUIStrings.WFDatabaseConfigurationControlLabelDomain;
        }

        /// <summary>
        /// Handles the CheckedChanged event of the SQLServer radio button
        /// Enables/Disables the Domain TextBox depending on the selection of the radio buttons
        /// </summary>
        private void radioSQLServer_CheckedChanged(object sender, EventArgs e)
        {
            /// <summary>
            /// Enabling/Disabling the the Domain Text box depending on the state of the radio buttons
            /// </summary>
            if (radioSQLServer.Checked)
            {
                // The domain is used only by a Windows login, so under SQL Server authentication
                // the box is disabled.
                txtDomain.Enabled = false;
            }
            else
            {
                txtDomain.Enabled = true;
            }

            // The domain becomes required or optional with this switch, so the Next button state
            // must be worked out again.
            HandleEnableDisableButtons();
        }

        /// <summary>
        /// Initializes the control.
        /// </summary>
        /// <param name="options">Install options.</param>
        protected internal override void Open(InstallOptions options)
        {
            /// <summary>
            /// Setting the Database Instance, Name, Username, Password, Domain and the authentication information to their controls
            /// </summary>
            txtDatabaseInstance.Text = Form.CurrentWFConfigurtions.WFDBInstance;
            txtDatabaseName.Text = Form.CurrentWFConfigurtions.WFDBName;
            txtUsername.Text = Form.CurrentWFConfigurtions.WFDBAccountUsername;
            txtPassword.Text = Form.CurrentWFConfigurtions.WFDBAccountPassword;
            txtDomain.Text = Form.CurrentWFConfigurtions.WFDBAccountDomain;
            // When this changes the value, CheckedChanged sets the domain box state. The call
            // below then re-checks the required fields for the restored values.
            radioSQLServer.Checked = Form.CurrentWFConfigurtions.WFDBOnSQLAuthentication;

            HandleEnableDisableButtons();
        }

        /// <summary>
        /// Handle the Enable/Disable of the Buttons.
        /// </summary>
        protected internal override void HandleEnableDisableButtons()
        {
            /// <summary>
            /// Defaultly enable the next and Prev button
            /// </summary>
            Form.nextButton.Enabled = true;
            // Both buttons start enabled, and only the required-field check below can turn Next
            // off.
            Form.PrevButton.Enabled = true;

            /// <summary>
            /// Checking the mandatory information against empty text boxes. If any found Disabling the next button
            /// </summary>
            if (string.IsNullOrEmpty(txtUsername.Text.Trim()) || string.IsNullOrEmpty(txtPassword.Text)
                || ((radioWindows.Checked && string.IsNullOrEmpty(txtDomain.Text.Trim()))
                || string.IsNullOrEmpty(txtDatabaseInstance.Text.Trim()) || string.IsNullOrEmpty(txtDatabaseName.Text.Trim())
                ))
            {
                // Username, instance and name are trimmed before the emptiness test, so "   "
                // counts as empty. The password is not trimmed, so a password of only spaces is
                // accepted. The domain is required only under Windows authentication.
                logger.Info("Required fields are not filled. So disabling Next button.");
                Form.nextButton.Enabled = false;
            }
        }

        /// <summary>
        /// Updates the current install configuration.
        /// </summary>
        protected internal override void UpdateWFConfiguration()
        {
            Form.CurrentWFConfigurtions.WFDBInstance = txtDatabaseInstance.Text.Trim();
            Form.CurrentWFConfigurtions.WFDBName = txtDatabaseName.Text.Trim();
            Form.CurrentWFConfigurtions.WFDBAccountUsername = txtUsername.Text.Trim();
            // The password is stored exactly as typed because leading and trailing spaces are part
            // of it. The other fields are stored trimmed.
            Form.CurrentWFConfigurtions.WFDBAccountPassword = txtPassword.Text;
            // The connection string below takes the negation of this flag as its
            // Windows-authentication argument.
            Form.CurrentWFConfigurtions.WFDBOnSQLAuthentication = radioSQLServer.Checked;
            /// <summary>
            /// Updating Authentication, Domian for Windows authentication and Username, Password information
            /// </summary>
            if (radioWindows.Checked)
            {
                Form.CurrentWFConfigurtions.WFDBAccountDomain = txtDomain.Text.Trim();
            }
            else
            {
                // Under SQL Server authentication no domain is kept, so a domain typed earlier
                // does not carry over.
                Form.CurrentWFConfigurtions.WFDBAccountDomain = string.Empty;
            }
             
            /// <summary>
            /// creating connection string for the workflow database
            /// </summary>
            Form.CurrentWFConfigurtions.WFConnectionString = Helper.GetConnectionString(Form.CurrentWFConfigurtions.WFDBName, 
                Form.CurrentWFConfigurtions.WFDBInstance, Form.CurrentWFConfigurtions.WFDBAccountUsername, 
                Form.CurrentWFConfigurtions.WFDBAccountPassword,!Form.CurrentWFConfigurtions.WFDBOnSQLAuthentication);
        }

        /// <summary>
        /// Validates the information and returns if it should allow going to next Installation Configuration Control
        /// </summary>
        /// <returns></returns>
        protected internal override bool ShouldAllowGoingNext()
        {
            bool isValidated = true;
            /// <summary>
            /// If Windows authentication is selected, validating the Username, Password and Domain
            /// </summary>
            if (radioWindows.Checked)
            {
                // Only Windows credentials are checked here. SQL logins are not checked on this
                // page.
                isValidated = Helper.VerifyWindowsCredentials(txtUsername.Text.Trim(), txtPassword.Text, txtDomain.Text.Trim());
            }
            
            // The name needs one or more letters, digits or underscores. For example, "wf_db1"
            // passes, while "wf-db" and "wf db" fail. The untrimmed text is tested, so a trailing
            // space fails here even though the stored name is trimmed.
            bool isValidDBName = Regex.Match(txtDatabaseName.Text, @"^[0-9a-zA-Z_]+$").Success;
            if (! isValidDBName)
            {
                logger.Info(CommonUIStrings.InvalidDBName);
                MessageBox.Show(CommonUIStrings.InvalidDBName, CommonUIStrings.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Both checks always run, so a bad name still shows its message after a credential
            // failure.
            isValidated = isValidated && isValidDBName;
            /// <summary>
            /// Returning the state of validation
            /// </summary>
            return isValidated;
        }
        #region Handling the Enable/Disable of Buttons depending on the changes in the Text of Text Boxes
        /// <summary>
        /// handles the enable/disable of buttons depending on the input information
        /// </summary>
        private void txtDatabaseInstance_TextChanged(object sender, EventArgs e)
        {
            HandleEnableDisableButtons();
        }

        /// <summary>
        /// handles the enable/disable of buttons depending on the input information
        /// </summary>
        private void txtDatabaseName_TextChanged(object sender, EventArgs e)
        {
            HandleEnableDisableButtons();
        }

        /// <summary>
        /// handles the enable/disable of buttons depending on the input information
        /// </summary>
        private void txtUsername_TextChanged(object sender, EventArgs e)
        {
            HandleEnableDisableButtons();
        }

        /// <summary>
        /// handles the enable/disable of buttons depending on the input information
        /// </summary>
        private void txtPassword_TextChanged(object sender, EventArgs e)
        {
            HandleEnableDisableButtons();
        }

        /// <summary>
        /// handles the enable/disable of buttons depending on the input information
        /// </summary>
        private void txtDomain_TextChanged(object sender, EventArgs e)
        {
            HandleEnableDisableButtons();
        }
        #endregion
    }
}
