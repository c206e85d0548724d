/*
 * Keeps the engine's administrator settings in a single-row DataTable whose columns are named
 * after AdminOptionsTableFields values, and saves that row to AdminOptions.xml beside the
 * executing assembly. The Instance getter creates one shared object, completes the file path and
 * calls ReadXML. ReadXML accepts the file only when its signature verifies, merges it into the
 * expected column layout and decrypts the password. Each property reads row 0 and falls back to a
 * cached field when the row is missing or the cell does not parse, and each setter updates both.
 * WriteXML encrypts the password only for the write, signs the file and then restores the plain
 * text.
 */
using System;
using System.Data;
using System.IO;
using log4net;
using System.Reflection;
using Talberen.Athena.AthenaEngine.DigitalSignature;
using Talberen.Athena.AthenaEngine.Component;
using Talberen.Athena.AthenaEngine.Resource;
using System.Data.SqlClient;

namespace Talberen.Athena.AthenaEngine.AppOptions
{
  public class AdminOptions
  {
    /// <summary>
    /// Used as the starting query timeout, and written into the row by ReadXML when the stored
    /// timeout cell is blank.
    /// </summary>
    public const int MintTimeOutDefault = 1200;
    /// <summary>
    /// Holds at most one row, which every property reads and writes as row 0. Until
    /// InitializeTableColumns runs and a row is added, the table has no columns or rows, and the
    /// properties then work only on their backing fields.
    /// </summary>
    DataTable mdtblAdminOptions = null;

    private static AdminOptions mobjAdminOptionsInstance = null;
    /// <summary>
    /// Starts as the assembly's directory. The Instance getter appends the file name when it
    /// creates the instance, and ReadXML and WriteXML both use the resulting path.
    /// </summary>
    static string sAdminOptionsFilepath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    /// <summary>
    /// Shared out-target for int parsing in the getters, so each successful parse leaves its value
    /// here. The bool getters use mblnResult the same way, and QueryTimeOut uses mintTimeOut.
    /// </summary>
    int mintResult = 0;
    int mintTimeOut = 0;

    bool mblnResult = false;
    /// <summary>
    /// The backing fields double as defaults. A getter returns its field unchanged whenever row 0
    /// is absent or its cell does not parse. An empty cell holds DBNull, whose text is empty, so it
    /// yields these initial values.
    /// </summary>
    bool _enableCreateOwnJoins;
    bool _enableCreateJoinsWithAnyField;
    bool _noLimitOnRecordsToDownload;
    bool _enableJoinsOnCVPTables;
    bool _enableCreateOuterJoins;
    bool _blnPaddingManagedByUser = false;
    bool _enableQueryCreationOnInfoset = true;

    int _noOfTablesInQB = 4;
    string _adminPassword = "queryshuttleadmin";
    int _maxNoOfRecords = 1000000;
    int _queryTimeOut = MintTimeOutDefault;
    bool _adaptiveQueryThrottling= true;

    /// <summary>
    /// With pblnIsWSObject true, the table gets its columns and one empty row at once, so
    /// properties can be set and written before any file exists. With false, the table is left bare
    /// because the Instance getter fills it through ReadXML right afterwards.
    /// </summary>
    internal AdminOptions(bool pblnIsWSObject)
    {
      this.mdtblAdminOptions = new DataTable("AdminOptions");
      if (pblnIsWSObject == true)
      {
        // Runs under the same static padlock as Instance, so building this layout is serialized
        // with singleton creation.
        lock (padlock)
        {
          this.InitializeTableColumns();
          this.mdtblAdminOptions.Rows.Add(this.mdtblAdminOptions.NewRow());
        }
      }
    }

    private static readonly object padlock = new object();
    private static readonly ILog log = LogManager.GetLogger(typeof(AdminOptions));

    /// <summary>
    /// Creates the shared object lazily under padlock, and creates the directory first if it is
    /// missing. The setter only takes effect while no instance exists yet. An object assigned
    /// through it skips ReadXML and keeps whatever table it was built with.
    /// </summary>
    public static AdminOptions Instance
    {
      get
      {
        lock (padlock)
        {
          if (mobjAdminOptionsInstance == null)
          {
            mobjAdminOptionsInstance = new AdminOptions(false);
            if (!Directory.Exists(sAdminOptionsFilepath))
            {
              Directory.CreateDirectory(sAdminOptionsFilepath);
            }

            // Runs only on the call that creates the instance, so the file name is appended once.
            sAdminOptionsFilepath += @"\AdminOptions.xml";
            // Must follow the path completion above, because ReadXML checks for and reads the file
            // at that path.
            mobjAdminOptionsInstance.ReadXML();
          }
          return mobjAdminOptionsInstance;
        }
      }
      set
      {
        lock (padlock)
        {
          if (mobjAdminOptionsInstance == null)
          {
            mobjAdminOptionsInstance = value;
          }
        }
      }
    }

