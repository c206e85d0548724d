using System;

namespace ZenteVex.SVCore {
    /// <summary>
    /// interface ISharePointGuidCollection
    /// </summary>
    public interface ISharePointGuidCollection {
        /// <summary>
        /// get internal list id and web id given the URL of the document
        /// </summary>
        SharePointGuidPair GetGuids(String theUrl);
        /// <summary>
        /// given internal list id and web id, return the source site URL for item
        /// </summary>
        String GetUrl(SharePointGuidPair thePair);
        /// <summary>
        /// given internal list id and web id, return discussion/repository list id and web id
        /// if any without knowing what it is beforehand
        /// </summary>
        SharePointGuidPair GetParentGuids(SharePointGuidPair thePair);
    }
} // end ZenteVex namespace
