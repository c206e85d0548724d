using System;
using System.Drawing;
using System.Windows.Forms;

namespace SVConfigurator
{
    /// <summary>
    /// Asks whether the unsaved changes are saved before another configuration is shown: OK saves
    /// them, Cancel drops them.
    /// </summary>
    public class DirtyWarning : System.Windows.Forms.Form
    {
        private Label message;
        private Button okButton;
        private Button cancelButton;

        /// <summary>
        /// OK answers Enter and Cancel answers Escape. Closing from the title bar also yields
        /// Cancel, so the changes are dropped.
        /// </summary>
        public DirtyWarning()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.message = new Label();
            this.okButton = new Button();
            this.cancelButton = new Button();
            this.SuspendLayout();
            // 
            // message
            // 
            this.message.Location = new System.Drawing.Point(16, 16);
            this.message.Name = "message";
            this.message.Size = new System.Drawing.Size(296, 32);
            this.message.TabIndex = 0;
            this.message.Text = "The configuration has unsaved changes. Save them?";
            // 
            // okButton
            // 
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(152, 56);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 1;
            this.okButton.Text = "Save";
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(236, 56);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.Text = "Don't Save";
            // 
            // DirtyWarning
            // 
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(328, 92);
            this.Controls.Add(this.message);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DirtyWarning";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Unsaved Changes";
            this.ResumeLayout(false);
        }
    }
}
