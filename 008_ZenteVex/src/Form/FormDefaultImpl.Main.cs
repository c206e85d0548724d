using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;

using Microsoft.SharePoint;

using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.SVRemotable;
using ZenteVex.NameGen;
using ZenteVex.View;
using ZenteVex.WorkFlow;

namespace ZenteVex.Form
{
	/// <summary>
	/// The state of one published form: its cache directory (template, sample data and one
	/// serialized FormZombie per view), views, data connections, element descriptions and the
	/// process definitions it starts. The per-view getters read the view's FormZombie.
	/// </summary>
	public partial class FormDefaultImpl : IForm
	{
		private string name;
		private string directory;
		private string serverRelativeUrl;
		private string templateFile;
		private string sampleDataFile;
		private string defaultViewName;
		private FormViewCollection formViewCollection;
		private FormDataObjectCollection formDataObjects;
		private FormElementInfo[] formElementInfos;
		private WFProcessDef[] processDefs;
		private int version;
		private FormIdentifier formId;
		private ArrayList updatedXPaths = new ArrayList();
		private Hashtable zombies = new Hashtable();
		// Signed manifests: the signature XML given to, and the form ids handed back by,
		// SVUtility.GetManifest.
		private string signatureXml;
		private string[] formIdentifiers;

		/// <summary>
		/// theDirectory is the form cache directory and ends with a separator; the template and
		/// sample data are file names within it.
		/// </summary>
		public FormDefaultImpl(string theName, string theDirectory, string theServerRelativeUrl,
			string theTemplateFile, string theSampleDataFile, string theDefaultViewName,
			FormViewCollection theFormViews, FormDataObjectCollection theFormDataObjects,
			FormElementInfo[] theFormElementInfos, WFProcessDef[] theProcessDefs, int theVersion,
			FormIdentifier theFormId)
		{
			name = theName;
			directory = theDirectory;
			serverRelativeUrl = theServerRelativeUrl;
			templateFile = theTemplateFile;
			sampleDataFile = theSampleDataFile;
			defaultViewName = theDefaultViewName;
			formViewCollection = theFormViews;
			formDataObjects = theFormDataObjects;
			formElementInfos = theFormElementInfos;
			processDefs = theProcessDefs;
			version = theVersion;
			formId = theFormId;
		}

		public FormIdentifier GetFormIdentifier() { return formId; }

		public string GetName() { return name; }

		public string GetDirectory() { return directory; }

		public string GetServerRelativeUrl() { return serverRelativeUrl; }

		public string GetTemplateFile() { return templateFile; }

		public string GetDefaultViewName() { return defaultViewName; }

		public FormElementInfo[] GetFormElementInfos() { return formElementInfos; }

		public FormViewCollection GetViewCollection() { return formViewCollection; }

		public FormDataObjectCollection GetDataObjects() { return formDataObjects; }

		/// <summary>
		/// Reads the view's FormZombie from the cache directory once and keeps it.
		/// </summary>
		public FormZombie GetFormZombie(string theViewName)
		{
			lock (zombies)
			{
				FormZombie zombie = (FormZombie)zombies[theViewName];
				if (zombie == null)
				{
					using (Stream aStream = File.OpenRead(FormUtility.FormZombieFileName(directory, theViewName)))
					{
						zombie = (FormZombie)new BinaryFormatter().Deserialize(aStream);
					}
					zombies[theViewName] = zombie;
				}
				return zombie;
			}
		}

		/// <summary>
		/// The hierarchy and data exchange controls of the default view.
		/// </summary>
		public FormMaster GetFormMaster()
		{
			FormZombie fz = GetFormZombie(defaultViewName);
			return new FormMaster(fz.FormHierarchyControls, fz.FormDataExchangeControls);
		}

		/// <summary>
		/// The data connection that the view's lookup control on theFieldName draws on; null when
		/// the field has no lookup.
		/// </summary>
		public IFormDataObject GetDataObjectByFieldName(string theViewName, string theFieldName)
		{
			Hashtable lookup = (Hashtable)GetFormZombie(theViewName).LookupControls[theFieldName];
			if (lookup == null)
			{
				return null;
			}
			return formDataObjects.GetDataObject((string)lookup["DataSourceName"]);
		}

		public bool IsShowComments(string theViewName) { return GetFormZombie(theViewName).ShowComments; }

		public bool IsShowAssignments(string theViewName) { return GetFormZombie(theViewName).ShowAssignments; }

		public bool IsShowProcesses(string theViewName) { return GetFormZombie(theViewName).ShowProcesses; }

		public bool IsShowAttachments(string theViewName) { return GetFormZombie(theViewName).ShowAttachments; }

		public string GetFieldChangeLookups(string theViewName)
		{
			return GetFormZombie(theViewName).FieldChangeLookupJavascript;
		}

