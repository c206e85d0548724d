/*
 * Serves a hidden helper page that saves a form in the parent window in the background. Page_Load
 * reads the AutoSaveInterval setting for the current site, web and the list named by
 * SVLibraryName. When the setting yields a non-zero number, it writes HTML whose script copies the
 * parent's form fields and posts them as a save. Otherwise the response carries no markup.
 */
using System;
using System.Reflection;

namespace ZenteVex.SharePoint.Page
{
	public class AutoSavePage : System.Web.UI.Page
	{
		private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private void Page_Load(object sender, System.EventArgs ev)
		{
			trace_logger.Entering();

			Microsoft.SharePoint.SPWeb theWeb = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(this.Context);

			Microsoft.SharePoint.SPWeb web = theWeb;
			string theLibraryName = Request["SVLibraryName"];
			// An absent or empty SVReferenceId leaves an empty string, which is still placed into
			// the script.
			string theReferenceId = "";
			if (Request["SVReferenceId"] != null && Request["SVReferenceId"].Length > 0)
			{
				theReferenceId = Request["SVReferenceId"];
			}
			Microsoft.SharePoint.SPList theList = web.Lists[theLibraryName];
			ZenteVex.Core.IConfigurationFactory configFactory = (ZenteVex.Core.IConfigurationFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Core.IConfigurationFactory));
			ZenteVex.SVCore.SVConfigurationContext sesContext = new ZenteVex.SVCore.SVConfigurationContext(web.Url);
			ZenteVex.Core.IConfiguration config = configFactory.GetConfiguration(sesContext);
			long theInterval = 0;
			string theIntervalText;
			try
			{
				// The setting is looked up by site, web and list ID and holds minutes, which
				// become milliseconds for setTimeout: 5 gives 300000.
				theIntervalText = config.GetValue("AutoSaveInterval", "", web.Site.ID.ToString(), web.ID.ToString(), theList.ID.ToString());
				if (logger.IsDebugEnabled)
				{
					logger.Debug("AutoSaveInterval: {0}", theIntervalText);
				}
				theInterval = Convert.ToInt64(theIntervalText);
				theInterval *= 60000;
			}
			catch
			{
				// Any failure in lookup or parsing falls back to 0, which turns autosave off just
				// as a configured 0 does.
				logger.Info("Invalid AutoSaveInterval.");
				theInterval = 0;
			}
			if (theInterval.Equals(0))
			{
				logger.Info("AutoSaveInterval not defined.");
			}
			else
			{
				logger.Info("Creating update markup with interval {0}.", theInterval);
				// The script calls parent.SVInitializeAutoSave once, then on each tick asks
				// parent.SVFormBackgroundSave for XML, and a null result reschedules the tick.
				// Otherwise every parent form field is copied into the local form, with operation
				// forced to save and any field ending in _xml set to that XML. The copy is then
				// posted to the parent form's action.
				string theMarkup = @"
<%@ Page Language=""C#"" Inherits=""ZenteVex.SharePoint.Page.Autosave"" %>
<html>
	<head>
		<script language=""javascript"">
			function SV_AS_endsWith(str, suffix) {
					return str.indexOf(suffix, str.length - suffix.length) !== -1;
			}
            function SVLoadAutoSave()
			{
				parent.SVInitializeAutoSave(""%REFERENCEID%"");
				setTimeout('SVBackgroundSave()',%INTERVAL%);
			}
			function SVBackgroundSave()
			{
				if(parent.document.getElementById(""Save"") != 'undefined' && parent.SVForms[0] != 'undefined')
				{
					parent.SVFormInternalOnSetFocus(parent.document.getElementById(""Save""), parent.SVForms[0]);
				}
				var theXml = parent.SVFormBackgroundSave();
				if (theXml == null) 
				{
					setTimeout('SVBackgroundSave()',%INTERVAL%);
					return;
				}
				var theSourceForm = parent.document.forms[0];
				var theCopyForm = document.forms[0];
				for(i = 0; i < theSourceForm.elements.length; i++)
				{
					var theInput = document.createElement(""input"");
					theInput.setAttribute(""type"", theSourceForm.elements[i].getAttribute(""type""));
					var theName = theSourceForm.elements[i].name;
					var theValue = theSourceForm.elements[i].value;
					theInput.setAttribute(""name"", theName);
					theName = theName.toLowerCase();
					if (theName == ""operation"")
					{
						theValue = ""save"";
					}
					else if (SV_AS_endsWith(theName, ""_xml""))
					{
						theValue = theXml;
					}
					theInput.setAttribute(""value"", theValue);
					theCopyForm.appendChild(theInput);
				}
				theCopyForm.action = theSourceForm.action;
				theCopyForm.submit();
			}
		</script>
	</head>
	<body onload=""SVLoadAutoSave();"">
		<form name=""aspnetForm"" method=""post"">
		  <input type=""hidden"" name=""autosave"" value=""1"">
		</form>
	</body>
</html>";
				// JavaScriptStringEncode escapes the reference ID so it stays inside the
				// double-quoted script argument.
				theMarkup = theMarkup.Replace("%REFERENCEID%", System.Web.HttpUtility.JavaScriptStringEncode(theReferenceId));
				theMarkup = theMarkup.Replace("%INTERVAL%", theInterval.ToString());
				Response.Write(theMarkup);
			}
			trace_logger.Exiting();
		}
	}
}
