namespace Talberen.Athena.AthenaEngine.NonWFMClasses
{
    /// <summary>
    /// Holds a field used only in selection, with its table and size; unlike OutputFieldInfo it
    /// carries no fully qualified name.
    /// </summary>
    internal class SelectionOnlyFieldInfo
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
        /// Size of the field.
        /// </summary>
        private int _fieldSize;

        /// <summary>
        /// Constructor to create an instance of the class.
        /// </summary>
        /// <param name="pstrTableName">Table name.</param>
        /// <param name="pstrFieldName">Field name.</param>
        /// <param name="pintFieldSize">Size of field.</param>
        internal SelectionOnlyFieldInfo(string pstrTableName, string pstrFieldName, int pintFieldSize)
        {
            _tableName = pstrTableName;
            _fieldName = pstrFieldName;
            // The size is stored as given; no range check is made, so zero or negative values pass
            // through.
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
        /// Length of field.
        /// </summary>
        public int FieldSize
        {
            get { return _fieldSize; }
            set { _fieldSize = value; }
        }
    }
}
