using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SVConfigurator
{
    /// <summary>
    /// Keeps a form's window placement for the current user under HKCU\Software\(regPath): put back
    /// when the form loads, written when it closes.
    /// </summary>
    public class FormSettings
    {
        private Form _form;
        private String _regPath;

        public FormSettings(Form theForm, String theRegPath)
        {
            _form = theForm;
            // Relative to HKEY_CURRENT_USER.
            _regPath = @"Software\" + theRegPath;
            _form.Load += new EventHandler(this.form_Load);
            _form.Closing += new CancelEventHandler(this.form_Closing);
        }

        private void form_Load(object sender, EventArgs e)
        {
            // Opened read-only. On a first run the key is missing, and the designer placement
            // stays.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_regPath))
            {
                if (key == null)
                    return;

                // Each missing value falls back to the form's current one.
                _form.Bounds = new Rectangle(
                    Convert.ToInt32(key.GetValue("Left", _form.Left)),
                    Convert.ToInt32(key.GetValue("Top", _form.Top)),
                    Convert.ToInt32(key.GetValue("Width", _form.Width)),
                    Convert.ToInt32(key.GetValue("Height", _form.Height)));

                // Set after the bounds, so un-maximizing returns to the saved normal size.
                if (Convert.ToInt32(key.GetValue("Maximized", 0)) == 1)
                    _form.WindowState = FormWindowState.Maximized;
            }
        }

        private void form_Closing(object sender, CancelEventArgs e)
        {
            // A minimized or maximized window keeps the placement it had when it was last normal.
            Rectangle bounds = (_form.WindowState == FormWindowState.Normal) ? _form.Bounds : _form.RestoreBounds;

            // Creates the key on first close, or opens it for writing.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(_regPath))
            {
                key.SetValue("Left", bounds.Left);
                key.SetValue("Top", bounds.Top);
                key.SetValue("Width", bounds.Width);
                key.SetValue("Height", bounds.Height);
                key.SetValue("Maximized", (_form.WindowState == FormWindowState.Maximized) ? 1 : 0);
            }
        }
    }
}
