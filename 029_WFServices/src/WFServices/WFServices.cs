/*
 * Publishes a form template (an XSN cabinet file) into the current SharePoint web and reports a
 * document library's metadata back to callers. publishForm_internal checks publish permission,
 * turns on versioning for the forms library, and may store an offline copy. It can rewrite
 * manifest.xsf from a key/value map and repack the cabinet, then uploads the XSN. It makes sure a
 * matching list exists, expands the XSN into a cache directory keyed by "site;web;item;version",
 * and creates or updates one list column per manifest field. Both ExpandXsn overloads extract
 * through TCabinetFile, using names collected by CabinetFile_FileFound in the shared
 * cabinetFileList field. The four-argument overload may also preprocess the form inline or on a
 * thread-pool worker that mails the outcome. getDocLibMetaData builds a DataSet of a list's fields
 * and choices, plus view and data tables that it reads from the same cache directory naming when
 * the list is a form list.
 */
using System;
using System.IO;
using System.Collections;
using System.Data;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Security.Principal;
using System.Security.Permissions;
using System.Security.AccessControl;
using System.Net.Mail;
using System.Threading;
using System.Web.Services;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

using ZenteVex.Core;
using ZenteVex.Form;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

using CabinetFile;

namespace WFServices
{
	public partial class WFServices : System.Web.Services.WebService
	{

		#region Implementation

		/// <summary>
		/// Returns 1 when a new list had to be created for the form and 0 when an existing list was
		/// reused. On success it sets solutionPublishedFormReference to
		/// "siteId;webId;itemId;version" for the uploaded XSN. Any exception is logged and
		/// rethrown, so the caller sees every failure after the optional steps.
		/// </summary>
		private int publishForm_internal(
			string context,
			string formName,
			byte[] xsnFile,
			bool readOnly,
			string[] formMapKeys,
			string[] formMapValues,
			bool asyncPreProcess,
			out string solutionPublishedFormReference)
		{
			trace_logger.Entering();

			// All parameter logging sits behind IsDebugEnabled so that none of these strings are
			// built when debug logging is off.
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Context: {0}", context);
				logger.Debug("Form Name: {0}", formName);
				logger.Debug("Read Only: {0}", readOnly);
				if (formMapKeys != null)
				{
					logger.Debug("Form Map Keys Size: {0}", formMapKeys.Length);					
				}
				if (formMapValues != null)
				{
					logger.Debug("Form Map Values Size: {0}", formMapValues.Length);
				}				
				logger.Debug("Async: {0}", asyncPreProcess);
			}

