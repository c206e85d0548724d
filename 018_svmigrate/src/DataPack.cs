/*
 * Holds a three-level tree of site, web and list records, keyed by Guid strings, in a form
 * XmlSerializer can write and read, and merges one such tree into another. Merge is the entry
 * point. On a null or empty target it deep-copies every incoming site through the copy
 * constructors. Otherwise it walks sites, then webs, then lists, matching by Guid and appending
 * only the unmatched entries. A matched entry keeps its own Url or Name, and only its children are
 * merged.
 */
using System;
using System.Collections;

using System.Xml.Serialization;

namespace svmigrate
{
    [XmlInclude(typeof(WebInfo))]
    [XmlInclude(typeof(ListInfo))]
    [XmlInclude(typeof(SiteInfo))]
    public class DataPack
    {
        /// <summary>
        /// An untyped list meant to hold only SiteInfo objects; the typed foreach loops in Merge
        /// and MergeSiteInfo throw InvalidCastException on any other element.
        /// </summary>
        private ArrayList siteInfos;

        public DataPack()
        {
        }

        /// <summary>
        /// Stores the caller's list itself, not a copy, so later Merge calls change that same list.
        /// </summary>
        public DataPack(ArrayList theSiteInfos)
        {
            siteInfos = theSiteInfos;
        }

        /// <summary>
        /// Finds the first site whose Guid is equal by ordinal string comparison, so case matters,
        /// and merges each incoming web into it. A site with no match is appended as the same
        /// object, so it stays shared with the source pack.
        /// </summary>
        private void MergeSiteInfo(SiteInfo theSiteInfo)
        {
            bool matched = false;

            foreach (SiteInfo siteInfo in siteInfos)
            {
                if (siteInfo.Guid == theSiteInfo.Guid)
                {
                    matched = true;
                    if (theSiteInfo.WebInfos != null)
                    {
                        foreach (WebInfo webInfo in theSiteInfo.WebInfos)
                        {
                            MergeWebInfo(siteInfo, webInfo);
                        }
                    }
                    // Stops at the first match, so a later entry with the same Guid is never
                    // merged into.
                    break;
                }
            }
            if (!matched)
            {
                siteInfos.Add(theSiteInfo);
            }
        }

        /// <summary>
        /// Applies the same rule one level down: a web with an unseen Guid is appended to the
        /// matched site's WebInfos, and a known web has its lists merged.
        /// </summary>
        private void MergeWebInfo(SiteInfo theSiteInfo, WebInfo theWebInfo)
        {
            bool matched = false;

            foreach (WebInfo webInfo in theSiteInfo.WebInfos)
            {
                if (webInfo.Guid == theWebInfo.Guid)
                {
                    matched = true;
                    if (theWebInfo.ListInfos != null)
                    {
                        foreach (ListInfo listInfo in theWebInfo.ListInfos)
                        {
                            MergeListInfo(webInfo, listInfo);
                        }
                    }
                    break;
                }
            }
            if (!matched)
            {
                theSiteInfo.WebInfos.Add(theWebInfo);
            }
        }

        /// <summary>
        /// Lists have no children, so a match leaves the existing ListInfo, including its Name,
        /// unchanged; only lists with a new Guid are appended.
        /// </summary>
        private void MergeListInfo(WebInfo theWebInfo, ListInfo theListInfo)
        {
            bool matched = false;

            foreach (ListInfo listInfo in theWebInfo.ListInfos)
            {
                if (listInfo.Guid == theListInfo.Guid)
                {
                    matched = true;
                    break;
                }
            }
            if (!matched)
            {
                theWebInfo.ListInfos.Add(theListInfo);
            }
        }

        /// <summary>
        /// Example: the target holds site S with web W containing list L1, and the incoming pack
        /// holds S/W with lists L1 and L2. S and W match, L1 matches and is skipped, and L2 is
        /// appended, which leaves W with L1 and L2.
        /// </summary>
        public void Merge(DataPack theDataPack)
        {
            // An empty target takes deep copies, so its tree shares no objects with theDataPack.
            if (siteInfos == null || siteInfos.Count == 0)
            {
                siteInfos = new ArrayList();
                foreach (SiteInfo siteInfo in theDataPack.SiteInfos)
                {
                    siteInfos.Add(new SiteInfo(siteInfo));
                }
            }
            else
            {
                foreach (SiteInfo siteInfo in theDataPack.siteInfos)
                {
                    MergeSiteInfo(siteInfo);
                }
            }
        }

        public ArrayList SiteInfos
        {
            get
            {
                return siteInfos;
            }

            set
            {
                siteInfos = value;
            }
        }
    }

    public class SiteInfo
    {
        private string guid;
        private string url;
        private ArrayList webInfos;

        public SiteInfo()
        {
        }

        public SiteInfo(string theGuid,
                        string theUrl,
                        ArrayList theWebInfos)
        {
            guid = theGuid;
            url = theUrl;
            webInfos = theWebInfos;
        }

        /// <summary>
        /// Makes a deep copy: webs and their lists are rebuilt through their own copy constructors,
        /// and a null webInfos on the source becomes an empty list, not null.
        /// </summary>
        public SiteInfo(SiteInfo theCopy)
        {
            guid = theCopy.guid;
            url = theCopy.url;
            webInfos = new ArrayList();
            if (theCopy.webInfos != null)
            {
                foreach (WebInfo webInfo in theCopy.webInfos)
                {
                    webInfos.Add(new WebInfo(webInfo));
                }
            }
        }

        public string Guid
        {
            get
            {
                return guid;
            }

            set
            {
                guid = value;
            }
        }

        public string Url
        {
            get
            {
                return url;
            }

            set
            {
                url = value;
            }
        }

        public ArrayList WebInfos
        {
            get
            {
                return webInfos;
            }

            set
            {
                webInfos = value;
            }
        }
    }

    public class WebInfo
    {
        private string guid;
        private string url;
        private ArrayList listInfos;

        public WebInfo()
        {
        }

        public WebInfo(string theGuid,
                       string theUrl,
                       ArrayList theListInfos)
        {
            guid = theGuid;
            url = theUrl;
            listInfos = theListInfos;
        }

        /// <summary>
        /// Rebuilds each list through the ListInfo copy constructor; a null source list becomes an
        /// empty one.
        /// </summary>
        public WebInfo(WebInfo theCopy)
        {
            guid = theCopy.guid;
            url = theCopy.url;
            listInfos = new ArrayList();
            if (theCopy.listInfos != null)
            {
                foreach (ListInfo listInfo in theCopy.listInfos)
                {
                    listInfos.Add(new ListInfo(listInfo));
                }
            }
        }

        public string Guid
        {
            get
            {
                return guid;
            }

            set
            {
                guid = value;
            }
        }

        public string Url
        {
            get
            {
                return url;
            }

            set
            {
                url = value;
            }
        }

        public ArrayList ListInfos
        {
            get
            {
                return listInfos;
            }

            set
            {
                listInfos = value;
            }
        }
    }

    public class ListInfo
    {
        private string guid;
        private string name;

        public ListInfo()
        {
        }

        public ListInfo(string theGuid,
                        string theName)
        {
            guid = theGuid;
            name = theName;
        }

        /// <summary>
        /// Copies only the two strings, since a list has no nested records.
        /// </summary>
        public ListInfo(ListInfo theCopy)
        {
            guid = theCopy.guid;
            name = theCopy.name;
        }

        public string Guid
        {
            get
            {
                return guid;
            }

            set
            {
                guid = value;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
            }
        }
    }
}
