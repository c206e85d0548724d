namespace CodePlex.SharePointInstaller
{
    /// <summary>
    /// Which way through the installer this run takes (see Helper.GetInstallerFlowType).
    /// </summary>
    public enum InstallerFlowType
    {
        FreshInstallation,
        Upgrade,
        RepairModify
    }

    /// <summary>
    /// The operation chosen in the wizard.
    /// </summary>
    public enum InstallOperation
    {
        InstallWSPAndTools,
        Repair,
        Uninstall,
        InstallTools,
        UninstallTools
    }
}
