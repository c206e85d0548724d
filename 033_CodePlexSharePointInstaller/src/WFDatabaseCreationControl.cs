using System;
using System.Linq;
using System.Data.SqlClient;
using Microsoft.SharePoint.Administration;
using System.Windows.Forms;
using System.Data;
using WFDatabaseConfigurator;
using CodePlex.SharePointInstaller.Resources;
using ZenteVex.SVCore;

namespace CodePlex.SharePointInstaller
{
    public partial class WFDatabaseCreationControl : InstallerControl
    {
        #region instatiate logger

        /// <summary>
        /// The logger is named after this class through reflection. The trace logger adds a
        /// "Trace." prefix to the same name.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger(string.Concat("Trace.",System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString()));
        
        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public WFDatabaseCreationControl()
        {
            InitializeComponent();
            /// <summary>
            /// Adding strings to the controls
            /// </summary>
            radioTrusted.Text = CommonUIStrings.WFDatabaseCreationControlRadioTrusted;
            lblTrusted.Text = InstallConfiguration.FormatString(CommonUIStrings.WFDatabaseCreationControlLabelTrusted);
            radioSQLAuthentication.Text = CommonUIStrings.WFDatabaseCreationControlRadioSQLAuthentication;
            lblSQLAuthentication.Text = InstallConfiguration.FormatString(CommonUIStrings.WFDatabaseCreationControlLabelSQLAuthentication);
            lblUsername.Text = CommonUIStrings.WFDatabaseCreationControlLabelUsername;
            lblPassword.Text = CommonUIStrings.WFDatabaseCreationControlLabelPassword;
        }

