/*
 * Collects uploaded and previously saved attachment files for a form submission, stores them on a
 * list item or through a remote loader, and keeps an XML manifest in step with them, holding Name,
 * Index, Binding and AssignmentId for each file. The constructor loads that manifest and reads the
 * SVFilename_, SVIndex_ and SVBinding_ form values into lookup maps. SavePostedFiles and
 * AddExistingFiles then append to four position-aligned lists of names, indexes, bindings and temp
 * paths. AddAttachmentsToListItem or ProcessAttachments consume those lists and append manifest
 * entries, which callers read through AttachmentXml. CleanupTempFiles deletes every path gathered
 * in the temp list, so it belongs after the files have been stored.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Web;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using ZenteVex.Core;
using ZenteVex.Form;
using SV=ZenteVex.SVCore.SVCoreUtility;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.SharePoint.Page
{
	public class AttachmentProcessor
	{
		private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// One past the highest numeric index among the posted SVIndex_ values; SavePostedFiles
		/// hands out successive values from it to re-added existing files.
		/// </summary>
		private int theNextIndex;
		/// <summary>
		/// The path maps hold entries under both full path and bare name, because the constructor
		/// writes both. The FileName maps are filled only for existing files in SavePostedFiles, so
		/// lookups try one kind and fall back to the other.
		/// </summary>
		private Hashtable theFilePathToIndexMap = new Hashtable();
		private Hashtable theFileNameToIndexMap = new Hashtable();
		private Hashtable theFileNameToBindingMap = new Hashtable();
		private Hashtable theFilePathToBindingMap = new Hashtable();
		/// <summary>
		/// Groups bare file names by binding; ProcessAttachments uses it to find the files behind
		/// each attachment control.
		/// </summary>
		private Hashtable theBindingToFilesMap = new Hashtable();
		/// <summary>
		/// These four lists are parallel: entry i of each describes the same file, and
		/// UpdateAttachmentXml pairs them by position, so every add touches all four together.
		/// </summary>
		private ArrayList theFilenames = new ArrayList();
		private ArrayList theIndexes = new ArrayList();
		private ArrayList theBindings = new ArrayList();
		private ArrayList theTempFilenames = new ArrayList();
		/// <summary>
		/// Maps a bare name to the path holding its content, so ProcessAttachments can find the
		/// file to upload by name; a later file of the same name overwrites the entry.
		/// </summary>
		private Hashtable theFileNameToTempFilenameMap = new Hashtable();
		private DateTime timerNow;
		private IKeyValuePairCollection keyValuePairs;
		private XmlDocument attachmentXml;
		public XmlDocument AttachmentXml { get { return attachmentXml; } }


		public AttachmentProcessor(SPWeb theWeb, string theReferenceId, IForm theForm, IKeyValuePairCollection theKeyValuePairs, DateTime theTimerNow)
		{
			trace_logger.Entering();
			keyValuePairs = theKeyValuePairs;
			timerNow = theTimerNow;

			// Load the Attachment XML file.
			logger.Info("About to load the attachment XML.");
			// With no reference ID an empty Attachments root is built, so the later /Attachments
			// lookups always find a node.
			attachmentXml = null;
			string theAttachmentXml;
			if (theReferenceId != null && theReferenceId.Length > 0)
			{
				theAttachmentXml = theForm.GetAttachmentXml(theReferenceId, theWeb.Url);
				attachmentXml = new XmlDocument();
				attachmentXml.LoadXml(theAttachmentXml);
			}
			if (attachmentXml == null)
			{
				attachmentXml = new XmlDocument();
				attachmentXml.LoadXml("<?xml version=\"1.0\"?><Attachments></Attachments>");
			}
			logger.Info("Loaded the attachment XML.");
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Attachment XML: {0}", SVUtility.GetString(attachmentXml));
			}

			// Load the mapping of destination file paths and binding elements, if any.
			// Also load the index for the file if we have it.
			string theFilenameKeyPrefix = "SVFilename_";
			foreach (string aKey in keyValuePairs.GetKeys())
			{
				if (aKey.StartsWith(theFilenameKeyPrefix))
				{
					logger.Info("Key starts with 'SVFilename_'.");
					string theKeyId = aKey.Substring(theFilenameKeyPrefix.Length);
					// For key SVFilename_7 the index comes from SVIndex_7. An index of the form
					// N_M counts by M, a plain one by itself: '2' then '1_4' leave theNextIndex at
					// max(3, 5) = 5.
					string theIndex = keyValuePairs.GetValue("SVIndex_" + theKeyId);
					if (theIndex.Contains("_"))
					{
						theNextIndex = Math.Max(theNextIndex, Convert.ToInt32(theIndex.Split(new char[] {'_'})[1]) + 1);
					}
					else
					{
						theNextIndex = Math.Max(theNextIndex, Convert.ToInt32(theIndex) + 1);
					}
					if (logger.IsDebugEnabled)
					{
						logger.Debug("SVIndex_{0} = '{1}'", theKeyId, theIndex);
					}
					string thePath = keyValuePairs.GetValue(aKey);
					string theName = new FileInfo(thePath).Name;
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Filename: {0}", theName);
					}
					theFilePathToIndexMap[thePath] = theIndex;
					theFilePathToIndexMap[theName] = theIndex;

					string theBinding = keyValuePairs.GetValue("SVBinding_" + theKeyId);
					if (logger.IsDebugEnabled)
					{
						logger.Debug("SVBinding_{0} = '{1}'", theKeyId, theBinding);
					}
					theFilePathToBindingMap[thePath] = theBinding;
					theFilePathToBindingMap[theName] = theBinding;

					// The per-binding list is created on first use, so files sharing a binding
					// accumulate in one list.
					IList theFileCollection = (IList)theBindingToFilesMap[theBinding];
					if (theFileCollection == null)
					{
						theFileCollection = new ArrayList();
						theBindingToFilesMap[theBinding] = theFileCollection;
					}
					theFileCollection.Add(theName);
				}
			}
			if (logger.IsDebugEnabled)
			{
				logger.Debug("theFilePathToIndexMap: {0}", LogUtility.GetString(theFilePathToIndexMap));
				logger.Debug("theFilePathToIndexMap: {0}", LogUtility.GetString(theFilePathToIndexMap));
				logger.Debug("theFilePathToBindingMap: {0}", LogUtility.GetString(theFilePathToBindingMap));
				logger.Debug("theBindingToFilesMap: {0}", LogUtility.GetString(theBindingToFilesMap));
			}
			trace_logger.Exiting();
		}
		/// <summary>
		/// Copies each non-empty upload to a new temporary file and records it in the parallel
		/// lists. It then re-adds the files named by SVExistingFilename_ keys unless an
		/// SVExistingAttachmentDelete_ value names them. It relies on the constructor's maps for
		/// each upload's index and binding.
		/// </summary>
		public void SavePostedFiles(HttpFileCollection theFiles)
		{
			trace_logger.Entering();

			// Save the uploaded files to a temporary location.
			logger.Info("About to save the uploaded files.");

			if (timer_logger.IsDebugEnabled)
			{
				timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Before saving files");
			}

			SVCore.SVCoreUtility.RunWithElevatedPrivileges(
				delegate()
				{
		
				for (int i = 0; i < theFiles.Count; i++)
				{
					if (theFiles[i].FileName != null && theFiles[i].FileName.Length > 0)
					{
						if (theFiles[i].ContentLength > 0)
						{
							// GetTempFileName creates a new uniquely named empty file, which
							// SaveAs then overwrites with the upload.
							string theTempFilename = Path.GetTempFileName();
							string theName = new FileInfo(theFiles[i].FileName).Name;
							theFilenames.Add(theName);
							// Index and binding are looked up by the client-sent file name first,
							// then by bare name; a file matching neither gets null in both lists.
							if (theFilePathToIndexMap[theFiles[i].FileName] != null)
							{
								theIndexes.Add(theFilePathToIndexMap[theFiles[i].FileName]);
							}
							else
							{
								theIndexes.Add(theFileNameToIndexMap[theName]);
							}
							if (theFilePathToBindingMap[theFiles[i].FileName] != null)
							{
								theBindings.Add(theFilePathToBindingMap[theFiles[i].FileName]);
							}
							else
							{
								theBindings.Add(theFileNameToBindingMap[theName]);
							}
							theTempFilenames.Add(theTempFilename);
							theFileNameToTempFilenameMap[theName] = theTempFilename;
							theFiles[i].SaveAs(theTempFilename);
						}
						else
						{
							logger.Warn("The attachment file '{0}' is empty.  SharePoint does not allow empty files as attachments.", theFiles[i].FileName);
						}
					}
				}
				} );
			// Process the existing attachments.
			Hashtable theDeleteMap = new Hashtable();
			// The delete set is keyed by each SVExistingAttachmentDelete_ value and matched below
			// against bare file names.
			string theDeletePrefix = "SVExistingAttachmentDelete_";
			foreach (string aKey in keyValuePairs.GetKeys())
			{
				if (aKey.StartsWith(theDeletePrefix))
				{
					logger.Info("Key starts with 'SVExistingAttachmentDelete_'.");
					string theName = keyValuePairs.GetValue("SVExistingAttachmentDelete_" + aKey.Substring(theDeletePrefix.Length));
					theDeleteMap[theName] = true;
				}
			}
			string theExistingFilenamePrefix = "SVExistingFilename_";
			foreach (string aKey in keyValuePairs.GetKeys())
			{
				if (aKey.StartsWith(theExistingFilenamePrefix))
				{
					logger.Info("Key starts with 'SVExistingFilename_'.");
					string theKeyId = aKey.Substring(theExistingFilenamePrefix.Length);
					string theIndex = keyValuePairs.GetValue("SVExistingIndex_" + theKeyId);
					if (logger.IsDebugEnabled)
					{
						logger.Debug("SVExistingIndex_{0} = '{1}'", theKeyId, theIndex);
					}
					// For existing files the posted value is already a path to the content, so it
					// goes straight into the temp list and CleanupTempFiles deletes it as well.
					string theTempFilename = keyValuePairs.GetValue(aKey);
					string theName = new FileInfo(theTempFilename).Name;
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Name: {0}", theName);
						logger.Debug("Temp Filename: {0}", theTempFilename);
					}
					if (theDeleteMap[theName] != null)
					{
						logger.Info("File is being excluded because it was deleted by the user.");
						continue;
					}
					theFilenames.Add(theName);
					theTempFilenames.Add(theTempFilename);
					// Kept files get fresh plain indexes in the order met, e.g. with theNextIndex
					// 5 two kept files become 5 and 6; the posted SVExistingIndex_ value is only
					// logged.
					int theNewIndex = theNextIndex++;
					theIndexes.Add(theNewIndex.ToString());
					theFileNameToTempFilenameMap[theName] = theTempFilename;
					theFilePathToIndexMap[theTempFilename] = theNewIndex.ToString();
					theFileNameToIndexMap[theName] = theNewIndex.ToString();

					string theBinding = keyValuePairs.GetValue("SVExistingBinding_" + theKeyId);
					if (logger.IsDebugEnabled)
					{
						logger.Debug("SVExistingBinding_{0} = '{1}'", theKeyId, theBinding);
					}
					theBindings.Add(theBinding);
					theFilePathToBindingMap[keyValuePairs.GetValue(aKey)] = theBinding;
					theFileNameToBindingMap[theName] = theBinding;

					IList theFileCollection = (IList)theBindingToFilesMap[theBinding];
					if (theFileCollection == null)
					{
						theFileCollection = new ArrayList();
						theBindingToFilesMap[theBinding] = theFileCollection;
					}
					theFileCollection.Add(theName);
				}
			}
			if (timer_logger.IsDebugEnabled)
			{
				timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "After saving files");
			}
			logger.Info("Saved the uploaded files.");
			trace_logger.Exiting();
		}
		/// <summary>
		/// Appends caller-supplied paths to the parallel lists, looking up index and binding by
		/// full path first, then by bare name. Each path is stored as its own temp path, so
		/// CleanupTempFiles deletes it too. A null or empty list adds nothing.
		/// </summary>
		public void AddExistingFiles(IList theAttachmentFiles)
		{
			trace_logger.Entering();

			// Handle the existing attachment files.
			if (theAttachmentFiles != null && theAttachmentFiles.Count > 0)
			{
				for (int i = 0; i < theAttachmentFiles.Count; i++)
				{
					string theName = new FileInfo((string)theAttachmentFiles[i]).Name;
					theTempFilenames.Add(theAttachmentFiles[i]);
					theFilenames.Add(theName);
					if (theFilePathToIndexMap[theAttachmentFiles[i]] != null)
					{
						theIndexes.Add(theFilePathToIndexMap[theAttachmentFiles[i]]);
					}
					else
					{
						theIndexes.Add(theFileNameToIndexMap[theName]);
					}
					if (theFilePathToBindingMap[theAttachmentFiles[i]] != null)
					{
						theBindings.Add(theFilePathToBindingMap[theAttachmentFiles[i]]);
					}
					else
					{
						theBindings.Add(theFileNameToBindingMap[theName]);
					}
					theFileNameToTempFilenameMap[theName] = theAttachmentFiles[i];
				}
			}
			trace_logger.Exiting();
		}
		/// <summary>
		/// Stores every collected file on the list item and keeps the names
		/// SVUtility.AddAttachments returns in place of the collected ones, then appends manifest
		/// entries for them.
		/// </summary>
		public void AddAttachmentsToListItem(SPListItem theListItem, long theAssignmentId)
		{
			trace_logger.Entering();

			theFilenames = new ArrayList(SVUtility.AddAttachments(theListItem, theFilenames, theTempFilenames, false));
			UpdateAttachmentXml(theAssignmentId);

			trace_logger.Exiting();
		}
		/// <summary>
		/// Appends one Attachment element per entry of theFilenames, taking index and binding from
		/// the same position in theIndexes and theBindings. It only appends; ProcessAttachments
		/// removes old elements of datastore files before calling it.
		/// </summary>
		private void UpdateAttachmentXml(long theAssignmentId)
		{
			trace_logger.Entering();
			if (timer_logger.IsDebugEnabled)
			{
				timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Before UpdateAttachmentXml");
			}
			XmlNode attachmentsNode = attachmentXml.SelectSingleNode("/Attachments");
			try
			{
				for (int i = 0; i < theFilenames.Count; i++)
				{
					string theName = (string)theFilenames[i];
					string theIndex = (string)theIndexes[i];
					string theBinding = (string)theBindings[i];
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Name: {0}", theName);
						logger.Debug("Index: {0}", theIndex);
						logger.Debug("Binding: {0}", theBinding);
					}
					XmlNode anAttachment = attachmentXml.CreateElement("Attachment");
					XmlAttribute theAttribute;
					theAttribute = attachmentXml.CreateAttribute("Name");
					theAttribute.Value = theName;
					anAttachment.Attributes.Append(theAttribute);
					theAttribute = attachmentXml.CreateAttribute("Index");
					theAttribute.Value = theIndex;
					anAttachment.Attributes.Append(theAttribute);
					theAttribute = attachmentXml.CreateAttribute("Binding");
					theAttribute.Value = theBinding;
					anAttachment.Attributes.Append(theAttribute);
					theAttribute = attachmentXml.CreateAttribute("AssignmentId");
					theAttribute.Value = theAssignmentId.ToString();
					anAttachment.Attributes.Append(theAttribute);
					attachmentsNode.AppendChild(anAttachment);
					// Each new element's binding group is renumbered as soon as the element joins
					// the manifest.
					ReorderAttachmentIndex(anAttachment, true);
				}
			}
			catch (Exception ex)
			{
				logger.Error("Exception thrown: {0}", ex.ToString());
				throw ex;
			}

			if (timer_logger.IsDebugEnabled)
			{
				timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "After UpdateAttachmentXml");
			}
			if (logger.IsDebugEnabled)
			{
				logger.Debug("New Attachment XML: {0}", SVUtility.GetString(attachmentXml));
			}
			trace_logger.Exiting();
		}
		/// <summary>
		/// Splits the bound files by attachment control: files of a control whose AllowReplacement
		/// is "-1" go to the loader with true, all others with false. When the form has attachment
		/// controls, files named by SVAttachmentDelete_ and SVExistingAttachmentDelete_ values are
		/// first deleted remotely and from the manifest. Each group then replaces theFilenames,
		/// theIndexes and theBindings before UpdateAttachmentXml runs.
		/// </summary>
		public void ProcessAttachments(FormZombie fz, RemoteInterfaceFactory remoteFactory, SPWeb theWeb, string theReferenceId, long theAssignmentId)
		{
			trace_logger.Entering();

			ArrayList theNewFilesDatastore = new ArrayList();
			ArrayList theNewFilesNodatastore = new ArrayList();
			if (fz.AttachmentControls.Count > 0)
			{
				// Sort the new files by whether their control stores them in the datastore.
				for (int i = 0, j = fz.AttachmentControls.Count; i < j; i++)
				{
					Hashtable theControl = (Hashtable)fz.AttachmentControls[i];
					// Controls find their files through the xd:binding value; a control with no
					// files under its binding adds nothing.
					string theBinding = (string)theControl["xd:binding"];
					IList theFileCollection = (IList)theBindingToFilesMap[theBinding];
					if (theFileCollection != null)
					{
						if ((string)theControl["AllowReplacement"] == "-1")
						{
							theNewFilesDatastore.AddRange(theFileCollection);
						}
						else
						{
							theNewFilesNodatastore.AddRange(theFileCollection);
						}
					}
				}
		
				// Handle files which were deleted.
				IList theFiles;
				theFiles = new ArrayList();
				string theDeletePrefix = "SVAttachmentDelete_";
				foreach (string aKey in keyValuePairs.GetKeys())
				{
					if (aKey.StartsWith(theDeletePrefix))
					{
						logger.Info("Key starts with 'SVAttachmentDelete_'.");
						string theFile = keyValuePairs.GetValue("SVAttachmentDelete_" + aKey.Substring(theDeletePrefix.Length));
						theFiles.Add(theFile);
					}
				}
				// Remote deletion is requested once per batch; then each name is dropped from the
				// manifest and its binding group renumbered.
				if (theFiles.Count > 0)
				{
					remoteFactory.Loader.DeleteAttachments(theWeb.Site.ID, theWeb.ID, theReferenceId, theFiles);
					for (int i = 0, j = theFiles.Count; i < j; i++)
					{
						RemoveFileFromXML((string)theFiles[i]);
					}
				}
		
				// Handle existing files which were deleted.
				theFiles = new ArrayList();
				theDeletePrefix = "SVExistingAttachmentDelete_";
				foreach (string aKey in keyValuePairs.GetKeys())
				{
					if (aKey.StartsWith(theDeletePrefix))
					{
						logger.Info("Key starts with 'SVExistingAttachmentDelete_'.");
						string theFile = keyValuePairs.GetValue("SVExistingAttachmentDelete_" + aKey.Substring(theDeletePrefix.Length));
						theFiles.Add(theFile);
					}
				}
				if (theFiles.Count > 0)
				{
					remoteFactory.Loader.DeleteAttachments(theWeb.Site.ID, theWeb.ID, theReferenceId, theFiles);
					for (int i = 0, j = theFiles.Count; i < j; i++)
					{
						RemoveFileFromXML((string)theFiles[i]);
					}
				}
			}
		
			// Add the new attachments.
			XmlNode attachmentsNode = attachmentXml.SelectSingleNode("/Attachments");
			if (theNewFilesDatastore.Count > 0)
			{
				ArrayList tempFilenames = new ArrayList();
				ArrayList indexes = new ArrayList();
				ArrayList bindings = new ArrayList();
				foreach (string theName in theNewFilesDatastore)
				{
					tempFilenames.Add((string)theFileNameToTempFilenameMap[theName]);
					// The name-keyed maps hold only existing files, so new uploads resolve through
					// the path maps under the bare name the constructor wrote.
					indexes.Add((string)(theFileNameToIndexMap[theName] ?? theFilePathToIndexMap[theName]));
					bindings.Add((string)(theFileNameToBindingMap[theName] ?? theFilePathToBindingMap[theName]));
				}
				// theFilenames takes the names the loader returns, while indexes and bindings
				// follow the order of theNewFilesDatastore; UpdateAttachmentXml pairs them by
				// position.
				theFilenames = new ArrayList(remoteFactory.Loader.AddAttachments(theWeb.Site.ID, theWeb.ID, theReferenceId, theNewFilesDatastore, tempFilenames, true));
				theIndexes = indexes;
				theBindings = bindings;
				if (timer_logger.IsDebugEnabled)
				{
					timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "Before UpdateAttachmentXml");
				}
				// Manifest entries with these names are removed before the new ones are appended.
				for (int i = 0, j = theNewFilesDatastore.Count; i < j; i++)
				{
					RemoveFileFromXML((string)theNewFilesDatastore[i]);
				}
				UpdateAttachmentXml(theAssignmentId);
			}
			// Files of other controls are appended without removing earlier entries of the same
			// name.
			if (theNewFilesNodatastore.Count > 0)
			{
				ArrayList tempFilenames = new ArrayList();
				ArrayList indexes = new ArrayList();
				ArrayList bindings = new ArrayList();
				foreach (string theName in theNewFilesNodatastore)
				{
					tempFilenames.Add((string)theFileNameToTempFilenameMap[theName]);
					indexes.Add((string)(theFileNameToIndexMap[theName] ?? theFilePathToIndexMap[theName]));
					bindings.Add((string)(theFileNameToBindingMap[theName] ?? theFilePathToBindingMap[theName]));
				}
				theFilenames = new ArrayList(remoteFactory.Loader.AddAttachments(theWeb.Site.ID, theWeb.ID, theReferenceId, theNewFilesNodatastore, tempFilenames, false));
				theIndexes = indexes;
				theBindings = bindings;
				UpdateAttachmentXml(theAssignmentId);
			}
			trace_logger.Exiting();
		}				
		/// <summary>
		/// Removes each Attachment element whose Name matches, comparing both sides lowercased,
		/// then renumbers the removed element's binding group among the elements left.
		/// </summary>
		private void RemoveFileFromXML(string theFileName)
		{
			theFileName = theFileName.ToLower();
			XmlNodeList theAttachmentNodes = attachmentXml.SelectNodes("/Attachments/Attachment");
			for (int i = 0; i < theAttachmentNodes.Count; i++)
			{
				XmlNode theNode = theAttachmentNodes[i];
				if (theNode.Attributes["Name"].Value.ToLower() == theFileName)
				{
					theNode.ParentNode.RemoveChild(theNode);
					ReorderAttachmentIndex(theNode, false);
				}
			}
		}
		/// <summary>
		/// Renumbers every element sharing the node's Binding as P_1, P_2 and so on in document
		/// order, where P is the node's own Index before the first underscore; elements that shared
		/// an old index get the same new one. E.g. node Index 3_2 with group indexes 3_2, 1_1, 3_2
		/// gives 3_1, 3_2, 3_1. The force flag and the same-index count only decide whether a log
		/// line is written.
		/// </summary>
		private void ReorderAttachmentIndex(XmlNode theAttachmentNode, bool force)
		{
			string theIndex = theAttachmentNode.Attributes["Index"].Value;
			XmlNodeList theSameBindings = attachmentXml.SelectNodes("/Attachments/Attachment[@Index='" + theIndex + "']");
			if (force || theSameBindings.Count == 0)
			{
				logger.Info("About to re-order Attachment Index for " + theIndex);
			}
			string theBinding = theAttachmentNode.Attributes["Binding"].Value;
			XmlNodeList theSameBindingNodes = attachmentXml.SelectNodes("/Attachments/Attachment[@Binding='" + theBinding + "']");
			if (theSameBindingNodes.Count > 0)
			{
				Hashtable theIndexHashtable = new Hashtable();
				// A plain index such as 5 has no underscore, so Split returns it whole and the
				// group becomes 5_1, 5_2 and so on.
				string theBeginIndex = theIndex.Split(new char[] {'_'})[0];
				int theCounter = 1;
				foreach (XmlNode theNode in theSameBindingNodes)
				{
					if (theIndexHashtable.Contains(theNode.Attributes["Index"].Value.ToString()))
					{
						theNode.Attributes["Index"].Value = (string)theIndexHashtable[theNode.Attributes["Index"].Value];
					}
					else
					{
						string theNewIndex = theBeginIndex + "_" + theCounter;
						theIndexHashtable.Add(theNode.Attributes["Index"].Value, theNewIndex);
						theNode.Attributes["Index"].Value = theNewIndex;
						theCounter++;
					}
				}
			}
		}
		/// <summary>
		/// Deletes each path in theTempFilenames inside the elevated-privileges wrapper, including
		/// existing-file paths added by SavePostedFiles and AddExistingFiles. File.Delete does
		/// nothing for a path that no longer exists.
		/// </summary>
		public void CleanupTempFiles()
		{
			trace_logger.Entering();

			// Delete the temporary files.
			SVCore.SVCoreUtility.RunWithElevatedPrivileges(
				delegate()
				{
				logger.Info("About to delete the uploaded temporary files.");
				foreach (string theFilename in theTempFilenames)
				{
					File.Delete(theFilename);
				}
				logger.Info("Deleted the uploaded temporary files.");
				});
			trace_logger.Exiting();
		}
	}
}
