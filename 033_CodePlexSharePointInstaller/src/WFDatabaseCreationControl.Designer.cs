namespace CodePlex.SharePointInstaller
{
    partial class WFDatabaseCreationControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.radioTrusted = new System.Windows.Forms.RadioButton();
            this.lblTrusted = new System.Windows.Forms.Label();
            this.radioSQLAuthentication = new System.Windows.Forms.RadioButton();
            this.lblSQLAuthentication = new System.Windows.Forms.Label();
            this.lblUsername = new System.Windows.Forms.Label();
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // radioTrusted
            // 
            this.radioTrusted.AutoSize = true;
            this.radioTrusted.Checked = true;
            this.radioTrusted.Location = new System.Drawing.Point(44, 35);
            this.radioTrusted.Name = "radioTrusted";
            this.radioTrusted.Size = new System.Drawing.Size(61, 17);
            this.radioTrusted.TabIndex = 0;
            this.radioTrusted.TabStop = true;
            this.radioTrusted.Text = "Trusted";
            this.radioTrusted.UseVisualStyleBackColor = true;
            this.radioTrusted.CheckedChanged += new System.EventHandler(this.radioTrusted_CheckedChanged);
            // 
            // lblTrusted
            // 
            this.lblTrusted.AutoSize = true;
            this.lblTrusted.Location = new System.Drawing.Point(67, 55);
            this.lblTrusted.Name = "lblTrusted";
            this.lblTrusted.Size = new System.Drawing.Size(35, 13);
            this.lblTrusted.TabIndex = 1;
            this.lblTrusted.Text = "label1";
            // 
            // radioSQLAuthentication
            // 
            this.radioSQLAuthentication.AutoSize = true;
            this.radioSQLAuthentication.Location = new System.Drawing.Point(44, 110);
            this.radioSQLAuthentication.Name = "radioSQLAuthentication";
            this.radioSQLAuthentication.Size = new System.Drawing.Size(85, 17);
            this.radioSQLAuthentication.TabIndex = 2;
            this.radioSQLAuthentication.TabStop = true;
            this.radioSQLAuthentication.Text = "radioButton1";
            this.radioSQLAuthentication.UseVisualStyleBackColor = true;
            // 
            // lblSQLAuthentication
            // 
            this.lblSQLAuthentication.AutoSize = true;
            this.lblSQLAuthentication.Location = new System.Drawing.Point(67, 130);
            this.lblSQLAuthentication.Name = "lblSQLAuthentication";
            this.lblSQLAuthentication.Size = new System.Drawing.Size(35, 13);
            this.lblSQLAuthentication.TabIndex = 3;
            this.lblSQLAuthentication.Text = "label1";
            // 
            // lblUsername
            // 
            this.lblUsername.AutoSize = true;
            this.lblUsername.Location = new System.Drawing.Point(44, 170);
            this.lblUsername.Name = "lblUsername";
            this.lblUsername.Size = new System.Drawing.Size(35, 13);
            this.lblUsername.TabIndex = 4;
            this.lblUsername.Text = "label2";
            // 
            // txtUsername
            // 
            this.txtUsername.Enabled = false;
            this.txtUsername.Location = new System.Drawing.Point(112, 170);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(266, 20);
            this.txtUsername.TabIndex = 5;
            this.txtUsername.TextChanged += new System.EventHandler(this.txtUsername_TextChanged);
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(44, 220);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(35, 13);
            this.lblPassword.TabIndex = 6;
            this.lblPassword.Text = "label2";
            // 
            // txtPassword
            // 
            this.txtPassword.Enabled = false;
            this.txtPassword.Location = new System.Drawing.Point(112, 220);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(265, 20);
            this.txtPassword.TabIndex = 7;
            this.txtPassword.TextChanged += new System.EventHandler(this.txtPassword_TextChanged);
            // 
            // WFDatabaseCreationControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.txtUsername);
            this.Controls.Add(this.lblUsername);
            this.Controls.Add(this.lblSQLAuthentication);
            this.Controls.Add(this.radioSQLAuthentication);
            this.Controls.Add(this.lblTrusted);
            this.Controls.Add(this.radioTrusted);
            this.Name = "WFDatabaseCreationControl";
            this.Size = new System.Drawing.Size(496, 400);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.RadioButton radioTrusted;
        private System.Windows.Forms.Label lblTrusted;
        private System.Windows.Forms.RadioButton radioSQLAuthentication;
        private System.Windows.Forms.Label lblSQLAuthentication;
        private System.Windows.Forms.Label lblUsername;
        private System.Windows.Forms.TextBox txtUsername;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtPassword;
    }
}
