/*
 * Holds a site GUID and a web GUID that cannot change after construction, and compares by value.
 * It is used as a hashtable key and to name a web. Two instances with the same GUIDs are equal and
 * hash alike, so a freshly built pair finds entries stored under another instance.
 */
using System;
using System.Reflection;

namespace ZenteVex.SVCore
{
  public class SharePointGuidPair
  {
    private static SVLogger logger = SVLogManager.GetLogger (MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger trace_logger = SVLogManager.GetLogger ("Trace."+MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger timer_logger = SVLogManager.GetLogger ("Timer."+MethodInfo.GetCurrentMethod().DeclaringType.ToString());

    public SharePointGuidPair (Guid theSiteGuid, Guid theWebGuid)
    {
      logger.Info ("Entering");

      if (logger.IsDebugEnabled == true)
        {
          logger.Debug ("Site GUID: {0}", theSiteGuid);
          logger.Debug ("Web GUID: {0}", theWebGuid);
        }

      this.siteGuid = theSiteGuid;
      this.webGuid = theWebGuid;

      logger.Info ("Exiting");
    }

    public override string ToString()
    {
      return "Site GUID: " + siteGuid + ", Web GUID: " + webGuid;
    }

    public override int GetHashCode()
    {
      // XOR of the two GUID hashes. When the site and web GUIDs are equal the result is 0.
      // Swapping the two GUIDs gives the same hash, though Equals then returns false.
      return this.siteGuid.GetHashCode() ^ this.webGuid.GetHashCode();
    }

    public override bool Equals (object o)
    {
      bool theReturn = false;

      if (o != null && o is SharePointGuidPair)
        {
          SharePointGuidPair pair = (SharePointGuidPair) o;

          theReturn = this.siteGuid.Equals (pair.siteGuid) && this.webGuid.Equals (pair.webGuid);
        }

      return theReturn;
    }

    public Guid SiteGuid
    {
      get { return this.siteGuid; }
    }

    public Guid WebGuid
    {
      get { return this.webGuid; }
    }

    private Guid siteGuid;
    private Guid webGuid;
  }
}
