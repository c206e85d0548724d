/*
 * Shows the license text read from the path in InstallConfiguration.EULA and keeps the wizard's
 * Next button disabled until the Accept option is chosen. The constructor fills the captions from
 * resource strings, then loads the file. HandleEnableDisableButtons runs on Load and on each
 * change of the Accept option, and sets the wizard buttons through Form. Links inside the text,
 * and the two buttons, open addresses through the shell.
 */
using System;
using System.Windows.Forms;
using System.Reflection;

using WFDatabaseConfigurator;
using ZenteVex.SVCore;

namespace CodePlex.SharePointInstaller
{
    public class WFEULAControl : InstallerControl
    {
        //variables
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel objEULAContainingPanel;
        private System.Windows.Forms.RichTextBox richTextBoxEULA;
        private System.Windows.Forms.Button btnPrivacy;
        private System.Windows.Forms.Button btnEULAPolicy;
        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.RadioButton radioButtonAccept;
        private System.Windows.Forms.RadioButton radioButtonReject;

        public WFEULAControl()
        {
            InitializeComponent();

            lblMessage.Text = Resources.CommonUIStrings.WFEULAControlMessage;
            radioButtonAccept.Text = Resources.CommonUIStrings.WFEULAControlRadioButtonAccept;
            radioButtonReject.Text = Resources.CommonUIStrings.WFEULAControlRadioButtonReject;
            btnPrivacy.Text = Resources.CommonUIStrings.WFEULAControlPrivacyButton;
            btnEULAPolicy.Text = Resources.CommonUIStrings.WFEULAControlPolicyButton;

            // An empty or null EULA setting leaves the box empty and raises no error.
            string eula = InstallConfiguration.EULA;
            if (!string.IsNullOrEmpty(eula))
            {
                try
                {
                    // LoadFile(string) reads the file as rich text. IO failures, including a
                    // missing file, and a file that is not rich text are handled here.
                    richTextBoxEULA.LoadFile(eula);
                }
                catch (System.IO.IOException)
                {
                    // The failure is shown inside the box itself, as the not-found message
                    // followed by the path, so the page still appears.
                    richTextBoxEULA.Lines = new string[] { Resources.CommonUIStrings.WFEULAControlFileNotFound + eula };
                }
                catch (System.ArgumentException)
                {
                    // A file that is not rich text is shown as plain text.
                    try
                    {
                        richTextBoxEULA.LoadFile(eula, RichTextBoxStreamType.PlainText);
                    }
                    catch (System.IO.IOException)
                    {
                        // The plain-text read can still fail with an IO error, which gets the same
                        // message.
                        richTextBoxEULA.Lines = new string[] { Resources.CommonUIStrings.WFEULAControlFileNotFound + eula };
                    }
                }
            }
        }

        private void richTextBoxEULA_LinkClicked(object sender, LinkClickedEventArgs e)
	    {  
            // Process.Start hands the link text to the shell, which opens it with the default
            // handler for its scheme.
            System.Diagnostics.Process.Start(e.LinkText);
	    }

        private void btnPrivacy_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("WWW.PRODUCT-VENDOR.EXAMPLE/PRIVACY"); 
        }

