namespace CodePlex.SharePointInstaller
{
    partial class WFDatabaseConfigurationControl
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
            this.lblDomain = new System.Windows.Forms.Label();
            this.txtDomain = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.lblUsername = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.radioWindows = new System.Windows.Forms.RadioButton();
            this.radioSQLServer = new System.Windows.Forms.RadioButton();
            this.lblAuthentication = new System.Windows.Forms.Label();
            this.txtDatabaseName = new System.Windows.Forms.TextBox();
            this.lblDatabaseName = new System.Windows.Forms.Label();
            this.txtDatabaseInstance = new System.Windows.Forms.TextBox();
            this.lblDatabaseInstance = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblDomain
            // 
            this.lblDomain.AutoSize = true;
            this.lblDomain.Location = new System.Drawing.Point(144, 244);
            this.lblDomain.Name = "lblDomain";
            this.lblDomain.Size = new System.Drawing.Size(43, 13);
            this.lblDomain.TabIndex = 13;
            this.lblDomain.Text = "Domain";
            // 
            // txtDomain
            // 
            this.txtDomain.Enabled = false;
            this.txtDomain.Location = new System.Drawing.Point(210, 244);
            this.txtDomain.Name = "txtDomain";
            this.txtDomain.Size = new System.Drawing.Size(282, 20);
            this.txtDomain.TabIndex = 12;
            this.txtDomain.TextChanged += new System.EventHandler(this.txtDomain_TextChanged);
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(144, 202);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(53, 13);
            this.lblPassword.TabIndex = 11;
            this.lblPassword.Text = "Password";
            // 
            // lblUsername
            // 
            this.lblUsername.AutoSize = true;
            this.lblUsername.Location = new System.Drawing.Point(144, 160);
            this.lblUsername.Name = "lblUsername";
            this.lblUsername.Size = new System.Drawing.Size(55, 13);
            this.lblUsername.TabIndex = 10;
            this.lblUsername.Text = "Username";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(210, 202);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(282, 20);
            this.txtPassword.TabIndex = 9;
            this.txtPassword.TextChanged += new System.EventHandler(this.txtPassword_TextChanged);
            // 
            // txtUsername
            // 
            this.txtUsername.Location = new System.Drawing.Point(210, 160);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(282, 20);
            this.txtUsername.TabIndex = 8;
            this.txtUsername.Text = "svdb";
            this.txtUsername.TextChanged += new System.EventHandler(this.txtUsername_TextChanged);
            // 
            // radioWindows
            // 
            this.radioWindows.AutoSize = true;
            this.radioWindows.Location = new System.Drawing.Point(47, 201);
            this.radioWindows.Name = "radioWindows";
            this.radioWindows.Size = new System.Drawing.Size(69, 17);
            this.radioWindows.TabIndex = 6;
            this.radioWindows.TabStop = true;
            this.radioWindows.Text = "Windows";
            this.radioWindows.UseVisualStyleBackColor = true;
            // 
            // radioSQLServer
            // 
            this.radioSQLServer.AutoSize = true;
            this.radioSQLServer.Checked = true;
            this.radioSQLServer.Location = new System.Drawing.Point(47, 159);
            this.radioSQLServer.Name = "radioSQLServer";
            this.radioSQLServer.Size = new System.Drawing.Size(80, 17);
            this.radioSQLServer.TabIndex = 5;
            this.radioSQLServer.TabStop = true;
            this.radioSQLServer.Text = "SQL Server";
            this.radioSQLServer.UseVisualStyleBackColor = true;
            this.radioSQLServer.CheckedChanged += new System.EventHandler(this.radioSQLServer_CheckedChanged);
            // 
            // lblAuthentication
            // 
            this.lblAuthentication.AutoSize = true;
            this.lblAuthentication.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAuthentication.Location = new System.Drawing.Point(29, 123);
            this.lblAuthentication.Name = "lblAuthentication";
            this.lblAuthentication.Size = new System.Drawing.Size(112, 17);
            this.lblAuthentication.TabIndex = 4;
            this.lblAuthentication.Text = "Authentication";
            // 
            // txtDatabaseName
            // 
            this.txtDatabaseName.Location = new System.Drawing.Point(210, 77);
            this.txtDatabaseName.Name = "txtDatabaseName";
            this.txtDatabaseName.Size = new System.Drawing.Size(282, 20);
            this.txtDatabaseName.TabIndex = 3;
            this.txtDatabaseName.Text = "zentevex";
            this.txtDatabaseName.TextChanged += new System.EventHandler(this.txtDatabaseName_TextChanged);
            // 
            // lblDatabaseName
            // 
            this.lblDatabaseName.AutoSize = true;
            this.lblDatabaseName.Location = new System.Drawing.Point(44, 77);
            this.lblDatabaseName.Name = "lblDatabaseName";
            this.lblDatabaseName.Size = new System.Drawing.Size(84, 13);
            this.lblDatabaseName.TabIndex = 2;
            this.lblDatabaseName.Text = "Database Name";
            // 
            // txtDatabaseInstance
            // 
            this.txtDatabaseInstance.Location = new System.Drawing.Point(210, 35);
            this.txtDatabaseInstance.Name = "txtDatabaseInstance";
            this.txtDatabaseInstance.Size = new System.Drawing.Size(282, 20);
            this.txtDatabaseInstance.TabIndex = 1;
            this.txtDatabaseInstance.TextChanged += new System.EventHandler(this.txtDatabaseInstance_TextChanged);
            // 
            // lblDatabaseInstance
            // 
            this.lblDatabaseInstance.AutoSize = true;
            this.lblDatabaseInstance.Location = new System.Drawing.Point(44, 35);
            this.lblDatabaseInstance.Name = "lblDatabaseInstance";
            this.lblDatabaseInstance.Size = new System.Drawing.Size(97, 13);
            this.lblDatabaseInstance.TabIndex = 0;
            this.lblDatabaseInstance.Text = "Database Instance";
            // 
            // WFDatabaseConfigurationControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblDomain);
            this.Controls.Add(this.txtDomain);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.lblUsername);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.txtUsername);
            this.Controls.Add(this.radioWindows);
            this.Controls.Add(this.radioSQLServer);
            this.Controls.Add(this.lblAuthentication);
            this.Controls.Add(this.txtDatabaseName);
            this.Controls.Add(this.lblDatabaseName);
            this.Controls.Add(this.txtDatabaseInstance);
            this.Controls.Add(this.lblDatabaseInstance);
            this.Name = "WFDatabaseConfigurationControl";
            this.Size = new System.Drawing.Size(496, 400);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label lblDatabaseInstance;
        private System.Windows.Forms.TextBox txtDatabaseInstance;
        private System.Windows.Forms.Label lblDatabaseName;
        private System.Windows.Forms.TextBox txtDatabaseName;
        private System.Windows.Forms.Label lblAuthentication;
        private System.Windows.Forms.RadioButton radioSQLServer;
        private System.Windows.Forms.RadioButton radioWindows;
        private System.Windows.Forms.TextBox txtUsername;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Label lblUsername;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtDomain;
        private System.Windows.Forms.Label lblDomain;
    }
}
