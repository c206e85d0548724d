/*
 * Describes one QUERY script file and the settings for publishing it as a web service: its name,
 * description, overwrite permission, usage level and caching. Attributes on the properties control
 * how a property grid shows them. SapServer, SapClient and the posting properties are hidden from
 * the grid and left out of XML. EnableCache and Timeout depend on each other: turning caching off
 * zeroes the timeout, and a timeout set while caching is off is stored as zero. Publish does
 * nothing and returns an empty string.
 */
using System;

namespace Talberen.Solution
{
	public class QueryScript: GuidIdentifiableCommon, ITalberenScript
	{
		private string _scriptName=string.Empty;
        private string _webServiceName;
        private string _webServiceDescription;
        private bool _isOverwriteAllowed;
        private string _wsdlUrl;
        private SystemUsageLevel _systemUsageLevel;
        private bool _enableCache;
        private int _timeout;
		  private string _sapServer;
		  private string _sapClient;
        private bool _systemPostOrDelegate;
        private string _systemPostUserName;

		public QueryScript()
		{
            
		}

        /// <summary>
        /// Stores only the file name from the path, so "C:\scripts\Orders.qsq" gives ScriptName
        /// "Orders.qsq". The cache flag and timeout are written to the fields directly, so the
        /// Timeout setter's rules don't apply here. WsdlUrl starts empty.
        /// </summary>
        public QueryScript(string pfilePath,string pwebServiceName, string pwebServiceDescription, bool pisOverwriteAllowed, SystemUsageLevel psystemUsageLevel, bool penableCache, int ptimeout)
        {
                _scriptName = System.IO.Path.GetFileName(pfilePath);
                WebServiceName = pwebServiceName;
                WebServiceDescription = pwebServiceDescription;
                IsOverwriteAllowed = pisOverwriteAllowed;
                _systemUsageLevel = psystemUsageLevel;
                _enableCache = penableCache;
                _timeout = ptimeout;
                WsdlUrl = string.Empty;
           
        }
        /// <summary>
        /// Defaults the web service name to the file name without extension ("Orders"), with an
        /// empty description, overwriting off, Low usage level, caching off and timeout 0.
        /// </summary>
        public QueryScript(string filePath) : this(filePath, System.IO.Path.GetFileNameWithoutExtension(filePath), string.Empty, false, Talberen.Solution.SystemUsageLevel.Low, false, 0)
        {
        }

        [System.ComponentModel.ReadOnly(true)]
        [System.ComponentModel.Category("QUERY script")]
        [System.ComponentModel.Description("Name of QUERY script")]
        public string ScriptName
        {
            get { return _scriptName; }
            set { _scriptName = value; }
        }

        [System.ComponentModel.Category("QUERY script")]
        [System.ComponentModel.Description("Web Service Name")]
        public string WebServiceName
        {
            get { return _webServiceName; }
            // Null or empty values are ignored, and the previous name is kept.
            set { if (!string.IsNullOrEmpty(value)) { _webServiceName = value; } }
        }

        [System.ComponentModel.Category("QUERY script")]
        [System.ComponentModel.Description("Web Service Description")]
        public string WebServiceDescription
        {
            get { return _webServiceDescription; }
            set { _webServiceDescription =  value; }
        }

        [System.ComponentModel.Category("QUERY script")]
        [System.ComponentModel.Description("Allow overwriting Web Service of same name")]
        public bool IsOverwriteAllowed
        {
            get { return _isOverwriteAllowed; }
            set { _isOverwriteAllowed = value; }
        }
      
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.Description("URL of Web Service")]
        [System.ComponentModel.ReadOnly(true)]
        [System.ComponentModel.Category("QUERY script")]
        public string WsdlUrl
        {
            get { return _wsdlUrl; }
            set { _wsdlUrl = value; }
        }

        [System.ComponentModel.Description("System Usage Level of the QUERY script")]        
        [System.ComponentModel.Category("QUERY script")]
        public SystemUsageLevel SystemUsageLevel
        {
            get { return _systemUsageLevel; }
            set { _systemUsageLevel = value; }
        }

        [System.ComponentModel.Category("QUERY script")]
        [System.ComponentModel.Description("Enable cache")]
        public bool EnableCache
        {
            get { return _enableCache; }
            // Turning caching off also sets Timeout to 0 through its setter. Turning it on leaves
            // the timeout as it is.
            set
            {
                _enableCache = value;

                if (!_enableCache)
                {
                    Timeout = 0;
                }
            }
        }

        [System.ComponentModel.Description("Time out(in seconds) for Query caching. Timeout can be specified only if Query caching is allowed. Minimum value is 60 seconds.")]
        [System.ComponentModel.Category("QUERY script")]
        public int Timeout
        {
            get { return _timeout; }
            // With caching on, negative values throw, values below 60 are raised to 60, and others
            // are kept: 30 becomes 60, and 90 stays 90. With caching off, any value, even a
            // negative one, is stored as 0. So EnableCache must be set to true before the timeout
            // is assigned.
            set
            {
                if (_enableCache)
                {
                    if (value < 0)
                    {
                        throw new Exception("Invalid timeout value.");
                    }
                    else if (value >= 60)
                    {
                        _timeout = value;
                    }
                    else
                    {
                        _timeout = 60;
                    }
                }
                else
                {
                    _timeout = 0;
                }
            }
        }

	    [System.Xml.Serialization.XmlIgnore]
	    [System.ComponentModel.Browsable(false)]
	    public string SapServer
	    {
			 get { return _sapServer; }
			 // Surrounding whitespace is trimmed before the value is stored; SapClient and
			 // SystemPostUserName do the same.
			 set { _sapServer = value.Trim(); }
	    }

		 [System.Xml.Serialization.XmlIgnore]
		 [System.ComponentModel.Browsable(false)]
		 public string SapClient
		 {
			 get { return _sapClient; }
			 set { _sapClient = value.Trim(); }
		 }

        [System.Xml.Serialization.XmlIgnore]
        [System.ComponentModel.Browsable(false)]
        public bool SystemPostOrDelegate
        {
            get { return _systemPostOrDelegate; }
            set { _systemPostOrDelegate = value; }
        }

        [System.Xml.Serialization.XmlIgnore]
        [System.ComponentModel.Browsable(false)]
        public string SystemPostUserName
        {
            get { return _systemPostUserName; }
            set { _systemPostUserName = value.Trim(); }
        }

       public string Publish()
       {
           return string.Empty;
       }
	}
}
