using System.Xml.Serialization;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    /// The class that holds information about an item that has been routed to
    /// a list.
    /// </summary>
    [XmlRoot( "ListItemInfo" )]
    public class ListItemInfo
    {
        /// <summary>
        /// The Logger for this class.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger
            ( "ZenteVex.Model.ListItemInfo");

        /// <summary>
        /// The version number; used to distinguish which version of an item
        /// in a document library has been routed.
        /// </summary>
        private int versionNumber;

        /// <summary>
        /// The type of list.
        /// </summary>
        private int listType;

        /// <summary>
        /// The display name.  This will be the value of the appropriate field
        /// depending on the list type.  For example, for calendar lists it will
        /// be what is displayed under the 'Title' column.
        /// </summary>
        private string displayName;

        /// <summary>
        /// The disposition type.
        /// </summary>
        private int dispositionType = SET_APPROVED_DISPOSITION_TYPE;

        /// <summary>
        /// The display item url.
        /// </summary>
        private string displayItemUrl;

        /// <summary>
        /// The type of list.
        /// </summary>
        private string listTypeName;

        /// <summary>
        /// The name of the SharePoint list the item is in.
        /// </summary>
        private string listName;
        
        /// <summary>
        /// The guid of the virtual server the item is in.
        /// </summary>
        private string virtualServerGuid;
        
        /// <summary>
        /// The guid of the site the item is in.
        /// </summary>
        private string siteGuid;
        
        /// <summary>
        /// The guid of the web the item is in.
        /// </summary>
        private string webGuid;

        /// <summary>
        /// Constant for when the item has no outcome.
        /// </summary>
        public const int DO_NOTHING_DISPOSITION_TYPE = 1;
        
        /// <summary>
        /// Constant for when the item outcome is 'APPROVED'
        /// </summary>
        public const int SET_APPROVED_DISPOSITION_TYPE = 2;

        /// <summary>
        /// A four-arg constructor.
        /// </summary>
        /// <param name="theVersionNumber">the version number of the item.</param>
        /// <param name="theVirtualServerGuid">the guid of the virtual server the item is in.</param>
        /// <param name="theSiteGuid">the guid of the site the item is in.</param>
        /// <param name="theWebGuid">the guid of the web the item is in.</param>
        public ListItemInfo( int theVersionNumber, string theVirtualServerGuid, string theSiteGuid, string theWebGuid )
        {
            // This constructor leaves listType at 0, the strings other than the guids null, and
            // dispositionType at SET_APPROVED_DISPOSITION_TYPE.
            versionNumber = theVersionNumber;
            virtualServerGuid = theVirtualServerGuid;
            siteGuid = theSiteGuid;
            webGuid = theWebGuid;
        }

        /// <summary>
        /// A nine-arg constructor.
        /// </summary>
        /// <param name="theVersionNumber">the version number of the item.</param> 
        /// <param name="theListType">the list type the item is in.</param> 
        /// <param name="theDisplayName">the display name of the item.</param> 
        /// <param name="theDisplayItemUrl">the url to the display form of the item.</param>
        /// <param name="theListTypeName">the name of the list type of the list the item is in.</param>
        /// <param name="theListName">the name of the list the item is in.</param>
        public ListItemInfo( int theVersionNumber, int theListType, string theDisplayName, string theDisplayItemUrl, string theListTypeName, string theListName, string theVirtualServerGuid, string theSiteGuid, string theWebGuid ) : this( theVersionNumber, theListType, theDisplayName, theDisplayItemUrl, theListTypeName, theListName, SET_APPROVED_DISPOSITION_TYPE, theVirtualServerGuid, theSiteGuid, theWebGuid )
        {
        }
        
     	/// <summary>
		/// A ten-arg constructor.
		/// </summary>
		/// <param name="theVersionNumber">the version number of the item.</param> 
		/// <param name="theListType">the list type the item is in.</param> 
		/// <param name="theDisplayName">the display name of the item.</param> 
		/// <param name="theDisplayItemUrl">the url to the display form of the item.</param>
		/// <param name="theListTypeName">the name of the list type of the list the item is in.</param>
		/// <param name="theListName">the name of the list the item is in.</param>
		/// <param name="theDispositionType">the disposition type of the item.</param>
        public ListItemInfo( int theVersionNumber, int theListType, string theDisplayName, string theDisplayItemUrl, string theListTypeName, string theListName, int theDispositionType, string theVirtualServerGuid, string theSiteGuid, string theWebGuid )
		{
			// The nine-arg constructor delegates here with SET_APPROVED_DISPOSITION_TYPE, so both
			// constructors store the same fields.
			versionNumber = theVersionNumber;
			listType = theListType;
			displayName = theDisplayName;
			displayItemUrl = theDisplayItemUrl;
			listTypeName = theListTypeName;
			listName = theListName;
			// This overwrites the field initializer, so a caller may pass
			// DO_NOTHING_DISPOSITION_TYPE or any other integer without a check.
			dispositionType = theDispositionType;
            virtualServerGuid = theVirtualServerGuid;
            siteGuid = theSiteGuid;
            webGuid = theWebGuid;
		}

        /// <summary>
        /// A no-args constructor.
        /// </summary>
        public ListItemInfo()
		{
		}

        
        /// <summary>
        /// Gets the version number.
        /// </summary>
        public int VersionNumber
		{
			// Every property has a public setter, and the class has a no-arg constructor, so
			// XmlSerializer can round-trip all fields.
			get
			{
				return versionNumber;
			}
			set
			{
				versionNumber = value;
			}
        }
        
        /// <summary>
        /// Gets the list type.
        /// </summary>
        public int ListType
		{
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
		/// Gets the disposition type.
		/// </summary>
		public int DispositionType
		{
			get
			{
				return dispositionType;
			}
			set
			{
				dispositionType = value;
			}
        }

        /// <summary>
        /// Gets the display name.
        /// </summary>
        public string DisplayName
		{
			get
			{
				return displayName;
			}
			set
			{
				displayName = value;
			}
        }

        /// <summary>
        /// Gets the display item URL.
        /// </summary>
        public string DisplayItemUrl
		{
			get
			{
				return displayItemUrl;
			}
			set
			{
				displayItemUrl = value;
			}
        }

        /// <summary>
        /// Gets the list type name.
        /// </summary>
        public string ListTypeName
		{
			get
			{
				return listTypeName;
			}
			set
			{
				listTypeName = value;
			}
        }

        /// <summary>
        /// Gets the list name.
        /// </summary>
        public string ListName
		{
			get
			{
				return listName;
			}
			set
			{
				listName = value;
			}
        }

        /// <summary>
        /// Gets the virtual server guid.
        /// </summary>
        public string VirtualServerGuid
        {
            get
            {
                return virtualServerGuid;
            }
            set
            {
                virtualServerGuid = value;
            }
        }

        /// <summary>
        /// Gets the site guid.
        /// </summary>
        public string SiteGuid
        {
            get
            {
                return siteGuid;
            }
            set
            {
                siteGuid = value;
            }
        }

        /// <summary>
        /// Gets the web guid.
        /// </summary>
        public string WebGuid
        {
            get
            {
                return webGuid;
            }
            set
            {
                webGuid = value;
            }
        }       
    }
}