        private void btnEULAPolicy_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("WWW.PRODUCT-VENDOR.EXAMPLE/EULA"); 
        }

        /// <summary>
        /// PrevButton is always left enabled. Next ends up enabled only when Accept is checked, so
        /// the page cannot be passed while Reject is selected.
        /// </summary>
        protected internal override void HandleEnableDisableButtons()
        {
            Form.nextButton.Enabled = true;
            Form.PrevButton.Enabled = true;
            if (!(this.radioButtonAccept.Checked))
            {
                logger.Info("User didn't select accept radio button. So disabling Next button.");
                Form.nextButton.Enabled = false;
            }
        }

        /// <summary>
        /// Only Accept has a handler. Selecting Reject unchecks Accept, which raises this same
        /// event, so both choices are covered.
        /// </summary>
        private void radioButtonAccept_CheckedChanged(object sender, EventArgs e)
        {
            HandleEnableDisableButtons();
        }

        private void WFEULAControl_Load(object sender, EventArgs e)
        {
            // The designer checks Reject by default, so this first call disables Next when the
            // page appears.
            HandleEnableDisableButtons();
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
            this.objEULAContainingPanel = new System.Windows.Forms.Panel();
            this.richTextBoxEULA = new System.Windows.Forms.RichTextBox();
            this.btnPrivacy = new System.Windows.Forms.Button();
            this.btnEULAPolicy = new System.Windows.Forms.Button();
            this.lblMessage = new System.Windows.Forms.Label();
            this.radioButtonAccept = new System.Windows.Forms.RadioButton();
            this.radioButtonReject = new System.Windows.Forms.RadioButton();
            this.objEULAContainingPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // objEULAContainingPanel
            // 
            this.objEULAContainingPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.objEULAContainingPanel.AutoScroll = true;
            this.objEULAContainingPanel.Controls.Add(this.richTextBoxEULA);
            this.objEULAContainingPanel.Location = new System.Drawing.Point(20, 20);
            this.objEULAContainingPanel.Name = "objEULAContainingPanel";
            this.objEULAContainingPanel.Size = new System.Drawing.Size(458, 177);
            this.objEULAContainingPanel.TabIndex = 0;
            // 
            // richTextBoxEULA
            // 
            this.richTextBoxEULA.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBoxEULA.Location = new System.Drawing.Point(0, 0);
            this.richTextBoxEULA.Name = "richTextBoxEULA";
            this.richTextBoxEULA.Size = new System.Drawing.Size(458, 177);
            this.richTextBoxEULA.TabIndex = 0;
            this.richTextBoxEULA.Text = "";
            this.richTextBoxEULA.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.richTextBoxEULA_LinkClicked);
            // 
            // btnPrivacy
            // 
            this.btnPrivacy.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.btnPrivacy.Location = new System.Drawing.Point(360, 213);
            this.btnPrivacy.Name = "btnPrivacy";
            this.btnPrivacy.Size = new System.Drawing.Size(118, 23);
            this.btnPrivacy.TabIndex = 1;
            this.btnPrivacy.Text = "button1";
            this.btnPrivacy.UseVisualStyleBackColor = true;
            this.btnPrivacy.Click += new System.EventHandler(this.btnPrivacy_Click);
            // 
            // btnEULAPolicy
            // 
            this.btnEULAPolicy.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.btnEULAPolicy.Location = new System.Drawing.Point(360, 253);
            this.btnEULAPolicy.Name = "btnEULAPolicy";
            this.btnEULAPolicy.Size = new System.Drawing.Size(118, 23);
            this.btnEULAPolicy.TabIndex = 2;
            this.btnEULAPolicy.Text = "button2";
            this.btnEULAPolicy.UseVisualStyleBackColor = true;
            this.btnEULAPolicy.Click += new System.EventHandler(this.btnEULAPolicy_Click);
            // 
            // lblMessage
            // 
            this.lblMessage.Location = new System.Drawing.Point(17, 213);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(266, 33);
            this.lblMessage.TabIndex = 3;
            this.lblMessage.Text = "label1";
            // 
            // radioButtonAccept
            // 
            this.radioButtonAccept.AutoSize = true;
            this.radioButtonAccept.Location = new System.Drawing.Point(20, 240);
            this.radioButtonAccept.Name = "radioButtonAccept";
            this.radioButtonAccept.Size = new System.Drawing.Size(85, 17);
            this.radioButtonAccept.TabIndex = 4;
            this.radioButtonAccept.TabStop = true;
            this.radioButtonAccept.Text = "radioButton1";
            this.radioButtonAccept.UseVisualStyleBackColor = true;
            this.radioButtonAccept.CheckedChanged += new System.EventHandler(this.radioButtonAccept_CheckedChanged);
            // 
            // radioButtonReject
            // 
            this.radioButtonReject.AutoSize = true;
            this.radioButtonReject.Checked = true;
            this.radioButtonReject.Location = new System.Drawing.Point(20, 263);
            this.radioButtonReject.Name = "radioButtonReject";
            this.radioButtonReject.Size = new System.Drawing.Size(85, 17);
            this.radioButtonReject.TabIndex = 5;
            this.radioButtonReject.TabStop = true;
            this.radioButtonReject.Text = "radioButton2";
            this.radioButtonReject.UseVisualStyleBackColor = true;
            // 
            // WFEULAControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.radioButtonReject);
            this.Controls.Add(this.radioButtonAccept);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.btnEULAPolicy);
            this.Controls.Add(this.btnPrivacy);
            this.Controls.Add(this.objEULAContainingPanel);
            this.Name = "WFEULAControl";
            this.Size = new System.Drawing.Size(496, 400);
            this.Load += new System.EventHandler(this.WFEULAControl_Load);
            this.objEULAContainingPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
