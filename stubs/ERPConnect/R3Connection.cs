// Stand-in for ERPConnect's R3Connection: an RFC connection to the SAP stand-in (SapSystem.cs).
using System;
using System.Collections.Generic;
using System.Text;

namespace ERPConnect
{
    public class R3Connection
    {
        private RFC_ATTRIBUTES _attributes;
        private static int _lastConversation;

        public R3Connection() : this(string.Empty) { }

        /// <summary>connectionString: "KEY=value" pairs split by blanks (ASHOST, SYSNR, CLIENT, USER, PASSWD, LANG).</summary>
        public R3Connection(string connectionString)
        {
            ConnectionString = connectionString ?? string.Empty;
            Language = Value("LANG");
            if (Language.Length == 0) Language = "EN";
            IsUnicode = true;
        }

        public string ConnectionString { get; set; }
        public string Language { get; set; }
        public bool IsUnicode { get; private set; }
        public bool MultithreadingEnvironment { get; set; }
        public bool CacheMetadata { get; set; }
        public bool IsOpen { get; private set; }
        internal SapSystem System { get; private set; }
        internal Encoding Encoding { get; private set; }

        public void SetEncoding(Encoding encoding) { Encoding = encoding; }

        /// <summary>Logs on to the SAP stand-in named by the SAP_SYSTEM environment variable.</summary>
        public void Open()
        {
            if (Value("CLIENT").Length == 0 || Value("USER").Length == 0)
            {
                throw new ERPException("Logon failed: client and user are required", "RFC_LOGON_FAILURE");
            }
            System = SapSystem.Load();
            _attributes.CPIC_convid = (global::System.Threading.Interlocked.Increment(ref _lastConversation) + 10000000).ToString();
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        /// <summary>
        /// Reports only the open flag, where ERPConnect's Ping makes a round trip to the SAP
        /// system.
        /// </summary>
        public bool Ping() { return IsOpen; }

        public RFCFunction CreateFunction(string name)
        {
            if (!IsOpen) throw new ERPException("Connection is not open", "RFC_CLOSED");
            return new RFCFunction(this, name);
        }

        internal string Value(string key)
        {
            foreach (string part in ConnectionString.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && string.Equals(part.Substring(0, eq), key, StringComparison.OrdinalIgnoreCase)) return part.Substring(eq + 1);
            }
            return string.Empty;
        }
    }
}
