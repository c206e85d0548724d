namespace BrineRio.Description
{
    /// <summary>
    /// What a service description is made from: the published script and the service options.
    /// </summary>
    public class WsdlInfo
    {
        public byte[] ScriptBlob { get; set; }
        public string ServiceName { get; set; }
        public bool IsGenerateAsyncMethods { get; set; }
        public bool IsIntegratedLogon { get; set; }
        public bool IsCertSSO { get; set; }
        /// <summary>
        /// Set when the description is made on the designer's machine rather than on the server.
        /// </summary>
        public bool IsOfflineMode { get; set; }
    }
}