		public string GetFieldChangeTalberenWebServices(string theViewName)
		{
			return GetFormZombie(theViewName).FieldChangeTalberenWebServiceJavascript;
		}

		/// <summary>
		/// The view's repeating section XPaths as a script array.
		/// </summary>
		public string GetRepeatingSections(string theViewName)
		{
			return ToJavascriptArray(GetFormZombie(theViewName).RepeatingSections);
		}

		/// <summary>
		/// The fields other fields depend on, as a script array.
		/// </summary>
		public string GetDependentFields(string theViewName)
		{
			return ToJavascriptArray(GetFormZombie(theViewName).DependentFields);
		}

		/// <summary>
		/// The element ids of the view's history controls (see
		/// CustomControlObjectReplacementModifierHistoryImpl), as a script array.
		/// </summary>
		public string GetHistoryControls(string theViewName)
		{
			ArrayList ids = new ArrayList();
			foreach (Hashtable control in GetFormZombie(theViewName).HistoryControls)
			{
				ids.Add("history_" + SVUtility.MakeIdentifier((string)control["xd:binding"]));
			}
			return ToJavascriptArray(ids);
		}

		private static string ToJavascriptArray(IEnumerable theValues)
		{
			StringBuilder sb = new StringBuilder("new Array(");
			string separator = "";
			if (theValues != null)
			{
				foreach (object value in theValues)
				{
					sb.Append(separator).Append("'").Append(Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(value.ToString())).Append("'");
					separator = ", ";
				}
			}
			return sb.Append(")").ToString();
		}

		/// <summary>
		/// The XML the item's form holds, or the template when there is no item yet.
		/// </summary>
		private string GetItemXml(FormZombie fz, Guid theSiteId, Guid theWebId, string theReferenceId)
		{
			string xml = null;
			if (theReferenceId != null && theReferenceId.Length > 0)
			{
				SVCoreUtility.RunWithElevatedPrivileges(delegate()
				{
					using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(theSiteId, theWebId))
					{
						SPListItem item = SVUtility.GetListItem(theReferenceId, swp.Web);
						if (SVCoreUtility.IsFormExList(item.ParentList))
						{
							xml = (string)item["FormXml"];
						}
					}
				});
			}
			return xml != null && xml.Length > 0 ? xml : fz.TemplateXml;
		}

		/// <summary>
		/// Script listing, in SVPasswordXPaths, the XPaths of the fields that feed a password
		/// input of the view's Talberen web services.
		/// </summary>
		public string GetPasswordXPathsJavascript(string theViewName, Guid theSiteId, Guid theWebId, string theReferenceId, SVTransactionContext theTransactionContext, SVConfigurationContext theConfigurationContext)
		{
			trace_logger.Entering();
			StringBuilder sb = new StringBuilder("SVPasswordXPaths = new Array();\n");
			FormZombie fz = GetFormZombie(theViewName);
			if (fz.TalberenLookupControls != null && fz.TalberenLookupControls.Count > 0 && processDefs != null && processDefs.Length > 0)
			{
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.XmlResolver = null;
				xmlDocument.LoadXml(GetItemXml(fz, theSiteId, theWebId, theReferenceId));
				XmlNamespaceManager manager = FormUtility.LoadXmlNamespace(xmlDocument);
				using (SVTransactionContextWrapper tcw = new SVTransactionContextWrapper(theTransactionContext, theConfigurationContext))
				{
					TalberenWebServiceDataCollection data = processDefs[0].getTalberenWebServices(tcw.GetContext());
					for (int i = 0; data != null && i < data.Count; i++)
					{
						foreach (TalberenMappingData input in data[i].InputMappingItems)
						{
							if (input.WebServiceField == null || !input.WebServiceField.EndsWith("Password"))
							{
								continue;
							}
							XmlNode node = xmlDocument.SelectSingleNode("//my:" + input.FormField, manager);
							if (node != null)
							{
								sb.Append("SVPasswordXPaths.push('" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(FormUtility.GetXPath(node, false)) + "');\n");
							}
						}
					}
				}
			}
			trace_logger.Exiting();
			return sb.ToString();
		}

		/// <summary>
		/// Script that blanks the Windows passwords the view's Talberen controls were given.
		/// </summary>
		public string GetSensitiveDataErasersJavaScript(string theViewName, Guid theSiteId, Guid theWebId, string theReferenceId, SVTransactionContext theTransactionContext, SVConfigurationContext theConfigurationContext)
		{
			FormZombie fz = GetFormZombie(theViewName);
			if (fz.TalberenLookupControls == null || fz.TalberenLookupControls.Count == 0)
			{
				return "";
			}
			return GetTalberenWindowsPasswordErasers(GetItemXml(fz, theSiteId, theWebId, theReferenceId), fz.TalberenLookupControls, theTransactionContext, theConfigurationContext);
		}

