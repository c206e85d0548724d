using System;

namespace ZenteVex.Admin.Operation
{
     /// <summary>
    /// Removes debugging from the config
    /// </summary>
    public class OperationRemoveDebugImpl : OperationDebugCommon, IOperation
    {
        private String webAppUrl;
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="theConfigUrl"></param>
        public OperationRemoveDebugImpl( string theConfigUrl )
       {            
            // A null URL is passed on unchanged to ModifyWebConfig.
            this.webAppUrl = theConfigUrl;
       }

        /// <summary>
        /// This is the main executor method.
        /// </summary>
        public void Execute()
        {
            // The arguments turn debugging off for the WSS_ZenteVex entry; what each one does
            // depends on ModifyWebConfig.
            ModifyWebConfig( "false", "On", "false", "WSS_ZenteVex", this.webAppUrl );
        }
    }
}
