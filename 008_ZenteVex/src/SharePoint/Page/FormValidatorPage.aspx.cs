/*
 * Runs a list of plugin form validators over submitted form XML and turns their combined outcome
 * into script for the parent window. Page_Load reads the XML and two comma-separated lists of
 * assembly and class names from the request, loads each pair, and calls ValidateForm on each
 * instance, collecting error and warning text, error field paths and any thrown exception in
 * instance fields. GetJavascript then reads those fields to emit alerts and either re-enable the
 * parent's buttons or tell it to submit or save and route. Page_Load must fill the fields before
 * GetJavascript runs, and the script ends with the same 'SVLookupFrame' completion call on every
 * path.
 */
using System;
using System.Data;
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
using ZenteVex.PluginHelper;
using System.Resources;
using Talberen.Solution;
using System.Management.Automation;

namespace ZenteVex.SharePoint.Page
{
  public class FormValidatorPage : WorkflowPageBase
  {
    static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
    static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
    static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

    /// <summary>
    /// Newline-terminated messages from every validator that returned Error; null means no
    /// validator failed, which lets GetJavascript submit or save and route instead.
    /// </summary>
    string errorMessage;
    /// <summary>
    /// Warning messages collected the same way as errors; they are alerted but never stop the
    /// submit or save.
    /// </summary>
    string warnMessage;
    /// <summary>
    /// Operation name from the request; when it is non-empty and there is no error, it goes to
    /// SVFormInternalSubmitForm instead of SVFormInternalSaveAndRoute.
    /// </summary>
    string operation;
    /// <summary>
    /// Full text of any exception caught in Page_Load; when set, GetJavascript reports it and
    /// ignores warnings, errors and the operation.
    /// </summary>
    string exceptionMessage;
    /// <summary>
    /// Raw request value; only a string that bool.TryParse reads as true, such as "True", becomes
    /// "true" in the script.
    /// </summary>
    string customButton;
    /// <summary>
    /// Field paths from the most recent non-null validator result, because each result replaces the
    /// previous array.
    /// </summary>
    string[] errorFieldXPaths;

    /// <summary>
    /// Precedence is exception, then error, then operation, then save and route; warnings are
    /// alerted first on every non-exception path.
    /// </summary>
    protected string GetJavascript()
    {
      trace_logger.Entering();

      StringWriter writer = new StringWriter();
      if (exceptionMessage != null)
      {
        writer.WriteLine("alert('" + SPEncode.ScriptEncode(exceptionMessage) + "');");
        writer.WriteLine("window.parent.SVFormSubmitted = false;");
        // The parent's SVInCustomButton flag is true only for the span of the EnableButtons call
        // and is reset to false right after it.
        writer.WriteLine("window.parent.SVInCustomButton = " + ToScriptBool(customButton) + ";");
        writer.WriteLine("window.parent.EnableButtons();");
        writer.WriteLine("window.parent.SVInCustomButton = false;");
      }
      else
      {
        if (warnMessage != null)
        {
          writer.WriteLine("alert('" + SPEncode.ScriptEncode(warnMessage) + "');");
        }

        if (errorMessage != null)
        {
          if (errorFieldXPaths != null)
          {
            foreach (string errorFieldXPath in errorFieldXPaths)
            {
              // Each failing field is flagged in the parent before the error alert is shown.
              writer.WriteLine("window.parent.SVFormAddValidationError('" + SPEncode.ScriptEncode(errorFieldXPath) + "')");
            }
          }

          writer.WriteLine("alert('" + SPEncode.ScriptEncode(errorMessage) + "');");
          writer.WriteLine("window.parent.SVFormSubmitted = false;");
          writer.WriteLine("window.parent.SVInCustomButton = " + ToScriptBool(customButton) + ";");
          writer.WriteLine("window.parent.EnableButtons();");
          writer.WriteLine("window.parent.SVInCustomButton = false;");
        }
        else if (operation != null && operation.Length > 0)
        {
          writer.WriteLine("window.parent.SVFormInternalSubmitForm('" + SPEncode.ScriptEncode(operation) + "');");
        }
        else
        {
          writer.WriteLine("window.parent.SVFormInternalSaveAndRoute();");
        }
      }
      // Written after every branch, including the exception branch.
      writer.WriteLine("window.parent.SVCompleteServerCall('SVLookupFrame');");

      writer.Close();
      String retval = writer.ToString();
      if (logger.IsDebugEnabled) logger.Debug("Javascript: {0}", retval);
      trace_logger.Exiting();
      return retval;
    }