			// Stays 0 unless the list-creation branch below sets it to 1.
			int retVal = 0;

			
			try
			{

				//Get the span web
				SPWeb spWeb = SPControl.GetContextWeb(System.Web.HttpContext.Current);

				//Check for publish permission
				if (HasPublishPermission())
				{
					//
					//  Make sure the Forms doc library exists.
					//
					{
										
						// Any exception from the lookup or the versioning update is swallowed, so
						// publishing goes on even when the forms library is missing here. The
						// upload further down still needs that library.
						SPList formsSPList = null;
						try
						{
							logger.Info("About to get the Forms document library.");
							formsSPList = spWeb.Lists[ZenteVex.SVCore.SVConstants.FORMSLIBRARY_NAME];
							logger.Info("Got the Forms document library.");
							if (formsSPList != null)
							{
								logger.Info("About to enable versioning.");
								formsSPList.EnableVersioning = true;
								formsSPList.Update();
								logger.Info("Enabled versioning.");
							}
						}
						catch (Exception)
						{
						}
					}					

					//
					//  Find the Offline Forms document library.  If the document library is found,
					//  create a directory in the cache for the file.
					//
					{
						// Offline copy: the XSN is written to a fresh GUID directory under
						// tempDir, converted with CreateOfflineForm, and uploaded to "Offline
						// Forms", replacing any file with the same name. Any failure is logged at
						// Info level and publishing continues.
						SPList offlineSPList = null;
						try
						{
							logger.Info("About to get the Offline Forms document library.");
							offlineSPList = spWeb.Lists["Offline Forms"];
							logger.Info("Got the Offline Forms document library.");
							if (offlineSPList != null)
							{
								// A new GUID per call keeps concurrent publishes of the same form
								// name from sharing a scratch directory.
								string dirname = tempDir + "\\" + System.Guid.NewGuid();
								DirectoryInfo dirInfo1 = new DirectoryInfo(dirname);
								if (!dirInfo1.Exists)
								{
									Directory.CreateDirectory(dirname);
								}
								// GetPathInDirectory throws ArgumentException if formName resolves
								// outside dirname, for example "..\\x.xsn". That exception lands
								// in the catch below and only skips the offline copy.
								string filename = GetPathInDirectory(dirname, formName);
								// OpenOrCreate does not truncate, but the GUID directory is new,
								// so there are no old bytes left past the written length.
								using (FileStream fileStream = new FileStream(filename, FileMode.OpenOrCreate))
								{
									fileStream.Write(xsnFile, 0, xsnFile.Length);
								}

								logger.Info("About to create the offline form.");
								byte[] offlineForm = CreateOfflineForm(filename);
								logger.Info("Created the offline form.");

								logger.Info("About to get the Offline Forms folder.");
								SPFolder spFolder = spWeb.GetFolder("Offline Forms");
								logger.Info("Got the Offline Forms folder.");
								SPFileCollection spFileCollection = spFolder.Files;

								logger.Info("About to add the XSN file to the offline forms collection.");
								spFileCollection.Add(formName, offlineForm, true);
								logger.Info("Added the XSN file to the offline forms collection.");

								logger.Info("About to delete the directory.");
								new DirectoryInfo(dirname).Delete(true);
								logger.Info("Deleted the directory.");
							}
						}
						catch (Exception ex)
						{
							logger.Info("Exception thrown (continuing): {0}", ex.ToString()); 
						}
					}					


					//
					//  Now we iterate through the mapKeys and see if any are non-null,
					//  Meaning that we don't have to search and replace the Manifest.
					//  This happens in the Design Publish cases, but not the Fill and Submit case.
					//
					if (formMapKeys != null)
					{

						// First pass only decides whether any pair would change the text. A pair
						// counts only when both strings are non-empty and differ. Keys {"a",""}
						// with values {"a","b"} give no replacement. formMapValues must be
						// non-null and at least as long as formMapKeys, or this indexing throws.
						bool replaceNeeded = false;
						for (int i = 0; i < formMapKeys.Length; i++)
						{
							if (formMapKeys[i] != null &&
								formMapKeys[i].Length > 0 &&
								formMapValues[i] != null &&
								formMapValues[i].Length > 0 &&
								formMapKeys[i] != formMapValues[i])
							{
								replaceNeeded = true;
								break;
							}
						}

						if (replaceNeeded)
						{

							// The item slot is a fresh GUID and the version is 0, so this scratch
							// directory cannot coincide with the cache directory of a real
							// published item version.
							string formCacheDirectoryRelative = spWeb.Site.ID.ToString() + ";" + spWeb.ID.ToString() + ";" + System.Guid.NewGuid().ToString() + ";0";

							string formCacheDirectory = FormUtility.GetFormCacheDirectory(formCacheDirectoryRelative);
							DirectoryInfo dirInfo1 = new DirectoryInfo(formCacheDirectory);
							if (!dirInfo1.Exists)
							{
								Directory.CreateDirectory(formCacheDirectory);
							}

							//
							//  Write the XSN file to disk.
							//
							string xsnFilename = GetPathInDirectory(formCacheDirectory, formName);
							using (FileStream fileStream = new FileStream(xsnFilename, FileMode.OpenOrCreate))
							{
								fileStream.Write(xsnFile, 0, xsnFile.Length);
							}

							//
							//  Expand the XSN file.
							//
							ExpandXsn(xsnFilename);

							//
							//  Obtain the Manifest information and do the replacements.
							//
							string manifestFilename = formCacheDirectory + "\\manifest.xsf";
							// ExpandXsn extracted into the XSN's own directory, which is why
							// manifest.xsf is read from formCacheDirectory.
							string filenameContents = ZenteVex.SharePoint.Impl.SVUtility.ReadFile(manifestFilename);

							if (logger.IsDebugEnabled)
							{
								logger.Debug("Manifest Before Replacement: {0}", filenameContents);
							}

							// This is where the constructed string is replaced
							// This is where Manifest.xsf is modified
							logger.Info("About to do form replacements.");
							// Plain string replacement over the whole manifest text, applied in
							// array order, so later pairs see the results of earlier ones. Keys
							// {"A","B"} with values {"B","C"} turn "A" into "C".
							for (int i = 0; i < formMapKeys.Length; i++)
							{
								if (formMapKeys[i] != null &&
									formMapKeys[i].Length > 0 &&
									formMapValues[i] != null &&
									formMapValues[i].Length > 0 &&
									formMapKeys[i] != formMapValues[i])
								{
									filenameContents = filenameContents.Replace(formMapKeys[i], formMapValues[i]);
								}
							}

							if (logger.IsDebugEnabled)
							{
								logger.Debug("Manifest After Replacement: {0}", filenameContents);
							}

							logger.Info("Manifest was changed.  About to refresh the XSN binary.");
							// The rewritten manifest is saved and the original XSN deleted before
							// packing, so the new cabinet holds the expanded files but not the old
							// XSN. The packed bytes are read from the CAB subfolder and replace
							// xsnFile for the upload. The whole scratch directory is then removed.
							ZenteVex.SharePoint.Impl.SVUtility.WriteFile(manifestFilename, filenameContents);
							File.Delete(xsnFilename);
							string cabFilename = System.Guid.NewGuid().ToString();
							SVUtility.MakeCab(dirInfo1.FullName, cabFilename);

							xsnFile = SVUtility.ReadFileBinary(dirInfo1.FullName + "\\CAB\\" + cabFilename);

							dirInfo1.Delete(true);

						}
						// Logged after the map check even when no pair needed replacing.
						logger.Info("Did form replacements.");

					}
										
					logger.Info("About to get the Forms folder.");
					// Unlike the optional steps above, a failure from here on reaches the outer
					// catch and fails the publish.
					SPFolder spFolder1 = spWeb.GetFolder(ZenteVex.SVCore.SVConstants.FORMSLIBRARY_NAME);
					logger.Info("Got the Forms folder.");
					SPFileCollection spFileCollection1 = spFolder1.Files;

					logger.Info("About to add the XSN file to the file collection.");
					// The overwrite flag replaces an existing file of the same name rather than
					// failing. The returned SPFile supplies the item ID and version used for every
					// identifier below.
					SPFile spFile = spFileCollection1.Add(formName, xsnFile, true);
					logger.Info("Added the XSN file to the file collection.");

					//
					//  Note:  This equates to: S;W;I;V
					//
					int majorVersion = spFile.UIVersion;

					// Same four-part shape as the cache key built below and as the identifier
					// getDocLibMetaData rebuilds, so all three refer to this file version.
					solutionPublishedFormReference
						= spWeb.Site.ID.ToString() + ";"
						+ spWeb.ID.ToString() + ";"
						+ spFile.Item.ID.ToString() + ";"
						+ majorVersion.ToString();

					logger.Info("About to get the list name.");
					// The list name is the form name without its last extension: "Expense.xsn"
					// gives "Expense", "a.b.xsn" gives "a.b", and a name without a dot is kept
					// whole.
					string listname = formName;
					int index = listname.LastIndexOf(".");
					if (index != -1)
					{
						listname = listname.Substring(0, index);
					}
					logger.Info("Got the list name.");
					if (logger.IsDebugEnabled)
					{
						logger.Debug("List Name: {0}", listname);
					}

					logger.Info("About to get the template.");
					// Takes the first template whose type equals SPLISTTYPE_FORMS. If none
					// matches, template stays null, which matters only when a new list has to be
					// created.
					SPListTemplateCollection templates = spWeb.ListTemplates;
					SPListTemplate template = null;
					for (int i = 0, n = templates.Count; i < n; i++)
					{
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Considering template '{0}' with type '{1}'.", templates[i].Name, templates[i].Type);
						}
						if ((int)templates[i].Type == ZenteVex.SVCore.SVConstants.SPLISTTYPE_FORMS)
						{
							template = templates[i];
							break;
						}
					}
					logger.Info("Got the template.");
					if (template != null && logger.IsDebugEnabled)
					{
						logger.Debug("Template: '{0}' with type '{1}'.", template.Name, template.Type);
					}

					SPList spList = null;
					// A failed lookup by title is treated the same as a missing list.
					try
					{
						spList = spWeb.Lists[listname];
					}
					catch (Exception)
					{
						spList = null;
					}
					if (spList == null)
					{
						logger.Info("Branch: List was NULL.");

						//
						//  Need to work with a new list here.
						//
						logger.Info("About to add the list.");
						// The template is checked only here, so a missing template does not stop
						// publishing into an existing list.
						if (template == null)
						{
							throw new Exception("The ZenteVex list template could not be found.");
						}
						// Lists.Add returns the new list's Guid. The list is fetched again by that
						// Guid to set quick launch and attachments on, and moderation and
						// versioning off, and then saved with Update.
						Guid spListReferenceH = spWeb.Lists.Add(listname, listname, template);
						logger.Info("Added the list.");

						logger.Info("About to update the list attributes.");
						SPList spList2 = spWeb.Lists[spListReferenceH];
						spList2.OnQuickLaunch = true;
						spList2.EnableAttachments = true;
						spList2.EnableModeration = false;
						spList2.EnableVersioning = false;
						spList2.Update();
						logger.Info("Updated the list attributes.");

						spList = spList2;
						retVal = 1; // this is a new list-type signal to the caller

					}
					else
					{
						// An existing list must pass IsFormExList and contain the FormXml,
						// AttachmentXml and SVDescription fields, or publishing stops with an
						// exception naming the problem.
						if (!SVCoreUtility.IsFormExList(spList))
						{
							throw new Exception(string.Format("The list '{0}' is not the correct type.  Its type is '{1}'.", spList.Title, spList.BaseTemplate.ToString()));
						}

						//
						//  Check for needed columns.
						//
						string[] requiredFields = {"FormXml", "AttachmentXml", "SVDescription"};

						foreach (string requiredField in requiredFields)
						{
							try
							{
								// The lookup exists only to throw when the field is absent. That
								// exception is turned into a message naming the missing field.
								SPField s = spList.Fields[requiredField];
							}
							catch (Exception ex)
							{
								logger.Error("Exception thrown: {0}", ex.ToString());
								throw new Exception(string.Format("The required field '{0}' does not exist in the list.", requiredField));
							}
						}
					}

					//
					//  At this stage, we need to expand the XSN file into the correct
					//  directory and process the Manifest.xsf file accordingly to
					//  determine what needs to be adjusted.
					//
					string formCacheDirectoryRelative1 = spWeb.Site.ID.ToString() + ";" + spWeb.ID.ToString() + ";" + spFile.Item.ID.ToString() + ";" + majorVersion.ToString();


					// Keyed by the same site;web;item;version string as
					// solutionPublishedFormReference, so later readers find this expanded copy for
					// the current file version.
					string formCacheDirectory1 = FormUtility.GetFormCacheDirectory(formCacheDirectoryRelative1);
					DirectoryInfo dirInfo = new DirectoryInfo(formCacheDirectory1);
					if (!dirInfo.Exists)
					{
						Directory.CreateDirectory(formCacheDirectory1);
					}

					//
					//  Write the XSN file to disk.
					//
					string xsnFilename1 = GetPathInDirectory(formCacheDirectory1, formName);
					FileStream fileStream1 = new FileStream(xsnFilename1, FileMode.OpenOrCreate);
					fileStream1.Write(xsnFile, 0, xsnFile.Length);
					fileStream1.Close();

					//
					//  Expand the XSN file.
					//
					ExpandXsn(dirInfo.Name, xsnFilename1, spFile, asyncPreProcess);

					//
					//  Obtain the Manifest information.
					//
					string manifestFilename1 = formCacheDirectory1 + "\\manifest.xsf";
					// The four-argument ExpandXsn has already extracted into this directory. When
					// asyncPreProcess is true, background preprocessing may already be running
					// while the manifest is read here.
					string filenameContents1 = ZenteVex.SharePoint.Impl.SVUtility.ReadFile(manifestFilename1);

					XmlDocument xmlDoc = new XmlDocument();
					xmlDoc.LoadXml(filenameContents1);
					// The manager registers the prefixes declared on the manifest's root element.
					// If "xsf" is not declared there, the XPath below throws.
					XmlNamespaceManager nsMgr = LoadXmlNamespace(xmlDoc);
					SPView spView = spList.DefaultView;

					//
					//   Obtaine the SPList, SPView and the ViewFields databases.
					//
					SPViewFieldCollection viewFields = spView.ViewFields;

					//
					//   Process the fields.
					//
					XmlNodeList xmlNodeList = xmlDoc.SelectNodes("/xsf:xDocumentClass/xsf:listProperties/xsf:fields/xsf:field", nsMgr);
					// The name, type and node attributes must all be present, or reading .Value
					// throws. A missing maxLength becomes -1.
					foreach (XmlNode xmlNode in xmlNodeList)
					{
						string name = xmlNode.Attributes["name"].Value;
						string type = xmlNode.Attributes["type"].Value;
						string node = xmlNode.Attributes["node"].Value;
						XmlAttribute att = xmlNode.Attributes["maxLength"];
						int maxLength = (att == null ? -1 : int.Parse(att.Value));
						// Keeps only the local part after the last colon: "my:Amount" gives
						// "Amount". With no colon, LastIndexOf returns -1, pos is 0, and the whole
						// value is kept.
						int pos = node.LastIndexOf(":") + 1;
						node = node.Substring(pos, node.Length - pos);

						SPFieldType fieldType;
						// A string is Note when IsMultiline says so. Otherwise it is Text when
						// maxLength is at most 255, which includes a missing maxLength of -1, and
						// Note above that, so 1000 gives Note. Date types map to DateTime, integer
						// and double to Number, and anything else to Text.
						switch (type)
						{
							case "xsd:string":
								if (IsMultiline(node, xmlDoc, nsMgr))
								{
									fieldType = SPFieldType.Note;
								}
								else if (maxLength <= 255)
								{
									fieldType = SPFieldType.Text;
								}
								else
								{
									fieldType = SPFieldType.Note;
								}
								break;
							case "xsd:date":
							case "xsd:dateTime":
								fieldType = SPFieldType.DateTime;
								break;
							case "xsd:integer":
								fieldType = SPFieldType.Number;
								break;
							case "xsd:double":
								fieldType = SPFieldType.Number;
								break;
							default:
								fieldType = SPFieldType.Text;
								break;
						}

						//
						//  Determine whether the field exists.  If it does, update it.  If
						//  not, create it.
						//
						SPField spField = null;
						// If the lookup throws, spField stays null and the field is created below.
						// If the lookup succeeds but a later step throws, spField is already set,
						// so the field is neither re-added nor reported.
						try
						{
							spField = spList.Fields[name];
							//
							//  Perform the update...
							//
							spField.Type = fieldType;
							spField.ReadOnlyField = readOnly;
							// Only xsd:date is switched to date-only display. xsd:dateTime keeps
							// date and time.
							if (type == "xsd:date")
							{
								SPFieldDateTime spDateTimeField = (SPFieldDateTime)spField;
								spDateTimeField.DisplayFormat = SPDateTimeFieldFormatType.DateOnly;
							}
							spField.Update();
						}
						catch (Exception)
						{
						}
						// New fields are added as not required and fetched again by name so that
						// read-only and date format can be set. Only newly created fields are
						// added to the default view; existing ones keep their view membership.
						if (spField == null)
						{
							logger.Info("About to add a new field to the form list.");
							if (logger.IsDebugEnabled)
							{
								logger.Debug("Name: {0}", name);
								logger.Debug("Field Type: {0}", fieldType);
							}
							spList.Fields.Add(name, fieldType, false);
							logger.Info("Added a new field to the form list.");

							spField = spList.Fields[name];
							spField.ReadOnlyField = readOnly;
							if (type == "xsd:date")
							{
								logger.Info("Field type is a date.");
								SPFieldDateTime spDateTimeField = (SPFieldDateTime)spField;
								spDateTimeField.DisplayFormat = SPDateTimeFieldFormatType.DateOnly;
							}
							logger.Info("About to update the field.");
							spField.Update();
							logger.Info("Updated the field.");

							logger.Info("About to add to the view fields.");
							viewFields.Add(spField);
							logger.Info("Added to the view fields.");
						}
					}
					// One view update after the loop saves all the view-field additions together.
					spView.Update();

						}
				else
				{
					// Raised inside the try, so it is logged by the catch below before it reaches
					// the caller.
					throw new WFException("Publish Form - Insufficient access rights.");
				}
			}
			catch (Exception ex)
			{
				logger.Error("Exception thrown: {0}", ex.ToString());
				throw ex;
			}

