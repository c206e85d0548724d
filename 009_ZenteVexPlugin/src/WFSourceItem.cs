/*
 * Holds the location of the SharePoint item a workflow acts on: its URL, host, web GUID, list
 * name, a GUID and the item's numeric ID, all settable after construction.
 */
using System.Web.Services;
using Microsoft.SharePoint;
using System.Resources;

using RaltaFen.DataAccessLayer;

using ZenteVex.PluginHelper;

namespace ZenteVex.Plugin
{
    /// <summary>
    /// Description of the SP source item.
    /// </summary>
    public class WFSourceItem
    {
        private string _sourceURL;
        private string _webGUID;
        private string _sourceList;
        private string _itemGUID;
        private long _itemID;
        private string _host;

        /// <summary>
        /// Leaves the strings null and ItemID at zero until the properties are set.
        /// </summary>
        public WFSourceItem()
        {
        }

        public WFSourceItem(string url, string webGUID, string listName, string itemGUID, long itemID, string host)
        {
            _sourceURL = url;
            _webGUID = webGUID;
            _sourceList = listName;
            _itemGUID = itemGUID;
            _itemID = itemID;
            _host = host;
        }

        public string SourceURL
        {
            get { return _sourceURL; }
            set { _sourceURL = value; }
        }

        public string WebGUID
        {
            get { return _webGUID; }
            set { _webGUID = value; }
        }

        public string ListName
        {
            get { return _sourceList; }
            set { _sourceList = value; }
        }

        /// <summary>
        /// listGUID reads and writes _itemGUID, the field the constructor fills from its itemGUID
        /// argument.
        /// </summary>
        public string listGUID
        {
            get { return _itemGUID; }
            set { _itemGUID = value; }
        }

        public long ItemID
        {
            get { return _itemID; }
            set { _itemID = value; }
        }

        public string Host
        {
            get { return _host; }
            set { _host = value; }
        }
    }
}
