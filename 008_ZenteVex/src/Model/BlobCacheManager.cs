namespace ZenteVex.Model
{
    /// <summary>
    /// The one access point to the blob cache entries (the SVBlobCacheEntry table) that the Ajax
    /// chunk handlers keep their state in between calls.
    /// </summary>
    public class BlobCacheManager
    {
        private static readonly BlobCacheManager instance = new BlobCacheManager();

        private BlobCacheManager()
        {
        }

        public static BlobCacheManager GetInstance()
        {
            return instance;
        }

        public BlobCacheEntry GetEntry(ZenteVex.WorkFlow.WFContext theContext, long theId)
        {
            return BlobCacheEntry.Fetch(theContext, theId);
        }

        public void UpdateEntry(ZenteVex.WorkFlow.WFContext theContext, BlobCacheEntry theEntry)
        {
            theEntry.Update(theContext);
        }

        public void DeleteEntry(ZenteVex.WorkFlow.WFContext theContext, BlobCacheEntry theEntry)
        {
            theEntry.Delete(theContext);
        }
    }
}