    void Page_Load(object sender, EventArgs ev)
    {
      trace_logger.Entering();

      if (logger.IsDebugEnabled) SVUtility.SetupLoggerMDC(logger); 

      try
      {
        // Request[...] searches query string, form, cookies and server variables, so these values
        // can come from either a GET or a POST.
        string xml = Request["SVXml"];
        string assemblies = Request["SVAssembly"];
        string classes = Request["SVClass"];
        customButton = Request["SVInCustomButton"];
        operation = Request["SVOperation"];

        if (logger.IsDebugEnabled)
        {
          logger.Debug("XML: {0}", xml);
          logger.Debug("Assemblies: {0}", assemblies);
          logger.Debug("Classes: {0}", classes);
          logger.Debug("Custom Button: {0}", customButton);
        }

        // The lists are paired by index: the i-th assembly goes with the i-th class. A missing
        // SVAssembly or SVClass makes Split throw, and the outer catch turns that into
        // exceptionMessage.
        string[] assemblyArray = assemblies.Split(',');
        string[] classArray = classes.Split(',');

        IConfigurationFactory configurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
        SVConfigurationContext svCfgCtx = new SVConfigurationContext(SPControl.GetContextWeb(Context).Url);
        IConfiguration config = configurationFactory.GetConfiguration(svCfgCtx);
        // The plugin directory comes from the configuration for the current web's URL and defaults
        // to an empty string.
        string pluginDirectory = config.GetValue("PluginDirectory", "");

        for (int i = 0; i < assemblyArray.Length; i++)
        {
          string pluginPath = pluginDirectory + "/" + assemblyArray[i];
          string classname = classArray[i];

          Assembly assembly;

          // First, try loading by name.
          try
          {
            logger.Info("Attempting to use Assembly.Load().");
            // Loading by display name comes first; the file path under the plugin directory is
            // tried only when this throws.
            assembly = Assembly.Load(assemblyArray[i]);              
          }
          catch (Exception e)
          {
            logger.Warn("Exception thrown (continuing): {0}", e.ToString());
            assembly = null;
          }

          if (assembly == null)
          {
            // Last, try loading as a direct file.
            try
            {
              logger.Info("Attempting to use Assembly.LoadFrom() with a full path.");
              // The file is loaded only when its resolved path stays inside the plugin directory;
              // otherwise the assembly stays null and this pair is skipped.
              if (IsInsideFolder(pluginDirectory, pluginPath))
              {
                assembly = Assembly.LoadFrom(pluginPath);
              }
              else
              {
                logger.Error("Plugin path is outside the plugin directory: {0}", pluginPath);
                assembly = null;
              }
            }
            catch (Exception e)
            {
              logger.Warn("Exception thrown (continuing): {0}", e.ToString());
              assembly = null;
            }
          }

          logger.Info("Loaded Assembly.");
          if (logger.IsDebugEnabled)
          {
            logger.Debug("Assembly Name: " + assemblyArray[i]);
            logger.Debug("Assembly: " + assembly);
          }
          // A pair that fails to load, resolve or instantiate is logged and skipped, and the loop
          // moves on to the next pair.
          if (assembly == null)
          {
            logger.Error("Returned Assembly was null.");
          }
          else
          {
            logger.Info("About to get type.");
            Type classType = assembly.GetType(classname);
            logger.Info("Got type.");
            if (logger.IsDebugEnabled)
            {
              logger.Debug("Classname: " + classname);
              logger.Debug("Type: " + classType);
            }
            if (classType == null)
            {
              logger.Error("Returned Type was null.");
            }
            else if (!typeof(IFormValidator).IsAssignableFrom(classType))
            {
              logger.Error("Returned Type does not implement IFormValidator.");
            }
            else
            {
              logger.Info("About to create instance.");
              // Passing false lets Activator use only a public parameterless constructor.
              IFormValidator formValidator = (IFormValidator)Activator.CreateInstance(classType, false);
              logger.Info("Created instance.");
              if (logger.IsDebugEnabled) logger.Debug("IFormValidator instantiated: " + formValidator);
              if (formValidator == null)
              {
                logger.Error("Created IFormValidator was null.");
              }
              else
              {
                FormValidatorResult result = formValidator.ValidateForm(xml);
                // A null result adds no message and leaves errorFieldXPaths unchanged.
                if (result != null)
                {
                  errorFieldXPaths = result.ErrorFieldXPaths;
                  if (result.Status == FormValidatorStatus.Error)
                  {
                    if (errorMessage == null)
                    {
                      errorMessage = "";
                    }
                    // Messages from several validators are concatenated; for example, errors "A"
                    // and then "B" give "A\r\nB\r\n".
                    errorMessage += result.Message;
                    errorMessage += "\r\n";
                  }
                  else if (result.Status == FormValidatorStatus.Warn)
                  {
                    if (warnMessage == null)
                    {
                      warnMessage = "";
                    }
                    warnMessage += result.Message;
                    warnMessage += "\r\n";
                  }
                }
              }
            }
          }
        }
      }
      catch (System.Exception e)
      {
        logger.Error("Exception thrown: {0}", e.ToString());
        // ToString includes the exception type and stack trace, and all of it is shown in the
        // alert.
        exceptionMessage = e.ToString();
      }

      trace_logger.Exiting();
    }

    /// <summary>
    /// Both paths are made absolute, so ".." segments are resolved before the prefix test. The
    /// trailing "/" on the base stops a sibling from matching: with base "/plugins",
    /// "/pluginsX/a.dll" fails, "/plugins/a.dll" passes and "/plugins/../a.dll" resolves outside
    /// and fails.
    /// </summary>
    private static bool IsInsideFolder(string baseFolder, string path)
    {
      string fullBase = Path.GetFullPath(baseFolder + "/");
      string fullPath = Path.GetFullPath(path);
      return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a JavaScript literal: "true" or "TRUE" give "true", while null, "" or "yes" fail
    /// parsing and give "false".
    /// </summary>
    private static string ToScriptBool(string value)
    {
      bool parsed;
      return (bool.TryParse(value, out parsed) && parsed) ? "true" : "false";
    }

    /// <summary>
    /// The Load handler is attached before base.OnInit, so Page_Load is in place before the page
    /// reaches its load phase.
    /// </summary>
    protected override void OnInit(EventArgs e)
    {
      //
      // CODEGEN: This call is required by the ASP.NET Web Form Designer.
      //
      InitializeComponent();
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
  } // end of FormValidatorPage
}
