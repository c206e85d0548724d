/*
 * Writes and extends small XML history files for an archive run. CreateArchiveHistoryFile makes a
 * uniquely named file whose single "parent" element holds the source and destination details as
 * attributes. AppendChild then reopens that file and adds one "child" element for each
 * ArchiveRecord. CreateArchiveHistoryDeletionFile writes a companion file in the same folder that
 * names the history file and carries a timestamp. Callers pass the path returned by the create
 * method back to AppendChild, which needs the "parent" element to be there already. Each method
 * builds or loads the whole document in memory and saves it over the file.
 */
namespace ZenteVex.Admin.Operation
{
	using System;
	using System.Xml;
	using System.IO;
	using SVLogger	= ZenteVex.SVCore.SVLogger;
	using SVCoreUtility = ZenteVex.SVCore.SVCoreUtility;	
    using SVLogManager  = ZenteVex.SVCore.SVLogManager;
	using SystemReflectionMethodBase = System.Reflection.MethodBase;
	
	public class ArchiveOperationHelper 
	{
		/// <summary>
		/// Each logger name comes from the declaring type's full name, and the "Trace." and
		/// "Timer." prefixes give the same class separate logger names; trace_logger brackets each
		/// method with Entering and Exiting.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(SystemReflectionMethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + SystemReflectionMethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + SystemReflectionMethodBase.GetCurrentMethod().DeclaringType.ToString());

		public static string CreateArchiveHistoryFile(string pstrSourceLibraryID, string pstrDestinationLibraryID, string pstrFolderLocation, string pstrSourceSite, string pstrSourceLibraryName, string pstrDestinationSiteOrFolder, string pstrDestinationLibraryName, bool pblnIsNonStandardLibrary)
		{
			trace_logger.Entering();
			
			// The base name is "Archive_" followed by the local time as fourteen digits from year
			// to second, and GetUniqueFilePath combines it with the folder and the ".xml"
			// extension.
			string strPutUniqueFileName = SVCoreUtility.GetUniqueFilePath("Archive_" + DateTime.Now.ToString("yyyyMMddHHmmss"),pstrFolderLocation, ".xml" );
			logger.Info("Going to create file at:" +strPutUniqueFileName);
			// Creating the file and closing it at once frees the handle before XmlDocument.Save
			// writes to the same path; if a later step throws, an empty file is left behind.
			System.IO.File.Create(strPutUniqueFileName).Close(); 
			XmlDocument xmlFile = new XmlDocument();
			XmlAttribute xmlAttribute;


			logger.Info("Adding parent node");
			XmlElement xmlParent = xmlFile.CreateElement("parent");


			logger.Info("Adding Source Site Attribute");
			xmlAttribute = xmlFile.CreateAttribute("SourceSite");
			xmlAttribute.Value = pstrSourceSite;
			xmlParent.Attributes.Append(xmlAttribute);

			logger.Info("Adding Source Library Name Attribute");
			xmlAttribute = xmlFile.CreateAttribute("SourceLibraryName");
			xmlAttribute.Value = pstrSourceLibraryName;
			xmlParent.Attributes.Append(xmlAttribute);

			logger.Info("Adding Source Library ID Attribute");
			xmlAttribute = xmlFile.CreateAttribute("SourceLibraryID");
			xmlAttribute.Value = pstrSourceLibraryID;
			xmlParent.Attributes.Append(xmlAttribute);

			logger.Info("Adding Destination site or folder Attribute");
			xmlAttribute = xmlFile.CreateAttribute("DestinationSiteOrFolder");
			xmlAttribute.Value = pstrDestinationSiteOrFolder;
			xmlParent.Attributes.Append(xmlAttribute);

			logger.Info("Adding Destination Library Name Attribute");
			xmlAttribute = xmlFile.CreateAttribute("DestinationLibraryName");
			xmlAttribute.Value = pstrDestinationLibraryName;
			xmlParent.Attributes.Append(xmlAttribute);

			logger.Info("Adding Destination Library ID Attribute");
			xmlAttribute = xmlFile.CreateAttribute("DestinationLibraryID");
			xmlAttribute.Value = pstrDestinationLibraryID;
			xmlParent.Attributes.Append(xmlAttribute);

			logger.Info("Adding IS non starndard library Attribute");
			xmlAttribute = xmlFile.CreateAttribute("IsNonStandardLibrary");
			// bool.ToString writes "True" or "False".
			xmlAttribute.Value = pblnIsNonStandardLibrary.ToString();
			xmlParent.Attributes.Append(xmlAttribute);
			
			logger.Info("Adding Time stamp Attribute");
			xmlAttribute = xmlFile.CreateAttribute("TimeStamp");
			// The "s" format gives the sortable local time as yyyy-MM-ddTHH:mm:ss, with no offset.
			xmlAttribute.Value = DateTime.Now.ToString("s");
			xmlParent.Attributes.Append(xmlAttribute);

			// The parent becomes the document element, and AppendChild later finds it by that tag
			// name.
			xmlFile.AppendChild(xmlParent);

			logger.Info("Saving the file.");
			xmlFile.Save(strPutUniqueFileName);
			trace_logger.Exiting();
			
			return strPutUniqueFileName;
		}


