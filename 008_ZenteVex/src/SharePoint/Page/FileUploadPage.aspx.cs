/*
 * Builds the script that calls window.parent to report the end of a file upload. GetJavascript
 * loads the form named by the request and fetches its attachment XML for the reference ID. It
 * marks attachments whose controls allow deletion or hide existing files, then passes the XML to
 * SVUpdateAttachmentData before signalling completion. Missing request values or a failed fetch
 * send only the overlay and completion calls.
 */
namespace ZenteVex.SharePoint.Page
{
	using System;
	using System.Collections;
	using System.Data;
	using System.Diagnostics;
	using System.IO;
	using System.Reflection;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;
	using System.Xml;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Administration;
	using Microsoft.SharePoint.WebControls;
	using Microsoft.SharePoint.Utilities;
	using ZenteVex.Core;
	using ZenteVex.Form;
	using ZenteVex.Model;
	using ZenteVex.SharePoint.Impl;
	using ZenteVex.View;
	using ZenteVex.WorkFlow;

	using ZenteVex.SVCore;

	public class FileUploadPage : WorkflowPageBase
	{

		#region Core Logic
		static private SVLogger logger = SVLogManager.GetLogger(
			MethodBase.GetCurrentMethod().DeclaringType.ToString()
			);
		static private SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		static private SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		#endregion Core Logic

		protected string GetJavascript()
		{
			trace_logger.Entering();

			string script = "";

			StringWriter sw = new StringWriter();
			try
			{
				IKeyValuePairCollection args = new KeyValuePairCollectionWebImpl(this.Request);
				IKeyValuePairCollection collection = new KeyValuePairCollectionHashtableImpl(args);
				string referenceId = collection.GetValue("ReferenceId");
				string formInstancePath = collection.GetValue("SVFormReference");
				string viewName = collection.GetValue("ViewName");

				// If any of the three values is null or empty, the parent is only told to hide its
				// overlay and finish.
				if (string.IsNullOrEmpty(referenceId) || string.IsNullOrEmpty(formInstancePath) || string.IsNullOrEmpty(viewName))
				{
					sw.WriteLine("window.parent.SVHideOverlay();");
					sw.WriteLine("window.parent.SVFileUploadCompleted();");
				}
				else
				{
					SPWeb web = SPControl.GetContextWeb(Context);
					SVConfigurationContext context = new SVConfigurationContext(web.Url);
					IFormSourceFactory formSourceFactory = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
					IFormSource formSource = formSourceFactory.GetFormSource(web.Url);
					// The form path arrives with backslashes, which become semicolons before the
					// FormIdentifier is built.
					IForm form = formSource.GetForm(context, new FormIdentifier(formInstancePath.Replace("\\", ";")), true);
					FormZombie formZombie = form.GetFormZombie(viewName);

					string attachmentXml = string.Empty;
					try
					{
						attachmentXml = form.GetAttachmentXml(referenceId, web.Url);
					}
					catch (Exception ex)
					{
						// On failure attachmentXml stays empty, so the script ends after these
						// three calls and skips the update block.
						if (logger.IsDebugEnabled)
						{
							logger.WarnException(ex.Message, ex);
						}
						sw.WriteLine("window.parent.SVHideOverlay();");
						sw.WriteLine("window.parent.EnableButtons();");
						sw.WriteLine("window.parent.SVFileUploadCompleted();");
					}

					if (!string.IsNullOrEmpty(attachmentXml))
					{
						// Each attachment control is a hashtable of its settings. A value of -1
						// for AllowDeletion or HideExisting adds that attribute, set to 1, to
						// every Attachment element whose Binding equals the control's xd:binding.
						// With no attachment controls, the XML passes through unchanged.
						if (formZombie.AttachmentControls.Count > 0)
						{
							XmlDocument doc = new XmlDocument();
							// With no resolver, LoadXml does not fetch external DTDs or entities.
							doc.XmlResolver = null;
							doc.LoadXml(attachmentXml);
							for (int i = 0; i < formZombie.AttachmentControls.Count; i++)
							{
								Hashtable h1 = (Hashtable)formZombie.AttachmentControls[i];
								bool allowDeletion = ((string)h1["AllowDeletion"]) == "-1";
								if (allowDeletion)
								{
									string binding = (string)h1["xd:binding"];
									XmlNodeList nodes = doc.SelectNodes("//Attachment[@Binding='" + binding + "']");
									foreach (XmlNode node in nodes)
									{
										XmlAttribute xa = doc.CreateAttribute("AllowDeletion");
										xa.Value = "1";
										node.Attributes.Append(xa);
									}
								}
								bool hideExisting = ((string)h1["HideExisting"]) == "-1";
								if (hideExisting)
								{
									string binding = (string)h1["xd:binding"];
									XmlNodeList nodes = doc.SelectNodes("//Attachment[@Binding='" + binding + "']");
									foreach (XmlNode node in nodes)
									{
										XmlAttribute xa = doc.CreateAttribute("HideExisting");
										xa.Value = "1";
										node.Attributes.Append(xa);
									}
								}
							}
							attachmentXml = SVUtility.GetString(doc);
						}

						// The XML declaration is removed and the text is script-encoded so it fits
						// inside the single-quoted JavaScript string.
						attachmentXml = attachmentXml.Replace("<?xml version=\"1.0\"?>", "").Trim();

						sw.WriteLine("var SVNewExternalattachmentXml = '" + SPEncode.ScriptEncode(attachmentXml) + "';");
						sw.WriteLine("window.parent.SVUpdateAttachmentData(SVNewExternalattachmentXml);");
						sw.WriteLine("window.parent.SVFileUploadCompleted();");
					}
				}
				sw.Close();

				script = sw.ToString();
			}
			catch (Exception ex)
			{
				// Any exception discards everything written so far and replaces the whole script
				// with a single alert showing the encoded message.
				script = "alert('" + SPEncode.ScriptEncode(ex.Message) + "');";
			}

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Javascript: {0}", script);
			}

			trace_logger.Exiting();

			return script;
		}
	}
}
