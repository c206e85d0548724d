using System;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using log4net;

namespace Talberen.Central.Documents
{
	/// <summary>
	/// Base class for documents kept in a document library.
	/// </summary>
	public abstract class Document
	{
		/// <summary>
		/// Holds the actions to be performed on the document after the wizard work has been accomplished.
		/// </summary>
		public enum EnuStepToDoAfterPublish
		{
			/// <summary>
			/// Nothing is to be done
			/// </summary>
			None = 0,
			/// <summary>
			/// Open the file from the server again.
			/// </summary>
			OpenFileFromServer = 1,
			/// <summary>
			/// Keep the file that has been saved locally open.
			/// </summary>
			KeepLocalFileOpen = 2,
			/// <summary>
			/// Show the dashboard page after publishing.
			/// </summary>
			ShowDashboard = 3
		}

		/// <summary>
		/// Specifies the types of roles the user can have on a particular shuttle file.
		/// </summary>
		public enum EnuUserRolesOnFile
		{
			/// <summary>
			/// User has no role on the current file.
			/// </summary>
			None = 1,
			/// <summary>
			/// User has the 'Creator' on the current file.
			/// </summary>
			Creator = 2,
			/// <summary>
			/// User has 'Reviewer' role on the current file.
			/// </summary>
			Reviewer = 4,
		}

		private static readonly ILog objLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// The resource file name for the file.
		/// </summary>
		string _fileName = string.Empty;
		/// <summary>
		/// To keep track of the document.
		/// </summary>
		System.Guid _uniqueID = System.Guid.Empty;
		/// <summary>
		/// Parent document library to which this document belongs.
		/// </summary>
		Talberen.Central.Components.DocLib _parentLib =
			new Talberen.Central.Components.DocLib();
		/// <summary>
		/// Holds the description for the file.
		/// </summary>
		string _fileDescription = string.Empty;
		/// <summary>
		/// Holds the server path for the file.
		/// </summary>
		string _fileDestination = string.Empty;
		/// <summary>
		/// Holds the parent control to display the dialogs on this.
		/// </summary>
		private Control _parent = null;
		/// <summary>
		/// This field is public and is not read anywhere in this class.
		/// </summary>
		public Talberen.Central.Utilities.NotifyAction NotifyAction;
		public Form MobjOwnerForm = null;

		/// <summary>
		/// Holds the name of the file
		/// </summary>
		public virtual string FileName
		{
			set { _fileName = value; }
			get { return _fileName; }
		}

		/// <summary>
		/// Gets/Sets Unique identifier
		/// </summary>
		public System.Guid UniqueID
		{
			set { _uniqueID = value; }
			get { return _uniqueID; }
		}

		/// <summary>
		/// Gets/Sets Parent library
		/// </summary>
		public Talberen.Central.Components.DocLib ParentLib
		{
			set { _parentLib = value; }
			get { return _parentLib; }
		}

		/// <summary>
		/// Gets/Sets file description
		/// </summary>
		public virtual string FileDescription
		{
			set { _fileDescription = value; }
			get { return _fileDescription; }
		}

		/// <summary>
		/// Gets/Sets file destination
		/// </summary>
		public virtual string FileDestination
		{
			set { _fileDestination = value; }
			get { return _fileDestination; }
		}

		/// <summary>
		/// Gets/Sets parent control
		/// </summary>
		public virtual Control Parent
		{
			set { _parent = value; }
			get { return _parent; }
		}
		/// <summary>
		/// To Open file
		/// </summary>
		/// <param name="strFileName"></param>
		public virtual void Open(string strFileName)
		{
		}
		/// <summary>
		/// Check Action permition
		/// </summary>
		/// <returns></returns>
		public virtual bool CanExecuteAction()
		{
			return false;
		}
		/// <summary>
		/// Get actions
		/// </summary>
		/// <returns></returns>
		public virtual int GetGrantedAction()
		{
			return 0;
		}
		/// <summary>
		/// To upload document
		/// </summary>
		public virtual void UploadDoc()
		{
		}
		/// <summary>
		/// To Publish document
		/// </summary>
		/// <returns></returns>
		public abstract EnuStepToDoAfterPublish Publish();
		/// <summary>
		/// Sets the store id to refer to this in the dialog being opened.
		/// </summary>
		/// <param name="pobjOwnerForm">
		/// Any form object but generally will be the schema designer form.
		/// </param>
		public void SetOwnerFormForEshuttleDialogs(Form pobjOwnerForm)
		{
			try
			{
				objLog.Debug("CENTRAL: Set Owner Form For EshuttleDialogs Started");
				MobjOwnerForm = pobjOwnerForm;
				objLog.Debug("CENTRAL: Set Owner Form For EshuttleDialogs Success");
			}
			catch (Exception ex)
			{
				objLog.Error("CENTRAL: " + ex.Message, ex);
				throw new Utilities.BubbleUiException(ex.Message, ex);
			}
		}