			trace_logger.Exiting();

			return retVal;

		}

		/// <summary>
		/// Expects a string array {formIdentifier, webUrl}. It fetches the form once through the
		/// IFormSource for that web and discards the result. Exceptions are logged and rethrown, so
		/// in the inline path a preprocessing failure fails the whole publish.
		/// </summary>
		private static void PreProcessForm(object o)
		{
			trace_logger.Entering();

			try
			{
				// easiest possible thing that comes to mind, just do a gethtml through the forms-interface

				string[] sa = (string[])o;
				string formidentifier = sa[0];
				string theWebUrl = sa[1];

				IFormSourceFactory formSourceFactory
					= (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
				IFormSource formSource = formSourceFactory.GetFormSource(theWebUrl);

				SVConfigurationContext svConfigurationContext = new SVConfigurationContext(theWebUrl);

				formSource.GetForm(svConfigurationContext, new FormIdentifier(formidentifier), false);

				trace_logger.Exiting();

			}
			catch (Exception ex)
			{
				logger.Error("Exception thrown: {0}", ex.ToString());
				throw ex;
			}

		}

		/// <summary>
		/// Expects {formIdentifier, webUrl, xsnPath, recipient}. The start time goes into the mail
		/// subject, and the file name is the part of the path after the last backslash.
		/// </summary>
		private static void PreProcessFormInBackground(object o)
		{
			string dateProcessed = DateTime.Now.ToString();
			trace_logger.Entering();

			string[] sa = (string[])o;
			string formidentifier = sa[0];
			string theWebUrl = sa[1];
			string pathofFile = sa[2];
			string theFilename = pathofFile.Substring(pathofFile.LastIndexOf("\\") + 1);
			string to = sa[3];

			// Built before the try because the error branch also needs it to send its mail.
			SVConfigurationContext svConfigurationContext = new SVConfigurationContext(theWebUrl);
			string subject;

			//
			//  Attempt to process the form, else send the user an email indicating
			//  that there was a problem with the handler.
			//
			try
			{

				IFormSourceFactory formSourceFactory
					= (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
				IFormSource formSource = formSourceFactory.GetFormSource(theWebUrl);

				formSource.GetForm(svConfigurationContext, new FormIdentifier(formidentifier), false);

				subject = "Published successfully - " + dateProcessed;
				// Success body for SendEmailStatusofPreProcessFormInBackground. The error branch
				// sends the exception text as the body instead.
				string s = "Form Name:  '" + theFilename + "' published successfully on site '" + theWebUrl;

				SendEmailStatusofPreProcessFormInBackground(svConfigurationContext, theWebUrl, subject, s, to);
				trace_logger.Exiting();

			}
			catch (Exception ex)
			{
				// The failure is reported by mail and not rethrown, because on a thread-pool
				// thread nobody else sees the exception and an unhandled one ends the process.
				logger.Error("Exception thrown: {0}", ex.ToString());
				subject = "Error on publishing  - Form Name:  '" + theFilename + "' on site '" + theWebUrl + " - " + dateProcessed;
				SendEmailStatusofPreProcessFormInBackground(svConfigurationContext, theWebUrl, subject, ex.ToString(), to);

				trace_logger.Exiting();
			}

		}

		/// <summary>
		/// The SMTP host comes from getPop3Server, falling back to "localhost" when empty, and the
		/// sender comes from getNotifySender. An empty recipient is logged but sending is still
		/// attempted, and SmtpClient.Send throws when a message has no recipients. Every exception
		/// is logged and swallowed, so mail problems never escape to the background worker.
		/// </summary>
		private static void SendEmailStatusofPreProcessFormInBackground(SVConfigurationContext theConfigurationContext, string theWebUrl, string subject, string theBody, string theTo)
		{
			trace_logger.Entering();

			try
			{
				using (ContextWrapper cw = SVUtility.GetContextWrapper(theConfigurationContext))
				{
					WFContext context = cw.GetContext();
					string popserver = context.getPop3Server();
		
					SmtpClient smtp = new SmtpClient();
					if (String.IsNullOrEmpty(popserver))
					{
						smtp.Host = "localhost";
					}
					else
					{
						smtp.Host = popserver;
					}
		
					MailMessage msg = new MailMessage();
					if (!String.IsNullOrEmpty(theTo))
					{
						msg.To.Add(theTo);	
					}
					else
					{
						logger.Error("Receiver email address is empty");
					}
					
					msg.Subject = subject;
					msg.From = new MailAddress(context.getNotifySender());
					msg.Body = theBody;
		
					smtp.Send(msg);
				}
				trace_logger.Exiting();

			}
			catch (Exception ex)
			{
				logger.Error("Exception thrown: {0}", ex.ToString());
			}

		}

		/// <summary>
		/// Resolves fileName inside directory or throws. The base path is normalized to end in
		/// exactly one separator, so "C:\\cache" cannot prefix-match "C:\\cache2\\x". With
		/// directory "C:\\t\\g" and name "..\\..\\x.xsn" the result is "C:\\x.xsn", which fails the
		/// case-insensitive prefix test. A rooted fileName is rejected the same way unless it
		/// already lies inside the directory.
		/// </summary>
		private static string GetPathInDirectory(string directory, string fileName)
		{
			string baseDir = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(Path.Combine(baseDir, fileName));
			if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
			{
				throw new ArgumentException(string.Format("The form name '{0}' is not a valid file name.", fileName));
			}
			return fullPath;
		}

		private XmlNamespaceManager LoadXmlNamespace(XmlDocument xmlDoc)
		{
			return LoadXmlNamespace(xmlDoc, null);
		}

		/// <summary>
		/// Only "xmlns:prefix" attributes on the root element are registered, so a default xmlns
		/// without a prefix is skipped. When h is given, it also receives each prefix mapped to its
		/// URI, and a repeated prefix overwrites the earlier entry.
		/// </summary>
		private XmlNamespaceManager LoadXmlNamespace(XmlDocument xmlDoc, Hashtable h)
		{
		    trace_logger.Entering();

		    XmlNamespaceManager nsMgr = new XmlNamespaceManager(xmlDoc.NameTable);
		    foreach (XmlAttribute attr in xmlDoc.DocumentElement.Attributes)
		    {
		        if (attr.Name.IndexOf("xmlns:") == 0)
		        {
		            string name = attr.Name.Substring(6);
		            nsMgr.AddNamespace(name, attr.Value);
		            if (h != null) h[name] = attr.Value;
		        }
		    }

		    trace_logger.Exiting();
		    return nsMgr;
		}

		/// <summary>
		/// Extracts into the directory that holds the XSN. With IgnoreInsidePath false, paths
		/// inside the cabinet are kept. Each name in cabinetFileList is extracted, and the
		/// FileFound handler registered here adds to that list.
		/// </summary>
		private void ExpandXsn(string theXsnFilename)
		{
			trace_logger.Entering();

			FileInfo fileInfo = new FileInfo(theXsnFilename);

			TCabinetFile cabinetFile = new TCabinetFile();
			cabinetFile.FileFound += new EventHandler(CabinetFile_FileFound);
			cabinetFile.IgnoreInsidePath = false;
			cabinetFile.OutputDirectory = fileInfo.DirectoryName;
			cabinetFile.Name = theXsnFilename;

			foreach (string filename in cabinetFileList)
			{
				cabinetFile.Extract(filename);
			}

			trace_logger.Exiting();
		}

		/// <summary>
		/// Performs the same extraction as the one-argument overload, then reads the
		/// "FormPreProcess" setting (default "yes") scoped to site, web and list. If the setting is
		/// affirmative, the form is preprocessed. When the setting is not affirmative, nothing
		/// further happens.
		/// </summary>
		private void ExpandXsn(string theFolderName, string theXsnFilename, SPFile file, bool asyncPreProcess)
		{
			trace_logger.Entering();

			//Get the span web
			SPWeb spWeb = SPControl.GetContextWeb(System.Web.HttpContext.Current);
			//Set List
			SPList selectedSPList = file.Item.ParentList;
			

			FileInfo fileInfo = new FileInfo(theXsnFilename);

			TCabinetFile cabinetFile = new TCabinetFile();
			cabinetFile.FileFound += new EventHandler(CabinetFile_FileFound);
			cabinetFile.IgnoreInsidePath = false;
			cabinetFile.OutputDirectory = fileInfo.DirectoryName;
			cabinetFile.Name = theXsnFilename;

			foreach (string filename in cabinetFileList)
			{
				cabinetFile.Extract(filename);
			}

			//Check if preprocess is for the farm alright
			ConfigurationSPImpl configurationSPImpl = new ConfigurationSPImpl();
			{
				if (SVUtility.IsAffirmative(configurationSPImpl.GetValue("FormPreProcess", "yes",
					spWeb.Site.ID.ToString(),
					spWeb.ID.ToString(),
					selectedSPList.ID.ToString())))
				{
				
	
					//Preprocess the form for better results
					int majorVersion = file.UIVersion;
					// Built the same way as the publish reference, so the preprocessing fetch
					// targets the version just uploaded.
					string formidentifier = spWeb.Site.ID.ToString() + ";" + spWeb.ID.ToString() + ";" + file.Item.ID.ToString() + ";" + majorVersion.ToString();
					//preprocess can take a long time, recommended to run it of the background
					if (asyncPreProcess)
					{
						// Only strings go to the worker: the web URL, the XSN path for the mail
						// text, and the current user's email as recipient. The worker builds its
						// own configuration context from the URL.
						ThreadPool.QueueUserWorkItem(new WaitCallback(PreProcessFormInBackground), new string[] { formidentifier, spWeb.Url, theXsnFilename, spWeb.CurrentUser.Email});
					} 
					else
					{				
						// Runs on the calling thread, so the publish request waits for it and
						// fails if it throws.
						PreProcessForm(new string[] { formidentifier, spWeb.Url });
					}
				}
			
				trace_logger.Exiting();
			
			}
		}

		/// <summary>
		/// The sender is cast to CabinetFile.TFile, so the handler expects only events raised for
		/// cabinet entries. Each found entry's full name is appended to cabinetFileList.
		/// </summary>
		private void CabinetFile_FileFound(Object sender, EventArgs e)
		{
			trace_logger.Entering();

			CabinetFile.TFile file = (CabinetFile.TFile)sender;

			cabinetFileList.Add(file.FullName);

			trace_logger.Exiting();
		}

		#endregion

		#region Services

		#region Metadata Definition

		/// <summary>
		/// Returns a DataSet with DocLibMetaData and FieldChoices, followed by either the form's
		/// view and data tables or the empty FormViews and FormData tables. Every failure is
		/// rethrown wrapped with a "GetMetaData Exception - " prefix.
		/// </summary>
		[WebMethod]
		public System.Data.DataSet getDocLibMetaData(string docTitle)
		{
			trace_logger.Entering();

			DataSet dataSet = new DataSet("ZenteVexWorkFlow");
			DataTable table = new DataTable("DocLibMetaData");
			DataTable table1 = new DataTable("FieldChoices");

			logger.Info("About to set up DataColumns for DocLibMetaData.");
			// Three read-only string columns: Title, Type and InternalName. The same pattern
			// continues below for FieldChoices.
			DataColumn dc = new DataColumn();
			dc.DataType = Type.GetType("System.String");
			dc.ColumnName = "Title";
			dc.ReadOnly = true;
			dc.Caption = "Title";
			dc.AutoIncrement = false;
			dc.Unique = false;
			table.Columns.Add(dc);
			dc = new DataColumn();
			dc.DataType = Type.GetType("System.String");
			dc.ColumnName = "Type";
			dc.ReadOnly = true;
			dc.Caption = "Type";
			dc.AutoIncrement = false;
			dc.Unique = false;
			table.Columns.Add(dc);
			dc = new DataColumn();
			dc.DataType = Type.GetType("System.String");
			dc.ColumnName = "InternalName";
			dc.ReadOnly = true;
			dc.Caption = "InternalName";
			dc.AutoIncrement = false;
			dc.Unique = false;
			table.Columns.Add(dc);

			logger.Info("About to set up DataColumns for FieldChoices.");
			dc = new DataColumn();
			dc.DataType = Type.GetType("System.String");
			dc.ColumnName = "FieldName";
			dc.ReadOnly = true;
			dc.Caption = "FieldName";
			dc.AutoIncrement = false;
			dc.Unique = false;
			table1.Columns.Add(dc);
			dc = new DataColumn();
			dc.DataType = Type.GetType("System.String");
			dc.ColumnName = "Choice";
			dc.ReadOnly = true;
			dc.Caption = "Choice";
			dc.AutoIncrement = false;
			dc.Unique = false;
			table1.Columns.Add(dc);

			bool isFormExList = false;

			try
			{
				SPWeb spWeb = SPControl.GetContextWeb(System.Web.HttpContext.Current);

				//Check for publish permission
				if (HasPublishPermission())
				{
						
					// Matches visible lists whose title equals docTitle exactly, using a
					// case-sensitive comparison. If none matches, the tables stay empty but are
					// still returned.
					SPListCollection spLists = spWeb.Lists;
					foreach (SPList spList in spLists)
					{
						logger.Info("About to check a list.");
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Processing list: {0}", spList.Title);
						}
						if (!spList.Hidden && docTitle == spList.Title)
						{
							logger.Info("About to process the list.");
							if (logger.IsDebugEnabled)
							{
								logger.Debug("List Title: {0}", spList.Title);
							}
													
							isFormExList = SVCoreUtility.IsFormExList(spList);
							SPFieldCollection fields = spList.Fields;

							Hashtable hashtable = new Hashtable();
							foreach (SPField field in fields)
							{
								// Visible fields that are not from the base type are included.
								// Base-type fields are included only when they are Title or
								// ContentType.
								if ((!field.Hidden && !field.FromBaseType) ||
									((field.Title == "Title" || field.InternalName == "Title" || field.InternalName == "ContentType") && field.FromBaseType))
								{
									if (logger.IsDebugEnabled)
									{
										logger.Debug("About to process the field '{0}'.", field.Title);
									}
									// Deduplicated by display title: when two fields share a
									// title, only the first one reached produces rows.
									if (!hashtable.Contains(field.Title))
									{
										hashtable.Add(field.Title, field.Title);

										if (
												(field.Type == SPFieldType.MultiChoice ||
												field.Type == SPFieldType.Choice)
											)
										{
											logger.Info("About to process choices.");

											// Choice values come from the field's schema XML at
											// /Field/CHOICES/CHOICE, one FieldChoices row per
											// choice.
											XmlDocument xmlDoc = new XmlDocument();
											xmlDoc.LoadXml(field.SchemaXml);
											XmlNodeList xmlNodeList = xmlDoc.SelectNodes("/Field/CHOICES/CHOICE");

											if (xmlNodeList != null && xmlNodeList.Count > 0)
											{

												foreach (XmlNode node in xmlNodeList)
												{
													DataRow dr1 = table1.NewRow();
													dr1["FieldName"] = field.Title;
													dr1["Choice"] = node.InnerText;
													if (logger.IsDebugEnabled)
													{
														logger.Debug("Adding choice '{0}'.", node.InnerText);
													}
													table1.Rows.Add(dr1);
												}
											}
										}

										DataRow dr = table.NewRow();
										dr["Title"] = field.Title;
										dr["InternalName"] = field.InternalName;
										dr["Type"] = field.TypeAsString;
										table.Rows.Add(dr);
									}
								}
								else
								{
									if (logger.IsDebugEnabled)
									{
										logger.Debug("Skipping field '{0}'.", field.Title);
									}

								}
							}
						}
					}
					// Added only when permission is granted. Otherwise the exception below is
					// wrapped by the outer catch.
					dataSet.Tables.Add(table);
				}
				else
				{
					throw new WFException("WFWorkflow - Insufficient access right");
				}

				dataSet.Tables.Add(table1);

				if (logger.IsDebugEnabled)
				{
					logger.Debug("Is FormEx List: {0}", isFormExList);
				}
				if (isFormExList)
				{

					logger.Info("About to process form library.");

					// Follows the publish naming, where list "Expense" comes from "Expense.xsn" in
					// the forms library. The identifier below matches the cache key built at
					// publish time for the current version.
					string xsnFilename = docTitle + ".xsn";

					if (logger.IsDebugEnabled)
					{
						logger.Debug("XSN Filename: {0}", xsnFilename);
					}
					logger.Info("About to get the XSN SPFile.");
					SPFile spFile = spWeb.GetFile(ZenteVex.SVCore.SVConstants.FORMSLIBRARY_NAME + "/" + xsnFilename);
					int majorVersion = spFile.UIVersion;
					string formidentifier = spWeb.Site.ID.ToString() + ";" + spWeb.ID.ToString() + ";" + spFile.Item.ID.ToString() + ";" + majorVersion.ToString();
					//Directory where the form is cached
					string formCacheDirectory = FormUtility.GetFormCacheDirectory(formidentifier);

					if (logger.IsDebugEnabled)
					{
						logger.Debug("Form Directory: {0}", formCacheDirectory);
					}

					logger.Info("About to invoke TemplateExists.");
					// Runs before getFormViews and getFormData, which both read from
					// formCacheDirectory.
					TemplateExists(spFile, formCacheDirectory, xsnFilename);
					logger.Info("Invoked TemplateExists.");
					
					logger.Info("About to invoke getFormViews.");
					DataTable dataTable = getFormViews(formCacheDirectory, xsnFilename);
					logger.Info("Invoked getFormViews.");
					dataSet.Tables.Add(dataTable);

					logger.Info("About to invoke getFormData.");
					DataTable dataTable1 = getFormData(formCacheDirectory, xsnFilename);
					logger.Info("Invoked getFormData.");
					dataSet.Tables.Add(dataTable1);
				}
				else
				{
					// Empty placeholder tables keep the DataSet at four tables for lists that are
					// not form lists.
					dataSet.Tables.Add(new DataTable("FormViews"));
					dataSet.Tables.Add(new DataTable("FormData"));
				}
			}
			catch (Exception ex)
			{
				// The original exception is kept as the inner exception while the message gets a
				// fixed prefix.
				Exception ex1 = new Exception("GetMetaData Exception - " + ex.Message, ex);
				throw ex1;
			}

			trace_logger.Exiting();

			return dataSet;
		}



		#endregion


		#endregion
	}
}
