using System.Collections.Generic;
using System.Web.UI;
using Talberen.Common.SapConnectorApi;

namespace Talberen.Athena.AthenaEngine
{
    /// <summary>
    /// Stores information regarding Linked Query
    /// </summary>
    public class LinkedQryInfo
    {
        /// <summary>
        /// Stores the list of linked queries
        /// </summary>
        public List<string> LinkedQueries { get; set; }

        /// <summary>
        /// Stores the SAPConnector object of the parent query
        /// </summary>
        public SapConnector ParentSapConnector { get; set; }

        /// <summary>
        /// True if user has selected a file carry option
        /// </summary>
        public bool FileCarrySelected { get; set; }

        /// <summary>
        /// True if user has selected a sheet carry option
        /// </summary>
        public bool SheetCarrySelected { get; set; }
        
        /// <summary>
        /// True if user has selected a record carry option
        /// </summary>
        public bool StartRowNoOfRecCarrySelected { get; set; }

        /// <summary>
        /// Stores the file path carried
        /// </summary>
        public string FileCarried { get; set; }

        /// <summary>
        /// Stores the IWorksheet name carried
        /// </summary>
        public string SheetCarried { get; set; }

        /// <summary>
        /// Stores then next start row carried
        /// </summary>
        public int StartRowCarried { get; set; }

        /// <summary>
        /// Stores the number of records carried
        /// </summary>
        public int NoOfRecCarried { get; set; }
        
        /// <summary>
        /// True if the parent query has a Advance Setting file(.alf)
        /// </summary>
        public bool ParentQryHasALF { get; set; }

        /// <summary>
        /// Stores whether to write SAP Trace or not
        /// </summary>
        public bool WriteSapTrace { get; set; }
    }
}