		#region [Helper Functions]
        /// <summary>
		/// Signs the current document out from the document library.
		/// Signing out of the document would lead to have a lock on the file until
		/// the user checks in the document.
		/// </summary>
		/// <param name="pstrDocUrl">The file URL which has to be signed out.</param>
		public void CheckOutDocument(string pstrDocUrl)
		{
			objLog.Debug("CENTRAL: CheckOut Document Started. parameter pstrDocUrl: " +
				pstrDocUrl);
			Talberen.Central.WebProxy.FileService objFileService = null;
			bool blnIsFileCheckedOutByUser = false;
			try
			{
				objFileService = new Talberen.Central.WebProxy.FileService();
				// The uploaded file information is updated before the check-out request, and the
				// result of that update is not used here.
				objFileService.UpdateUploadedFileInformation(pstrDocUrl, true, false);
				objFileService.CheckOutDocument(pstrDocUrl);
				//added because of issue in xlsb file; it gets checkin automatically
				string strFileExtension = System.IO.Path.GetExtension(pstrDocUrl);
				// Every extension except .xls is polled, once a second and at most ten times,
				// until the server reports the file as checked out by the user.
				if (!strFileExtension.Equals(".XLS", System.StringComparison.InvariantCultureIgnoreCase))
				{
					// An exception thrown while polling ends the loop through the catch below. The
					// failure is only logged, and the caller is not told.
					int intPolls = 0;
					while (!blnIsFileCheckedOutByUser && intPolls++ < 10)
					{
						if (intPolls > 1)
							System.Threading.Thread.Sleep(1000);
						blnIsFileCheckedOutByUser = objFileService.IsFileCheckedOutByUser(pstrDocUrl);
					}
				}
			}
			catch (Exception ex)
			{
				objLog.Error("CENTRAL :" + ex.Message, ex);
			}
			finally
			{
				objFileService = null;
			}
			objLog.Debug("CENTRAL: CheckOut Document Success");
		}
		/// <summary>
		/// get serevr type from eShuttle
		/// </summary>
		/// <param name="pstrSapSystemId"></param>
		/// <param name="pstrClient"></param>
		/// <returns>string</returns>
		public string GetServerType(string pstrSapSystemId, string pstrClient)
		{
			string strServerType;
			try
			{
				objLog.Debug("CENTRAL: get server type from eShuttle. Started. parameter pstrSapSystemId: " + pstrSapSystemId + ", pstrClient: " +
					pstrClient);
				// The configuration service is built with a null authentication object, so any
				// credentials come from inside the service.
				Talberen.Central.Client.Common.IWindowsAuthentication objIWindowsAuthentication = null;
				Talberen.Central.WebProxy.ConfigurationService objConfigurationService = new Talberen.Central.WebProxy.ConfigurationService(objIWindowsAuthentication);
				System.Data.DataTable objDataTable = objConfigurationService.CheckServerType(pstrSapSystemId, pstrClient);
				// This assumes the service always returns at least one row; an empty table throws,
				// and the error is rethrown as BubbleUiException.
				System.Data.DataRow objDataRow = objDataTable.Rows[0];
				strServerType = string.Empty;
				// An empty server type means the system and client pair is not registered. Callers
				// cannot tell this apart from a registered server whose type is blank.
				if (System.Convert.ToBoolean(objDataRow["IsServerExist"]))
				{
					strServerType = objDataRow["SapServerType"].ToString();
				}
				objLog.Debug("CENTRAL: get server type from eShuttle. Success.");
				return strServerType;
			}
			catch (System.Exception ex)
			{
				objLog.Error("CENTRAL: " + ex.Message, ex);
				throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
			}
		}
		/// <summary>
		/// Checks if the current file exists on the server.
		/// </summary>
		/// <returns>bool</returns>
		public bool FileExists()
		{
			objLog.Debug("CENTRAL: Checks if the current document exists on the server. Started");
			bool blnExists;
			WebProxy.FileService objService = null;
			System.Collections.Generic.Dictionary<string, object> objDict = null;
			blnExists = false;
			try
			{
				objService = new Talberen.Central.WebProxy.FileService();
				objDict = new System.Collections.Generic.Dictionary<string, object>();
				objDict = objService.GetDocumentMetaInfo(FileName);
				// The meta-info dictionary uses its first entries for status keys, so more than
				// one entry is taken to mean real file metadata came back. Any exception counts as
				// "does not exist".
				if (objDict.Count > 1)
				{
					//Dict will contain the "FileExists" and/or "FileContents" as the first two elements. so there would be 
					//more than one elements having file meta info
					blnExists = true;
				}
			}
			catch (System.Exception ex)
			{
				objLog.Debug("CENTRAL: " + ex.Message);
			}
			objLog.Debug("CENTRAL: Checks if the current document exists on the server. Success");
			return blnExists;
		}
		#region UserRolesOnFile(For Visibility)
        /// <summary>
        /// To show user details
        /// </summary>
        /// <param name="pstrCreatedBy"></param>
        /// <param name="pstrReviewer"></param>
        /// <param name="pobjUserRolesOnFile"></param>
		internal void GetUserRolesListOnFile(string pstrCreatedBy, string pstrReviewer, ref Talberen.Central.Components.UserRolesOnFile pobjUserRolesOnFile)
		{
			try
			{
				objLog.Debug("CENTRAL: Get User roles of current file. Started");
				string curentUser = Talberen.Central.Components.Connection.Instance.UserName;
						// For SharePoint Online, the account name is asked from the server,
						// because the connection user name may differ from the signed-in identity
						// there.
						if (Talberen.Central.Components.Connection.Instance.SpVersion == Talberen.Central.Client.Common.EnumSPVersion.SPOnline)
						{
							Talberen.Central.Client.Common.IWindowsAuthentication login = null;
							Talberen.Central.WebProxy.SPClient ob = new Talberen.Central.WebProxy.SPClient(login);
							curentUser = ob.GetCurrentUserName();
						}
				// The creator must be the user's whole name, ignoring case. A null creator string
				// throws.
				if (pstrCreatedBy.Equals(curentUser, System.StringComparison.OrdinalIgnoreCase))
				{
					pobjUserRolesOnFile.CreatorOfFile = true;
				}
				else
				{
					pobjUserRolesOnFile.CreatorOfFile = false;
				}

				string strReviewer = pstrReviewer;
				if (strReviewer.Length > 0)
				{
					// Everything up to the first "#" is dropped and the list is wrapped in commas.
					// For example, "12;#alice,bob" becomes ",alice,bob,". With no "#", IndexOf
					// gives -1 and the whole string is kept.
					strReviewer = "," + strReviewer.Substring(strReviewer.IndexOf("#") + 1) + ",";
					strReviewer = RemoveEscSeqs(strReviewer);
				}
				// The reviewer check uses the same name as the creator check, including the
				// SharePoint Online name resolved above.
				if (strReviewer.IndexOf("," + curentUser + ",", System.StringComparison.OrdinalIgnoreCase) >= 0)
				{
					pobjUserRolesOnFile.ReviewerOfFile = true;
					objLog.Debug("CENTRAL: user is reviewer of file");
				}
				else
				{
					pobjUserRolesOnFile.ReviewerOfFile = false;
				}
				objLog.Debug("CENTRAL: Get User roles of current file. Success");
			}
			catch (System.Exception ex)
			{
				objLog.Error("CENTRAL: " + ex.Message, ex);
				throw new Utilities.BubbleUiException(ex.Message, ex);
			}
		}
		#endregion
		/// <summary>
		/// Checks in the current uploaded file in the document library.
		/// </summary>
		/// <param name="pstrDocUrl">The URL of the file which has to be checked in.</param>
		/// <param name="pstrCheckinType"></param>
		protected void CheckInDocument(string pstrDocUrl, string pstrCheckinType)
		{
			try
			{
				objLog.Debug("CENTRAL: Check In Document Started. parameter pstrDocUrl: " +
					pstrDocUrl + ", pstrCheckinType: " + pstrCheckinType);
				Talberen.Central.WebProxy.FileService objFileService = new Talberen.Central.WebProxy.FileService();
				objFileService.CheckInDocument(pstrDocUrl,
					"Checked In: " + System.DateTime.Now.ToString(), pstrCheckinType);
				objFileService = null;
				objLog.Debug("CENTRAL: Check In Document Success");
			}
			catch (System.Exception ex)
			{
				objLog.Error("CENTRAL: " + ex.Message, ex);
				throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
			}
		}
		/// <summary>
		/// Upadtes the file information return bit
		/// </summary>
		/// <param name="pstrFileName"></param>
		/// <param name="pblCanCheckOut"></param>
		/// <param name="pblnIsFileCheckedOut"></param>
		/// <returns></returns>
		protected bool UpdateUploadedFileInformation(string pstrFileName, bool pblCanCheckOut, bool pblnIsFileCheckedOut)
		{
			objLog.Debug("CENTRAL: Update Uploaded File Information Started. parameters pstrFileName: " + pstrFileName + ", pblCanCheckOut: " + pblCanCheckOut.ToString() + ", pblnIsFileCheckedOut: " + pblnIsFileCheckedOut);
			bool isFileCheckedOut = false;
			Talberen.Central.WebProxy.FileService objFileService = null;
			try
			{
				objFileService = new Talberen.Central.WebProxy.FileService();
				// Errors are swallowed and reported as false, which looks the same as "not checked
				// out".
				isFileCheckedOut = objFileService.UpdateUploadedFileInformation(pstrFileName, pblCanCheckOut, pblnIsFileCheckedOut);
			}
			catch (Exception ex)
			{
				objLog.Error("CENTRAL :" + ex.Message, ex);
			}
			finally
			{
				objFileService = null;
			}
			objLog.Debug("CENTRAL: Update Uploaded File Information Success");
			return isFileCheckedOut;
		}
		protected bool IsFileCheckedOutByUser(string pstrFileName)
		{
			objLog.Debug("CENTRAL: Checking File CheckedOut By User Started. parameters pstrFileName: " + pstrFileName);
			bool isfilecheckedout = false;
			Talberen.Central.WebProxy.FileService objFileService = null;
			try
			{
				objFileService = new Talberen.Central.WebProxy.FileService();
				isfilecheckedout = objFileService.IsFileCheckedOutByUser(pstrFileName);
			}
			catch (Exception ex)
			{
				objLog.Error("CENTRAL :" + ex.Message, ex);
			}
			finally
			{
				objFileService = null;
			}
			objLog.Debug("CENTRAL: Checking File CheckedOut By User Success");
			return isfilecheckedout;
		}
		protected int GetUserRolesListOnFile(string pstrCreatedBy, string pstrReviewer)
		{
			try
			{
				objLog.Debug("CENTRAL: Get User roles of current file Started. parameters pstrCreatedBy: " + pstrCreatedBy + ", pstrReviewer: " + pstrReviewer);
				// The roles start as None (1) and are set or ORed in. A creator who is also a
				// reviewer gives 2|4 = 6, while a reviewer only gives 1|4 = 5, because None stays
				// set in that case.
				int iRoles = System.Convert.ToInt32(Document.EnuUserRolesOnFile.None);
				string curentUser = Talberen.Central.Components.Connection.Instance.UserName;
						if (Talberen.Central.Components.Connection.Instance.SpVersion == Talberen.Central.Client.Common.EnumSPVersion.SPOnline)
						{
							Talberen.Central.Client.Common.IWindowsAuthentication login = null;
							Talberen.Central.WebProxy.SPClient ob = new Talberen.Central.WebProxy.SPClient(login);
							curentUser = ob.GetCurrentUserName();
						}
				if (pstrCreatedBy.Equals(curentUser, System.StringComparison.OrdinalIgnoreCase))
				{
					objLog.Debug("CENTRAL: current User creator of file.");
					// Creator replaces the value instead of ORing it in, which clears the None
					// bit.
					iRoles = System.Convert.ToInt32(Document.EnuUserRolesOnFile.Creator);
				}

				string strReviewer = pstrReviewer;
				if (strReviewer.Length > 0)
				{
					strReviewer = "," + strReviewer.Substring(strReviewer.IndexOf("#") + 1) + ",";
					strReviewer = RemoveEscSeqs(strReviewer);
				}
				if (strReviewer.IndexOf("," + curentUser + ",", System.StringComparison.OrdinalIgnoreCase) >= 0)
				{
					iRoles |= System.Convert.ToInt32(Document.EnuUserRolesOnFile.Reviewer);
				}
				objLog.Debug("CENTRAL: Get User roles of current file Success.");
				return iRoles;
			}
			catch (System.Exception ex)
			{
				objLog.Error("CENTRAL: " + ex.Message, ex);
				throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
			}
		}

        
		/// <summary>
		/// Removes the escape sequences from the given string.
		/// When you have tags with datavalues the XDocument throws errors for the characters like \r and \n with the description  'data at the root level is invalid. Line 1
		/// </summary>
		/// <param name="pstrValue"></param>
		/// <returns></returns>
		private string RemoveEscSeqs(string pstrValue)
		{
			try
			{
				objLog.Debug("CENTRAL: Remove escape sequences from string Started. Parameter pstrValue: " +
					pstrValue);
				// Control characters are replaced by their two-character escape text, for example
				// a newline becomes a backslash followed by "n". After this, the value no longer
				// holds the raw characters, and the reviewer match runs on that escaped text.
				pstrValue = pstrValue.Replace("\a", @"\a");
				pstrValue = pstrValue.Replace("\b", @"\b");
				pstrValue = pstrValue.Replace("\f", @"\f");
				pstrValue = pstrValue.Replace("\n", @"\n");
				pstrValue = pstrValue.Replace("\r", @"\r");
				pstrValue = pstrValue.Replace("\t", @"\t");
				pstrValue = pstrValue.Replace("\v", @"\v");
				objLog.Debug("CENTRAL: Remove escape sequences from string: Success");
				return pstrValue;
			}
			catch (System.Exception ex)
			{
				objLog.Error("CENTRAL: " + ex.Message, ex);
				throw new Talberen.Central.Utilities.BubbleUiException(ex.Message, ex);
			}
		}
		#endregion
		#region Enumerations
		/// <summary>
		/// Actions that can be granted on a document.
		/// </summary>
		public enum EnuAction
		{
			/// <summary>
			/// No action is allowed, the user cannot publish or make any change to the file
			/// but can view and signout.
			/// </summary>
			None = 0x1,
			/// <summary>
			/// Publish query as data file
			/// </summary>
			PublishToDataFile = 0x2,
			/// <summary>
			/// Repromote
			/// </summary>
			RePromote = 0x20,
			/// <summary>
			/// Publish query/shuttle file.
			/// </summary>
			Publish = 0x40,
			/// <summary>
			/// Run on production
			/// </summary>
			RunOnProduction = 0x80,
			/// <summary>
			/// Read shuttle file properties from a shuttle file to save to eShuttle.
			/// </summary>
			ReadShuttleFileInfo = 0x200,
			/// <summary>
			/// Closes the active workbook if workbook is in state of Query or Shuttle from eShuttle.
			/// </summary>
			CloseWorkBook = 0x400,
			/// <summary>
			/// Checks if the current sheet is empty; if not then only the create workflow will be allowed.
			/// </summary>
			CheckSheetEmpty = 0x800,
			/// <summary>
			/// Checks if the current workbook already contains a description sheet or not.
			/// </summary>
			CheckDescExists = 0x1000,
			/// <summary>
			/// Run on production with errors
			/// </summary>
			RunOnErrors = 0x2000,
			/// <summary>
			/// Checks if the current workbook already has the Input_Description and Input AutoFilter sheets defined, if not the job will not be promotable.
			/// </summary>
			CheckSheetExists = 0x4000,
			/// <summary>
			/// Checks if the current workbook has an AutoFilter, if not the job is not promotable.
			/// </summary>
			ActiveWorkbookExist = 0x8000,
			/// <summary>
			/// Read Query file properties in background
			/// </summary>
			ReadQueryFileInfo = 0x1 << 30,
			/// <summary>
			/// Make Changes in Input file
			/// </summary>
			MakeInputFileChanges = 0x1 << 30 | 0x1,
			/// <summary>
			/// Save before Publish
			/// </summary>
			SaveBeforePublish = 0x1 << 30 | 0x2,
			/// <summary>
			/// to Refresh Query Schema
			/// </summary>
			Refresh = 0x1 << 30 | 0x3,
			/// <summary>
			/// Open Query in Query mode
			/// </summary>
			OpenInClient = 0x1 << 30 | 0x4,
			///<summary>
			/// Checks the file is password proctected.
			/// </summary>
			CheckPasswdProtected = 0x1 << 30 | 0x5
		}
		/// <summary>
		/// Actions to be executed in the client
		/// </summary>
		public enum EnuExecuteAction
		{
			/// <summary>
			/// For file open to support schema if not exists
			/// </summary>
			FileOpen,
			/// <summary>
			/// For creating file to be run with production data.
			/// </summary>
			CheckRoleForRecord,
			/// <summary>
			/// For creating file to be run with production data.
			/// </summary>
			Record,
			/// <summary>
			/// For Creating files to be run under development environment.
			/// </summary>
			Run,
			/// <summary>
			/// To create a new workbook for data query processing.
			/// </summary>
			CreateQuery,
			/// <summary>
			/// To update existing Query file
			/// </summary>
			UpdateQuery
		}
		#endregion
	}
}
