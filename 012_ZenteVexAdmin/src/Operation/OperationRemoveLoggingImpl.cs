namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// This class will remove logging from the configuration file.
    /// </summary>
    public class OperationRemoveLoggingImpl : OperationLoggingCommon, IOperation
    {
        private bool isClear;
        private string strInstallationDirectory = string.Empty;

        /// <summary>
        /// Initializing constructor
        /// </summary>
        /// <param name="theIsClear"></param>
        /// <param name="pstrInstallationDirectory"></param>
        public OperationRemoveLoggingImpl(bool theIsClear, string pstrInstallationDirectory)
        {
            this.isClear = theIsClear;
            this.strInstallationDirectory = pstrInstallationDirectory;
        }

        /// <summary>
        /// This is the main executor.
        /// </summary>
        public void Execute()
        {
            // isClear is passed straight to DisableLogging; this command only switches logging off
            // in the given installation directory.
            DisableLogging(this.isClear, this.strInstallationDirectory);
        }
    }
}
