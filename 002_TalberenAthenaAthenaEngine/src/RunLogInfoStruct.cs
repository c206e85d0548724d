using System;

namespace Talberen.Athena.AthenaEngine
{
    /// <summary>One run of a query as written to the run log and the result writers' log column.</summary>
    public struct RunLogInfoStruct
    {
        public int ID;
        public string QueryFileName;
        public string UserName;
        public string SAPSystem;
        public int Client;
        public DateTime DateTimeOfRun;
        public int NumberOfRecords;
        public TimeSpan TimeToExecute;
        public string TablesUsed;
        public string OutputFields;
        public string SelectionFields;
        public string OutputFileName;
        public string ReasonForRun;
        public bool Status;
        public string Message;
    }

    /// <summary>A message of an unattended (server) run.</summary>
    public struct UnattendedLogInfoStruct
    {
        public string Message { get; set; }
        public DateTime TimeOfOccurence { get; set; }
    }

    /// <summary>Whether an array goes into a worksheet along a row or down a column.</summary>
    public enum ExportToExcelDataStructure { Row, Column }
}