    #region AdminConfigFileProperties

    /// <summary>
    /// Every property below follows one pattern. The getter parses row 0's cell and, on success,
    /// caches the value in the backing field; otherwise it returns the field as it stands. The
    /// setter writes the field first and writes the cell only if row 0 exists. For example, an
    /// empty cell gives the default 4, while a stored 6 returns 6 and also replaces the field.
    /// </summary>
    public int NoOfTablesInQB
    {
      get
      {
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          if (int.TryParse(this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.NoOfTablesInQB.ToString()].ToString(), out mintResult))
          {
            this._noOfTablesInQB = mintResult;
          }
        }
        return this._noOfTablesInQB;
      }
      set
      {
        this._noOfTablesInQB = value;
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.NoOfTablesInQB.ToString()] = this._noOfTablesInQB;
        }
      }
    }

    /// <summary>
    /// An empty or whitespace-only cell keeps the backing value. A non-blank cell is returned
    /// exactly as stored, without trimming. After ReadXML, the cell holds the decrypted text.
    /// </summary>
    public string AdminPassword
    {
      get
      {
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          if (this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.AdminPassword.ToString()].ToString().Trim().Length > 0)
          {
            this._adminPassword = this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.AdminPassword.ToString()].ToString();
          }
        }
        return this._adminPassword;
      }
      set
      {
        this._adminPassword = value;
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.AdminPassword.ToString()] = this._adminPassword;
        }
      }
    }

    public int MaxNoOfRecords
    {
      get
      {
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          if (int.TryParse(this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.MaxNoOfRecords.ToString()].ToString(), out this.mintResult))
          {
            this._maxNoOfRecords = this.mintResult;
          }
        }
        return this._maxNoOfRecords;
      }
      set
      {
        this._maxNoOfRecords = value;
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.MaxNoOfRecords.ToString()] = this._maxNoOfRecords;
        }
      }
    }

    public bool EnableCreateOwnJoins
    {
      get
      {
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          if (bool.TryParse(this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.EnableCreateJoin.ToString()].ToString(), out this.mblnResult))
          {
            this._enableCreateOwnJoins = this.mblnResult;
          }
        }
        return this._enableCreateOwnJoins;
      }
      set
      {
        this._enableCreateOwnJoins = value;
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.EnableCreateJoin.ToString()] = this._enableCreateOwnJoins;
        }
      }
    }

    public bool EnableCreateJoinsWithAnyField
    {
        get
        {
            if (this.mdtblAdminOptions.Rows.Count != 0)
            {
                if (bool.TryParse(this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.EnableCreateJoinsWithAnyField.ToString()].ToString(), out this.mblnResult))
                {
                    this._enableCreateJoinsWithAnyField = this.mblnResult;
                }
            }
            return this._enableCreateJoinsWithAnyField;
        }
        set
        {
            this._enableCreateJoinsWithAnyField = value;
            if (this.mdtblAdminOptions.Rows.Count != 0)
            {
                this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.EnableCreateJoinsWithAnyField.ToString()] = this._enableCreateJoinsWithAnyField;
            }
        }
    }

    public bool PaddingManagedByUser
    {
      get
      {
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          if (bool.TryParse(this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.PaddingManagedByUser.ToString()].ToString(), out this.mblnResult))
          {
            _blnPaddingManagedByUser = mblnResult;
          }
        }
        return _blnPaddingManagedByUser;
      }
      set
      {
        _blnPaddingManagedByUser = value;
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.PaddingManagedByUser.ToString()] = _blnPaddingManagedByUser;
        }
      }
    }

    public bool EnableCreateOuterJoins
    {
      get
      {
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          if (bool.TryParse(this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.EnableOuterJoins.ToString()].ToString(), out this.mblnResult))
          {
            this._enableCreateOuterJoins = this.mblnResult;
          }
        }
        return this._enableCreateOuterJoins;
      }
      set
      {
        this._enableCreateOuterJoins = value;
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.EnableOuterJoins.ToString()] = this._enableCreateOuterJoins;
        }
      }
    }

    public bool NoLimitOnRecordsToDownload
    {
      get
      {
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          if (bool.TryParse(this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.NoLimitOnRecordsToDownload.ToString()].ToString(), out this.mblnResult))
          {
            this._noLimitOnRecordsToDownload = this.mblnResult;
          }
        }
        return this._noLimitOnRecordsToDownload;
      }
      set
      {
        this._noLimitOnRecordsToDownload = value;
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.NoLimitOnRecordsToDownload.ToString()] = this._noLimitOnRecordsToDownload;
        }
      }
    }

    public bool EnableJoinsOnCVPTables
    {
      get
      {
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          if (bool.TryParse(this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.EnableJoinsForCVPTables.ToString()].ToString(), out this.mblnResult))
          {
            this._enableJoinsOnCVPTables = this.mblnResult;
          }
        }
        return this._enableJoinsOnCVPTables;
      }
      set
      {
        this._enableJoinsOnCVPTables = value;
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.EnableJoinsForCVPTables.ToString()] = this._enableJoinsOnCVPTables;
        }
      }
    }

    /// <summary>
    /// Parses into mintTimeOut rather than mintResult. ReadXML has already put MintTimeOutDefault
    /// into a blank cell, so a file without this value reads as 1200.
    /// </summary>
    public int QueryTimeOut
    {
      get
      {
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          if (int.TryParse(this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.QueryExecutionTimeOut.ToString()].ToString(), out this.mintTimeOut))
          {
            this._queryTimeOut = this.mintTimeOut;
          }
        }
        return this._queryTimeOut;
      }
      set
      {
        this._queryTimeOut = value;
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.QueryExecutionTimeOut.ToString()] = this._queryTimeOut;
        }
      }
    }

    public bool AdaptiveQueryThrottling
    {
        get
        {
            if (this.mdtblAdminOptions.Rows.Count != 0)
            {
                if (bool.TryParse(this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.AdaptiveQueryThrottling.ToString()].ToString(), out this.mblnResult))
                {
                    this._adaptiveQueryThrottling = this.mblnResult;
                }
            }
            return this._adaptiveQueryThrottling;
        }
        set
        {
            this._adaptiveQueryThrottling = value;
            if (this.mdtblAdminOptions.Rows.Count != 0)
            {
                this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.AdaptiveQueryThrottling.ToString()] = this._adaptiveQueryThrottling;
            }
        }
    }

    public bool EnableQueryCreationOnInfoset
    {
      get
      {
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          if (bool.TryParse(this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.EnableQueryOnInfoset.ToString()].ToString(), out this.mblnResult))
          {
            this._enableQueryCreationOnInfoset = this.mblnResult;
          }
        }
        return this._enableQueryCreationOnInfoset;
      }
      set
      {
        this._enableQueryCreationOnInfoset = value;
        if (this.mdtblAdminOptions.Rows.Count != 0)
        {
          this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.EnableQueryOnInfoset.ToString()] = this._enableQueryCreationOnInfoset;
        }
      }
    }

    #endregion


    /// <summary>
    /// Writes data to the AdminOptions.xml file
    /// </summary>
    public void WriteXML()
    {
      // Keeps the plain password so the finally block can put it back. It stays null if reading
      // row 0 throws, and then nothing is restored.
      string strpassword = null;
      try
      {
        // Requires row 0. With no row the indexer throws, and the general handler logs the error
        // and rethrows it.
        strpassword = this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.AdminPassword.ToString()].ToString();
        if (strpassword.Length > 0)
        {
          // The password is encrypted in the row itself only for the write, so the file receives
          // the encrypted form. An empty password is written as empty.
          this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.AdminPassword.ToString()] = EncryptionHandler.EncryptString(strpassword);
        }
        UnicodedXml.WriteUnicodedXml(this.mdtblAdminOptions, sAdminOptionsFilepath);
        // Signing follows the write because it works on the finished file. ReadXML ignores a file
        // whose signature does not verify.
        Signatures.SigningXML(sAdminOptionsFilepath);
      }
      catch(UnauthorizedAccessException ex)
      {
        log.Error("UnauthorizedAccessException: Error in writing XML : " , ex);
        throw;
      }
      catch (Exception ex)
      {
        log.Error("Error in writing XML : " , ex);
        throw;
      }
      finally
      {
        // Restores the plain password even when writing or signing throws, so the getters keep
        // returning the readable value.
        if (strpassword != null)
        {
          this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.AdminPassword.ToString()] = strpassword;//if access is got to GUI after xml file creation
        }
      }
    }

    /// <summary>
    /// Reads the data stored in the AdminOptions.xml file
    /// </summary>
    private void ReadXML()
    {
        DataTable dtbl = null;
        // Starts from the full expected layout with one empty row. This is the state the
        // properties fall back to when the file is missing, unsigned or unreadable.
        this.InitializeTableColumns();
        this.mdtblAdminOptions.Rows.Add(this.mdtblAdminOptions.NewRow());
        if (File.Exists(sAdminOptionsFilepath))
        {
            // A file that fails verification is skipped without logging. The empty row stays, so
            // every getter returns its backing default.
            if (Signatures.VerifySignXML(sAdminOptionsFilepath))
            {
              try
              {
                dtbl = UnicodedXml.ReadUnicodedXml(sAdminOptionsFilepath).Tables[0];
                //To prevent old version xml from breaking the flow
                if (this.mdtblAdminOptions.Columns.Count == dtbl.Columns.Count)
                {
                    // With the same column count, the file's table replaces the built one
                    // wholesale, including its own column types and rows.
                    this.mdtblAdminOptions = dtbl;
                }
                else
                {
                    // With a different count, only columns present in both tables are copied into
                    // the empty row. The rest stay empty, so their getters use the defaults. For
                    // example, a file without AdaptiveQueryThrottling leaves that cell empty, and
                    // the getter returns true.
                    foreach (DataColumn dCol in this.mdtblAdminOptions.Columns)
                    {
                        if (dtbl.Columns.Contains(dCol.ColumnName))
                        {
                            this.mdtblAdminOptions.Rows[0][dCol.ColumnName] = dtbl.Rows[0][dCol.ColumnName];
                        }
                    }
                }

                if (string.IsNullOrEmpty(this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.QueryExecutionTimeOut.ToString()].ToString()))
                {
                    this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.QueryExecutionTimeOut.ToString()] = MintTimeOutDefault; 
                }

                string strDecPwd = this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.AdminPassword.ToString()].ToString();
                if (strDecPwd.Length > 0)
                {
                  // Decryption runs after the merge, so the row holds plain text until WriteXML
                  // encrypts it again.
                  this.mdtblAdminOptions.Rows[0][AdminOptionsTableFields.AdminPassword.ToString()] = EncryptionHandler.DecryptString(strDecPwd);
                }
              }
              catch (Exception ex)
              {
                log.Error("Error in reading XML : " , ex);
                // Any read, merge or decrypt error is logged and the column set is rebuilt. The
                // exception is not passed on to the caller.
                this.InitializeTableColumns();
              }
            }
        }
        else
        {
          this.InitializeTableColumns();
        }
    }

    /// <summary>
    /// Clears and re-adds the twelve typed columns. Their count is what ReadXML compares against
    /// the file's table, so a new setting needs a column here as well as a property. Assigning a
    /// value that cannot convert to an int or bool column throws.
    /// </summary>
    private void InitializeTableColumns()
    {
      this.mdtblAdminOptions.Columns.Clear();

      this.mdtblAdminOptions.Columns.Add(AdminOptionsTableFields.EnableCreateJoin.ToString(), typeof(bool));
      this.mdtblAdminOptions.Columns.Add(AdminOptionsTableFields.MaxNoOfRecords.ToString(), typeof(int));
      this.mdtblAdminOptions.Columns.Add(AdminOptionsTableFields.NoOfTablesInQB.ToString(), typeof(int));
      this.mdtblAdminOptions.Columns.Add(AdminOptionsTableFields.AdminPassword.ToString(), typeof(string));
      this.mdtblAdminOptions.Columns.Add(AdminOptionsTableFields.NoLimitOnRecordsToDownload.ToString(), typeof(bool));
      this.mdtblAdminOptions.Columns.Add(AdminOptionsTableFields.EnableJoinsForCVPTables.ToString(), typeof(bool));
      this.mdtblAdminOptions.Columns.Add(AdminOptionsTableFields.QueryExecutionTimeOut.ToString(), typeof(int));
      this.mdtblAdminOptions.Columns.Add(AdminOptionsTableFields.AdaptiveQueryThrottling.ToString(), typeof(bool));
      this.mdtblAdminOptions.Columns.Add(AdminOptionsTableFields.EnableQueryOnInfoset.ToString(), typeof(bool));
      this.mdtblAdminOptions.Columns.Add(AdminOptionsTableFields.EnableOuterJoins.ToString(), typeof(bool));
      this.mdtblAdminOptions.Columns.Add(AdminOptionsTableFields.PaddingManagedByUser.ToString(), typeof(bool));
      this.mdtblAdminOptions.Columns.Add(AdminOptionsTableFields.EnableCreateJoinsWithAnyField.ToString(), typeof(bool));
    }
  }
}
