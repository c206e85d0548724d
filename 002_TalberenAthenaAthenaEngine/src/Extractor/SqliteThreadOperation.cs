namespace Talberen.Athena.AthenaEngine.Extractor
{
    using System.Collections.Specialized;
    using System.Data;

    /// <summary>
    /// Sqlite Operation Class
    /// </summary>
    internal class SqliteThreadOperation
    {
        /// <summary>
        ///  Gets or sets Query String
        /// </summary>
        internal string QueryString { get; set; }

        /// <summary>
        ///  Gets or sets Table Name
        /// </summary>
        internal string TableName { get; set; }

        /// <summary>
        ///  Gets or sets Number of Records
        /// </summary>
        internal int NoofRecords { get; set; }

        /// <summary>
        /// Gets or sets Field Collection
        /// </summary>
        internal StringCollection FieldCollection { get; set; }

        /// <summary>
        /// Gets or sets DataTableCollection
        /// </summary>
        internal DataSet DataTableCollection { get; set; }

        /// <summary>
        /// Gets or sets SingelDataTable
        /// </summary>
        internal DataTable SingelDataTable { get; set; }

        /// <summary>
        /// Gets or sets MethodCalled
        /// </summary>
        internal MethodTobeCalled MethodCalled { get; set; }

        /// <summary>
        /// Gets or sets CreateandDeleteTemp
        /// </summary>
        internal bool CreateIndexesandDeleteTempTable { get; set; }
    }
}
