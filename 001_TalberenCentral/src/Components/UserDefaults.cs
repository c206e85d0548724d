/*
 * Keeps one DocLib per kind of file, each created for its matching DocLib.EnuFileType when the
 * object is built, and exposes them as properties. Assigning one of those properties does not
 * replace the held DocLib. Instead, it records the assigned DocLib's Path against a fixed label in
 * an in-memory two-column table, so the table keeps at most one row per label.
 */
using System;
using System.Data;
using log4net;

namespace  Talberen.Central.Components
{
    public class UserDefaults
    {
        #region Private Variables
        /// <summary>
        /// This initializer uses only the FileType and Path constants, which already have their
        /// values when field initializers run.
        /// </summary>
        System.Data.DataTable defaultPathsToUpdate = CreateDefaultPathUpdateTable();
        /// <summary>
        /// Column name used both for the table column and inside Select filter strings.
        /// </summary>
        const string FileType = "FileType";
        const string Path = "Path";

        DocLib  shuttleFilesPath = new DocLib(DocLib.EnuFileType.ShuttleFile);
        DocLib dataFilesPath = new DocLib(DocLib.EnuFileType.DataFile);
        DocLib dataTemplatesPath = new DocLib(DocLib.EnuFileType.Template);
        DocLib queryFilesPath = new DocLib(DocLib.EnuFileType.QueryFile);
        DocLib queryTemplatesPath = new DocLib(DocLib.EnuFileType.QueryTemplate);
        DocLib supportingDocsPath = new DocLib(DocLib.EnuFileType.SupportingFile); 
        private DocLib workflowPkgPath = new DocLib(DocLib.EnuFileType.WorkflowPackages);
        private static readonly ILog objLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);        
        #endregion

        #region Constructor
        public UserDefaults(DataTable dtblDefaults, DataTable dtbldtblDefaultsInfo)
        {
            GetDefaultPathsSettings(dtblDefaults, dtbldtblDefaultsInfo);
        }
        #endregion

        #region Properties

        public DocLib ShuttleFilesPath
        {
            get
            {
                return shuttleFilesPath;
            }
            set
            {
                SetPathToUpdate(value, "ShuttleFiles");
            }
        }
        public DocLib WorkflowPkgPath
        {
            get
            {
                return workflowPkgPath;
            }
            set
            {
                SetPathToUpdate(value, "SolutionPackages");
            }
        }
        public DocLib DataFilesPath
        {
            get
            {
                return dataFilesPath;
            }
            set
            {
                SetPathToUpdate(value, "DataFiles");
            }
        }
        public DocLib DataTemplatesPath
        {
            get
            {
                return dataTemplatesPath;
            }
            set
            {
                SetPathToUpdate(value, "DataTemplates");
            }
        }
        public DocLib QueryFilesPath
        {
            get
            {
                return queryFilesPath;
            }
            set
            {
                SetPathToUpdate(value, "QueryFiles");
            }
        }
        public DocLib QueryTemplatesPath
        {
            get
            {
                return queryTemplatesPath;
            }
            set
            {
                SetPathToUpdate(value, "QueryTemplates");
            }
        }
        public DocLib SupportingDocsPath
        {
            get
            {
                return supportingDocsPath;
            }
            set
            {
                SetPathToUpdate(value, "SupportingDocs");
            }
        }
        #endregion
        #region Public Methods
        public void SaveDefaultPathsToEShuttle()
        {
           
        }
        
        public void GetDefaultPathsSettings(DataTable dtblDefaults, DataTable dtbldtblDefaultsInfo)
        {
           
        }

        /// <summary>
        /// Upserts by label. If a row with this FileType exists, its Path is overwritten; otherwise
        /// a new row is added. Repeated sets of the same property therefore keep a single row.
        /// </summary>
        private void SetPathToUpdate(DocLib  pobjDocLib, string strFileType)
        {
            try
            {
                // Reading pobjDocLib.Path here means a null DocLib throws, and the error is
                // rethrown as BubbleUiException.
                objLog.Debug("CENTRAL: Setting Path To Update Started, parameters pstrPath: " + pobjDocLib.Path + ", strFileType:" + strFileType);
                DataRow[] rDefaultPath;
                // The label is placed inside single quotes in the filter, for example FileType=
                // 'DataFiles'. Labels with a quote in them would need it doubled.
                string strType = FileType + "= '" + strFileType + "'";
                rDefaultPath = defaultPathsToUpdate.Select(strType);
                if (rDefaultPath.Length > 0)
                {
                    rDefaultPath[0][Path] = pobjDocLib.Path;
                }
                else
                {
                    DataRow newDefaultPath = defaultPathsToUpdate.NewRow();
                    newDefaultPath[FileType] = strFileType;
                    newDefaultPath[Path] = pobjDocLib.Path;
                    defaultPathsToUpdate.Rows.Add(newDefaultPath);
                }
                objLog.Debug("CENTRAL: Setting Path To Update :Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }
        private void FillIdAndTitle(DocLib pobjDocLib, DataTable pdtblDefaultsInfo, string pstrFileType)
        {
            DataRow[] rows = null;
            string strType = "Type = '" + pstrFileType.ToUpper() + "'";
            if (pdtblDefaultsInfo != null)
            {
                rows = pdtblDefaultsInfo.Select(strType);
                if (rows.Length > 0)
                {
                    pobjDocLib.Title = rows[0]["ParentLibTitle"].ToString();
                    pobjDocLib.Id = new Guid(rows[0]["ParentLibId"].ToString());
                }
            }
        }
        /// <summary>
        /// Static so that the field initializer can call it before any instance state exists. It
        /// returns a new, empty table with string FileType and Path columns.
        /// </summary>
        public static System.Data.DataTable CreateDefaultPathUpdateTable()
        {
            try
            {
                objLog.Debug("CENTRAL: Creating the default path table : Started");
                System.Data.DataTable dtblDefaultPathsUpdate;
                dtblDefaultPathsUpdate = new System.Data.DataTable();
                dtblDefaultPathsUpdate.Columns.Add(FileType, typeof(System.String));
                dtblDefaultPathsUpdate.Columns.Add(Path, typeof(System.String));

                objLog.Debug("CENTRAL: Creating the default path table : Success");
                return dtblDefaultPathsUpdate;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new Central.Utilities.BubbleUiException(ex.Message, ex);
            }
        }
        #endregion
    }
}
