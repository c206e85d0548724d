namespace ZenteVex.SVCore
{
  /// <summary>
  /// Hands out the one GUID collection, so its caches are shared by every caller.
  /// </summary>
  public class SharePointGuidCollectionFactory
  {
    private SharePointGuidCollectionFactory ()
    {
    }

    public static SharePointGuidCollectionFactory GetInstance ()
    {
      return instance;
    }

    public ISharePointGuidCollection GetSharePointGuidCollection ()
    {
      return collection;
    }

    private static readonly SharePointGuidCollectionFactory instance = new SharePointGuidCollectionFactory ();
    private ISharePointGuidCollection collection = new SharePointGuidCollectionSPImpl ();
  }
}
