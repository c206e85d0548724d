/*
 * Builds workflow routables for SharePoint list items and documents, and renders the
 * participant-selection markup that goes with them. The GetRoutable overloads all end in the
 * transaction-aware version. The web-context overloads take the site and web GUIDs from the
 * SharePoint web of the current HTTP request. The core method first looks for an existing process
 * by reference id. If it finds none, it loads the list's process definitions, filters them, and
 * builds a new DocumentSPImpl. WorkflowParticipantSPImpl delegates rendering to SVUtility,
 * WorkflowParticipantStubImpl writes a plain recipient picker, and
 * WorkflowProcessDataRowCollectionWFImpl exposes an IList as typed rows.
 */
using System;
using System.Collections;
using System.IO;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SVCore;
using ZenteVex.View;
using ZenteVex.WorkFlow;
using StructureMap;

namespace ZenteVex.SharePoint.Impl
{
  #region IWorkflowEngineSPImpl
  /// <summary>
  /// StructureMap attribute that registers this class as a pluggable implementation under the given
  /// key.
  /// </summary>
  [Pluggable("ZenteVex.SharePoint.Impl.WorkflowEngineSPImpl", "")]
	public class WorkflowEngineSPImpl : IWorkflowEngine
	{
  #region Constants
  /// <summary>
  /// Used for warnings and debug output, while trace_logger below only records method entry and
  /// exit.
  /// </summary>
  private static SVLogger logger = SVLogManager.GetLogger("ZenteVex.SharePoint.Impl.WorkflowEngineSPImpl");
  private static SVLogger trace_logger = SVLogManager.GetLogger("ZenteVex.SharePoint.Impl.WorkflowEngineSPImpl.Trace");
  #endregion
  
    #region Constructors
    public WorkflowEngineSPImpl()
    {
      trace_logger.Entering();
      trace_logger.Exiting();
    }
    #endregion
    
    #region IWorkflowEngine members
    /// <summary>
    /// Only meaningful inside a SharePoint web request, because the site and web come from
    /// HttpContext.Current.
    /// </summary>
    public IRoutable GetRoutable(SVTransactionContext theTransactionContext, string theContextPath, string theListName, string theId, long theProcessDefinitionId, string theCurrentUserName, AttachmentDescriptor theAttachmentDescriptor, SVConfigurationContext theConfigurationContext)
    {
      System.Web.HttpContext lContext = System.Web.HttpContext.Current;
      SPWeb lWeb = SPControl.GetContextWeb(lContext);

      // The context web's ID is passed twice, once as the web GUID and once as the people web
      // GUID.
      IRoutable lRoutable = this.GetRoutable(theTransactionContext, theContextPath, theListName, theId, lWeb.Site.ID.ToString(), lWeb.ID.ToString(), theProcessDefinitionId, lWeb.ID.ToString(), theCurrentUserName, theAttachmentDescriptor, theConfigurationContext);

      return lRoutable;
    }

    /// <summary>
    /// Same as the overload above but without a caller transaction; it goes through the GUID
    /// overload, which supplies a null transaction context.
    /// </summary>
    public IRoutable GetRoutable(string theContextPath, string theListName, string theId, long theProcessDefinitionId, string theCurrentUserName, AttachmentDescriptor theAttachmentDescriptor, SVConfigurationContext theConfigurationContext)
    {
      System.Web.HttpContext lContext = System.Web.HttpContext.Current;
      SPWeb lWeb = SPControl.GetContextWeb(lContext);
    
      IRoutable lRoutable = this.GetRoutable(theContextPath, theListName, theId, lWeb.Site.ID.ToString(), lWeb.ID.ToString(), theProcessDefinitionId, lWeb.ID.ToString(), theCurrentUserName, theAttachmentDescriptor, theConfigurationContext);

      return lRoutable;
    }
    
    public IRoutable GetRoutable(string theContextPath, string theListName, string theId, string theSiteGuid, string theWebGuid, long theProcessDefinitionId, string thePeopleWebGuid, string theCurrentUserName, AttachmentDescriptor theAttachmentDescriptor, SVConfigurationContext theConfigurationContext)
    {
      trace_logger.Entering();

      IRoutable lRoutable = null;
      lRoutable = this.GetRoutable(null, theContextPath, theListName, theId, theSiteGuid, theWebGuid, theProcessDefinitionId, thePeopleWebGuid, theCurrentUserName, theAttachmentDescriptor, theConfigurationContext);

      trace_logger.Exiting();

      return lRoutable;
    }
    
