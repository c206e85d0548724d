/*
 * Identifies one SharePoint web by its URL, site GUID, web GUID and web application GUID, plus an
 * SVDateTime built for that web. Each constructor starts from one form of identity and fills in
 * the others. From a URL it asks the shared GUID collection for the pair, from a GUID pair it asks
 * that collection for the URL, and from an SPWeb it reads them directly. The web application GUID
 * always comes from an elevated lookup, which rethrows on failure, so construction fails. Equality
 * and hashing use the URL when it is set, otherwise the two GUIDs.
 */
using System;
using System.Reflection;

using Microsoft.SharePoint;

namespace ZenteVex.SVCore
{
  public class SVConfigurationContext
  {
    public SVDateTime svDT
    {
      get { return _svDT; }
    }

    public SVConfigurationContext (string theUrl) 
    {
      trace_logger.Entering ();

      if (logger.IsDebugEnabled)
        logger.Debug ("URL: {0}", theUrl);

      this.url = theUrl;

      // The collection may answer from its cache, so this may not reach SharePoint at all.
      ISharePointGuidCollection guidCollection = SharePointGuidCollectionFactory.GetInstance().GetSharePointGuidCollection ();

      SharePointGuidPair guidPair = guidCollection.GetGuids (theUrl);

      this.siteGuid = guidPair.SiteGuid;
      this.webGuid = guidPair.WebGuid;
      // Runs with elevated privileges; an exception there escapes the constructor.
      this.m_oWebAppGuid = GetWebAppGuid (this.siteGuid, this.webGuid);

      this._svDT = new SVDateTime (this.siteGuid, this.webGuid);

      trace_logger.Exiting ();
    }

    public SVConfigurationContext (Guid theSiteGuid, Guid theWebGuid)
    {
      trace_logger.Entering ();

      if (logger.IsDebugEnabled)
        {
          logger.Debug ("Site Guid: {0}", theSiteGuid.ToString ());
          logger.Debug ("Web Guid: {0}", theWebGuid.ToString ());
        }

      this.siteGuid = theSiteGuid;
      this.webGuid = theWebGuid;
      this.m_oWebAppGuid = GetWebAppGuid (this.siteGuid, this.webGuid);

      this._svDT = new SVDateTime (this.siteGuid, this.webGuid);

      // Reverse lookup: the URL is derived from the GUID pair after the GUID fields are set.
      ISharePointGuidCollection guidCollection = SharePointGuidCollectionFactory.GetInstance().GetSharePointGuidCollection ();
      this.url = guidCollection.GetUrl (new SharePointGuidPair (this.siteGuid, this.webGuid));

      trace_logger.Exiting ();
    }

    public SVConfigurationContext (SPWeb theWeb)
    {
      trace_logger.Entering ();

      if (logger.IsDebugEnabled)
        logger.Debug ("SPWeb: {0}", theWeb);

      this.url = theWeb.Url;

      // Built from the web object itself rather than from the GUIDs, which are read afterwards.
      this._svDT = new SVDateTime (theWeb);

      this.siteGuid = theWeb.Site.ID;
      this.webGuid = theWeb.ID;
      this.m_oWebAppGuid = GetWebAppGuid (this.siteGuid, this.webGuid);

      trace_logger.Exiting ();
    }

    public string Url { get { return this.url; } }
    public Guid SiteGuid { get { return this.siteGuid; } }
    public Guid WebGuid { get { return this.webGuid; } }
    public Guid WebAppGuid { get {return this.m_oWebAppGuid;} }

    public override string ToString()
    {
      return "SVConfigurationContext: Url = " + url + ", SiteGuid = " + siteGuid + ", WebGuid = " + webGuid;
    }

    public override bool Equals (object o)
    {
      bool theReturn = false;

      // When this.url is set, only URLs are compared, so two contexts match only if their URL
      // strings are equal. With a null URL, the site and web GUIDs decide.
      if (o != null && o is SVConfigurationContext)
        {
          SVConfigurationContext context = (SVConfigurationContext) o;

          if (this.url != null)
            theReturn = this.url == context.Url;
          else
            theReturn = this.siteGuid == context.SiteGuid && this.webGuid == context.WebGuid;
        }


      return theReturn;
    }

    public override int GetHashCode()
    {
      int theReturn = 0;

      // Follows Equals: the URL hash alone when a URL is set, otherwise zero XOR the siteGuid hash
      // XOR the webGuid hash.
      if (this.url != null)
        theReturn ^= this.url.GetHashCode();
      else
        {
          theReturn ^= this.siteGuid.GetHashCode();
          theReturn ^= this.webGuid.GetHashCode();
        }

      return theReturn;
    }

    /// <summary>
    /// Opens the site in an elevated delegate and copies its web application Id into a captured
    /// local, which is returned after the elevated call. Guid.Empty comes back only if the delegate
    /// did not set it.
    /// </summary>
    private Guid GetWebAppGuid (Guid oSiteGuid, Guid oWebGuid)
    {
      Microsoft.SharePoint.SPSecurity.CodeToRunElevated elevated = null;
      Guid oWebAppGuid = Guid.Empty;

      try
      {
          if (elevated == null)
          {
             elevated = new Microsoft.SharePoint.SPSecurity.CodeToRunElevated(
               delegate ()
               {
                   SiteWebPair pair = SVCoreUtility.GetSiteWebPair(oSiteGuid, oWebGuid);
                   oWebAppGuid = pair.Site.WebApplication.Id;
               });
          }

          SVCoreUtility.RunWithElevatedPrivileges(elevated);
      }
      catch (Exception exception)
      {
        logger.Error("Exception thrown (getting the web app guid): {0}", exception.ToString());
        // Rethrown after logging, so the constructors fail rather than keep an empty GUID.
        throw exception;
      }

      return (oWebAppGuid);
    }

    private static SVLogger logger = SVLogManager.GetLogger (MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger trace_logger = SVLogManager.GetLogger ("Trace."+MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger timer_logger = SVLogManager.GetLogger ("Timer."+MethodInfo.GetCurrentMethod().DeclaringType.ToString());

    private string url;
    private string appWebUrl;
    private string appName;
    private Guid siteGuid;
    private Guid webGuid;
    private Guid m_oWebAppGuid;
    private SVDateTime _svDT;


  }
}
