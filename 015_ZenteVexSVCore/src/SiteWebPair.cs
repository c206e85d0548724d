/*
 * Holds an SPSite and an SPWeb and closes both on Dispose, so a using block releases what a lookup
 * opened.
 */
using System;

using Microsoft.SharePoint;

namespace ZenteVex.SVCore
{
  public class SiteWebPair : IDisposable
  {
    public SiteWebPair (SPSite theSite, SPWeb theWeb)
    {
      this.site = theSite;
      this.web = theWeb;
    }

    public override string ToString()
    {
      return "Site: " + site + ", Web: " + web;
    }

    public SPSite Site
    {
      get { return this.site; }
    }

    public SPWeb Web
    {
      get { return this.web; }
    }

    /// <summary>
    /// Closes the web before the site and clears both fields, so a second Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
      if (this.web != null)
        this.web.Close();
      this.web = null;

      if (this.site != null)
        this.site.Close();
      this.site = null;
    }

    private SPSite site;
    private SPWeb web;
  }
}
