using System.IO;
using ShuttleEngine;
using Talberen.Athena.AthenaEngine;

namespace BrineRio.Description
{
    /// <summary>
    /// Makes the WSDL of the web service that publishes a transaction or query script, and
    /// prepares query scripts for publishing.
    /// </summary>
    public class ServiceDescription
    {
        /// <summary>
        /// Writes the WSDL for the uploads and downloads of a transaction script and returns the
        /// WSDL file's path.
        /// </summary>
        public string CreateTransactionWsdl(WsdlInfo pobjWsdlInfo)
        {
            TransactionScript lobjScript = new TransactionScript(pobjWsdlInfo.ScriptBlob);
            WsdlGenerator lobjGenerator = new WsdlGenerator(pobjWsdlInfo.IsIntegratedLogon, pobjWsdlInfo.IsCertSSO);
            return WriteWsdl(pobjWsdlInfo.ServiceName, lobjGenerator.CreateTxrWsdl(pobjWsdlInfo.ServiceName,
                lobjScript.Uploads, lobjScript.Downloads, lobjScript.DocumentUploads, lobjScript.ValidationOn,
                pobjWsdlInfo.IsGenerateAsyncMethods, lobjScript.IsBapiScript));
        }

        /// <summary>
        /// Writes the WSDL for the run-time criteria and output fields of a query script and
        /// returns the WSDL file's path. Offline, the script is read as the designer's desktop
        /// edition reads it, leaving the server's fixed formats alone.
        /// </summary>
        public string CreateQueryWsdl(WsdlInfo pobjWsdlInfo)
        {
            AthenaQuery lobjQuery = new AthenaQuery(pobjWsdlInfo.IsOfflineMode ? AppEdition.querySHUTTLE : AppEdition.querySHUTTLEWebService);
            lobjQuery.Open(pobjWsdlInfo.ScriptBlob);
            WsdlGenerator lobjGenerator = new WsdlGenerator(pobjWsdlInfo.IsIntegratedLogon, pobjWsdlInfo.IsCertSSO);
            return WriteWsdl(pobjWsdlInfo.ServiceName, lobjGenerator.CreateQueryWsdl(pobjWsdlInfo.ServiceName,
                lobjQuery.ServerRunner.GetInputFieldsList(), lobjQuery.ServerRunner.GetOutputFieldsList() ?? new string[0],
                pobjWsdlInfo.IsGenerateAsyncMethods));
        }

        /// <summary>
        /// Returns the query script as the web service runs it; throws for a script linked to
        /// another or not writing to an XML destination.
        /// </summary>
        public byte[] ModifyQueryScript(byte[] pabytQueryScript)
        {
            return new AthenaQuery(AppEdition.querySHUTTLEWebService).OpenForXMLDataSource(pabytQueryScript);
        }

        private static string WriteWsdl(string pstrServiceName, string pstrWsdl)
        {
            if (string.IsNullOrEmpty(pstrWsdl))
            {
                throw new InvalidDataException("No WSDL could be made for " + pstrServiceName + ".");
            }
            string lstrPath = Path.Combine(Path.GetTempPath(), pstrServiceName + ".wsdl");
            File.WriteAllText(lstrPath, pstrWsdl);
            return lstrPath;
        }
    }
}
