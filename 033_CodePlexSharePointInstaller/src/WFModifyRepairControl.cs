/*
 * Lets the user pick one maintenance action for an existing setup (repair, uninstall, install
 * tools or uninstall tools) and writes that choice into Form.Operation. Open fills the root-folder
 * label from Form.CurrentWFConfigurtions. It then decides which tool options are visible from the
 * installed state, and applies the current choice. Each radio button change reruns
 * HandleOptionChange, which recolors the uninstall descriptions, sets the operation and the
 * next-page title, and shows the root-folder picker only for tool installation.
 * UpdateWFConfiguration copies the picked folder back to the shared configuration.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;

using WFDatabaseConfigurator;
using System.Drawing;
using ZenteVex.SVCore;
using CodePlex.SharePointInstaller.Resources;

namespace CodePlex.SharePointInstaller
{
    public class WFModifyRepairControl : InstallerControl
    {
        //variables
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblUninstallDescription;
        private System.Windows.Forms.RadioButton radioUninstall;
        private System.Windows.Forms.RadioButton radioRepair;
        private System.Windows.Forms.Label lblRepairDescription;
        private System.Windows.Forms.RadioButton radioInstallTools;
        private System.Windows.Forms.Label lblInstallToolsDescription;
        private System.Windows.Forms.RadioButton radioUninstallTools;
        private System.Windows.Forms.Label lblUninstallToolsDescription;
        private System.Windows.Forms.Label lblWFRootMessage;
        private System.Windows.Forms.Label lblWFRootFolder;
        private System.Windows.Forms.Button btnWFRootFolder;

        public WFModifyRepairControl()
        {
            logger.Info("Initializing WFModifyRepairControl");
            InitializeComponent();

            radioRepair.Text = CommonUIStrings.WFModifyRepairControlRadioRepair;
            lblRepairDescription.Text = CommonUIStrings.WFModifyRepairControlLabelRepair;

            radioUninstall.Text = CommonUIStrings.WFModifyRepairControlRadioUninstall;
            lblUninstallDescription.Text = CommonUIStrings.WFModifyRepairControlLabelUninstall;

            radioInstallTools.Text = CommonUIStrings.WFModifyRepairControlRadioInstallTools;
            lblInstallToolsDescription.Text = InstallConfiguration.FormatString(CommonUIStrings.WFModifyRepairControlLabelInstallTools);

            radioUninstallTools.Text = CommonUIStrings.WFModifyRepairControlRadioUninstallTools;
            lblUninstallToolsDescription.Text = CommonUIStrings.WFModifyRepairControlLabelUninstallTools;

            lblWFRootMessage.Text = CommonUIStrings.WFModifyRepairControlLabelRootFolderMessage;

            logger.Info("WFModifyRepairControl Initialized");

        }

        /// <summary>
        /// Order matters: visibility of the tool options is settled before HandleOptionChange reads
        /// the checked states. Repair is checked in the designer, so a first Open selects
        /// InstallOperation.Repair.
        /// </summary>
        protected internal override void Open(InstallOptions options)
        {
            logger.Debug("WFUpgradeControl: Open started.");
            lblWFRootFolder.Text = Form.CurrentWFConfigurtions.WFRootFolder;
            HandleDisplayOfToolOptions();
            HandleOptionChange();
            logger.Debug("WFUpgradeControl: Open finished.");
        }

        /// <summary>
        /// Only the install-tools choice writes the folder. For every other choice the shared
        /// WFRootFolder keeps its earlier value. Trim strips spaces around the label text.
        /// </summary>
        protected internal override void UpdateWFConfiguration()
        {
            trace_logger.Entering();
            if (radioInstallTools.Checked)
            {
                Form.CurrentWFConfigurtions.WFRootFolder = lblWFRootFolder.Text.Trim();
            }
            trace_logger.Exiting();
        }

        private void HandleOptionChange()
        {
            // Red marks whichever uninstall option is selected, and repair or install tools resets
            // both labels to black. When no option is checked, no branch runs and the colors stay
            // as they were.
            if (radioRepair.Checked || radioInstallTools.Checked)
            {
                lblUninstallDescription.ForeColor = Color.Black;
                lblUninstallToolsDescription.ForeColor = Color.Black;
            }   //Hightling the option if user selects Uninstall
            else if (radioUninstall.Checked)
            {
                lblUninstallDescription.ForeColor = Color.Red;
                lblUninstallToolsDescription.ForeColor = Color.Black;
            }
            else if (radioUninstallTools.Checked)
            {
                lblUninstallDescription.ForeColor = Color.Black;
                lblUninstallToolsDescription.ForeColor = Color.Red;
            }

            // Each radio button maps to one operation. With none checked, Form.Operation keeps its
            // earlier value.
            if (radioRepair.Checked)
                Form.Operation = InstallOperation.Repair;
            else if (radioUninstall.Checked)
                Form.Operation = InstallOperation.Uninstall;
            else if (radioInstallTools.Checked)
                Form.Operation = InstallOperation.InstallTools;
            else if (radioUninstallTools.Checked)
                Form.Operation = InstallOperation.UninstallTools;

            // Only Repair and Uninstall get their own next-page titles. Both tool choices, and the
            // case of no choice, share the installing summary title.
            if (radioRepair.Checked)
                Form.DisplayNextTitle(InstallConfiguration.FormatString(CommonUIStrings.WFDatabaseCreationControlTitle));
            else if (radioUninstall.Checked)
                Form.DisplayNextTitle(CommonUIStrings.controlTitleActivations);
            else
                Form.DisplayNextTitle(CommonUIStrings.controlSummaryInstalling);

            // The folder message, the folder label and the browse button appear only while install
            // tools is checked.
            if (radioInstallTools.Checked)
            {
                lblWFRootMessage.Visible = true;
                lblWFRootFolder.Visible = true;
                btnWFRootFolder.Visible = true;
            }
            else
            {
                lblWFRootMessage.Visible = false;
                lblWFRootFolder.Visible = false;
                btnWFRootFolder.Visible = false;
            }

        }

        private void HandleDisplayOfToolOptions()
        {
            trace_logger.Entering();
            // Tool options are offered only when the solution is installed. In that case exactly
            // one of install tools or uninstall tools is shown, depending on
            // RegistryManager.ToolsInstalled.
            if (InstallConfiguration.SolutionInstalled)
            {
                if (RegistryManager.ToolsInstalled())
                {
                    logger.Debug("Tools already installed, Enabling Repair and remove options of tools");
                    radioInstallTools.Visible = false;
                    lblInstallToolsDescription.Visible = false;

                    radioUninstallTools.Visible = true;
                    lblUninstallToolsDescription.Visible = true;

                    // The designer places uninstall tools lower on the page, so moving it to the
                    // install-tools spot fills the gap left by the hidden option.
                    radioUninstallTools.Location = radioInstallTools.Location;
                    lblUninstallToolsDescription.Location = lblInstallToolsDescription.Location;

                }
                else
                {
                    logger.Debug("Tools not installed, Enabling installation of tools");
                    radioInstallTools.Visible = true;
                    lblInstallToolsDescription.Visible = true;

                    radioUninstallTools.Visible = false;
                    lblUninstallToolsDescription.Visible = false;
                }
            }
            else
            {
                radioInstallTools.Visible = false;
                lblInstallToolsDescription.Visible = false;

                radioUninstallTools.Visible = false;
                lblUninstallToolsDescription.Visible = false;

            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Switching options raises CheckedChanged on both the button that clears and the one that
        /// sets, so HandleOptionChange runs twice. Each run reads the current checked states, so
        /// the final state matches the last selection.
        /// </summary>
        private void radioUninstall_CheckedChanged(object sender, EventArgs e)
        {
            HandleOptionChange();
        }

        private void radioRepair_CheckedChanged(object sender, EventArgs e)
        {
            HandleOptionChange();
        }

        private void radioInstallTools_CheckedChanged(object sender, EventArgs e)
        {
            HandleOptionChange();
        }

        private void radioUninstallTools_CheckedChanged(object sender, EventArgs e)
        {
            HandleOptionChange();
        }

        private void btnWFRootFolder_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog objFolderBrowserDialog = new FolderBrowserDialog();

            // Cancelling the dialog leaves the label unchanged, and with it the folder that
            // UpdateWFConfiguration later saves.
            DialogResult result = objFolderBrowserDialog.ShowDialog();
            if (result == DialogResult.OK)
            {
                lblWFRootFolder.Text = objFolderBrowserDialog.SelectedPath;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblUninstallDescription = new System.Windows.Forms.Label();
            this.radioUninstall = new System.Windows.Forms.RadioButton();
            this.radioRepair = new System.Windows.Forms.RadioButton();
            this.lblRepairDescription = new System.Windows.Forms.Label();
            this.radioInstallTools = new System.Windows.Forms.RadioButton();
            this.lblInstallToolsDescription = new System.Windows.Forms.Label();
            this.radioUninstallTools = new System.Windows.Forms.RadioButton();
            this.lblUninstallToolsDescription = new System.Windows.Forms.Label();
            this.lblWFRootMessage = new System.Windows.Forms.Label();
            this.lblWFRootFolder = new System.Windows.Forms.Label();
            this.btnWFRootFolder = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblUninstallDescription
            // 
            this.lblUninstallDescription.Location = new System.Drawing.Point(110, 120);
            this.lblUninstallDescription.Name = "lblUninstallDescription";
            this.lblUninstallDescription.Size = new System.Drawing.Size(380, 26);
            this.lblUninstallDescription.TabIndex = 7;
            this.lblUninstallDescription.Text = "Uninstall Description";
            // 
            // radioUninstall
            // 
            this.radioUninstall.AutoSize = true;
            this.radioUninstall.Location = new System.Drawing.Point(95, 100);
            this.radioUninstall.Name = "radioUninstall";
            this.radioUninstall.Size = new System.Drawing.Size(65, 17);
            this.radioUninstall.TabIndex = 5;
            this.radioUninstall.Text = "Uninstall";
            this.radioUninstall.UseVisualStyleBackColor = true;
            this.radioUninstall.CheckedChanged += new System.EventHandler(this.radioUninstall_CheckedChanged);
            // 
            // radioRepair
            // 
            this.radioRepair.AutoSize = true;
            this.radioRepair.Checked = true;
            this.radioRepair.Location = new System.Drawing.Point(95, 35);
            this.radioRepair.Name = "radioRepair";
            this.radioRepair.Size = new System.Drawing.Size(56, 17);
            this.radioRepair.TabIndex = 8;
            this.radioRepair.TabStop = true;
            this.radioRepair.Text = "Repair";
            this.radioRepair.UseVisualStyleBackColor = true;
            this.radioRepair.CheckedChanged += new System.EventHandler(this.radioRepair_CheckedChanged);
            // 
            // lblRepairDescription
            // 
            this.lblRepairDescription.Location = new System.Drawing.Point(110, 55);
            this.lblRepairDescription.Name = "lblRepairDescription";
            this.lblRepairDescription.Size = new System.Drawing.Size(380, 26);
            this.lblRepairDescription.TabIndex = 9;
            this.lblRepairDescription.Text = "Repair Description";
            // 
            // radioInstallTools
            // 
            this.radioInstallTools.AutoSize = true;
            this.radioInstallTools.Location = new System.Drawing.Point(95, 165);
            this.radioInstallTools.Name = "radioInstallTools";
            this.radioInstallTools.Size = new System.Drawing.Size(101, 17);
            this.radioInstallTools.TabIndex = 10;
            this.radioInstallTools.Text = "radioInstallTools";
            this.radioInstallTools.UseVisualStyleBackColor = true;
            this.radioInstallTools.CheckedChanged += new System.EventHandler(this.radioInstallTools_CheckedChanged);
            // 
            // lblInstallToolsDescription
            // 
            this.lblInstallToolsDescription.Location = new System.Drawing.Point(110, 185);
            this.lblInstallToolsDescription.Name = "lblInstallToolsDescription";
            this.lblInstallToolsDescription.Size = new System.Drawing.Size(380, 26);
            this.lblInstallToolsDescription.TabIndex = 11;
            this.lblInstallToolsDescription.Text = "lblInstallTools";
            // 
            // radioUninstallTools
            // 
            this.radioUninstallTools.AutoSize = true;
            this.radioUninstallTools.Location = new System.Drawing.Point(95, 324);
            this.radioUninstallTools.Name = "radioUninstallTools";
            this.radioUninstallTools.Size = new System.Drawing.Size(114, 17);
            this.radioUninstallTools.TabIndex = 12;
            this.radioUninstallTools.Text = "radioUninstallTools";
            this.radioUninstallTools.UseVisualStyleBackColor = true;
            this.radioUninstallTools.CheckedChanged += new System.EventHandler(this.radioUninstallTools_CheckedChanged);
            // 
            // lblUninstallToolsDescription
            // 
            this.lblUninstallToolsDescription.Location = new System.Drawing.Point(116, 348);
            this.lblUninstallToolsDescription.Name = "lblUninstallToolsDescription";
            this.lblUninstallToolsDescription.Size = new System.Drawing.Size(380, 26);
            this.lblUninstallToolsDescription.TabIndex = 13;
            this.lblUninstallToolsDescription.Text = "lblUninstallTools";
            // 
            // lblWFRootMessage
            // 
            this.lblWFRootMessage.AutoSize = true;
            this.lblWFRootMessage.Location = new System.Drawing.Point(95, 220);
            this.lblWFRootMessage.Name = "lblWFRootMessage";
            this.lblWFRootMessage.Size = new System.Drawing.Size(100, 13);
            this.lblWFRootMessage.TabIndex = 15;
            this.lblWFRootMessage.Text = "lblWFRootMessage";
            // 
            // lblWFRootFolder
            // 
            this.lblWFRootFolder.Location = new System.Drawing.Point(110, 240);
            this.lblWFRootFolder.Name = "lblWFRootFolder";
            this.lblWFRootFolder.Size = new System.Drawing.Size(300, 26);
            this.lblWFRootFolder.TabIndex = 16;
            this.lblWFRootFolder.Text = "lblWFRootFolder";
            // 
            // btnWFRootFolder
            // 
            this.btnWFRootFolder.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnWFRootFolder.Location = new System.Drawing.Point(435, 240);
            this.btnWFRootFolder.Name = "btnWFRootFolder";
            this.btnWFRootFolder.Size = new System.Drawing.Size(26, 23);
            this.btnWFRootFolder.TabIndex = 17;
            this.btnWFRootFolder.Text = "...";
            this.btnWFRootFolder.UseVisualStyleBackColor = true;
            this.btnWFRootFolder.Click += new System.EventHandler(this.btnWFRootFolder_Click);
            // 
            // WFModifyRepairControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnWFRootFolder);
            this.Controls.Add(this.lblWFRootFolder);
            this.Controls.Add(this.lblWFRootMessage);
            this.Controls.Add(this.lblUninstallToolsDescription);
            this.Controls.Add(this.radioUninstallTools);
            this.Controls.Add(this.lblInstallToolsDescription);
            this.Controls.Add(this.radioInstallTools);
            this.Controls.Add(this.lblRepairDescription);
            this.Controls.Add(this.radioRepair);
            this.Controls.Add(this.lblUninstallDescription);
            this.Controls.Add(this.radioUninstall);
            this.Name = "WFModifyRepairControl";
            this.Size = new System.Drawing.Size(496, 400);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }
}
