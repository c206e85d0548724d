/*
 * The page reads a posted form and returns a script block that fills placeholder elements in the
 * parent window with participant pickers, one per swim lane. OnInit wires Page_Load, and Page_Load
 * splits the form into three parts: span keys paired with swim-lane names, the process definition
 * id, and the remaining fields. GetJavascript needs that state, so it only works after Page_Load
 * has run. For each pair it resolves users and writes JavaScript that calls functions on
 * window.parent, so the output expects to run inside a child frame of the page that owns the
 * spans.
 */
using System;
using System.Data;
using System.Collections;
using System.Xml;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Reflection;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using ZenteVex.Util;
using System.Resources;
using Talberen.Solution;
using System.Management.Automation;

namespace ZenteVex.SharePoint.Page
{
  public class ProcessDynamicParticipantResolverPage : WorkflowPageBase
  {
    static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
    static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
    static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
    static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

    /// <summary>
    /// Set from the posted SVProcessDefId in Page_Load. It stays zero until then, and it also ends
    /// up zero when the value is absent.
    /// </summary>
    long processDefId;
    /// <summary>
    /// Every posted field except span keys and SVProcessDefId. These are handed to the resolution
    /// manager's GetUsers for each lane.
    /// </summary>
    IKeyValuePairCollection formFields;
    /// <summary>
    /// Parallel lists: spans[i] is a posted key starting with "svdynamic_span_", and swimLanes[i]
    /// is that key's value, the swim-lane name.
    /// </summary>
    ArrayList spans = new ArrayList();
    ArrayList swimLanes = new ArrayList();
    SVConfigurationContext configurationContext;

