/*
 * Maps original site addresses to new site addresses, loaded as a list of SiteToSite pairs that
 * XmlSerializer can fill through the XmlInclude. GetMappedSite builds a lowercased lookup table on
 * its first call and answers every later call from that table, so matching ignores case.
 */
using System;
using System.Collections;

using System.Xml.Serialization;

using ZenteVex.Core;


namespace svmigrate
{
    [XmlInclude(typeof(SiteToSite))]
    public class MapPack
    {
        private ArrayList siteToSites;
        private Hashtable hashtable;
        private bool initialized;

        public MapPack()
        {
        }

        public ArrayList SiteToSites
        {
            get
            {
                return siteToSites;
            }

            set
            {
                siteToSites = value;
            }
        }

        /// <summary>
        /// Runs only once per instance, so changes to SiteToSites after the first lookup are not
        /// seen. Both sides are lowercased, and a repeated OriginalSite overwrites the earlier
        /// entry, so the last one wins.
        /// </summary>
        private void Initialize()
        {
            if (!initialized)
            {
                hashtable = new Hashtable();
                foreach (SiteToSite siteToSite in siteToSites)
                {
                    hashtable[siteToSite.OriginalSite.ToLower()] = siteToSite.NewSite.ToLower();
                }
                initialized = true;
            }
        }

        /// <summary>
        /// Returns the lowercased new site, or null when theSite is null or has no entry. For the
        /// pair Old/A to New/B, passing "OLD/a" returns "new/b".
        /// </summary>
        public string GetMappedSite(string theSite)
        {
            Initialize();

            string newSite = null;
            if (theSite != null)
            {
                newSite = (string)hashtable[theSite.ToLower()];
            }

            return newSite;
        }
    }
    public class SiteToSite
    {
        private string originalSite;
        private string newSite;

        public SiteToSite()
        {
        }

        public string OriginalSite
        {
            get
            {
                return originalSite;
            }
            set
            {
                originalSite = value;
            }
        }

        public string NewSite
        {
            get
            {
                return newSite;
            }
            set
            {
                newSite = value;
            }
        }
    }
}