		public static string CreateArchiveHistoryDeletionFile(string pstrArchiveHistoryFilePath)
		{
			trace_logger.Entering();
			
			string strFileName = Path.GetFileNameWithoutExtension(pstrArchiveHistoryFilePath);
			// For a history file at folder\Archive_X.xml, this asks GetUniqueFilePath for
			// "Delete_Archive_X" with ".xml" in the same folder.
			string strPutUniqueFileName = SVCoreUtility.GetUniqueFilePath("Delete_"+strFileName, Path.GetDirectoryName(pstrArchiveHistoryFilePath), ".xml");
			logger.Info("Going to create file at:" +strPutUniqueFileName);
			System.IO.File.Create(strPutUniqueFileName).Close(); 
			XmlDocument xmlFile = new XmlDocument();
			XmlAttribute xmlAttribute;


			logger.Info("Adding parent node");
			XmlElement xmlParent = xmlFile.CreateElement("parent");


			logger.Info("Adding SourceArchivableFile Attribute");
			xmlAttribute = xmlFile.CreateAttribute("SourceArchiveFile");
			// Only the bare file name is recorded, rebuilt by adding ".xml" to the name without
			// its extension, so the folder is not stored.
			xmlAttribute.Value = strFileName + ".xml";
			xmlParent.Attributes.Append(xmlAttribute);

			logger.Info("Adding Time stamp Attribute");
			xmlAttribute = xmlFile.CreateAttribute("TimeStamp");
			xmlAttribute.Value = DateTime.Now.ToString("s");
			xmlParent.Attributes.Append(xmlAttribute);

			xmlFile.AppendChild(xmlParent);

			logger.Info("Saving the file.");
			xmlFile.Save(strPutUniqueFileName);
			trace_logger.Exiting();
			
			return strPutUniqueFileName;
		}

		/// <summary>
		/// Each call loads the full file, adds one child, and saves the whole document again, so
		/// two calls on the same path must not overlap or one child can be lost.
		/// </summary>
		public static void AppendChild(ArchiveRecord pobjArchiveRecord, string pstrParentFilePath)
		{
			trace_logger.Entering();


			XmlDocument xmlFile = new XmlDocument();
			xmlFile.Load(pstrParentFilePath);

			logger.Info("Getting parent node");
			// If the file has no "parent" element, the indexer returns null and the AppendChild
			// call further down throws.
			XmlNode xmlParent = xmlFile.GetElementsByTagName("parent")[0];

			XmlAttribute xmlAttribute;


			logger.Info("Adding child node");
			XmlElement xmlArchivedItem = xmlFile.CreateElement("child");


			logger.Info("Adding Item ID Attribute");
			xmlAttribute = xmlFile.CreateAttribute("ItemID");
			xmlAttribute.Value = pobjArchiveRecord.ID;
			xmlArchivedItem.Attributes.Append(xmlAttribute);

			logger.Info("Adding Title Attribute");
			xmlAttribute = xmlFile.CreateAttribute("Title");
			xmlAttribute.Value = pobjArchiveRecord.Title;
			xmlArchivedItem.Attributes.Append(xmlAttribute);

			logger.Info("Adding FileName Attribute");
			xmlAttribute = xmlFile.CreateAttribute("FileName");
			xmlAttribute.Value = pobjArchiveRecord.FileName;
			xmlArchivedItem.Attributes.Append(xmlAttribute);
			
			logger.Info("Adding IsArchived Attribute");
			xmlAttribute = xmlFile.CreateAttribute("IsArchived");
			xmlAttribute.Value = pobjArchiveRecord.IsArchived.ToString();
			xmlArchivedItem.Attributes.Append(xmlAttribute);

			logger.Info("Adding IsProcessCompleted Attribute");
			xmlAttribute = xmlFile.CreateAttribute("IsProcessCompleted");
			xmlAttribute.Value = pobjArchiveRecord.IsProcessCompleted.ToString();
			xmlArchivedItem.Attributes.Append(xmlAttribute);

			logger.Info("Adding Message Attribute");
			xmlAttribute = xmlFile.CreateAttribute("Message");
			xmlAttribute.Value = pobjArchiveRecord.Message;
			xmlArchivedItem.Attributes.Append(xmlAttribute);

			// Versions are joined with commas: ["1.0", "2.0"] builds "1.0,2.0," and the trailing
			// comma is then trimmed to give "1.0,2.0"; an empty list gives an empty attribute.
			// Each element must be a string, and a null list makes the foreach throw.
			string strVersionNumbers = string.Empty;
			foreach(string version in pobjArchiveRecord.VersionsArchived)
			{
				strVersionNumbers = strVersionNumbers + version + ",";
			}

			if(strVersionNumbers.EndsWith(","))
			{
				strVersionNumbers = strVersionNumbers.Substring(0,strVersionNumbers.Length - 1);
			}
			logger.Info("Adding Versions Archived Attribute");
			xmlAttribute = xmlFile.CreateAttribute("VersionsArchived");
			xmlAttribute.Value = strVersionNumbers;
			xmlArchivedItem.Attributes.Append(xmlAttribute);
			
			xmlParent.AppendChild(xmlArchivedItem);

			logger.Info("Saving the file.");
			xmlFile.Save(pstrParentFilePath);
			trace_logger.Exiting();
		}
	}

}
