/*
 * Holds the data needed to start or route a workflow process on one item. This covers the item's
 * location (full URL, context path, site and web GUIDs as strings, file URL and numeric id) and
 * the starting actor. It also carries comments, performer resolutions and two arrays of key/value
 * pairs. The type is marked as an XML root, so XmlSerializer can round-trip it through the public
 * read/write properties, which need the parameterless constructor. The full constructor only
 * copies its arguments and logs them when debug is on.
 */
using ZenteVex.SVCore;
using System.Xml.Serialization;

namespace ZenteVex.Model
{
    [XmlRoot("ProcessRouteInfo")]
    public class ProcessRouteInfo
    {
        /// <summary>
        /// Three loggers are named after the declaring type; the trace and timer ones add a prefix
        /// so they can be switched on separately.
        /// </summary>
        private static SVLogger logger =
            SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger =
            SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger =
            SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Needed by XmlSerializer, which creates the object empty and then fills each property.
        /// </summary>
        public ProcessRouteInfo()
        {
        }

        public ProcessRouteInfo
        (
            string theFullUrl,
            string theContextPath,
            string theSiteGuid,
            string theWebGuid,
            string theFileUrl,
            long theId,
            ActorInfo theStartActorInfo,
            string theComments,
            PerformerResolutionInfo[] thePerformerResolutionInfos,
            SVKeyValuePair[] theKeyValuePairs,
            SVKeyValuePair[] theWebKeyValuePairs
        )
        {
            // The message is built only when debug is enabled. It reads
            // thePerformerResolutionInfos.Length, so that argument must not be null while debug
            // logging is on.
            if (logger.IsDebugEnabled)
            {
                logger.Debug
                (
                    "theContextPath = " + theContextPath +
                    ", theSiteGuid = " + theSiteGuid +
                    ", theWebGuid = " + theWebGuid +
                    ", theFileUrl = " + theFileUrl +
                    ", theId = " + theId +
                    ", theComments = " + theComments +
                    ", thePerformerResolutionInfos.Length = " + thePerformerResolutionInfos.Length
                );
            }

            // Arguments are stored as given; the arrays are kept by reference, so later changes by
            // the caller show through the properties.
            fullUrl = theFullUrl;
            contextPath = theContextPath;
            siteGuid = theSiteGuid;
            webGuid = theWebGuid;
            fileUrl = theFileUrl;
            id = theId;
            startActorInfo = theStartActorInfo;
            comments = theComments;
            performerResolutionInfos = thePerformerResolutionInfos;
            keyValuePairs = theKeyValuePairs;
            webKeyValuePairs = theWebKeyValuePairs;
        }

        private string fullUrl;
        public string FullUrl
        {
            get
            {
                return fullUrl;
            }

            set
            {
                fullUrl = value;
            }
        }

        private string contextPath;
        public string ContextPath
        {
            get
            {
                return contextPath;
            }

            set
            {
                contextPath = value;
            }
        }

        /// <summary>
        /// Site and web GUIDs are kept as strings, and no format check is made here.
        /// </summary>
        private string siteGuid;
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

        private string webGuid;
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

        private string fileUrl;
        public string FileUrl
        {
            get
            {
                return fileUrl;
            }

            set
            {
                fileUrl = value;
            }
        }

        /// <summary>
        /// Numeric id of the item, stored as a long.
        /// </summary>
        private long id;
        public long Id
        {
            get
            {
                return id;
            }

            set
            {
                id = value;
            }
        }

        private ActorInfo startActorInfo;
        public ActorInfo StartActorInfo
        {
            get
            {
                return startActorInfo;
            }

            set
            {
                startActorInfo = value;
            }
        }

        private string comments;
        public string Comments
        {
            get
            {
                return comments;
            }

            set
            {
                comments = value;
            }
        }

        /// <summary>
        /// Each array property is written by XmlSerializer as a nested element list; a null array
        /// is left out of the XML.
        /// </summary>
        private PerformerResolutionInfo[] performerResolutionInfos;
        public PerformerResolutionInfo[] PerformerResolutionInfos
        {
            get
            {
                return performerResolutionInfos;
            }

            set
            {
                performerResolutionInfos = value;
            }
        }

        private SVKeyValuePair[] keyValuePairs;
        public SVKeyValuePair[] KeyValuePairs
        {
            get
            {
                return keyValuePairs;
            }

            set
            {
                keyValuePairs = value;
            }
        }

        private SVKeyValuePair[] webKeyValuePairs;
        public SVKeyValuePair[] WebKeyValuePairs
        {
            get
            {
                return webKeyValuePairs;
            }

            set
            {
                webKeyValuePairs = value;
            }
        }

        /// <summary>
        /// Starts true, and neither constructor changes it. A new instance, or one read from XML
        /// without this element, is enabled until Enabled is set to false.
        /// </summary>
        private bool enabled = true;
        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                enabled = value;
            }
        }
    }
}