    /// <summary>
    /// Builds the whole script element as a string, handling one span/swim-lane pair per loop pass.
    /// Each pass loads the lane's performer definition, resolves its users, optionally registers a
    /// validator, emits hidden inputs and a selector, and writes the result into the span's
    /// innerHTML.
    /// </summary>
    protected string GetJavascript()
    {
      try
      {
        trace_logger.Entering();

        StringWriter writer = new StringWriter();
        writer.WriteLine("<script language=\"javascript\">");

        SPWeb web = SPControl.GetContextWeb(Context);
        SVConfigurationContext svCfgCtx = new SVConfigurationContext(web.Url);
        IConfigurationFactory configurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
        IConfiguration config = configurationFactory.GetConfiguration(svCfgCtx);

        using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(svCfgCtx))
        {
          Hashtable userIds = new Hashtable();
          ZenteVex.WorkFlow.WFContext ctx = contextWrapper.GetContext();
          WFProcessDef processDef = WFProcessDef.fetch(ctx, processDefId, svCfgCtx.svDT);
          // The process definition's document title names a list in the current web. That list's
          // ID scopes the AllowNoAssignmentSwimLanes lookup.
          SPList list = SPControl.GetContextWeb(Context).Lists[processDef.getDocTitle()];
          // A comma-separated list of lane names. With the empty default, every non-predefined
          // Person or TeamFromRole lane gets a validator.
          string allowNoAssignment = config.GetValue("AllowNoAssignmentSwimLanes", "",
            web.Site.ID, web.ID, list.ID);

          long t_processDefId = processDefId;
          for (int i = 0; i < spans.Count; i++)
          {
            string span = (string)spans[i];
            string swimLaneName = (string)swimLanes[i];
            // This identifier plus processDefId forms the suffix of every element id generated for
            // this lane.
            string uniqueIdentifier = WFPerformerDef.GetUniqueIdentifier(swimLaneName, processDefId);
            string t_uniqueIdentifier = uniqueIdentifier;

            Hashtable swimLaneProperties = new Hashtable();
            swimLaneProperties["@SwimLane"] = swimLaneName;
            // Reads resultObjects[0], so at least one performer definition must match this name
            // and process id.
            object[] resultObjects = WFPerformerDef.Query(ctx, "select * from WFPERFORMERDEF where name = @SwimLane and procdefid = " + processDefId, swimLaneProperties);
            WFPerformerDef performerDef = (WFPerformerDef)resultObjects[0];

            // The lane's resolution manager must be PerformerResolutionManagerDynamicCommon. Any
            // other type fails the cast, and the catch below logs and rethrows.
            PerformerResolutionManagerDynamicCommon prm =
                (PerformerResolutionManagerDynamicCommon)SVUtility.GetPerformerResolutionManager(ctx, processDefId, swimLaneName, svCfgCtx.svDT);
            XmlDocument usersDocument = prm.GetUsers(formFields);
            // Each ActorInfo node must have UserLoginName, UserName and UserEmail children. If one
            // is missing, SelectSingleNode returns null and reading InnerText throws.
            XmlNodeList nodes = usersDocument.SelectNodes("/ArrayOfActorInfo/ActorInfo");

            // users and newHtml are reset for every lane, so each span receives only its own
            // lane's users.
            writer.WriteLine("var users = new Array();");
            writer.WriteLine("var newHtml = \"\";");

            if (logger.IsDebugEnabled) logger.Debug("Role Resolution arguments: {0}", performerDef.getRoleResolutionArguments());
            // A case-insensitive substring test. For example, "AssignmentStyle=Predefined;Role=X"
            // lowercases to a match.
            bool isPredefined = (performerDef.getRoleResolutionArguments().ToLower().IndexOf("assignmentstyle=predefined") != -1);
            if (!isPredefined)
            {
              logger.Info("BRANCH: isPredefined is false.");
              bool allowNone = false;
              if (allowNoAssignment != null && allowNoAssignment.Length > 0)
              {
                // Both sides are trimmed but compared case-sensitively. For example, "Review,
                // Approve" matches lane "Approve" but not "approve".
                foreach (string temp in allowNoAssignment.Split(','))
                {
                  if (logger.IsDebugEnabled) logger.Debug("Considering swimlane '{0}'.", temp);
                  if (swimLaneName.Trim().Equals(temp.Trim()))
                  {
                    allowNone = true;
                    break;
                  }
                }
              }

              // The validator goes into the parent's SVValidators list. Only Person and
              // TeamFromRole lanes get one; other types get none.
              if (!allowNone)
              {
                logger.Info("BRANCH: Allow None is false.");
                if (performerDef.getType() == WFPerformerType.Person)
                {
                  writer.WriteLine("window.parent.SVAddValidator(window.parent.SVValidators, new window.parent.SVPersonValidator('" + SPEncode.ScriptEncode(swimLaneName) + "', 'RecipientId_" + uniqueIdentifier + "_" + processDefId.ToString() + "'));");
                }
                else if (performerDef.getType() == WFPerformerType.TeamFromRole)
                {
                  writer.WriteLine("window.parent.SVAddValidator(window.parent.SVValidators, new window.parent.SVTeamValidator('" + SPEncode.ScriptEncode(swimLaneName) + "', 'Team_RecipientId_" + uniqueIdentifier + "_" + processDefId.ToString() + "'));");
                }
              }
            }

            foreach (XmlNode signleUser in nodes)
            {
              XmlNode node = signleUser.SelectSingleNode("UserLoginName");
              string loginName = node.InnerText;
              node = signleUser.SelectSingleNode("UserName");
              string fullName = node.InnerText;
              node = signleUser.SelectSingleNode("UserEmail");
              string email = node.InnerText;

              // The login-name hash takes the login's place in element ids and in user.id.
              string hash = SVUtility.GetLoginNameHash(loginName);

              string id = "RecipientFullName_" + hash + "_" + t_uniqueIdentifier + "_" + t_processDefId;
              // userIds is shared by all lanes in this request, but each id contains the lane
              // identifier. A skip therefore means the same user resolved twice for the same lane.
              // The hidden inputs are written once, while the user is still pushed to users again.
              if (!userIds.Contains(id))
              {
                userIds.Add(id, null);
                // Values are HTML-encoded for the attribute, then script-encoded because the
                // markup sits inside a JavaScript string literal.
                writer.WriteLine("newHtml += \"<input type=\\\"hidden\\\" id=\\\"" + id + "\\\" name=\\\"" + id + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(fullName)) + "\\\">\";");
                id = "RecipientLoginName_" + hash + "_" + t_uniqueIdentifier + "_" + t_processDefId;
                writer.WriteLine("newHtml += \"<input type=\\\"hidden\\\" id=\\\"" + id + "\\\" name=\\\"" + id + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(loginName)) + "\\\">\";");
                id = "RecipientEmail_" + hash + "_" + t_uniqueIdentifier + "_" + t_processDefId;
                writer.WriteLine("newHtml += \"<input type=\\\"hidden\\\" id=\\\"" + id + "\\\" name=\\\"" + id + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(email)) + "\\\">\";");
              }

              writer.WriteLine("user = new Object();");
              writer.WriteLine("user.id = \"" + hash + "\";");
              writer.WriteLine("user.name = \"" + SPEncode.ScriptEncode(fullName) + "\";");
              writer.WriteLine("user.loginName = \"" + SPEncode.ScriptEncode(loginName) + "\";");
              writer.WriteLine("users.push(user);");

              // For a predefined Person lane only the first resolved user is kept. Predefined
              // lanes of other types keep every user.
              if (isPredefined && performerDef.getType() == WFPerformerType.Person)
                break;  // We only need the first user.
            }

