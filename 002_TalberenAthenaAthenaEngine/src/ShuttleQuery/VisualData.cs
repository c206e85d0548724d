/*
 * Presents the first row of a DataTable as three string properties, each mapped to a column named
 * after a VisualDataFields member. Each property keeps a local copy of its value. The getter
 * refreshes that copy from row 0 whenever the table has rows. The setter stores the value and also
 * writes it to row 0 if that row exists. With an empty table, values that are set stay in this
 * object only and never reach the table.
 */
using System.Data;

namespace Talberen.Athena.AthenaEngine.ShuttleQuery
{
    public class VisualData
    {
        DataTable mdtVisualData;
        string _qBMetaDataInfo = string.Empty;
        string _sqlLayout = string.Empty;
        string _tableList = string.Empty;

        /// <summary>
        /// Keeps a reference to the caller's table rather than a copy, so the setters change that
        /// table directly.
        /// </summary>
        public VisualData(ref DataTable pdtVisualData)
        {
            mdtVisualData = pdtVisualData;
        }

        public string QBMetaDataInfo
        {
            get
            {
                // A DBNull cell becomes an empty string through ToString.
                if (mdtVisualData.Rows.Count != 0)
                {
                    _qBMetaDataInfo = mdtVisualData.Rows[0][VisualDataFields.QueryTableInfo.ToString()].ToString();
                }
                return _qBMetaDataInfo;
            }
            set
            {
                _qBMetaDataInfo = value;
                if (mdtVisualData.Rows.Count != 0)
                {
                    mdtVisualData.Rows[0][VisualDataFields.QueryTableInfo.ToString()] = _qBMetaDataInfo;
                }
            }
        }
        public string SqlLayout
        {
            get
            {
                if (mdtVisualData.Rows.Count != 0)
                {
                    _sqlLayout = mdtVisualData.Rows[0][VisualDataFields.SqlLayout.ToString()].ToString();
                }
                return _sqlLayout;
            }
            set
            {
                _sqlLayout = value;
                if (mdtVisualData.Rows.Count != 0)
                {
                    mdtVisualData.Rows[0][VisualDataFields.SqlLayout.ToString()] = _sqlLayout;
                }
            }
        }
        public string TableList
        {
            get
            {
                if (mdtVisualData.Rows.Count != 0)
                {
                    _tableList = mdtVisualData.Rows[0][VisualDataFields.TableList.ToString()].ToString();
                }
                return _tableList;
            }
            set
            {
                _tableList = value;
                if (mdtVisualData.Rows.Count != 0)
                {
                    mdtVisualData.Rows[0][VisualDataFields.TableList.ToString()] = _tableList;
                }
            }
        }
    }
}
