/*
 * Holds the outcome of archiving one item: its file name, title, ID, archived and completed flags,
 * a message and the list of archived versions, all exposed as plain get/set properties that
 * ArchiveOperationHelper.AppendChild writes as attributes of one child element.
 */
namespace ZenteVex.Admin.Operation
{
	public class ArchiveRecord
	{
		#region instance variables
		private string strFileName = string.Empty;
		private string strTitle	= string.Empty;
		private string strID = string.Empty;
		/// <summary>
		/// Both flags are false until they are set, so a record made with the empty constructor
		/// counts as neither archived nor completed.
		/// </summary>
		private bool blnArchived;
		private string strMessage = string.Empty;
		private bool blnIsProcessCompleted;
		private string strVersionID = string.Empty;
		/// <summary>
		/// The list starts out empty, so a record without versions writes an empty VersionsArchived
		/// attribute; AppendChild reads each entry as a string.
		/// </summary>
		private System.Collections.ArrayList lstVersionsArchived = new System.Collections.ArrayList();
		#endregion

		#region constructor
		public ArchiveRecord()
		{
		}

		public ArchiveRecord(string pstrFileName, string pstrTitle, string pstrID, bool pblnIsArchived, string pstrMessage, bool pblnIsProcessCompleted)
		{
			strFileName = pstrFileName;
			strTitle = pstrTitle;
			strID = pstrID;
			blnArchived = pblnIsArchived;
			strMessage = pstrMessage;
			blnIsProcessCompleted = pblnIsProcessCompleted;
		}

		public ArchiveRecord(string pstrFileName, string pstrTitle, string pstrID, bool pblnIsArchived, string pstrMessage, bool pblnIsProcessCompleted,  System.Collections.ArrayList plstVersionsArchived)
		{
			strFileName = pstrFileName;
			strTitle = pstrTitle;
			strID = pstrID;
			blnArchived = pblnIsArchived;
			strMessage = pstrMessage;
			blnIsProcessCompleted = pblnIsProcessCompleted;
			// A null argument keeps the empty default list instead of storing null.
			if(plstVersionsArchived != null)
				lstVersionsArchived = plstVersionsArchived;
		}

		#endregion

		#region Properties
		public string FileName
		{
			get
			{
				return strFileName; 
			}
			set
			{
				strFileName = value;
			}
		}

		public string Title
		{
			get
			{
				return strTitle; 
			}
			set
			{
				strTitle = value;
			}
		}
		public string ID
		{
			get
			{
				return strID; 
			}
			set
			{
				strID = value;
			}
		}
		public bool IsArchived
		{
			get
			{
				return blnArchived; 
			}
			set
			{
				blnArchived = value;
			}
		}
		public string Message
		{
			get
			{
				return strMessage; 
			}
			set
			{
				strMessage = value;
			}
		}
		public bool IsProcessCompleted
		{
			get
			{
				return blnIsProcessCompleted; 
			}
			set
			{
				blnIsProcessCompleted = value;
			}
		}

		/// <summary>
		/// Unlike the constructor, the setter accepts null, and AppendChild then fails when it
		/// iterates the list.
		/// </summary>
		public System.Collections.ArrayList VersionsArchived
		{
			get
			{
				return lstVersionsArchived; 
			}
			set
			{
				lstVersionsArchived = value;
			}
		}
		#endregion
	}
}
