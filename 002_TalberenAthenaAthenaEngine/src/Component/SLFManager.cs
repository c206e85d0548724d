using log4net;
using Talberen.Athena.AthenaEngine.AppOptions;
using Talberen.Athena.AthenaEngine.Resource;
using System;
using System.IO;

namespace Talberen.Athena.AthenaEngine.Component
{
	/// <summary>
	/// The class will provide methods to read/ write a Logon Info file which is
	/// encrypted and can be opened up only with this Client.
	/// The save logon can be: 
	/// 1. SQl authentication User Id.
	/// 2. SQL authentication password.
	/// 3. Authentcation used: Any / Windows / SQL
	/// </summary>
	public class SLFManager
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(SLFManager));

		/// <summary>
		/// The authentication type used for the SQL data source.
		/// </summary>
		public enum AuthenticationType
		{
			WindowAuthentication = 0,
			SQLAuthentication = 1,
			Any = 2
		};

		#region --------Variables -----
		private AuthenticationType _authenticationSelected = AuthenticationType.Any;
		private string _userId = string.Empty;
		private string _password = string.Empty;
		/// <summary>
		/// A SLF may have below contents:
		/// 1. AuthenticationType
		/// 2. UserId
		/// 3. Password
		/// </summary>
		private string mstrFileContent;
		#endregion --------------------

		#region ---------Properties -----------

		/// <summary>
		/// Gets or sets Authentication type to be used for Logon file creation.
		/// </summary>
		public AuthenticationType AuthenticationSelected
		{
			get
			{
				return this._authenticationSelected;
			}
			set
			{
				this._authenticationSelected = value;
			}
		}

		/// <summary>
		/// Gets or sets SQl authentication User Id.
		/// </summary>
		public string UserId
		{
			get
			{
				return this._userId;
			}
			set
			{
				this._userId = value;
			}
		}

		/// <summary>
		/// Gets or sets SQL authentication password.
		/// </summary>
		public string Password
		{
			get
			{
				return this._password;
			}
			set
			{
				this._password = value;
			}
		}

		#endregion --------------------------

		#region ---------Methods / Subs -------------
		/// <summary>
		/// Save the save logon info.
		/// </summary>
		/// <param name="pstrFileName">Save login file name with the path.</param>
		public void SaveSLF(string pstrFileName)
		{
			// Writer is closed in finally so a failed write does not leave the file locked.
			StreamWriter writer = null;
			try
			{
				ValidateContent();
				mstrFileContent = GetEncryptedSaveString();

				writer = File.CreateText(pstrFileName);
				writer.WriteLine(mstrFileContent);
			}
			catch (Exception ex)
			{
				// The original exception is not attached; only its message reaches the caller.
				throw new SLFManagerException(AthenaEngineResource.IDM_ErrSaveLogon + "\n\n" + string.Format(AthenaEngineResource.IDM_ErrMsg, ex.Message));
			}
			finally
			{
				if (writer != null)
				{
					writer.Close();
				}
			}
		}

		/// <summary>
		/// Open the supplied logon info file and populate the UserId,Password and Authentication. 
		/// It also validates if all required fields are present.
		/// </summary>
		/// <param name="pstrFilePath">Save Logon info file name with path.</param>
		public void Open(string pstrFilePath)
		{
			StreamReader reader = null;
			try
			{
				if (!File.Exists(pstrFilePath))
				{
					throw new SLFManagerException(AthenaEngineResource.IDM_SLFNotExists);
				}
				reader = File.OpenText(pstrFilePath);
				// Only the first line is read; the whole logon is one encrypted line written by
				// SaveSLF.
				this.mstrFileContent = reader.ReadLine();
				reader.Close();
				if (this.mstrFileContent == null)
				{
					throw new SLFManagerException(AthenaEngineResource.IDM_Corrupt_SLF);
				}
				else
				{
					PopulateObject(this.mstrFileContent);
				}
			}
			catch (Exception ex)
			{
				// Rewraps with the message only, so the not-exists and corrupt cases keep their
				// text but lose their stack.
				throw new SLFManagerException(ex.Message);
			}
		}

		/// <summary>
		/// Checks whether mandatory fields are available to create a Login file.
		/// </summary>
		private void ValidateContent()
		{
			// Any is not a storable choice; a file must name Windows or SQL, and both user and
			// password are required even for Windows.
			if (string.IsNullOrEmpty(this._password) || string.IsNullOrEmpty(this._userId) || this._authenticationSelected == SLFManager.AuthenticationType.Any)
			{
				throw new SLFManagerException(AthenaEngineResource.IDM_IncompleteInformation);
			}
		}

		/// <summary>
		/// Get the content that needs to be saved in the Login file.
		/// </summary>
		/// <returns></returns>
		private string GetEncryptedSaveString()
		{
			// Plain layout before encryption is type<>user<>password, for example "1<>sa<>pw". A
			// user or password containing "<>" would break the split when read back.
			string strLogInInfo = ((int)this._authenticationSelected).ToString() + "<>" + this._userId + "<>" + this._password;

			strLogInInfo = EncryptionHandler.EncryptString(strLogInInfo);
			return strLogInInfo;
		}

		private void PopulateObject(string pstrFileBuffer)
		{
			try
			{
				pstrFileBuffer = EncryptionHandler.DecryptString(pstrFileBuffer);
				// Fewer than three parts causes an index error, which the catch reports as
				// corrupt.
				string[] strSplitBuffer = pstrFileBuffer.Split(new string[] { "<>" }, StringSplitOptions.None);
				this._userId = strSplitBuffer[1];
				this._password = strSplitBuffer[2];

				int authenticationValue = 0;
				// A type that does not parse gives 0, WindowAuthentication. Only the value 2, Any,
				// is rejected; numbers outside the enum pass.
				int.TryParse(strSplitBuffer[0], out authenticationValue);
				this._authenticationSelected = (SLFManager.AuthenticationType)authenticationValue;

				if (this._authenticationSelected == SLFManager.AuthenticationType.Any)
				{
					throw new SLFManagerException(AthenaEngineResource.IDM_Corrupt_SLF);
				}
			}
			catch (Exception ex)
			{
				log.Error("Corrupt SLF found", ex);
				throw new SLFManagerException(AthenaEngineResource.IDM_Corrupt_SLF);
			}
		}

		#endregion
	}

	/// <summary>
	/// All the exceptions of this class is wrapped in SLFManager Exceptions.
	/// </summary>
	public class SLFManagerException : System.ApplicationException
	{
		/// <summary>
		/// Constructor to create an exception with the strting as being passed.
		/// </summary>
		/// <param name="strUserMessage">Message to be shown to end user.</param>
		public SLFManagerException(string strUserMessage) : base(strUserMessage) { }

		/// <summary>
		/// Construct an exception with inner exception.
		/// </summary>
		/// <param name="strUserMessage">Message to be shown to end user.</param>
		/// <param name="innerException">Inner exception which caused the exception.</param>
		public SLFManagerException(string strUserMessage, Exception innerException) : base(strUserMessage, innerException) { }
	}
}
