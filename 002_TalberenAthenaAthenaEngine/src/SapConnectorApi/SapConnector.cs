using System;
using System.Text;
using ERPConnect;
using log4net;

namespace Talberen.Common.SapConnectorApi
{
    public enum SAPSystemTypes { SAP_ECC }

    /// <summary>Client versions of the query function modules installed in SAP.</summary>
    public enum RfcVersion { RfcRelease6100 = 6100, RfcRelease620 = 6200, RfcRelease620_NetWeaverPI = 10000 }

    public enum CallingProduct { QueryShuttleClient }

    public enum LaunchGui { NoGui, RecordOnly }

    public class AdvanceProperties
    {
        public LaunchGui LaunchGui { get; set; }
    }

    public class ConnectionStateEvent : EventArgs
    {
        public ConnectionStateEvent(bool isOpen) { IsOpen = isOpen; }
        public bool IsOpen { get; private set; }
    }

    public delegate void ConnectionStateEventHandler(object sender, ConnectionStateEvent e);

    public class SapConnectorException : Exception
    {
        public SapConnectorException(string message) : base(message) { }
        public SapConnectorException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Logon data of one SAP system and the RFC connection opened with it.
    /// </summary>
    public class SapConnector
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SapConnector));

        /// <summary>Raised when a connector whose IsEnableConnStateEvent is set opens or closes.</summary>
        public static event ConnectionStateEventHandler SAPConnectionState;

        /// <summary>The query function module that tells whether the querySHUTTLE add-on is installed.</summary>
        private const string QueryFunctionModule = "/WINSHTLQ/QRE_RFC_SELECT";

        public SapConnector()
        {
            Language = "EN";
            AdvanceProperties = new AdvanceProperties();
            SncLibFileName = string.Empty;
        }

        public string SystemName { get; set; }
        public string ApplicationServer { get; set; }
        public string SystemNumber { get; set; }
        public string MessageServer { get; set; }
        public string LogonGroup { get; set; }
        public string Client { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Language { get; set; }
        public string SncLibFileName { get; set; }
        public bool IsEnableConnStateEvent { get; set; }
        public CallingProduct enuCallingProduct { get; set; }
        public AdvanceProperties AdvanceProperties { get; private set; }

        /// <summary>One-letter data dictionary language key of the logon language (EN gives E, DE gives D, ES gives S).</summary>
        public string DefaultLanguage
        {
            get
            {
                if (string.IsNullOrEmpty(Language)) return "E";
                string language = Language.ToUpperInvariant();
                return language == "ES" ? "S" : language.Substring(0, 1);
            }
        }

        public R3Connection SapConnectionObj { get; private set; }

        public bool IsConnectionOpen
        {
            get { return SapConnectionObj != null && SapConnectionObj.Ping(); }
        }

        /// <summary>Version of the query function modules the client expects (see FillQueryShuttleProperties).</summary>
        public int ExpectedClientVersion { get; set; }

        /// <summary>True when the querySHUTTLE function modules exist in the SAP system.</summary>
        public bool FMExistence { get; set; }

        public string ConnectionString
        {
            get
            {
                StringBuilder text = new StringBuilder();
                Append(text, "ASHOST", ApplicationServer);
                Append(text, "SYSNR", SystemNumber);
                Append(text, "MSHOST", MessageServer);
                Append(text, "GROUP", LogonGroup);
                Append(text, "R3NAME", SystemName);
                Append(text, "CLIENT", Client);
                Append(text, "USER", UserName);
                Append(text, "PASSWD", Password);
                Append(text, "LANG", Language);
                if (SncLibFileName.Length > 0) Append(text, "SNC_LIB", SncLibFileName);
                return text.ToString().Trim();
            }
        }

        private static void Append(StringBuilder text, string key, string value)
        {
            if (!string.IsNullOrEmpty(value)) text.Append(key).Append('=').Append(value).Append(' ');
        }

        public void OpenConnection()
        {
            try
            {
                if (IsConnectionOpen) return;
                SapConnectionObj = new R3Connection(ConnectionString);
                SapConnectionObj.Open();
                RaiseState(true);
            }
            catch (ERPException ex)
            {
                log.Error("Error opening the SAP connection", ex);
                throw new SapConnectorException(ex.Message, ex);
            }
        }

        public void CloseConnection()
        {
            CloseConnection(false);
        }

        /// <summary>Closes the connection; with pblnDispose the connection object is dropped too.</summary>
        public void CloseConnection(bool pblnDispose)
        {
            if (SapConnectionObj == null) return;
            SapConnectionObj.Close();
            if (pblnDispose) SapConnectionObj = null;
            RaiseState(false);
        }

        /// <summary>Sets the expected client version and finds out whether the query function modules exist in SAP.</summary>
        public void FillQueryShuttleProperties(int pintExpectedClientVersion)
        {
            ExpectedClientVersion = pintExpectedClientVersion;
            RFCFunction function = SapConnectionObj.CreateFunction("RFC_GET_FUNCTION_INTERFACE");
            function.Exports["FUNCNAME"].ParamValue = QueryFunctionModule;
            try
            {
                function.Execute();
                FMExistence = true;
            }
            catch (ERPException ex)
            {
                log.Info(QueryFunctionModule + " not found: " + ex.ABAPException);
                FMExistence = false;
            }
        }

        private void RaiseState(bool isOpen)
        {
            if (IsEnableConnStateEvent && SAPConnectionState != null) SAPConnectionState(this, new ConnectionStateEvent(isOpen));
        }
    }
}
