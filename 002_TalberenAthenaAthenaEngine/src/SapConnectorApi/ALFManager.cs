using System;
using System.IO;
using Talberen.Athena.AthenaEngine.AppOptions;

namespace Talberen.Common.SapConnectorApi.AutoLogon
{
    public enum EPLogonUsing { None, UserPassword, Certificate }

    /// <summary>
    /// Reads and writes logon files (ALF): "&lt;&gt;"-separated logon fields, encrypted as a whole.
    /// The layout is the one LogonDetailsForServer.GetConnectionString writes.
    /// </summary>
    public class ALFManager
    {
        private const string Delimiter = "<>";

        public SapConnector SapConnector { get; private set; }

        public string GetEncryptedSaveStringV8(string pstrSaveString)
        {
            return EncryptionHandler.EncryptString(pstrSaveString);
        }

        public void GetLogonFieldsFromALF(string pstrAlfFilePath)
        {
            // Both the path and the file text are trimmed, so a trailing newline in the file does
            // not reach the decryption.
            GetLogonFieldsFromALFString(File.ReadAllText(pstrAlfFilePath.Trim()).Trim());
        }

        public void GetLogonFieldsFromALFString(string pstrAlfString)
        {
            string[] fields = EncryptionHandler.DecryptString(pstrAlfString).Split(new[] { Delimiter }, StringSplitOptions.None);
            // Nine fields are required; any fields after the ninth are ignored.
            if (fields.Length < 9)
            {
                throw new SapConnectorException("The logon file is not valid.");
            }
            // Language from the file replaces the constructor's "EN" even when it is blank;
            // DefaultLanguage then yields "E".
            SapConnector = new SapConnector
            {
                SystemName = fields[0],
                Language = fields[1],
                ApplicationServer = fields[2],
                Client = fields[3],
                UserName = fields[4],
                Password = fields[5],
                SystemNumber = fields[6],
                LogonGroup = fields[7],
                MessageServer = fields[8]
            };
        }
    }
}
