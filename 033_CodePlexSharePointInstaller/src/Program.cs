// Added: part of the frame (Program, InstallerForm, InstallerControl, InstallConfiguration) that stands in for the
// installer framework hosting the product's installer pages. That framework's system-check, target, installing and
// finished pages are not in the first commit, so the wizard is the licence page and the two database pages and
// deploys nothing: the product's deployment helpers (CompatibilityDeployer, MergeZentevexConfigImpl,
// Helper.WaitForTimerJob) are not called.
using System;
using System.Windows.Forms;
using Microsoft.SharePoint.Administration;
using CodePlex.SharePointInstaller.Resources;

namespace CodePlex.SharePointInstaller
{
    static class Program
    {
        /// <summary>
        /// Shows the wizard: on a farm where the solution is installed, the maintenance page;
        /// otherwise the licence and the workflow database pages. The database creator page ends
        /// both ways.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            InstallerForm form = new InstallerForm();
            form.Text = InstallConfiguration.SolutionTitle;
            if (Helper.GetInstallerFlowType(SPFarm.Local.Solutions[InstallConfiguration.SolutionId]) == InstallerFlowType.RepairModify)
            {
                form.ContentControls.Add(new WFModifyRepairControl { Title = CommonUIStrings.controlTitleRepairRemove });
            }
            else
            {
                form.Operation = InstallOperation.InstallWSPAndTools;
                form.ContentControls.Add(new WFEULAControl { Title = CommonUIStrings.controlTitleLicense });
                form.ContentControls.Add(new WFDatabaseConfigurationControl { Title = CommonUIStrings.WFDatabaseConfigurationControlTitle });
            }
            form.ContentControls.Add(new WFDatabaseCreationControl { Title = InstallConfiguration.FormatString(CommonUIStrings.WFDatabaseCreationControlTitle) });
            Application.Run(form);
        }
    }
}
