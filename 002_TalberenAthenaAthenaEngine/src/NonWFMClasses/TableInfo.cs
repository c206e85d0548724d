/*
 * Holds one table name with an optional alias and a processed flag that starts false and changes
 * only through its setter.
 */
namespace Talberen.Athena.AthenaEngine.NonWFMClasses
{
    internal class TableInfo
    {
        private string _tableName;

        /// <summary>
        /// The constructor never sets this, so AliasTableName returns null until it is assigned.
        /// </summary>
        private string _aliastableName;

        private bool _isTableProcessed;

        /// <summary>
        /// Constructor to create an instance of the class.
        /// </summary>
        /// <param name="pstrTableName">Table name.</param>
        internal TableInfo(string pstrTableName)
        {
            _tableName = pstrTableName;
            // False is already the field's default, so this only makes the starting state
            // explicit.
            _isTableProcessed = false;
        }

        public string TableName
        {
            get { return _tableName; }
            set { _tableName = value; }
        }

        public string AliasTableName
        {
            get { return _aliastableName; }
            set { _aliastableName = value; }
        }

        public bool IsTableProcessed
        {
            get { return _isTableProcessed; }
            set { _isTableProcessed = value; }
        }
    }
}
