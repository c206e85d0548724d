using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.IO;

namespace Talberen.Solution
{
    /// <summary>
    /// Represents TransactionScript order.
    /// </summary>
    public class TransactionScript : GuidIdentifiableCommon, ITalberenScript
    {
        /// <summary>
        /// Deploy-time values further down are excluded from XML serialization, while these fields
        /// are serialized through their public properties.
        /// </summary>
        private string _webServiceName ;
        private string _webServiceDescription ;
        private bool _isOverwriteAllowed ;
        private string _wsdlUrl ;
        private string _sapServer;
        private string _sapClient;
        private bool _systemPostOrDelegate;
        private string _systemPostUserName;

        private String _scriptName = String.Empty;
    
        /// <summary>
        /// Creates an instance of TransactionScript
        /// </summary>
        public TransactionScript()
        {
            
        }

        /// <summary>
        /// Creates an instance of TransactionScript
        /// </summary>
        /// <param name="pfilePath">Full path on the file system.</param>
        /// <param name="pwebServiceName">Web Service Name</param>
        /// <param name="pwebServiceDescription">Web ervice description.</param>
        /// <param name="pisOverwriteAllowed">Over write existing webservice.</param>
        public TransactionScript(string pfilePath,string pwebServiceName,string pwebServiceDescription,bool pisOverwriteAllowed)
        {
            // Only the file name is kept, so scripts are identified by file name alone,
            // independent of the directory they came from.
            _scriptName = Path.GetFileName(pfilePath);
            WebServiceName = pwebServiceName;
            WebServiceDescription = pwebServiceDescription;
            IsOverwriteAllowed = pisOverwriteAllowed;
            WsdlUrl = String.Empty;
        }

        /// <summary>
        /// Creates an instance of TransactionScript
        /// </summary>
        /// <param name="filePath"></param>
        public TransactionScript(string filePath)
            : this(filePath, Path.GetFileNameWithoutExtension(filePath), String.Empty, false)
        {
        }

        /// <summary>
        /// Name of the TRANSACTION script.
        /// </summary>
        [Category("TRANSACTION script")]
        [Description("Name of TRANSACTION script")]
        [ReadOnly(true)]
        public string ScriptName
        {
            get { return _scriptName; }
            set { _scriptName = value; }
        }

        /// <summary>
        /// Web Service Name
        /// </summary>
        [Description("Web Service Name")]
        [Category("TRANSACTION script")]
        public string WebServiceName
        {
            get{ return _webServiceName;}
            // A null or empty value is ignored and the previous name is kept, so the name can
            // never be cleared through this setter.
            set{ if (!String.IsNullOrEmpty(value)) _webServiceName = value;}
        }

        /// <summary>
        /// Web Service Description
        /// </summary>
        [Category("TRANSACTION script")]
        [Description("Web Service Description")]
        public string WebServiceDescription
        {
            get { return _webServiceDescription; }
            set { _webServiceDescription = value; }
        }


        /// <summary>
        /// Allow Overwrite of similar Web Service
        /// </summary>
        [Description("Allow overwriting Web Service of same name")]
        [Category("TRANSACTION script")]
        public bool IsOverwriteAllowed
        {
            get { return _isOverwriteAllowed; }
            set { _isOverwriteAllowed = value; }
        }

        /// <summary>
        /// URL of webservices.
        /// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [Category("TRANSACTION script")]
        [Description("URL of Web Service")]
        public string WsdlUrl
        {
            get { return _wsdlUrl; }
            set { _wsdlUrl = value; }
        }
       
        /// <summary>
        /// SAP Server during deploy
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public string SapServer
        {
            get { return _sapServer; }
            // The trimming setters throw NullReferenceException when given null.
            set { _sapServer = value.Trim(); }
        }
       
        /// <summary>
        /// SAP client during deploy
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public string SapClient
        {
            get { return _sapClient; }
            set { _sapClient = value.Trim(); }
        }

        /// <summary>
        /// Post or delegate during deploy
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public bool SystemPostOrDelegate
        {
            get { return _systemPostOrDelegate; }
            set { _systemPostOrDelegate = value; }
        }

        /// <summary>
        /// Username during deploy
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public string SystemPostUserName
        {
            get { return _systemPostUserName; }
            set { _systemPostUserName = value.Trim(); }
        }

        #region ITalberenScript Members

        /// <summary>
        /// Stubbing out "publish" as the solution project doesn't have to publish itself.
        /// </summary>
        /// <returns>Indicated result of the publish operation.</returns>
        public string Publish()
        {
            // Always returns an empty string; nothing is published.
            return String.Empty;
        }

        #endregion
    }
}
