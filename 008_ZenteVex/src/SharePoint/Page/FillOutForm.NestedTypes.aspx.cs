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
			public void CopyAttachments()
			{
				for (int i = 0; i < theFiles.Count; i++)
				{
					if (theFiles[i].FileName != null && theFiles[i].FileName.Length > 0)
					{
						string fileName = new FileInfo(theFiles[i].FileName).Name;
						string text = pageScope.theTempDirectory + "\\" + fileName;
						theFiles[i].SaveAs(text);
						theAttachmentFiles.Add(text);
					}
				}
				logger.Info("About to copy existing attachments in the copy form case.");
				if (pageScope.page.Request["ReferenceId"] == null || pageScope.page.Request["ReferenceId"].Length == 0)
				{
					logger.Info("About to process the external form state to get the attachment information.");
					IEnumerator enumerator = pageScope.page.Request.Params.Keys.GetEnumerator();
					try
					{
						while (enumerator.MoveNext())
						{
							string text2 = (string)enumerator.Current;
							if (text2 == null || !text2.EndsWith("_externalformxml"))
							{
								continue;
							}
							logger.Info("Found the external form state.");
							if (logger.IsDebugEnabled)
							{
								logger.Debug("Form state key: {0}", text2);
							}
							logger.Info("About to process the attachments.");
							if (pageScope.page.Request[text2] == null || pageScope.page.Request[text2].Length <= 0)
							{
								break;
							}
							XmlDocument xmlDocument = new XmlDocument();
							xmlDocument.XmlResolver = null;
							xmlDocument.LoadXml(pageScope.page.Request[text2]);
							XmlNode xmlNode = xmlDocument.SelectSingleNode("/ExternalFormState/AttachmentUrlPrefix");
							if (xmlNode == null)
							{
								break;
							}
							string value = xmlNode.Attributes["url"].Value;
							XmlNodeList xmlNodeList = xmlDocument.SelectNodes("/ExternalFormState/Attachments/Attachment");
							if (xmlNodeList == null)
							{
								break;
							}
							int num = 0;
							Hashtable hashtable = new Hashtable();
							Hashtable hashtable2 = new Hashtable();
							foreach (XmlNode item in xmlNodeList)
							{
								int num2 = 0;
								string value2 = item.Attributes["Binding"].Value;
								if (hashtable[value2] != null)
								{
									num2 = (int)hashtable[value2];
								}
								else
								{
									hashtable[value2] = num;
									num2 = num;
									num++;
								}
								int num3 = 0;
								if (hashtable2[value2] != null)
								{
									num3 = (int)hashtable2[value2];
								}
								hashtable2[value2] = num3 + 1;
								theNewKeyValuePairs["SVExistingIndex_" + num3 + "_" + num2] = num3.ToString();
								theNewKeyValuePairs["SVExistingBinding_" + num3 + "_" + num2] = value2;
								string text3 = pageScope.theTempDirectory + "\\" + Path.GetFileName(item.Attributes["Name"].Value);
								SPFile file = pageScope.theWeb.GetFile(value + item.Attributes["Name"].Value);
								byte[] buffer = file.OpenBinary();
								SVUtility.WriteFileBinary(text3, buffer);
								theAttachmentFiles.Add(text3);
								theNewKeyValuePairs["SVExistingFilename_" + num3 + "_" + num2] = text3;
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

			public string theTempDirectory;

			public SPWeb theWeb;
		}

		private sealed partial class AttachmentCopier
		{
			public PageScope pageScope;

			public HttpFileCollection theFiles;

			public ArrayList theAttachmentFiles;

			public Hashtable theNewKeyValuePairs;
		}

		private sealed class ExistingAttachmentCopier
		{
			public PageScope pageScope;

			public Hashtable theNewKeyValuePairs;

			public ArrayList theAttachmentFiles;

			public void CopyExistingAttachments()
			{
				logger.Info("About to copy existing attachments in the copy form case.");
				if (pageScope.page.Request["ReferenceId"] == null || pageScope.page.Request["ReferenceId"].Length == 0)
				{
					logger.Info("About to process the external form state to get the attachment information.");
					IEnumerator enumerator = pageScope.page.Request.Params.Keys.GetEnumerator();
					try
					{
						while (enumerator.MoveNext())
						{
							string text2 = (string)enumerator.Current;
							if (text2 == null || !text2.EndsWith("_externalformxml"))
							{
								continue;
							}
							logger.Info("Found the external form state.");
							if (logger.IsDebugEnabled)
							{
								logger.Debug("Form state key: {0}", text2);
							}
							logger.Info("About to process the attachments.");
							if (pageScope.page.Request[text2] == null || pageScope.page.Request[text2].Length <= 0)
							{
								break;
							}
							XmlDocument xmlDocument = new XmlDocument();
							xmlDocument.XmlResolver = null;
							xmlDocument.LoadXml(pageScope.page.Request[text2]);
							XmlNode xmlNode = xmlDocument.SelectSingleNode("/ExternalFormState/AttachmentUrlPrefix");
							if (xmlNode == null)
							{
								break;
							}
							string value = xmlNode.Attributes["url"].Value;
							XmlNodeList xmlNodeList = xmlDocument.SelectNodes("/ExternalFormState/Attachments/Attachment");
							if (xmlNodeList == null)
							{
								break;
							}
							int num = 0;
							Hashtable hashtable = new Hashtable();
							Hashtable hashtable2 = new Hashtable();
							foreach (XmlNode item in xmlNodeList)
							{
								int num2 = 0;
								string value2 = item.Attributes["Binding"].Value;
								if (hashtable[value2] != null)
								{
									num2 = (int)hashtable[value2];
								}
								else
								{
									hashtable[value2] = num;
									num2 = num;
									num++;
								}
								int num3 = 0;
								if (hashtable2[value2] != null)
								{
									num3 = (int)hashtable2[value2];
								}
								hashtable2[value2] = num3 + 1;
								theNewKeyValuePairs["SVExistingIndex_" + num3 + "_" + num2] = num3.ToString();
								theNewKeyValuePairs["SVExistingBinding_" + num3 + "_" + num2] = value2;
								string text3 = pageScope.theTempDirectory + "\\" + Path.GetFileName(item.Attributes["Name"].Value);
								SPFile file = pageScope.theWeb.GetFile(value + item.Attributes["Name"].Value);
								byte[] buffer = file.OpenBinary();
								SVUtility.WriteFileBinary(text3, buffer);
								theAttachmentFiles.Add(text3);
								theNewKeyValuePairs["SVExistingFilename_" + num3 + "_" + num2] = text3;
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
