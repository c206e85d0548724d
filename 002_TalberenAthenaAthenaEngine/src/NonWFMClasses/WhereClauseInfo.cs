namespace Talberen.Athena.AthenaEngine.NonWFMClasses
{
    /// <summary>
    /// Class to maintain the validity state for the contents in the WhereClause grid.
    /// </summary>
    internal class WhereClauseInfo
    {
        private string _tableName;

        private string _fieldName;

        private string _fullyQualifiedFieldName;

        private string _fieldWhereClause;

        private bool _isProcessed;

        /// <summary>
        /// Constructor to create an instance of the class.
        /// </summary>
        /// <param name="pstrTableName">Table name.</param>
        /// <param name="pstrFieldName">Field name.</param>
        /// <param name="pstrFullyQualifiedFieldName">Fully qualified field name.</param>
        /// <param name="pstrFieldWhereClause">WHERE clause.</param>
        internal WhereClauseInfo(string pstrTableName, string pstrFieldName,
            string pstrFullyQualifiedFieldName, string pstrFieldWhereClause)
        {
            _tableName = pstrTableName;
            _fieldName = pstrFieldName;
            _fullyQualifiedFieldName = pstrFullyQualifiedFieldName;
            _fieldWhereClause = pstrFieldWhereClause;
            // Every clause starts unvalidated, so a fresh instance is never counted as already
            // checked.
            _isProcessed = false;
        }

        /// <summary>
        /// Table name.
        /// </summary>
        public string TableName
        {
            get { return _tableName; }
            set { _tableName = value; }
        }

        /// <summary>
        /// Field name.
        /// </summary>
        public string FieldName
        {
            get { return _fieldName; }
            set { _fieldName = value; }
        }

        /// <summary>
        /// Fully qualified field name.
        /// </summary>
        public string FullyQualifiedFieldName
        {
            get { return _fullyQualifiedFieldName; }
            set { _fullyQualifiedFieldName = value; }
        }

        /// <summary>
        /// WHERE clause for the selection criteria
        /// </summary>
        public string FieldWhereClause
        {
            get { return _fieldWhereClause; }
            set { _fieldWhereClause = value; }
        }

        /// <summary>
        /// To maintain if a where clause is validated.
        /// </summary>
        public bool IsProcessed
        {
            get { return _isProcessed; }
            set { _isProcessed = value; }
        }
    }
}
