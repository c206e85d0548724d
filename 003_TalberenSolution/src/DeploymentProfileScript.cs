/*
 * Holds the deployment settings of one script in DeploymentProfile.ScriptCollections: its name, a
 * combined SAP server string, the system-post flag and user name, and whether it is a transaction
 * or query script. DeploymentProfile reads these in UpdateScriptCollection, Validate and
 * HasSAPProduction; this class does no parsing or checking itself.
 */
using System;

namespace Talberen.Solution
{
    public class DeploymentProfileScript
    {
        private string _scriptName;
        /// <summary>
        /// URL of Sap server + : client + - + userGroup
        /// Eg: ServerIp:800-20
        /// </summary>
        private string _sapServerName;
        /// <summary>
        /// boolean to check whther sytem post need to be enabled or not
        /// </summary>
        private bool _isSystemPost;
        /// <summary>
        /// Sap System Delegate User
        /// </summary>
        private string _userName;
        /// <summary>
        /// Selects which list DeploymentProfile.UpdateScriptCollection searches: Transaction picks
        /// transaction scripts, and any other value picks query scripts.
        /// </summary>
        private DeploymentVariantSource _source;
        public DeploymentProfileScript()
        {
        }

        public DeploymentProfileScript(string theName, DeploymentVariantSource theSource)
        {
            _scriptName = theName;
            _source = theSource;
        }

        /// <summary>
        /// holds qsq /txr ScriptName
        /// </summary>
        public string ScriptName
        {
            get
            {
                return _scriptName;
            }
            set
            {
                _scriptName = value;
            }
        }

        /// <summary>
        /// DeploymentProfile splits this at ':' and '-'. HasSAPProduction compares the part before
        /// ':' with "production", and Validate reports it when empty in enterprise mode.
        /// </summary>
        public string SapServerName
        {
            get
            {
                return _sapServerName;
            }
            set
            {
                _sapServerName = value;
            }
        }

        public bool IsSystemPost
        {
            get
            {
                return _isSystemPost;
            }
            set
            {
                _isSystemPost = value;
            }
        }
        public string UserName
        {
            get
            {
                return _userName;
            }
            set
            {
                _userName = value;
            }
        }
        public DeploymentVariantSource Source
        {
            get
            {
                return _source;
            }
            set
            {
                _source = value;
            }
        }
    }
}
