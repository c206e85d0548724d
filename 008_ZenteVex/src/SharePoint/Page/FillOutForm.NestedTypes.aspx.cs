/*
 * Copies a form's attachments into a per-request temporary directory so that later form processing
 * can read them as local files. Both copier classes read the page's request, temporary directory
 * and web through a shared PageScope. They append every file they write to an ArrayList and record
 * each existing attachment in a Hashtable of SVExisting* keys, which the caller merges into its
 * key/value pairs. Existing attachments are listed in an XML form state posted under a key ending
 * in "_externalformxml", and they are fetched from the web only when the request carries no
 * ReferenceId. FillOutFormType is a short-backed enum listing the kinds of form load.
 */
using System;
using System.Collections;
using System.IO;
using System.Web;
using System.Xml;
using Microsoft.SharePoint;
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.SharePoint.Page
{
	public partial class FillOutFormPage : AssignmentPageCommon
	{
		private sealed partial class AttachmentCopier
		{
			/// <summary>
			/// Saves each uploaded file under its bare name in the temporary directory, then runs
			/// the same form state walk as ExistingAttachmentCopier; pageScope, theFiles,
			/// theAttachmentFiles and theNewKeyValuePairs must all be set before the call.
			/// </summary>
			public void CopyAttachments()
			{
				for (int i = 0; i < theFiles.Count; i++)
				{
					if (theFiles[i].FileName != null && theFiles[i].FileName.Length > 0)
					{
						// FileInfo.Name drops any client path, so a posted name such as
						// C:\docs\a.txt is saved as a.txt; uploads with a null or empty name are
						// skipped.
						string fileName = new FileInfo(theFiles[i].FileName).Name;
						string tempFilePath = pageScope.theTempDirectory + "\\" + fileName;
						theFiles[i].SaveAs(tempFilePath);
						theAttachmentFiles.Add(tempFilePath);
					}
				}
				logger.Info("About to copy existing attachments in the copy form case.");
				// Existing attachments are pulled from the form state only when no ReferenceId is
				// posted; otherwise only the uploads above are copied.
				if (pageScope.page.Request["ReferenceId"] == null || pageScope.page.Request["ReferenceId"].Length == 0)
				{
					logger.Info("About to process the external form state to get the attachment information.");
					IEnumerator enumerator = pageScope.page.Request.Params.Keys.GetEnumerator();
					try
					{
						while (enumerator.MoveNext())
						{
							string formStateKey = (string)enumerator.Current;
							if (formStateKey == null || !formStateKey.EndsWith("_externalformxml"))
							{
								continue;
							}
							logger.Info("Found the external form state.");
							if (logger.IsDebugEnabled)
							{
								logger.Debug("Form state key: {0}", formStateKey);
							}
							logger.Info("About to process the attachments.");
							if (pageScope.page.Request[formStateKey] == null || pageScope.page.Request[formStateKey].Length <= 0)
							{
								break;
							}
							XmlDocument xmlDocument = new XmlDocument();
							xmlDocument.XmlResolver = null;
							xmlDocument.LoadXml(pageScope.page.Request[formStateKey]);
							XmlNode xmlNode = xmlDocument.SelectSingleNode("/ExternalFormState/AttachmentUrlPrefix");
							if (xmlNode == null)
							{
								break;
							}
							string urlPrefix = xmlNode.Attributes["url"].Value;
							XmlNodeList xmlNodeList = xmlDocument.SelectNodes("/ExternalFormState/Attachments/Attachment");
							if (xmlNodeList == null)
							{
								break;
							}
							int bindingCount = 0;
							Hashtable bindingIndexes = new Hashtable();
							Hashtable bindingAttachmentCounts = new Hashtable();
							foreach (XmlNode item in xmlNodeList)
							{
								int bindingIndex = 0;
								string binding = item.Attributes["Binding"].Value;
								if (bindingIndexes[binding] != null)
								{
									bindingIndex = (int)bindingIndexes[binding];
								}
								else
								{
									bindingIndexes[binding] = bindingCount;
									bindingIndex = bindingCount;
									bindingCount++;
								}
								int attachmentIndex = 0;
								if (bindingAttachmentCounts[binding] != null)
								{
									attachmentIndex = (int)bindingAttachmentCounts[binding];
								}
								bindingAttachmentCounts[binding] = attachmentIndex + 1;
								theNewKeyValuePairs["SVExistingIndex_" + attachmentIndex + "_" + bindingIndex] = attachmentIndex.ToString();
								theNewKeyValuePairs["SVExistingBinding_" + attachmentIndex + "_" + bindingIndex] = binding;
								string attachmentPath = pageScope.theTempDirectory + "\\" + Path.GetFileName(item.Attributes["Name"].Value);
								SPFile file = pageScope.theWeb.GetFile(urlPrefix + item.Attributes["Name"].Value);
								byte[] buffer = file.OpenBinary();
								SVUtility.WriteFileBinary(attachmentPath, buffer);
								theAttachmentFiles.Add(attachmentPath);
								theNewKeyValuePairs["SVExistingFilename_" + attachmentIndex + "_" + bindingIndex] = attachmentPath;
							}
							if (!logger.IsDebugEnabled)
							{
								break;
							}
							logger.Debug("New Hashtable: {0}", LogUtility.GetString(theNewKeyValuePairs));
							break;
						}
					}
					finally
					{
						IDisposable disposable = enumerator as IDisposable;
						if (disposable != null)
						{
							disposable.Dispose();
						}
					}
				}
				logger.Info("Copied existing attachments in the copy form case.");
			}
		}

		// The load's state that the attachment copiers share: the page, its temporary
		// directory and its web.
		private sealed class PageScope
		{
			public FillOutFormPage page;

			/// <summary>
			/// Directory path without a trailing separator; the copiers append a backslash and the
			/// file name.
			/// </summary>
			public string theTempDirectory;

			public SPWeb theWeb;
		}

		private sealed partial class AttachmentCopier
		{
			public PageScope pageScope;

			public HttpFileCollection theFiles;

			/// <summary>
			/// Receives the full temporary path of every file written, uploads first and existing
			/// attachments after them.
			/// </summary>
			public ArrayList theAttachmentFiles;

			/// <summary>
			/// Receives the SVExisting* keys built for each existing attachment; the caller copies
			/// them into its key/value collection.
			/// </summary>
			public Hashtable theNewKeyValuePairs;
		}

		private sealed class ExistingAttachmentCopier
		{
			public PageScope pageScope;

			public Hashtable theNewKeyValuePairs;

			public ArrayList theAttachmentFiles;

			/// <summary>
			/// Fetches each attachment listed in the posted external form state from the web,
			/// writes it to the temporary directory and records its index, binding and local path
			/// under SVExisting* keys. Nothing is fetched when a ReferenceId is posted.
			/// </summary>
			public void CopyExistingAttachments()
			{
				logger.Info("About to copy existing attachments in the copy form case.");
				if (pageScope.page.Request["ReferenceId"] == null || pageScope.page.Request["ReferenceId"].Length == 0)
				{
					logger.Info("About to process the external form state to get the attachment information.");
					// The parameter keys are walked by hand, and the enumerator is disposed in the
					// finally block just as a foreach would dispose it.
					IEnumerator enumerator = pageScope.page.Request.Params.Keys.GetEnumerator();
					try
					{
						// Only the first key ending in "_externalformxml" is used: every path
						// after that key is found leaves the loop with break, whether or not any
						// attachments were copied.
						while (enumerator.MoveNext())
						{
							string formStateKey = (string)enumerator.Current;
							if (formStateKey == null || !formStateKey.EndsWith("_externalformxml"))
							{
								continue;
							}
							logger.Info("Found the external form state.");
							if (logger.IsDebugEnabled)
							{
								logger.Debug("Form state key: {0}", formStateKey);
							}
							logger.Info("About to process the attachments.");
							if (pageScope.page.Request[formStateKey] == null || pageScope.page.Request[formStateKey].Length <= 0)
							{
								break;
							}
							XmlDocument xmlDocument = new XmlDocument();
							// With no resolver, LoadXml does not fetch external DTDs or entities
							// referenced by the posted XML; malformed XML throws XmlException out
							// of this method.
							xmlDocument.XmlResolver = null;
							xmlDocument.LoadXml(pageScope.page.Request[formStateKey]);
							XmlNode xmlNode = xmlDocument.SelectSingleNode("/ExternalFormState/AttachmentUrlPrefix");
							if (xmlNode == null)
							{
								break;
							}
							// The prefix is joined directly to each attachment's Name to form the
							// URL passed to GetFile. A missing url attribute throws
							// NullReferenceException, and so does a missing Binding or Name
							// attribute below.
							string urlPrefix = xmlNode.Attributes["url"].Value;
							XmlNodeList xmlNodeList = xmlDocument.SelectNodes("/ExternalFormState/Attachments/Attachment");
							if (xmlNodeList == null)
							{
								break;
							}
							// Each distinct binding gets the next index in first-seen order, and
							// each attachment gets the next count within its binding. For bindings
							// A, A, B the keys end in _0_0, _1_0 and _0_1.
							int bindingCount = 0;
							Hashtable bindingIndexes = new Hashtable();
							Hashtable bindingAttachmentCounts = new Hashtable();
							foreach (XmlNode item in xmlNodeList)
							{
								int bindingIndex = 0;
								string binding = item.Attributes["Binding"].Value;
								if (bindingIndexes[binding] != null)
								{
									bindingIndex = (int)bindingIndexes[binding];
								}
								else
								{
									bindingIndexes[binding] = bindingCount;
									bindingIndex = bindingCount;
									bindingCount++;
								}
								int attachmentIndex = 0;
								if (bindingAttachmentCounts[binding] != null)
								{
									attachmentIndex = (int)bindingAttachmentCounts[binding];
								}
								bindingAttachmentCounts[binding] = attachmentIndex + 1;
								theNewKeyValuePairs["SVExistingIndex_" + attachmentIndex + "_" + bindingIndex] = attachmentIndex.ToString();
								theNewKeyValuePairs["SVExistingBinding_" + attachmentIndex + "_" + bindingIndex] = binding;
								// Only the last path segment of Name names the local file, while
								// the full Name goes into the URL: Name sub/a.doc is read from the
								// prefix plus sub/a.doc and written as a.doc.
								string attachmentPath = pageScope.theTempDirectory + "\\" + Path.GetFileName(item.Attributes["Name"].Value);
								SPFile file = pageScope.theWeb.GetFile(urlPrefix + item.Attributes["Name"].Value);
								byte[] buffer = file.OpenBinary();
								SVUtility.WriteFileBinary(attachmentPath, buffer);
								theAttachmentFiles.Add(attachmentPath);
								theNewKeyValuePairs["SVExistingFilename_" + attachmentIndex + "_" + bindingIndex] = attachmentPath;
							}
							if (!logger.IsDebugEnabled)
							{
								break;
							}
							logger.Debug("New Hashtable: {0}", LogUtility.GetString(theNewKeyValuePairs));
							break;
						}
					}
					finally
					{
						IDisposable disposable = enumerator as IDisposable;
						if (disposable != null)
						{
							disposable.Dispose();
						}
					}
				}
				logger.Info("Copied existing attachments in the copy form case.");
			}
		}

		/// <summary>
		/// Backed by short, so the members number from Pre = 0 to Unknown = 6 in declaration order.
		/// </summary>
		private enum FillOutFormType : short
		{
			Pre,
			Assignment,
			Post,
			Status,
			Resubmit,
			New,
			Unknown
		}
	}
}