    /// <summary>
    /// Has two phases. The first reuses an existing process found by reference id and needs a
    /// non-empty id and context path. The second builds a new routable from the filtered process
    /// definitions. It returns null when neither phase produces a result, for example when no
    /// definitions exist or the filter leaves none.
    /// </summary>
    public IRoutable GetRoutable(SVTransactionContext theTransactionContext, string theContextPath, string theListName, string theId, string theSiteGuid, string theWebGuid, long theProcessDefinitionId, string thePeopleWebGuid, string theCurrentUserName, AttachmentDescriptor theAttachmentDescriptor, SVConfigurationContext theConfigurationContext)
    {
      trace_logger.Entering();
      
      IRoutable theReturn = null;
      
      // The wrapper supplies the WFContext and is disposed at the end of the using block, after
      // both phases.
      using(SVTransactionContextWrapper lWrapper = new SVTransactionContextWrapper(theTransactionContext, theConfigurationContext))
      {
        WFContext lContext = lWrapper.GetContext();
        
        // A null or empty id skips the existing-process lookup and goes straight to the
        // definition-based phase.
        if(theId != null && theId.Length > 0)
        {
          string lReferenceId = theId;
          string lContainer = lContext.getContainer();
          
          // Query for existing process across all sites and webs
          lContext.setContainer(null);
          object[] lProcesses = WFProcess.QueryByReferenceId(lContext, lReferenceId, theConfigurationContext.svDT);
          // Restores the caller's container right after the unscoped query, so the later steps run
          // in the original scope.
          lContext.setContainer(lContainer);
          if(lProcesses != null)
          {
            // SPSecurity.RunWithElevatedPrivileges() does not work - does not impersonate correct user
            Microsoft.SharePoint.SPSecurity.CodeToRunElevated lAction = null;  // See real object below

            // When several processes share the reference id, only the first one returned is used.
            WFProcess lProcess = (WFProcess)lProcesses[0];
            // With no context path, no routable is built here, theReturn stays null, and the
            // definition-based phase below runs even though a process exists.
            if(theContextPath != null && theContextPath.Length > 0)
            {
              // The anonymous delegate captures theReturn and assigns it from inside the elevated
              // code.
              lAction = new Microsoft.SharePoint.SPSecurity.CodeToRunElevated(delegate ()
                {
                  // The context path is turned into a full URL to open its site and web, and the
                  // pair is disposed when the block ends.
                  using(SiteWebPair lSiteWeb = SVCoreUtility.GetSiteWebPair(SVUtility.GetFullyQualifiedUrl(theContextPath)))
                  {
                    SPSite lSite = lSiteWeb.Site;
                    SPWeb lWeb = lSiteWeb.Web;
                    SPListItem lListItem = SVUtility.GetListItem(lReferenceId, lWeb);
                    // An item backed by an existing file becomes a document routable, and any
                    // other item becomes a list-item routable that carries the attachment
                    // descriptor.
                    if(lListItem.File != null && lListItem.File.Exists)
                      theReturn = new DocumentSPImpl(lReferenceId, lProcess, lListItem.File, theConfigurationContext);
                    else
                      theReturn = new ListItemSPImpl(lReferenceId, lProcess, lListItem, theAttachmentDescriptor, theConfigurationContext);
                  }

                  return;
                });

              SVCoreUtility.RunWithElevatedPrivileges(lAction);
            }
          }
        }

        // Reached when there is no id, no existing process, no context path, or the elevated
        // lookup assigned nothing.
        if(theReturn == null)
        {
          string lContainer = lContext.getContainer();
          // Scopes the context to the target web while definitions are loaded; the saved container
          // is put back after the try block.
          lContext.setContainer(theWebGuid);

          // Both GUID strings must parse; the Guid constructor throws on null or malformed text.
          SiteWebPair lSiteWeb = SVCoreUtility.GetSiteWebPair(new System.Guid(theSiteGuid), new System.Guid(theWebGuid));
          try
          {
            SPSite lSite = lSiteWeb.Site;
            SPWeb lWeb = lSiteWeb.Web;

            WFProcessDef[] lProcessDefs = new ZenteVex.WorkFlow.WFProcessDef[0];
            // Any non-null id, even an empty one, takes the filtered branch, which narrows
            // definitions to the item id parsed from the reference id.
            if(theId != null)
            {
              ReferenceId lReferenceId = new ReferenceId(theId);
              lProcessDefs = SVUtility.GetProcessDefsWithFilter(lWeb.Url, theListName, lReferenceId.GetItemId());
            }
            else
            {
              lProcessDefs = SVUtility.GetProcessDefs(lWeb.Url, theListName);
            }
            if(lProcessDefs != null && lProcessDefs.Length > 0)
            {
              // The list is needed only for its ID, which scopes the configuration lookup below.
              SPList lWebList = lWeb.Lists[theListName];

              // Apply ProcessDefinition filtering
              IConfigurationFactory lConfigurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
              IConfiguration lConfiguration = lConfigurationFactory.GetConfiguration(theConfigurationContext);
              // The filter type is configured per site, web and list, and falls back to "Trivial".
              string lProcessDefinitionFilterType = lConfiguration.GetValue("ProcessDefinitionFilterType", "Trivial", lSite.ID.ToString(), lWeb.ID.ToString(), lWebList.ID.ToString());
              IProcessDefinitionFilterFactory lProcessDefinitionFilterFactory = (IProcessDefinitionFilterFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IProcessDefinitionFilterFactory));
              IProcessDefinitionFilter lProcessDefinitionFilter = lProcessDefinitionFilterFactory.GetFilter(lProcessDefinitionFilterType);
              // Copies into an object array because the filter interface works on object[].
              object[] lFilteredProcessDefs = new object[lProcessDefs.Length];
              Array.Copy(lProcessDefs, lFilteredProcessDefs, lProcessDefs.Length);
              lFilteredProcessDefs = lProcessDefinitionFilter.FilterProcessDefs(lFilteredProcessDefs);
              // If the filter removes every definition, nothing is built and no warning is logged.
              if(lFilteredProcessDefs != null && lFilteredProcessDefs.Length > 0)
              {
                lProcessDefs = new WFProcessDef[lFilteredProcessDefs.Length];
                // Array.Copy checks each element, so a filter that returns anything other than
                // WFProcessDef objects raises InvalidCastException.
                Array.Copy(lFilteredProcessDefs, lProcessDefs, lFilteredProcessDefs.Length);
              
                // An empty table is still passed to DocumentSPImpl when previous assignees are not
                // used.
                Hashtable lPreviousAssignmentsHashTable = new Hashtable();
                // Runs only when there is a non-empty id and UsePreviousAssignees is affirmative
                // (default "false").
                if(theId != null && theId.Length > 0 && SVUtility.IsAffirmative(lConfiguration.GetValue("UsePreviousAssignees", "false")))
                {
                  long lLastProcessId = SVUtility.GetLastProcessId(theId, theConfigurationContext);
                  // A value of zero or less means there is no earlier process to copy assignees
                  // from.
                  if(lLastProcessId > 0)
                  {
                    PerformerInfo[] lPIList = PerformerInfoFactory.GetPerformerInfos(lLastProcessId, theConfigurationContext);
  
                    // Maps each performer definition name to an ArrayList of login names. For
                    // example, performer "Review" with users a and b gives table["Review"] = [a,
                    // b], and a repeated name keeps the last list.
                    foreach(PerformerInfo lPI in lPIList)
                    {
                      ArrayList lUserList = new ArrayList();
                      foreach(ActorInfo lActorInfo in lPI.AssignedUsers)
                      {
                        lUserList.Add(lActorInfo.UserLoginName);
                      }
  
                      lPreviousAssignmentsHashTable[lPI.PerformerDefName] = lUserList;
                    }
                  }
                }
  
                // The people web GUID, not theWebGuid, is passed on, together with the filtered
                // definitions and the preselected assignees.
                theReturn = new DocumentSPImpl(theId, lProcessDefs, theSiteGuid, thePeopleWebGuid, theProcessDefinitionId, theCurrentUserName, lPreviousAssignmentsHashTable, theConfigurationContext);
              }
        
            }
            else
            {
              logger.Warn("WFProcessDef.query() returned null.");
            }

          }
          finally
          {
            // Disposes the site/web pair even when loading or filtering throws.
            if(lSiteWeb != null)
            {
              lSiteWeb.Dispose();
            }
          }

          lContext.setContainer(lContainer);
        }
      }

