/*
 * Reads the structure of a SharePoint farm. It resolves a web application from a URL, then returns
 * its site collections' webs, a web's visible lists or document libraries, or a web's direct
 * subsites. It can also render the whole hierarchy as nested option elements in XML. Most public
 * methods run their SharePoint calls through SVCoreUtility.RunWithElevatedPrivileges and open a
 * web with SVCoreUtility.GetSiteWebPair, disposing the pair when done. In the loops over a web
 * application's sites, each SPSite is disposed in a finally block, and a site collection that
 * throws UnauthorizedAccessException is logged and skipped. Subwebs walked recursively are
 * disposed once their subtree is processed.
 */
namespace WFAdminWeb.Models
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Xml;
  using Microsoft.SharePoint;
  using Microsoft.SharePoint.Administration;

  using ZenteVex.SVCore;

  using Logger = ZenteVex.SVCore.SVLogger;
  using WFAdminWeb.Controllers;

  public class SharePointClient
  {
    /// <summary>
    /// The logger name comes from reflection in the static initializer, whose declaring type is
    /// this class, so the name follows the class.
    /// </summary>
    private static Logger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
    /// <summary>
    /// Separate logger with a "Trace." prefix, used only for the Entering/Exiting calls.
    /// </summary>
    private static Logger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
    /// <summary>
    /// In GetAllDocumentLists, a list whose BaseTemplate cast to int equals this id counts as a
    /// document library even when it is not an SPDocumentLibrary.
    /// </summary>
    private const int DOCEX_TEMPLATE = 0x7D6D;
    /// <summary>
    /// Compared with the upper-cased web template name joined by "#" to the configuration number.
    /// For WebTemplate "sv" and Configuration 3 the key is "SV#3", which matches, so
    /// GetAllDocumentLists and GetAllLists leave that web's forms library out.
    /// </summary>
    private const String FORMEX_SITE_TEMPLATE = "SV#3";

    /// <summary>
    /// Resolves the web application that serves theURL. Any exception, including UriFormatException
    /// from a malformed URL, is logged and swallowed, so callers get null on failure and must test
    /// for it.
    /// </summary>
    public static SPWebApplication GetWebApplication(String theURL)
    {
      trace_logger.Entering();

      logger.Info("Server URL is : " + theURL);

      SPWebApplication theReturn = null;

      try
      {
        SVCoreUtility.RunWithElevatedPrivileges(() => { theReturn = SPWebApplication.Lookup(new System.Uri(theURL)); });
      }
      catch (Exception ex)
      {
        if (logger.IsErrorEnabled)
        {
          logger.Error("Exception occured: {0}", ex.Message);
          logger.Error("StackTrace: {0}.", ex.StackTrace);
        }
      }


      if (logger.IsInfoEnabled)
      {
        logger.Info("Returned web app object: " + (theReturn == null ? "NULL" : "Not NULL"));
      }

      trace_logger.Exiting();
      return theReturn;
    }

    /// <summary>
    /// Gathers every web of every site collection in the web application at strServerUrl, in
    /// enumeration order. Returns null when the web application cannot be resolved, and otherwise a
    /// list that may be empty. A site collection that throws UnauthorizedAccessException part way
    /// through still contributes the webs added before the exception.
    /// </summary>
    public static List<SPWeb> GetAllSites(string strServerUrl)
    {
      trace_logger.Entering();

      logger.Info("Server URL is : {0}.", strServerUrl);

      List<SPWeb> oWebCol = null;
      // Each SPSite is disposed once its webs are gathered; the SPWeb objects are returned to the
      // caller, which reads only what it needs from them.
      SVCoreUtility.RunWithElevatedPrivileges(() =>
      {
        // Resolved inside the elevated block, so the Sites and AllWebs enumeration below also runs
        // there. A null result leaves oWebCol null.
        SPWebApplication theWebApp = GetWebApplication(strServerUrl);
        if (theWebApp != null)
        {
          oWebCol = new List<SPWeb>();
          SPWebCollection oSubWebCol;
          foreach (SPSite oSite in theWebApp.Sites)
          {
            try
            {
              oSubWebCol = oSite.AllWebs;
              foreach(SPWeb item in oSubWebCol)
              {
                oWebCol.Add(item);
              }
            }
            catch (UnauthorizedAccessException UAEx)
            {
              if (logger.IsErrorEnabled)
              {
                logger.Error("An error occured: {0}.", UAEx.Message);
                logger.Error("Stacktrace: {0}.", UAEx.StackTrace);
              }
            }
            finally
            {
              // Runs whether or not reading the webs succeeded, so each SPSite yielded by Sites is
              // released.
              oSite.Dispose();
            }
          }
        }
      });

      logger.Info("SPWebs returned are : {0}.", oWebCol);

      trace_logger.Exiting();
      return oWebCol;
    }

    /// <summary>
    /// Returns the visible lists of the web at strSiteUrl that are document libraries, by type or
    /// by the DOCEX_TEMPLATE id. On FORMEX_SITE_TEMPLATE webs the forms library is left out. The
    /// SiteWebPair is disposed when the using block ends, before the lists are returned.
    /// </summary>
    public static List<SPList> GetAllDocumentLists(String strSiteUrl)
    {
      trace_logger.Entering();

      logger.Info("Site URL is : {0}", strSiteUrl);

      List<SPList> lstDocumentLibrary = null;
      SVCoreUtility.RunWithElevatedPrivileges(() =>
      {
        using (SiteWebPair oPair = SVCoreUtility.GetSiteWebPair(strSiteUrl))
        {
          SPWeb oWeb = oPair.Web;
          // On any other web the title test below is skipped, so a list titled like the forms
          // library is kept.
          bool IsFormExSite = (oWeb.WebTemplate.ToUpper() + "#" + oWeb.Configuration).Equals(FORMEX_SITE_TEMPLATE);
          SPListCollection oLists = oWeb.Lists;
          lstDocumentLibrary = new List<SPList>();

          foreach (SPList oList in oLists)
          {
            if (!IsFormExSite || (oList.Title != SVConstants.FORMSLIBRARY_NAME)) {
              // The cast turns the BaseTemplate enum into the raw id compared with DOCEX_TEMPLATE.
              int template_id = (int)oList.BaseTemplate;

              if (!oList.Hidden)
              {
                // Either test is enough; a list that is not an SPDocumentLibrary but has the
                // DOCEX_TEMPLATE base template id is included.
                if (oList is SPDocumentLibrary || template_id == DOCEX_TEMPLATE)
                {
                  lstDocumentLibrary.Add(oList);
                }
              }
            }
          }
        }
      });

      logger.Info("SPDocumentLibraries returned are : {0}", lstDocumentLibrary);
      trace_logger.Exiting();
      return lstDocumentLibrary;
    }

    /// <summary>
    /// Same filtering as GetAllDocumentLists without the library test. It returns every visible
    /// list of the web, minus the forms library on FORMEX_SITE_TEMPLATE webs.
    /// </summary>
    public static List<SPList> GetAllLists(String strSiteUrl)
    {
      trace_logger.Entering();

      logger.Info("Site URL is : {0}", strSiteUrl);

      List<SPList> lstLibraries = null;
      SVCoreUtility.RunWithElevatedPrivileges(() =>
      {
        using (SiteWebPair oPair = SVCoreUtility.GetSiteWebPair(strSiteUrl))
        {
          SPWeb oWeb = oPair.Web;
          bool IsFormExSite = (oWeb.WebTemplate.ToUpper() + "#" + oWeb.Configuration).Equals(FORMEX_SITE_TEMPLATE);
          SPListCollection oLists = oWeb.Lists;
          lstLibraries = new List<SPList>();

          foreach (SPList oList in oLists) {
            if (!IsFormExSite || (oList.Title != SVConstants.FORMSLIBRARY_NAME)) {
              if (!oList.Hidden)
              {
                lstLibraries.Add(oList);
              }
            }
          }
        }
      });

      logger.Info("SPLists returned are : {0}", lstLibraries);
      trace_logger.Exiting();
      return lstLibraries;
    }

    /// <summary>
    /// Returns every visible list of the web with no template check, so the forms library is
    /// included whatever template the web uses.
    /// </summary>
    public static List<SPList> GetAllListsIncludingForms(String strSiteUrl)
    {
      trace_logger.Entering();

      logger.Info("Site URL is : {0}", strSiteUrl);

      List<SPList> lstLibraries = null;
      SVCoreUtility.RunWithElevatedPrivileges(() =>
      {
        using (SiteWebPair oPair = SVCoreUtility.GetSiteWebPair(strSiteUrl))
        {
          SPWeb oWeb = oPair.Web;
          SPListCollection oLists = oWeb.Lists;
          lstLibraries = new List<SPList>();
          foreach (SPList oList in oLists)
          {
            if (!oList.Hidden)
            {
              lstLibraries.Add(oList);
            }
          }
        }
      });

      logger.Info("SPLists returned are : {0}", lstLibraries);
      trace_logger.Exiting();
      return lstLibraries;
    }

    /// <summary>
    /// Returns only the immediate child webs of the web at strServerUrl. They come from Webs rather
    /// than AllWebs, so deeper descendants are not included.
    /// </summary>
    public static List<SPWeb> GetSubSites(String strServerUrl)
    {
      trace_logger.Entering();

      logger.Info("Site URL is : {0}", strServerUrl);

      List<SPWeb> oWebCol = null;
      SVCoreUtility.RunWithElevatedPrivileges(() =>
      {
        using (SiteWebPair oPair = SVCoreUtility.GetSiteWebPair(strServerUrl))
        {
          SPWeb oWeb = oPair.Web;
          oWebCol = new List<SPWeb>();
          foreach (SPWeb oSubWeb in oWeb.Webs)
          {
            oWebCol.Add(oSubWeb);
          }
        }
      });

      logger.Info("Subsites returned are : {0}.", oWebCol);

      trace_logger.Exiting();
      return oWebCol;
    }

    /// <summary>
    /// Returns a one-element list holding a Site node for the site collection's root web, with
    /// Parent set to the site collection id, or null for a null site. The node's children are the
    /// root web's lists, followed by everything GetChildren(SPWeb) returns for the root web.
    /// </summary>
    private static List<WFSPObject> GetChildren(SPSite theSite)
    {
      trace_logger.Entering();

      List<WFSPObject> theReturn = null;

      if (theSite != null)
      {
        logger.Debug("SPSite URL is: {0}", theSite.ServerRelativeUrl);
        theReturn = new List<WFSPObject>();
        SPWeb theSiteRootWeb = theSite.RootWeb;
        WFSPObject theSiteObject = new WFSPObject { ID = theSiteRootWeb.ID, Name = theSiteRootWeb.Title, Type = WFSPObjectType.Site, ServerRelativeURL = theSiteRootWeb.ServerRelativeUrl, Parent = theSite.ID, SiteGUID = theSite.ID, WebGUID = theSiteRootWeb.ID };

        logger.Debug("About to traverse the lists in the site: {0}", theSite.Url);
        foreach (SPList oSPList in theSiteRootWeb.Lists)
        {
          // List nodes get Children = null, overriding the empty list from the WFSPObject
          // constructor, so code walking the tree must check for null before descending.
          WFSPObject theSPWebObject = new WFSPObject { ID = oSPList.ID, Name = oSPList.Title, Type = WFSPObjectType.List, ServerRelativeURL = oSPList.DefaultViewUrl, Parent = theSiteRootWeb.ID, Children = null, SiteGUID = theSite.ID, WebGUID = theSiteRootWeb.ID };
          theSiteObject.Children.Add(theSPWebObject);
        }
        logger.Debug("Traversed the lists in the site: {0}", theSite.Url);


        logger.Debug("About to add the subsites in the site: {0}", theSite.Url);
        // What is appended here is flat at this level: a node for the root web itself, its subweb
        // nodes with their own subtrees, then the root web's lists again.
        theSiteObject.Children.AddRange(GetChildren(theWeb: theSiteRootWeb));
        logger.Debug("Added the subsites in the site object: {0}", theSite.Url);
        theReturn.Add(theSiteObject);

        logger.Info("Added the children to the SPSite object, URL: {0}, and about to return the SPSite object", theSite.Url);
      }

      trace_logger.Exiting();
      return theReturn;
    }

    /// <summary>
    /// Returns a flat list for one web, or null for a null web. First comes a Site node for the web
    /// itself, with Parent set to its own id. Next comes one Site node per direct subweb, whose
    /// Children come from a recursive call. Last comes one List node per list of the web.
    /// </summary>
    private static List<WFSPObject> GetChildren(SPWeb theWeb)
    {
      trace_logger.Entering();

      List<WFSPObject> theReturn = null;

      if (theWeb != null)
      {
        logger.Info("Web URL is: {0}", theWeb.Url);
        theReturn = new List<WFSPObject>();
        WFSPObject theWebObject = new WFSPObject { ID = theWeb.ID, Name = theWeb.Name, Type = WFSPObjectType.Site, ServerRelativeURL = theWeb.ServerRelativeUrl, Parent = theWeb.ID, SiteGUID = theWeb.Site.ID, WebGUID = theWeb.ID };

        theReturn.Add(theWebObject);
        logger.Debug("About to traverse the subsites in the site: {0}", theWeb.Url);
        foreach (SPWeb oSPInWeb in theWeb.Webs)
        {
          try
          {
            // ID is the subweb's own id, while Parent, SiteGUID and WebGUID are taken from theWeb,
            // the enclosing web.
            theWebObject = new WFSPObject { ID = oSPInWeb.ID, Name = oSPInWeb.Name, Type = WFSPObjectType.Site, ServerRelativeURL = oSPInWeb.ServerRelativeUrl, Parent = theWeb.ID, SiteGUID = theWeb.Site.ID, WebGUID = theWeb.ID };
            // The recursive result begins with another node for oSPInWeb itself, followed by its
            // subwebs and lists.
            theWebObject.Children.AddRange(GetChildren(oSPInWeb));
            theReturn.Add(theWebObject);
          }
          finally
          {
            // Disposed only after the recursion is done with it, because the nested call
            // enumerates its Webs and Lists.
            oSPInWeb.Dispose();
          }
        }
        logger.Debug("Traversed the lists in the site: {0}", theWeb.Url);

        logger.Debug("About to traverse the lists in the site: {0}", theWeb.Url);
        foreach (SPList oSPList in theWeb.Lists)
        {
          WFSPObject theSPWebObject = new WFSPObject { ID = oSPList.ID, Name = oSPList.Title, Type = WFSPObjectType.List, ServerRelativeURL = oSPList.DefaultViewUrl, Parent = theWeb.ID, Children = null, SiteGUID = theWeb.Site.ID, WebGUID = theWeb.ID };
          theReturn.Add(theSPWebObject);
        }
        logger.Debug("Traversed the lists in the site: {0}", theWeb.Url);
      }

      trace_logger.Exiting();
      return theReturn;
    }

    /// <summary>
    /// Renders the web application at server as XML. The options root holds two fixed entries with
    /// Name and Type "All" and "Global" and empty GUIDs, followed by one option tree per site
    /// collection from ProcessWeb. Returns null when the web application cannot be resolved. Every
    /// option carries the same six attributes, and Count is always empty.
    /// </summary>
    public static XmlDocument GetWebAppStrXML(String server)
    {
      XmlDocument oReturn = null;
      SPWebApplication virtualServer = GetWebApplication(server);

      if (virtualServer != null)
      {
        XmlDocument retDoc = new XmlDocument();
        XmlNode xNode;
        xNode = retDoc.CreateElement("options");
        retDoc.AppendChild(xNode);

        XmlNode pNode = retDoc.CreateElement("option");
        XmlAttribute attrName = retDoc.CreateAttribute("Name");
        attrName.Value = "All";
        pNode.Attributes.Append(attrName);
        attrName = retDoc.CreateAttribute("Count");
        attrName.Value = "";
        pNode.Attributes.Append(attrName);
        attrName = retDoc.CreateAttribute("Type");
        attrName.Value = "All";
        pNode.Attributes.Append(attrName);
        attrName = retDoc.CreateAttribute("SiteGUID");
        attrName.Value = "";
        pNode.Attributes.Append(attrName);
        attrName = retDoc.CreateAttribute("WebGUID");
        attrName.Value = "";
        pNode.Attributes.Append(attrName);
        attrName = retDoc.CreateAttribute("ListGUID");
        attrName.Value = "";
        pNode.Attributes.Append(attrName);

        xNode.AppendChild(pNode);

        pNode = retDoc.CreateElement("option");

        attrName = retDoc.CreateAttribute("Name");
        attrName.Value = "Global";
        pNode.Attributes.Append(attrName);
        attrName = retDoc.CreateAttribute("Count");
        attrName.Value = "";
        pNode.Attributes.Append(attrName);
        attrName = retDoc.CreateAttribute("Type");
        attrName.Value = "Global";
        pNode.Attributes.Append(attrName);
        attrName = retDoc.CreateAttribute("SiteGUID");
        attrName.Value = "";
        pNode.Attributes.Append(attrName);
        attrName = retDoc.CreateAttribute("WebGUID");
        attrName.Value = "";
        pNode.Attributes.Append(attrName);
        attrName = retDoc.CreateAttribute("ListGUID");
        attrName.Value = "";
        pNode.Attributes.Append(attrName);

        xNode.AppendChild(pNode);

        // An UnauthorizedAccessException from a site collection is logged and that site is
        // skipped, but option nodes ProcessWeb already appended for it stay in the document. Any
        // other exception aborts the whole method.
        foreach (SPSite theSite in virtualServer.Sites)
        {
          try
          {
            // OpenWeb with no arguments opens the web that matches the site collection's URL,
            // normally its root web. Both the site and the web are disposed once processed.
            using (var tempSite = theSite.OpenWeb())
            {
              ProcessWeb(tempSite, xNode);
            }
          }
          catch (UnauthorizedAccessException UAEx)
          {
            if (logger.IsErrorEnabled)
            {
              logger.Error("An error occured while Processing Site collection: {0}, Stacktrace: {1}", UAEx.Message, UAEx.StackTrace);
            }
          }
          finally
          {
            theSite.Dispose();
          }
        }
        
        oReturn = retDoc;
      }

      return oReturn;
    }

    /// <summary>
    /// Appends one option for theWeb, with Type "Site" and ListGUID "All", then nests under it one
    /// "List" option per list, and then a recursive Site option per subweb. For a web with lists A
    /// and B and subweb S, the result is option(web) containing option(A), option(B) and option(S
    /// with its lists). Does nothing if either argument is null.
    /// </summary>
    private static void ProcessWeb(SPWeb theWeb, XmlNode theParentNode)
    {
      if (theWeb != null && theParentNode != null)
      {
        // An XmlDocument's own OwnerDocument is null, so theParentNode must be a node inside a
        // document, like the options element GetWebAppStrXML passes.
        XmlDocument theDoc = theParentNode.OwnerDocument;
        XmlNode pNode = theDoc.CreateElement("option");
        XmlAttribute attrName = theDoc.CreateAttribute("Name");
        attrName.Value = theWeb.Title;
        pNode.Attributes.Append(attrName);
        attrName = theDoc.CreateAttribute("Count");
        attrName.Value = "";
        pNode.Attributes.Append(attrName);
        attrName = theDoc.CreateAttribute("Type");
        attrName.Value = "Site";
        pNode.Attributes.Append(attrName);
        attrName = theDoc.CreateAttribute("SiteGUID");
        attrName.Value = theWeb.Site.ID.ToString();
        pNode.Attributes.Append(attrName);
        attrName = theDoc.CreateAttribute("WebGUID");
        attrName.Value = theWeb.ID.ToString();
        pNode.Attributes.Append(attrName);
        attrName = theDoc.CreateAttribute("ListGUID");
        attrName.Value = "All";
        pNode.Attributes.Append(attrName);

        // Attached before its children are built; the list and subweb options are appended to
        // pNode afterwards.
        theParentNode.AppendChild(pNode);
        foreach (SPList oList in theWeb.Lists)
        {
          XmlNode xNode = theDoc.CreateElement("option");
          attrName = theDoc.CreateAttribute("Name");
          attrName.Value = oList.Title;
          xNode.Attributes.Append(attrName);
          attrName = theDoc.CreateAttribute("Count");
          attrName.Value = "";
          xNode.Attributes.Append(attrName);
          attrName = theDoc.CreateAttribute("Type");
          attrName.Value = "List";
          xNode.Attributes.Append(attrName);
          attrName = theDoc.CreateAttribute("SiteGUID");
          attrName.Value = theWeb.Site.ID.ToString();
          xNode.Attributes.Append(attrName);
          attrName = theDoc.CreateAttribute("WebGUID");
          attrName.Value = theWeb.ID.ToString();
          xNode.Attributes.Append(attrName);
          attrName = theDoc.CreateAttribute("ListGUID");
          attrName.Value = oList.ID.ToString();
          xNode.Attributes.Append(attrName);

          pNode.AppendChild(xNode);
        }

        foreach(SPWeb oSubWeb in theWeb.Webs)
        {
          try
          {
            ProcessWeb(oSubWeb, pNode);
          }
          finally
          {
            // Each subweb is released only after its whole subtree has been written.
            oSubWeb.Dispose();
          }
        }

      }
    }

    /// <summary>
    /// Same gathering as GetAllSites(string), but over an already resolved web application and
    /// without elevation. Returns null when virtualServer is null.
    /// </summary>
    public static List<SPWeb> GetAllSites(SPWebApplication virtualServer)
    {
      trace_logger.Entering();

      List<SPWeb> oWebCol = null;
      if (virtualServer != null)
      {
        logger.Info("Web Application GUID is : {0}.", virtualServer.Id);
        oWebCol = new List<SPWeb>();
        SPWebCollection oSubWebCol;
        foreach (SPSite oSite in virtualServer.Sites)
        {
          try
          {
            oSubWebCol = oSite.AllWebs;
            foreach (SPWeb item in oSubWebCol)
            {
              oWebCol.Add(item);
            }
          }
          catch (UnauthorizedAccessException UAEx)
          {
            if (logger.IsErrorEnabled)
            {
              logger.Error("An error occured: {0}.", UAEx.Message);
              logger.Error("Stacktrace: {0}.", UAEx.StackTrace);
            }
          }
          finally
          {
            oSite.Dispose();
          }
        }
      }
      else
      {
        logger.Info("Web Application GUID is : null.");
      }

      logger.Info("SPWebs returned are : {0}.", oWebCol);

      trace_logger.Exiting();
      return oWebCol;
    }

  }

  /// <summary>
  /// Tree node built by GetChildren. ID is the web or list id, and Parent, SiteGUID and WebGUID are
  /// filled as assigned there.
  /// </summary>
  public class WFSPObject
  {
    public String Name { get; set; }
    public Guid SiteGUID { get; set; }
    public Guid Parent { get; set; }
    public Guid WebGUID { get; set; }
    public WFSPObjectType Type { get; set; }
    public Guid ID { get; set; }
    public string ServerRelativeURL { get; set; }
    public List<WFSPObject> Children { get; set; }

    /// <summary>
    /// Starts Children as an empty list so AddRange works on it; GetChildren sets it to null on
    /// list nodes.
    /// </summary>
    public WFSPObject()
    {
      Children = new List<WFSPObject>();
    }
  }

  /// <summary>
  /// Only Site and List are assigned by the code in this document.
  /// </summary>
  public enum WFSPObjectType
  {
    WebApplication = 1,
    SiteCollection = 2,

    Site = 3,
    List = 4
  }
}