		/// <summary>
		/// The workflow participant control of one swimlane: [0] the name of the script function
		/// that fills it, [1] the id of its span, [2] the script defining that function. The
		/// participant resolver of the swimlane's performer def writes the picker.
		/// </summary>
		public string[] GetPerformerDefMarkup(SVTransactionContext theTransactionContext, string thePerformerName, object[] thePerformers, WFProcessDef theProcessDef, Guid theSiteId, Guid theWebId, string theCurrentUserName, string theReferenceId, string theFormXml, bool theAllowNone, bool theDeferLoading, bool theReassignSwimLane, int theDisplayType, int theSwimlaneBehavior, bool theComplete, IList theActorInfos, WFProcess theProcess, WFAssignment theAssignment, string theCurrentSwimLane, string theControlSwimLane, string theBinding, ref int theCurrentIndex, Hashtable theCache, SVDateTime svDT, WFContext theContext)
		{
			trace_logger.Entering();
			string identifier = SVUtility.GetIdentifier(thePerformerName).ToLower();
			string functionName = "SVLoadWorkflowParticipant_" + identifier;
			string spanName = "svworkflowparticipant_" + identifier;

			StringWriter script = new StringWriter();
			script.WriteLine("function " + functionName + "(groupName)");
			script.WriteLine("{");
			script.WriteLine("var html = \"\";");
			foreach (WFPerformerDef performerDef in thePerformers)
			{
				if (performerDef.getName() != thePerformerName)
				{
					continue;
				}
				performerDef.setProcessDef(theProcessDef);

				SVConfigurationContext configurationContext = new SVConfigurationContext(theSiteId, theWebId);
				IConfigurationFactory configurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
				Hashtable optionsHash = SVUtility.MergeHashtables(configurationFactory.GetConfiguration(configurationContext).GetHashtable(), performerDef.getOptionsHashtable());

				string resolution;
				string arguments = null;
				if (optionsHash["PerformerResolutionManager"] != null)
				{
					resolution = optionsHash["PerformerResolutionManager"].ToString();
				}
				else
				{
					resolution = performerDef.getRoleResolution();
					if (resolution == null || resolution.Length == 0)
					{
						resolution = "SelectFromRole";
					}
					arguments = SVUtility.ReplaceExtendedAttributes(performerDef.getRoleResolutionArguments(), theProcessDef);
				}

				IPerformerResolutionManagerFactory factory = (IPerformerResolutionManagerFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IPerformerResolutionManagerFactory));
				IPerformerResolutionManager manager = factory.GetPerformerResolutionManager(resolution, arguments, configurationContext);

				PerformerResolutionManagerGetMarkupContext markupContext = new PerformerResolutionManagerGetMarkupContext(
					theTransactionContext, performerDef, theProcessDef, theSiteId, theWebId, new Hashtable(),
					theCurrentUserName, optionsHash, new Hashtable(), null, theReferenceId, theFormXml,
					theAllowNone, theDeferLoading, theReassignSwimLane, theDisplayType, theSwimlaneBehavior,
					theComplete, theActorInfos, theProcess, theAssignment, theCurrentSwimLane, theControlSwimLane,
					theBinding, null, theCurrentIndex, theCache, svDT, theContext);
				string markup = manager.GetMarkup(markupContext);
				theCurrentIndex = markupContext.CurrentIndex;
				if (markup != null)
				{
					script.WriteLine("html = \"<table border=\\\"0\\\" cellspacing=\\\"0\\\" cellpadding=\\\"0\\\" style=\\\"width: 100%\\\">\";");
					script.WriteLine(markup);
					script.WriteLine("html += \"</table>\";");
				}
			}
			script.WriteLine("var o = document.getElementById(\"" + spanName + "\");");
			script.WriteLine("if(o != null) { o.innerHTML = html; }");
			script.WriteLine("}");
			trace_logger.Exiting();
			return new string[] { functionName, spanName, script.ToString() };
		}
		/// <summary>
		/// The next name of the web's name template theTemplateName.
		/// </summary>
		private string GenerateNameTemplate(SPWeb theWeb, string theTemplateName)
		{
			return new SVNameGen(theWeb.Site.ID.ToString(), theWeb.ID.ToString(), new SVDateTime(theWeb)).MakeNameFromTemplate(theTemplateName);
		}

		private static IConfiguration GetGlobalConfiguration()
		{
			IConfigurationFactory factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
			return factory.GetConfiguration(null);
		}

		/// <summary>
		/// The data connection's answer for one lookup field of the form (theKey) and search key.
		/// </summary>
		private LookupInfo GetLookupInfo(IFormDataObject theDataObject, string theSearchKey, string theFormReference, string theKey)
		{
			return theDataObject.ProcessLookup(defaultViewName, theFormReference, theKey, theSearchKey, null, null, null, GetGlobalConfiguration());
		}

		/// <summary>
		/// Fills the data connection's node of the form from its source.
		/// </summary>
		private void RetrieveDataObject(IFormDataObject theDataObject, XmlNode theDataConnectionNode)
		{
			XmlDocument document = theDataConnectionNode.OwnerDocument;
			XmlNamespaceManager manager = FormUtility.LoadXmlNamespace(document);
			manager.AddNamespace("xd", "http://schemas.microsoft.com/office/infopath/2003");
			manager.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
			manager.AddNamespace("d", "http://schemas.microsoft.com/office/infopath/2009/WSSList/dataFields");
			theDataObject.Retrieve(document, theDataConnectionNode, manager, GetGlobalConfiguration());
		}

		/// <summary>
		/// Runs a query control's query, its [/xpath] references filled from the form, and writes
		/// the columns of the first row into the fields theDatabaseColumnToXPath maps them to.
		/// </summary>
		private void RunQueryControl(Hashtable theControl, string theConnectionString, string theQuery, string[] theQueries, Hashtable theDatabaseColumnToXPath, XmlDocument theXmlDocument, XmlNamespaceManager theNamespaceManager)
		{
			string query = new ArgumentProcessor(theXmlDocument.OuterXml).ProcessArgumentSubstitutions(theQuery);
			ArrayList rows = theQueries.Length > 0 ? QueryHelper.DoQuery(theConnectionString, theQueries) : QueryHelper.DoQuery(theConnectionString, query);
			if (rows.Count == 0)
			{
				return;
			}
			Hashtable row = (Hashtable)rows[0];
			foreach (string column in theDatabaseColumnToXPath.Keys)
			{
				XmlNode target = theXmlDocument.SelectSingleNode((string)theDatabaseColumnToXPath[column], theNamespaceManager);
				if (target != null)
				{
					target.InnerText = SVUtility.SafeToString(row[column]);
					updatedXPaths.Add(FormUtility.GetXPath(target, false));
				}
			}
		}

		/// <summary>
		/// The files attached to the item that a Talberen web service sends.
		/// </summary>
		private FileContent GetAttachments(SPWeb theWeb, string theReferenceId, TalberenWebServiceData theData)
		{
			return new FileContent(SVUtility.GetListItem(theReferenceId, theWeb), theData);
		}

		/// <summary>
		/// As above, for one row (1-based) of a repeating web service section.
		/// </summary>
		private FileContent GetAttachments(SPWeb theWeb, string theReferenceId, TalberenWebServiceData theData, int theRow)
		{
			return new FileContent(SVUtility.GetListItem(theReferenceId, theWeb), theData, theRow);
		}

		/// <summary>
		/// Fills each SharePoint Users control with the members of its site groups (Site,
		/// SiteGroups): one row per user, holding login, name, e-mail and group in the fields the
		/// control names. The control's first row is the pattern for the others.
		/// </summary>
		private void ProcessSharePointUsersControls(SPWeb theWeb, ArrayList theControls, XmlDocument theXmlDocument, XmlNamespaceManager theNamespaceManager)
		{
			foreach (Hashtable control in theControls)
			{
				XmlNode pattern = theXmlDocument.SelectSingleNode((string)control["LoginName"], theNamespaceManager);
				if (pattern == null || control["SiteGroups"] == null)
				{
					continue;
				}
				XmlNode row = pattern.ParentNode;
				XmlNode parent = row.ParentNode;
				string siteUrl = (string)control["Site"];
				using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(siteUrl != null && siteUrl.Length > 0 ? siteUrl : theWeb.Url))
				{
					bool first = true;
					foreach (string groupName in ((string)control["SiteGroups"]).Split(','))
					{
						foreach (SPUser user in pair.Web.SiteGroups[groupName.Trim()].Users)
						{
							XmlNode current = first ? row : parent.AppendChild(row.CloneNode(true));
							first = false;
							SetRowValue(current, (string)control["LoginName"], user.LoginName, theNamespaceManager);
							SetRowValue(current, (string)control["FullName"], user.Name, theNamespaceManager);
							SetRowValue(current, (string)control["Email"], user.Email, theNamespaceManager);
							SetRowValue(current, (string)control["GroupName"], groupName.Trim(), theNamespaceManager);
						}
					}
				}
				updatedXPaths.Add(FormUtility.GetXPath(parent, false));
			}
		}

		private static void SetRowValue(XmlNode theRow, string theXPath, string theValue, XmlNamespaceManager theNamespaceManager)
		{
			if (theXPath == null)
			{
				return;
			}
			XmlNode node = theRow.SelectSingleNode("my:" + theXPath.Substring(theXPath.LastIndexOf(':') + 1), theNamespaceManager);
			if (node != null)
			{
				node.InnerText = theValue;
			}
		}
	}
}
