/*
 * Holds a set of text, numeric and table values as plain read-write properties, each backed by its
 * own private field with no checks, conversion or events on get or set. Nothing in the class
 * derives one value from another, so the properties can be set in any order and a caller gets back
 * whatever was last stored.
 */
using System;
using System.Data;

namespace ZenteVex.Plugin
{
    /// <summary>
    /// Neither abstract nor sealed, so it can be created directly or used as a base class; it
    /// declares no constructor, so only the default parameterless one exists.
    /// </summary>
    public class WFPluginActionBase
    {
        #region Parameters

        /// <summary>
        /// String and DataTable fields start as null and numeric fields as zero until their
        /// property is set, so readers must allow for unset values.
        /// </summary>
        private String _host;
        private String _relativeUrl;
        private String _listName;
        private String _listId;
        private String _webId;
        private String _arguments;
        /// <summary>
        /// The int fields hold at most 2,147,483,647, while the two long fields allow a far wider
        /// range.
        /// </summary>
        private int _itemId;
        private int _internalTag;
        private long _processId;
        private long _assignmentId;
        /// <summary>
        /// The setters store the DataTable reference itself, so changes made through the caller's
        /// table are seen here and the reverse.
        /// </summary>
        private DataTable _assignmentHistory;
        private DataTable _processHistory;


        /// <summary>
        /// Named differently from its field: reads and writes _host.
        /// </summary>
        public string hostName
        {
            get
            {
                return _host;
            }
            set
            {
                _host = value;
            }
        }

        public string listId
        {
            get
            {
                return _listId;
            }
            set
            {
                _listId = value;
            }
        }

        public string listName
        {
            get
            {
                return _listName;
            }
            set
            {
                _listName = value;
            }
        }

        public string webId
        {
            get
            {
                return _webId;
            }
            set
            {
                _webId = value;
            }
        }
        
        public int itemId
        {
            get
            {
                return _itemId;
            }
            set
            {
                _itemId = value;
            }
        }

        public string relativeURL
        {
            get
            {
                return _relativeUrl;
            }
            set
            {
                _relativeUrl = value;
            }
        }

        public long processId
        {
            get
            {
                return _processId;
            }
            set
            {
                _processId = value;
            }
        }

        public long assignmentId
        {
            get
            {
                return _assignmentId;
            }
            set
            {
                _assignmentId = value;
            }
        }

        public string arguments
        {
            get
            {
                return _arguments;
            }
            set
            {
                _arguments = value;
            }
        }

        public DataTable assignmentHistory
        {
            get
            {
                return _assignmentHistory;
            }
            set
            {
                _assignmentHistory = value;
            }
        }

        public DataTable processHistory
        {
            get
            {
                return _processHistory;
            }
            set
            {
                _processHistory = value;
            }
        }

        public int internalTag
        {
            get
            {
                return _internalTag;
            }
            set
            {
                // No range check: any int, including zero and negatives, is stored as given.
                _internalTag = value;
            }
        }
        #endregion
    }
}
