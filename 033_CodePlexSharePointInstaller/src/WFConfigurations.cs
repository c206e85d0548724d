/*
 * Holds the settings an installer run collects as one mutable object, with a read-write property
 * over each private field. The constructor fills in defaults for the root folder, return email,
 * database name and database account username. Every other string starts empty and every flag
 * starts true. The properties neither validate nor derive anything, so a value that is set comes
 * back unchanged, null included. The connection string is kept on its own and is not built from
 * the instance, database name or account values.
 */
using System;
using System.IO;

namespace CodePlex.SharePointInstaller
{
    public class WFConfigurations
    {
        /// <summary>
        /// Strings start empty rather than null, so a caller that never sets a value reads back "".
        /// </summary>
        private string strWFAdminUsername = string.Empty;
        private string strWFAdminPassword = string.Empty;
        private string strWFAdminDomain = string.Empty;
        private string strWFRootFolder = string.Empty;
        private string strWFReturnEmail = string.Empty;
        private string strWFDBInstance = string.Empty;
        private string strWFDBName = string.Empty;
        private string strWFDBAccountUsername = string.Empty;
        private string strWFDBAccountPassword = string.Empty;
        private string strWFDBAccountDomain = string.Empty;
        private string strDBCreatorUsername = string.Empty;
        private string strDBCreatorPassword = string.Empty;
        /// <summary>
        /// All five flags start true, so a new object reports SQL authentication, a trusted creator
        /// and repair mode until a caller clears them.
        /// </summary>
        private bool blnWFOnStandardSPMenu = true;
        private bool blnWFDBOnSQLAuthentication = true;
        private bool blnWFDBCreatorTrusted = true;
        private string strConnectionString = string.Empty;
        private bool blnIsRepairMode = true;

        public WFConfigurations()
        { 
            //set default values
            this.strWFRootFolder = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), "ZenteVex");
            this.strWFReturnEmail = "admin@yourcompany.com";
            this.strWFDBName = "zentevex";
            // Only the username gets a default; this account's password and domain stay empty.
            this.strWFDBAccountUsername = "svdb";
        }
        public string WFAdminUsername
        {
            get { return strWFAdminUsername; }
            set { strWFAdminUsername = value; }
        }

        public string WFAdminPassword
        {
            get { return strWFAdminPassword; }
            set { strWFAdminPassword = value; }
        }

        public string WFAdminDomain
        {
            get { return strWFAdminDomain; }
            set { strWFAdminDomain = value; }
        }
        public string WFRootFolder
        {
            get { return strWFRootFolder; }
            set { strWFRootFolder = value; }
        }

        public string WFReturnEmail
        {
            get { return strWFReturnEmail; }
            set { strWFReturnEmail = value; }
        }

        public string WFDBInstance
        {
            get { return strWFDBInstance; }
            set { strWFDBInstance = value; }
        }

        public string WFDBName
        {
            get { return strWFDBName; }
            set { strWFDBName = value; }
        }
        public string WFDBAccountUsername
        {
            get { return strWFDBAccountUsername; }
            set { strWFDBAccountUsername = value; }
        }
        public string WFDBAccountPassword
        {
            get { return strWFDBAccountPassword; }
            set { strWFDBAccountPassword = value; }
        }
        public string WFDBAccountDomain
        {
            get { return strWFDBAccountDomain; }
            set { strWFDBAccountDomain = value; }
        }

        public string DBCreatorUsername
        {
            get { return strDBCreatorUsername; }
            set { strDBCreatorUsername = value; }
        }

        public string DBCreatorPassword
        {
            get { return strDBCreatorPassword; }
            set { strDBCreatorPassword = value; }
        }

        public bool WFOnStandardSPMenu
        {
            get { return blnWFOnStandardSPMenu; }
            set { blnWFOnStandardSPMenu = value; }
        }

        public bool WFDBOnSQLAuthentication
        {
            get { return blnWFDBOnSQLAuthentication; }
            set { blnWFDBOnSQLAuthentication = value; }
        }

        public bool WFDBCreatorTrusted
        {
            get { return blnWFDBCreatorTrusted; }
            set { blnWFDBCreatorTrusted = value; }
        }

        /// <summary>
        /// Stored as given, so changing WFDBInstance or WFDBName later does not update this value.
        /// </summary>
        public string WFConnectionString
        {
            get { return strConnectionString; }
            set { strConnectionString = value; }
        }
        public bool WFIsRepairMode
        {
            get { return blnIsRepairMode; }
            set { blnIsRepairMode = value; }
        }


    }
}
