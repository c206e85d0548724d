/*
 * Records the outcome for one web as four strings set in the constructor: the source site Guid,
 * the target site and web Guids, and the target path. Only NewPath has a setter, so it is the one
 * value that can change after construction.
 */
using Microsoft.SharePoint;


namespace svmigrate
{
    ///
    /// WebMapData represents the migration results for a single web.
    /// 
    public class WebMapData
    {
        private string originalSiteGuid;
        private string newSiteGuid;
        private string newWebGuid;
        private string newPath;

        /// <summary>
        /// Stores the four strings as passed without checking them, so any of them may be null.
        /// </summary>
        public WebMapData(string theOriginalSiteGuid,
                          string theNewSiteGuid,
                          string theNewWebGuid,
                          string theNewPath)
        {
            originalSiteGuid = theOriginalSiteGuid;
            newSiteGuid = theNewSiteGuid;
            newWebGuid = theNewWebGuid;
            newPath = theNewPath;
        }

        public string OriginalSiteGuid
        {
            get
            {
                return originalSiteGuid;
            }
        }

        public string NewSiteGuid
        {
            get
            {
                return newSiteGuid;
            }
        }

        public string NewWebGuid
        {
            get
            {
                return newWebGuid;
            }
        }

        public string NewPath
        {
            get
            {
                return newPath;
            }
            set
            {
                newPath = value;
            }
        }
    }
}
