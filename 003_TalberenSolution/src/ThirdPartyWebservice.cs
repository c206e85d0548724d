using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Talberen.Solution
{
    /// <summary>
    /// represents 3rd party webservice
    /// </summary>
    public class ThirdPartyWebservice : GuidIdentifiableCommon, IThirdPartyWebservice
    {
        /// <summary>
        /// Set only through the constructor or IsFile; nothing in this class reads it, so its
        /// meaning rests with the callers that pass it in.
        /// </summary>
        private bool isFile;
        private bool isSpecifiedAccount;

        private String strName = String.Empty;
        private String strFileName = String.Empty;
        private String strURL = String.Empty;
        private string strUserName = String.Empty;
        private string strPassword = String.Empty;
        private string strDomain = String.Empty;

        /// <summary>
        /// Creates an instance of third-party webservice
        /// </summary>
        public ThirdPartyWebservice()
        {
        }

        /// <summary>
        /// Creates an instance of third-party webservice
        /// </summary>
        /// <param name="pstrName">A friendly name of the webservice.</param>
        /// <param name="pstrFileName">Name of the WSDL file.</param>
        /// <param name="pstrURL">URL of the webservice.</param>
        /// <param name="isFile">Solution will specify whether the WSDL is present in project.</param>
        /// <param name="strUserName">User name of the user authorised to invoke webservice.</param>
        /// <param name="strPassword">Password of the user authorised to invoke webservice.</param>
        /// <param name="strDomain">Domain of the user authorised to invoke webservice.</param>
        /// <param name="isSpecifiedAccount">Solution will specify whether account is an authorised user or not. </param>
        public ThirdPartyWebservice(string pstrName, string pstrFileName, String pstrURL, bool isFile, string strUserName, string strPassword, string strDomain, bool isSpecifiedAccount)
        {
            // The constructor writes the name field directly, so the trimming done by the Name
            // setter does not happen here; a name with outer spaces is stored as given.
            strName = pstrName;
            strFileName = pstrFileName;
            strURL = pstrURL;
            this.isFile = isFile;
            // Unlike the three fields above, the credentials go through their properties, which
            // store the values unchanged, so a null argument stays null here.
            this.UserName = strUserName;
            this.Password = strPassword;
            this.Domain = strDomain;
            this.isSpecifiedAccount = isSpecifiedAccount;
        }

        /// <summary>
        /// 3rd party webservice name.
        /// </summary>
        [Description("Any Unique Name")]
        [Category("Web Service")]
        public String Name
        {
            get { return strName; }
            // A null name becomes an empty string and other names are trimmed, so "  Orders " is
            // stored as "Orders".
            set { this.strName = value != null ? value.Trim() : String.Empty; }
        }

        /// <summary>
        /// Derived from Name and never stored; for a service named "Orders" the pseudo name is
        /// "Orders.wsdl". Lookups by pseudo name depend on this exact suffix.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public String PseudoName
        {
            get { return strName + ".wsdl"; }
        }

        /// <summary>
        /// Webservice file name.
        /// </summary>
        [Browsable(false)]
        public String FileName
        {
            get { return strFileName; }
            set { strFileName = value; }
        }

        /// <summary>
        /// URL of Webservice.
        /// </summary>
        [Browsable(false)]
        public String URL
        {
            get { return strURL; }
            set { strURL = value; }
        }

        [Browsable(false)]
        public bool IsFile
        {
            get { return isFile; }
            set { isFile = value; }
        }

        /// <summary>
        /// User name of user authentic to invoke WebService.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public string UserName
        {
            get { return strUserName; }
            set { strUserName = value; }
        }
        /// <summary>
        /// Password of user authentic to invoke WebService.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public string Password
        {
            get { return strPassword; }
            set { strPassword = value; }
        }
        /// <summary>
        /// Domain of user authentic to invoke WebService.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public string Domain
        {
            get { return strDomain; }
            set { strDomain = value; }
        }

        /// <summary>
        /// Indicated whether is this own account or user account.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public bool IsSpecifiedAccount
        {
            get { return isSpecifiedAccount; }
            set { isSpecifiedAccount = value; }
        }
    }
}
