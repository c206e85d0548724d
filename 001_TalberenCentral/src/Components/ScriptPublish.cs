/*
 * Holds the settings for publishing a script as a service. These are the product, the target SAP
 * system, client and user, the service name and description, and the script's bytes and name. It
 * also holds flags for overwriting, for caching with a timeout, and for generating async methods.
 * Each property reads or writes its backing field with no checks, so null, empty or zero values
 * pass through unchanged.
 */
using Talberen.Central.Client.Common;
using Talberen.Central.Utilities;
using Talberen.Central.WebProxy;
using System.Reflection;

namespace Talberen.Central.Components
{
    public class ScriptPublish
    {
        static readonly log4net.ILog objLog = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private short _productID;
        private string _sapSystem;
        private string _sapClient;
        private string _sapUser;
        private string _serviceName;
        private bool _generateAsyncMethods;
        private string _serviceDescription;
        /// <summary>
        /// The array reference is stored as given, so later changes the caller makes to the same
        /// array show through ScriptStream.
        /// </summary>
        private byte[] _scriptStream;
        private string _scriptName;
        private bool _overwriteEnabled;
        private bool _enableCache;
        /// <summary>
        /// Defaults to 0 and is kept even when EnableCache is false; nothing here ties the two
        /// values together.
        /// </summary>
        private int _cacheTimeout;
        /// <summary>
        /// Kept as a plain string with no parsing or range check.
        /// </summary>
        private string _qs_SystemUsageLevel;
        public string Qs_SystemUsageLevel
        {
            set { _qs_SystemUsageLevel = value; }
            get { return _qs_SystemUsageLevel; }
        }

        public string SapClient
        {
            set { _sapClient = value; }
            get { return _sapClient; }
        }

        public bool EnableCache
        {
            set { _enableCache = value; }
            get { return _enableCache; }
        }

        public int CacheTimeout
        {
            set { _cacheTimeout = value; }
            get { return _cacheTimeout; }
        }
        public string SapUser
        {
            set { _sapUser = value; }
            get { return _sapUser; }
        }

        public string ServiceName
        {
            set { _serviceName = value; }
            get { return _serviceName; }
        }

        public string ServiceDescription
        {
            set { _serviceDescription = value; }
            get { return _serviceDescription; }
        }

        public byte[] ScriptStream
        {
            set { _scriptStream = value; }
            get { return _scriptStream; }
        }

        public string ScriptName
        {
            set { _scriptName = value; }
            get { return _scriptName; }
        }

        public bool OverwriteEnabled
        {
            set { _overwriteEnabled = value; }
            get { return _overwriteEnabled; }
        }

        public bool GenerateAsyncMethods
        {
            set { _generateAsyncMethods = value; }
            get { return _generateAsyncMethods; }
        }

        public short ProductID
        {
            set { _productID = value; }
            get { return _productID; }
        }
        
        
        public string SapSystem
        {
            set { _sapSystem = value; }
            get { return _sapSystem; }
        }

        public string PublishToBrineRio()
        {
            return string.Empty;
        }


       
    }
}
