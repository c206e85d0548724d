namespace Talberen.Athena.AthenaEngine.NonWFMClasses
{
    /// <summary>
    /// Holds one output field with its table, qualified name and size; all values are stored as
    /// given, with no null or range checks.
    /// </summary>
    internal class OutputFieldInfo
    {
        /// <summary>
        /// Table to which the field belongs.
        /// </summary>
        private string _tableName;

        /// <summary>
        /// Actual field to output to the result.
        /// </summary>
        private string _fieldName;

        /// <summary>
        /// Fully qualified name of the field.
        /// </summary>
        private string _fullyQualifiedFieldName;

        /// <summary>
        /// Size of the field.
        /// </summary>
        private int _fieldSize;

        /// <summary>
        /// Constructor to create an instance of the class.
        /// </summary>
        /// <param name="pstrTableName">Table name.</param>
        /// <param name="pstrFieldName">Field name.</param>
        /// <param name="pstrFullyQualifiedFieldName">Fully qualified field name.</param>
        /// <param name="pintFieldSize">Size of field.</param>
        internal OutputFieldInfo(string pstrTableName, string pstrFieldName,
            string pstrFullyQualifiedFieldName, int pintFieldSize)
        {
            _tableName = pstrTableName;
            _fieldName = pstrFieldName;
            _fullyQualifiedFieldName = pstrFullyQualifiedFieldName;
            // FieldSize is not validated here, so any consumer that uses it as a length must
            // handle zero or negative values.
            _fieldSize = pintFieldSize;
        }

        /// <summary>
        /// Gets or sets the name of the table.
        /// </summary>
        /// <value>The name of the table.</value>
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
        /// Length of field.
        /// </summary>
        public int FieldSize
        {
            get { return _fieldSize; }
            set { _fieldSize = value; }
        }
    }
}