        /// <summary>
        /// Initializes the control.
        /// </summary>
        /// <param name="options">Install options.</param>
        protected internal override void Open(InstallOptions options)
        {
            /// <summary>
            /// Initialize inputs with install configuration.
            /// </summary>
            txtUsername.Text = Form.CurrentWFConfigurtions.DBCreatorUsername;
            txtPassword.Text = Form.CurrentWFConfigurtions.DBCreatorPassword;
            radioTrusted.Checked = Form.CurrentWFConfigurtions.WFDBCreatorTrusted;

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
            Form.PrevButton.Enabled = true;

            /// <summary>
            /// Checking the mandatory information against empty text boxes. If any found Disabling the next button
            /// </summary>
            if (radioSQLAuthentication.Checked)
            {
                // Under trusted authentication no typed credentials are needed, so Next stays
                // enabled. Under SQL authentication the username is trimmed before the emptiness
                // test, but the password is not.
                if (string.IsNullOrEmpty(txtUsername.Text.Trim()) || string.IsNullOrEmpty(txtPassword.Text))
                {
                    logger.Info("Required fields are not filled. So disabling Next button.");
                    Form.nextButton.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Validates the information and returns if it should allow going to next Installation Configuration Control
        /// </summary>
        /// <seealso cref="ValidateDatabseInformation"/>
        /// <returns>boolean</returns>
        protected internal override bool ShouldAllowGoingNext()
        {
            string strUsername = txtUsername.Text.Trim();
            string strPassword = txtPassword.Text;
            bool blnIsTrusted = radioTrusted.Checked;
            bool isValidated = true;
            // The boxes are read even when trusted is chosen. The trusted flag decides whether
            // they are used for the login and the role lookup.
            isValidated = ValidateDatabseInformation(strUsername, strPassword, blnIsTrusted);
            return isValidated;
        }

        /// <summary>
        /// Validates the Database Instance, Username, Password and its permissions.
        /// </summary>
        /// <param name="pstrCreatorUsername">Username</param>
        /// <param name="pstrCreatorPassword">Password</param>
        /// <param name="pblnIsTrusted">Authentication mode selected. Is it Windows Authentication or SQL Authentication</param>
        /// <returns>Boolean</returns>
        private bool ValidateDatabseInformation(string pstrCreatorUsername, string pstrCreatorPassword, bool pblnIsTrusted)
        {
            trace_logger.Entering();
           
            /// <summary>
            /// variables declared to retrieve sql query resuls
            /// </summary>
            string strSQLQuery = string.Empty;
            SqlConnection objSQLConnection = null;
            SqlDataReader objSQLDataReader = null;

            try
            {
                /// <summary>
                /// Returning default instance if Database instance is empty. This is done to support in memory installs
                /// that uses default instance
                /// </summary>
                string strInstanceName = string.IsNullOrEmpty(Form.CurrentWFConfigurtions.WFDBInstance) ? Helper.GetWorkflowSQLServer() : Form.CurrentWFConfigurtions.WFDBInstance;
               
                /// <summary> 
                /// Creating SQLServer connection string for master database which is being used for validating
                /// permissions
                /// </summary>
                string strMasterConnectionString = Helper.GetConnectionString("master", strInstanceName, pstrCreatorUsername, pstrCreatorPassword, pblnIsTrusted);
                logger.Info("Master Connection String created for instance: {0}", strInstanceName);
                /// <summary>
                /// Initializing the SQLServer connection and opening the connection to validate the information
                /// </summary>
                objSQLConnection = new SqlConnection(strMasterConnectionString);
                // Opening the connection is itself the check of instance and creator credentials.
                // An unreachable instance or a rejected login throws here and lands in the catch
                // below.
                objSQLConnection.Open();
                
                string strFullUsername = string.Empty;
                if (pblnIsTrusted) strFullUsername = Environment.UserDomainName + "\\" + Environment.UserName;
                else strFullUsername = pstrCreatorUsername;

                logger.Info("Full Username: {0}", strFullUsername);
             
                /// <summary>
                /// SQL query to get all the permissions information for the db creator
                /// </summary>
                strSQLQuery = "SELECT slogins.sysadmin ,slogins.securityadmin ,slogins.dbcreator FROM sys.server_principals principal";
                strSQLQuery = strSQLQuery + " JOIN master.dbo.syslogins slogins ON principal.sid=slogins.sid " +
                    "WHERE principal.type  <> 'R' AND principal.name NOT LIKE '##%' " +
                    "AND principal.Name = @FullUsername";

                /// <summary>
                /// Executing the query
                /// </summary>
                SqlCommand MasterDBCommand = new SqlCommand(strSQLQuery, objSQLConnection);
                MasterDBCommand.Parameters.AddWithValue("@FullUsername", (object)strFullUsername ?? string.Empty);

                objSQLDataReader = MasterDBCommand.ExecuteReader();
                // Only one row is expected per login name. If no row matches, reading a column
                // below throws, and the catch shows the instance-or-user error.
                objSQLDataReader.Read();

                /// <summary>
                /// Getting the information if required permissions are existing or not
                /// </summary>
                bool isSysAdmin = objSQLDataReader[0].Equals(1) ? true : false;
                // Each role flag counts as held only when the column equals 1.
                bool isSecurityadmin = objSQLDataReader[1].Equals(1) ? true : false;
                bool isDBCreator = objSQLDataReader[2].Equals(1) ? true : false;

                logger.Info("Permissions of user sysadmin: {0}, securityadmin: {1}, dbcreator: {2}", isSysAdmin.ToString(), 
                    isSecurityadmin.ToString(), isDBCreator.ToString());

                /// <summary>
                /// Validating the Permissions
                /// </summary>
                if (!(isSysAdmin))
                {
                    // sysadmin alone is enough. Otherwise both securityadmin and dbcreator are
                    // required.
                    if (!(isSecurityadmin) || !(isDBCreator))
                    {
                        // The message names what is missing. If securityadmin is held but
                        // dbcreator is not, it names "dbcreator.". If neither is held, it names
                        // both roles.
                        string strMessage = CommonUIStrings.SQLValidationPermissionsErrorMessage + Environment.NewLine + 
                            "User should have Server Role: " + ((!(isSecurityadmin) && !(isDBCreator)) ? "dbcreator and securityadmin." : ((isSecurityadmin) ? "dbcreator." : "securityadmin."));
                        
                        logger.Info(strMessage);
                        MessageBox.Show(strMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // Returning here leaves the reader open, and the finally block closes it.
                        return false;
                    }
                }
                
                /// <summary>
                /// Closing Open DataReaders
                /// </summary>
                if (objSQLDataReader != null) objSQLDataReader.Close();

                logger.Info("Database Instance and Database Creation credentials are correct.");
                
                /// <summary>
                /// Retrieve and validate the workflow DB account details if operation is InstallWSPAndTools,
                /// and installation Authentication is SQL
                /// </summary>
                if (Form.Operation == InstallOperation.InstallWSPAndTools && Form.CurrentWFConfigurtions.WFDBOnSQLAuthentication)
                {
                    // The existing workflow login is checked only for InstallWSPAndTools with SQL
                    // authentication. Any other path returns true after the role check. The
                    // earlier reader was closed first because a connection runs only one open
                    // reader at a time unless multiple active result sets are enabled.
                    strSQLQuery = " select * from master.dbo.syslogins where loginname = @LoginName;";

                    /// <summary>
                    /// Executing the query
                    /// </summary>
                    SqlCommand objSqlCommand = new SqlCommand(strSQLQuery, objSQLConnection);
                    objSqlCommand.Parameters.AddWithValue("@LoginName", (object)Form.CurrentWFConfigurtions.WFDBAccountUsername ?? string.Empty);

                    objSQLDataReader = objSqlCommand.ExecuteReader();
                    
                    /// <summary>
                    /// Checking if the user account entered by the user for the workflow installation exists or not
                    /// and validating the password.
                    /// </summary>
                    if (objSQLDataReader.HasRows)
                    {
                        ///<summary>
                        ///If exists closing the open data readers, and validating the password
                        ///</summary>
                        if (objSQLDataReader != null) objSQLDataReader.Close();
                        // The reader was closed before the password query for the same reason.
                        logger.Info("Entered SQL User:{0} exists.", Form.CurrentWFConfigurtions.WFDBAccountUsername);
                        // pwdcompare returns 1 when the given password matches the stored hash, so
                        // the count is 1 for a correct password and 0 otherwise.
                        strSQLQuery = " select count(1) from master.sys.sql_logins " +
                            "where name = @LoginName " +
                            "and pwdcompare(@Password, password_hash) = 1;";
                        
                        ///<summary>
                        ///Executing the sqlscript with username and password as parameters
                        ///</summary>
                        SqlCommand objNewSQLCommand = new SqlCommand(strSQLQuery, objSQLConnection);
                        objNewSQLCommand.Parameters.AddWithValue("@LoginName", (object)Form.CurrentWFConfigurtions.WFDBAccountUsername ?? string.Empty);
                        objNewSQLCommand.Parameters.AddWithValue("@Password", (object)Form.CurrentWFConfigurtions.WFDBAccountPassword ?? string.Empty);

                        // ExecuteScalar returns the single count value.
                        int intData = Convert.ToInt32(objNewSQLCommand.ExecuteScalar());
                  
                        /// <summary>
                        /// If the password entered for the user account is wrong,
                        /// throwing custom message
                        /// </summary>
                        if (intData > 0)
                        {
                            logger.Info("All Database Information Successfully verified.");
                            return true;
                        }

                        logger.Info("Password for Sql User for Workflow Configuration is wrong.");
                        MessageBox.Show(CommonUIStrings.SQLValidationIncorrectWorkflowUserErrorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                    /// <summary>
                    /// If the account entered for the workflow instalaltion is a new one,
                    /// returning true without validating the password
                    /// </summary>
                    else
                    {
                        logger.Info("New SQL User.");
                        // A login that does not exist yet has no password to compare, so it is
                        // accepted as new.
                        return true;
                    }
                }
 
                logger.Info("All Database Information Successfully verified.");
                return true;
            }
            catch (Exception ex)
            {
                // This catch covers connection failures, query errors and the no-matching-row
                // case. The exception text is appended so the user sees the server's reason.
                string strMessage = CommonUIStrings.SQLValidationDBinstanceOrUserErrorMessage + Environment.NewLine + "Following Error occurred:" + ex.Message;
                
                logger.Info(strMessage);
                MessageBox.Show(strMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                if (objSQLDataReader != null) objSQLDataReader.Close();
                // This runs on every return path, including the early false returns. It closes the
                // reader first and then the connection only if it is still open.
                if (objSQLConnection != null) if (objSQLConnection.State == ConnectionState.Open) objSQLConnection.Close();
            }
        }

        /// <summary>
        /// Updates the current install configuration.
        /// </summary>
        protected internal override void UpdateWFConfiguration()
        {
            // Under trusted authentication the stored creator username and password are always
            // emptied, so values typed before switching are not kept.
            Form.CurrentWFConfigurtions.WFDBCreatorTrusted = radioTrusted.Checked;
            if (!(radioTrusted.Checked))
            {
                Form.CurrentWFConfigurtions.DBCreatorUsername = txtUsername.Text.Trim();
                Form.CurrentWFConfigurtions.DBCreatorPassword = txtPassword.Text;
            }
            else
            {
                Form.CurrentWFConfigurtions.DBCreatorUsername = string.Empty;
                Form.CurrentWFConfigurtions.DBCreatorPassword = string.Empty;
            }
        }


        #region Handling the Enable/Disable of Buttons depending on the changes in the Text of Text Boxes
        /// <summary>
        /// handles the enable/disable of buttons depending on the input information
        /// </summary>
        private void radioTrusted_CheckedChanged(object sender, EventArgs e)
        {
            if (radioTrusted.Checked)
            {
                // The typed credentials are unused under trusted authentication, so the boxes are
                // disabled. Whether Next needs them changes too, so the button state is worked out
                // again below.
                txtUsername.Enabled = false;
                txtPassword.Enabled = false;
            }
            else
            {
                txtUsername.Enabled = true;
                txtPassword.Enabled = true;
            }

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
        #endregion
    }
}