            // Predefined lanes render as a fixed group through SVCreateGroup. Other lanes render
            // as a person or team selector by performer type, and any other type adds nothing to
            // newHtml.
            if (isPredefined)
            {
              logger.Info("BRANCH: Is Predefined is true.");
              writer.WriteLine("newHtml += window.parent.SVCreateGroup(users, \"RecipientId_" + uniqueIdentifier + "_" + processDefId + "\");");
            }
            else
            {
              logger.Info("BRANCH: Is Predefined is false.");
              if (performerDef.getType() == WFPerformerType.Person)
              {
                writer.WriteLine("newHtml += window.parent.SVCreatePersonFromRoleSelector(users, \"RecipientId_" + uniqueIdentifier + "_" + processDefId + "\", false, \"\", false);");
              }
              else if (performerDef.getType() == WFPerformerType.TeamFromRole)
              {
                IGlobalConfiguration globalConfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(svCfgCtx);
                // The height comes from global configuration with "5" as the default. It is
                // inserted unquoted, so the script receives it as a bare literal.
                string teamAssgnHeight = globalConfig.GetValue("TeamAssignmentListBoxHeight", "5");
                writer.WriteLine("newHtml += window.parent.SVCreateTeamFromRoleSelector(users, \"RecipientId_" + uniqueIdentifier + "_" + processDefId + "\", false, \"\", " + teamAssgnHeight + ");");
              }
            }

            // The span value is the posted key itself, so the parent element's id equals the form
            // key, for example "svdynamic_span_1".
            writer.WriteLine("var e = window.parent.document.getElementById('" + SPEncode.ScriptEncode(span) + "');");
            writer.WriteLine("e.innerHTML = newHtml;");
          }
        }
        
        // The StringWriter keeps its buffer after Close, so ToString still returns the full
        // script.
        writer.WriteLine("</script>");
        writer.Close();
        string retval = writer.ToString();
        if (logger.IsDebugEnabled) logger.Debug("Return: {0}", retval);
        trace_logger.Exiting();
        return retval;
      }
      catch (Exception ex)
      {
        // Logs the full exception text, then passes the exception on to the page.
        logger.Error("Exception thrown: {0}", ex.ToString());
        throw ex; 
      }
    }

    /// <summary>
    /// Only collects request state into fields; it writes nothing to the response.
    /// </summary>
    void Page_Load(object sender, EventArgs ev)
    {
      try
      {
        trace_logger.Entering();

        Hashtable ht = new Hashtable();
        // Span keys are added in AllKeys order, and that order sets the order in which
        // GetJavascript fills the spans.
        foreach (string key in this.Request.Form.AllKeys)
        {
          if (key.StartsWith("svdynamic_span_"))
          {
            spans.Add(key);
            swimLanes.Add(Request[key]);
          }
          else if (key == "SVProcessDefId")
          {
            // Skip.
          }
          else
          {
            ht[key] = Request[key];
          }
        }

        // A missing SVProcessDefId converts to 0, while a non-numeric value throws a
        // FormatException that is logged and rethrown.
        processDefId = Convert.ToInt64(Request["SVProcessDefId"]);
        formFields = new KeyValuePairCollectionHashtableImpl(ht);

        trace_logger.Exiting();
      }
      catch (Exception ex)
      {
        logger.Error("Exception thrown: {0}", ex.ToString());
        throw ex;
      }
    }

    protected override void OnInit(EventArgs e)
    {
      //
      // CODEGEN: This call is required by the ASP.NET Web Form Designer.
      //
      InitializeComponent();
      // Built from the current web's URL before base.OnInit runs.
      configurationContext = new SVConfigurationContext(SPControl.GetContextWeb(Context).Url);
      base.OnInit(e);
    }

    /// <summary>
    ///		Required method for Designer support - do not modify
    ///		the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.Load += new EventHandler(Page_Load);
    }
  } // end of ProcessDynamicParticipantResolverPage
}