      trace_logger.Exiting();

      return theReturn;
    }
    #endregion
  }
  #endregion

  #region IWorkflowParticipantSPImpl
  /// <summary>
  /// Holds either an existing process or a set of process definitions with display options. Every
  /// GetMarkup overload ends in the four-argument version.
  /// </summary>
  internal class WorkflowParticipantSPImpl : IWorkflowParticipant, IRenderable
  {
  #region Constants
  private static SVLogger logger = SVLogManager.GetLogger("ZenteVex.SharePoint.Impl.WorkflowParticipantSPImpl");
  private static SVLogger trace_logger = SVLogManager.GetLogger("ZenteVex.SharePoint.Impl.WorkflowParticipantSPImpl.Trace");
  #endregion

  #region Members
  private WFProcess process = null;
  private Object[] processDefinitions = null;
  private string referenceId = null;
  private string siteGuid = null;
  private string webGuid = null;
  private long processDefinitionId;
  private string currentUserName;
  /// <summary>
  /// Kept as a string so that null can mean "not set"; in that case the
  /// ProcessSelectionServerUpdate configuration decides.
  /// </summary>
  private string generateServerUpdates;
  private bool includeComments = false;
  private bool showComments = true;
  private bool showAssignments = true;
  private bool showProcesses = true;
  private bool allowNone = false;
  private bool deferLoading = false;
  private bool reassignSwimLane = false;
  /// <summary>
  /// Preselected users, passed through to the markup builder.
  /// </summary>
  private Hashtable selectedUsers = null;
  #endregion

    #region Constructors
    internal WorkflowParticipantSPImpl(WFProcess theProcess)
    {
      trace_logger.Entering();
      
      process = theProcess;
      
      trace_logger.Exiting();
    }

    /// <summary>
    /// Leaves generateServerUpdates null so that configuration decides. The display flags keep
    /// their field defaults: comments, assignments and processes are shown, and allowNone,
    /// deferLoading and reassignSwimLane are off.
    /// </summary>
    internal WorkflowParticipantSPImpl(Object[] theProcessDefinitions, string theReferenceId, string theSiteGuid, string theWebGuid, long theProcessDefinitionId, string theCurrentUserName, Hashtable theSelectedUsers)
    {
      trace_logger.Entering();
      
      processDefinitions = theProcessDefinitions;
      referenceId = theReferenceId;
      siteGuid = theSiteGuid;
      webGuid = theWebGuid;
      processDefinitionId = theProcessDefinitionId;
      currentUserName = theCurrentUserName;
      includeComments = false;
      selectedUsers = theSelectedUsers;
      
      trace_logger.Exiting();
    }

    /// <summary>
    /// Sets the display flags explicitly but leaves referenceId and selectedUsers null.
    /// </summary>
    internal WorkflowParticipantSPImpl(Object[] theProcessDefinitions, string theSiteGuid, string theWebGuid, long theProcessDefinitionId, string theCurrentUserName, bool theGenerateServerUpdates, bool theIncludeComments, bool theShowComments, bool theShowAssignments, bool theShowProcesses, bool theAllowNone, bool theDeferLoading, bool theReassignSwimLane)
    {
      trace_logger.Entering();
      
      processDefinitions = theProcessDefinitions;
      siteGuid = theSiteGuid;
      webGuid = theWebGuid;
      processDefinitionId = theProcessDefinitionId;
      currentUserName = theCurrentUserName;
      // bool.ToString yields bool.TrueString or bool.FalseString, which GetMarkup compares against
      // bool.TrueString.
      generateServerUpdates = theGenerateServerUpdates.ToString();
      includeComments = theIncludeComments;
      showComments = theShowComments;
      showAssignments = theShowAssignments;
      showProcesses = theShowProcesses;
      allowNone = theAllowNone;
      deferLoading = theDeferLoading;
      reassignSwimLane = theReassignSwimLane;
      
      trace_logger.Exiting();
    }
    #endregion

    #region IRenderable Interface Members
    public MarkupInfo GetMarkup(WFContext theContext, SVDateTime svDT) 
    {
      // Renders with no excluded columns and isRoute false.
      return this.GetMarkup(theContext, null, false, svDT);
    }

    public MarkupInfo GetMarkup(SVConfigurationContext theConfigurationContext)
    {
      return this.GetMarkup(null, false, theConfigurationContext);
    }
    #endregion

    #region IRenderable Interface Members
    public MarkupInfo GetMarkup(IList theExclusionColumns, bool isRoute, SVConfigurationContext theConfigurationContext)
    {
      trace_logger.Entering();

      MarkupInfo lReturn = null;
      // The context wrapper is disposed as soon as the markup has been built.
      using(ContextWrapper lContextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
      {
        WFContext lContext = lContextWrapper.GetContext();
        lReturn = this.GetMarkup(lContext, theExclusionColumns, isRoute, theConfigurationContext.svDT);
      }

      trace_logger.Exiting();

      return lReturn;
    }
    #endregion
    
    #region Methods
    public MarkupInfo GetMarkup(WFContext theContext, IList theExclusionColumns, bool isRoute, SVDateTime svDT) 
    {
      trace_logger.Entering();
      bool lGenerateServerUpdates;
      // A value from the constructor wins. Otherwise the configuration value (default "true") is
      // compared after ToLower, so "TRUE" gives true and "yes" gives false.
      if(generateServerUpdates != null)
      {
        lGenerateServerUpdates = (bool.TrueString == this.generateServerUpdates);
      }
      else
      {
        IConfigurationFactory lConfigurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
        SVConfigurationContext lSVConfigurationContext = theContext.GetConfigurationContext();
        IConfiguration lConfiguration = lConfigurationFactory.GetConfiguration(lSVConfigurationContext);
        lGenerateServerUpdates = (lConfiguration.GetValue("ProcessSelectionServerUpdate", "true").ToLower() == "true");
      }
      
      // Needs siteGuid and webGuid to hold GUID strings, which only the two definition-based
      // constructors set.
      MarkupInfo lReturn = SVUtility.GetWorkflowParticipantMarkup(theContext, processDefinitions, referenceId, new Guid(siteGuid), new Guid(webGuid), lGenerateServerUpdates, processDefinitionId, this.currentUserName, includeComments, theExclusionColumns, isRoute, showComments, showAssignments, allowNone, deferLoading, reassignSwimLane, selectedUsers, showProcesses, svDT);
      // Appends the current-state markup after a blank line.
      lReturn.Html = lReturn.Html + "\n\n" + new CurrentStateSPImpl().Markup;
      // Checking IsDebugEnabled first skips the call when debug logging is off.
      if(logger.IsDebugEnabled)
      {
        logger.Debug("Markup: {0}", lReturn.Html);
      }

      trace_logger.Exiting();
      return lReturn;
    }
    #endregion
  }
  #endregion

  /// <summary>
  /// Renders a "Send To" table with a RecipientId select that lists the users of a role, where the
  /// role is chosen from the file's extension.
  /// </summary>
  public class WorkflowParticipantStubImpl : IWorkflowParticipant, IRenderable
  {
  #region Constants
  private static SVLogger logger = SVLogManager.GetLogger("ZenteVex.SharePoint.Impl.WorkflowParticipantStubImpl");
  private static SVLogger trace_logger = SVLogManager.GetLogger("ZenteVex.SharePoint.Impl.WorkflowParticipantStubImpl.Trace");
  #endregion

  #region Members
  private Microsoft.SharePoint.SPFile file = null;
  #endregion

    #region Constructors
    public WorkflowParticipantStubImpl(Microsoft.SharePoint.SPFile theFile)
    {
      trace_logger.Entering();
      
      file = theFile;
      
      trace_logger.Exiting();
    }
    #endregion

    #region IRenderable Interface Members
    public MarkupInfo GetMarkup(SVConfigurationContext theConfigurationContext)
    {
      return this.GetMarkup(null, false, theConfigurationContext);
    }

    public MarkupInfo GetMarkup(WFContext theContext, SVDateTime svDT)
    {
      // Ignores both arguments and renders through the three-argument overload, which uses none of
      // its parameters.
      return this.GetMarkup(null, false, null);
    }

    public MarkupInfo GetMarkup(IList theExclusionFields, bool isRoute, SVConfigurationContext theConfigurationContext)
    {
      trace_logger.Entering();

      HttpContext context = HttpContext.Current;
      SPWeb lWeb = SPControl.GetContextWeb(context);
      string markup = "";
      // Without a context web, the markup stays an empty string.
      if(lWeb != null)
      {
        string lRoleName = null;
        // .doc maps to Contributor and .xls to Web Designer. Any other extension leaves lRoleName
        // null, and that null is passed as-is to GetUsersForRole.
        if(file.Name.ToLower().EndsWith(".doc"))
        {
          lRoleName = "Contributor";
        }
        else if(file.Name.ToLower().EndsWith(".xls"))
        {
          lRoleName = "Web Designer";
        }
      
        StringWriter lStringWriter = new StringWriter();
        HtmlTextWriter lHTMLWriter = new HtmlTextWriter(lStringWriter, "    ");
          
        lHTMLWriter.AddAttribute("border", "0");
        lHTMLWriter.AddAttribute("width", "100%");
        lHTMLWriter.AddAttribute("height", "100%");
        lHTMLWriter.AddAttribute("cellspacing", "0");
        lHTMLWriter.AddAttribute("cellpadding", "0");
        // The structure is table > tr > label cell, then a second cell holding the select; the
        // RenderEndTag calls below close select, td, tr and table in that order.
        lHTMLWriter.RenderBeginTag("table");

        lHTMLWriter.RenderBeginTag("tr");
        lHTMLWriter.AddAttribute("class", "ms-authoringcontrols");
        lHTMLWriter.RenderBeginTag("td");
        lHTMLWriter.Write("Send To:");
        lHTMLWriter.RenderEndTag();
        lHTMLWriter.RenderBeginTag("td");
        lHTMLWriter.AddAttribute("name", "RecipientId");
        lHTMLWriter.RenderBeginTag("select");
        
        // The option elements are written inside the select from within this delegate, using users
        // loaded for the current site and web IDs.
        SVCoreUtility.RunWithElevatedPrivileges(delegate()
        {
          IList lUserList = null;
          using(RemoteInterfaceFactory lFactory = new RemoteInterfaceFactory())
          {
            lUserList = lFactory.Loader.GetUsersForRole(lRoleName, SPControl.GetContextSite(context).ID, SPControl.GetContextWeb(context).ID);
          }
          // Each user entry is an IList, where item 0 is the option value and item 1 is the
          // displayed text.
          foreach(IList lUser in lUserList)
          {
            lHTMLWriter.AddAttribute("value", ""+lUser[0]);
            lHTMLWriter.RenderBeginTag("option");
            lHTMLWriter.Write(lUser[1]);
            lHTMLWriter.RenderEndTag();
          }
        });
        lHTMLWriter.RenderEndTag();
        lHTMLWriter.RenderEndTag();
        
        lHTMLWriter.RenderEndTag();
        lHTMLWriter.RenderEndTag();
        
        // Flushes the HtmlTextWriter so all buffered output reaches the StringWriter before it is
        // read.
        lHTMLWriter.Flush();
        markup = lStringWriter.ToString();
      }
      
      MarkupInfo lReturn = new MarkupInfo(markup, "");

      trace_logger.Exiting();

      return lReturn;
    }
    #endregion
  }

  #region IWorkflowProcessDataRowCollectionWorkflowImpl
  /// <summary>
  /// Count and the indexer read the wrapped list directly, while GetList returns a new ArrayList,
  /// so changes to that copy do not affect the wrapper.
  /// </summary>
  public class WorkflowProcessDataRowCollectionWFImpl : IWorkflowProcessDataRowCollection
  {
    private IList list;
    public WorkflowProcessDataRowCollectionWFImpl(IList theList)
    {
      list = theList;
    }
    #region IWorkflowProcessDataRowCollection Members

    public int Count
    {
      get { return list.Count; }
    }

    public IWorkflowProcessDataRow this[int index]
    {
      // Throws InvalidCastException if the element is not an IWorkflowProcessDataRow.
      get { return (IWorkflowProcessDataRow)list[index]; }
    }

    public IList GetList()
    {
      return new ArrayList(list);
    }
    #endregion
  }
  #endregion
}
