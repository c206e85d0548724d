namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    /// A pair of a list type and the column name used for its display name.
    /// </summary>
    public class ListMapPair
    {
        /// <summary>
        /// The list type.
        /// </summary>
        private int listType;

        /// <summary>
        /// The column name.
        /// </summary>
        private string columnName;

        /// <summary>
        /// A no-arg constructor.
        /// </summary>
        public ListMapPair()
        {
        }

        /// <summary>
        /// Gets or Sets the list type.
        /// </summary>
        public int ListType
        {
            // ListMap uses this value as a Hashtable key, so each list type may appear only once
            // in its data.
            get
            {
                return listType;
            }
            set
            {
                listType = value;
            }
        }

        /// <summary>
        /// Gets or Sets the column name.
        /// </summary>
        public string ColumnName
        {
            // A null column name makes ListMap fall back to "Title".
            get
            {
                return columnName;
            }
            set
            {
                columnName = value;
            }
        }
    }
}
