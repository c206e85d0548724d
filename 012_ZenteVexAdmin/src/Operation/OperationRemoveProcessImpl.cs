/*
 * Marks a released process definition as obsolete through the workflow web service. Execute
 * chooses credentials and points a WFServices proxy at the address derived from the URL. It then
 * fetches all process definitions for that URL and passes the ID of the first released one with
 * the given name to obsoleteDesign.
 */
using System;
using System.Data;
using System.Net;

namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// This class is responsible for obsoleting a process definition.
    /// </summary>
    public class OperationRemoveProcessImpl : OperationPublishCommon, IOperation
    {
        private string url, processName, user, password, domain, worlflowServer;

        /// <summary>
        /// Initializing constructor
        /// </summary>
        /// <param name="theUrl"></param>
        /// <param name="theProcessName"></param>
        /// <param name="theUser"></param>
        /// <param name="thePassword"></param>
        /// <param name="theDomain"></param>
        public OperationRemoveProcessImpl(String theUrl, String theProcessName, string theUser, string thePassword, string theDomain)
        {
            this.url = theUrl;
            this.processName = theProcessName;
            this.user = theUser;
            this.password = thePassword;
            this.domain = theDomain;
        }

        /// <summary>
        /// This is the configuration setter method
        /// </summary>
        /// <param name="wfServer"></param>
        public void SetWorlflowServer(String wfServer)
        {
            this.worlflowServer = wfServer;
        }

        /// <summary>
        /// This is the main executor method
        /// </summary>
        public void Execute()
        {
            ICredentials networkCredentials = null;
            // Explicit credentials are used only when user, password and domain are all non-empty.
            // Otherwise the service is called with the default credentials of the running process.
            if (user != null && user.Length > 0
             && password != null && password.Length > 0
             && domain != null && domain.Length > 0)
            {
                networkCredentials = new NetworkCredential( user, password, domain );
            }
            else
            {                
                networkCredentials = System.Net.CredentialCache.DefaultCredentials;
            }

            ZenteVex.WFServices.WFServices wfService = new ZenteVex.WFServices.WFServices();
            wfService.Url = this.ServicesUrl( url );
            wfService.Credentials = networkCredentials;

            DataSet dsProcDefTable = wfService.getAllProcDef(url);

            long procDefId = 0;
            // Names are compared case-sensitively and only rows with status Released qualify. The
            // casts need Status and Name to be strings and ID to be a 64-bit integer.
            foreach( DataRow row in dsProcDefTable.Tables[ 0 ].Rows)
			{					
				string status = (string) row[ "Status" ];
				if( status == "Released" && processName == (string) row["Name"] )
                {
                    procDefId = (long) row["ID"];
                    break;
                }
            }
            // Zero serves as "not found": with no matching released definition, nothing is
            // obsoleted and no error is reported.
            if (procDefId != 0)
                wfService.obsoleteDesign(url, procDefId);                        
        }
    }
}
