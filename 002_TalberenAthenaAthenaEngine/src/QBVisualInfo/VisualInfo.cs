using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Talberen.Athena.AthenaEngine.QBVisualInfo
{
    /// <summary>
    /// Wrapper class for list of Joins.
    /// </summary>
    public class VisualInfo
    {
        /// <summary>
        /// List of Joins
        /// </summary>
        public List<TableJoinInfo> ListOfJoin
        {
            get; set;
        }

        /// <summary>
        /// Converts a list of TableJoinInfo objects into an interactive List 
        /// for display.
        /// </summary>
        /// <param name="pobjJoinInfo"></param>
        /// <returns></returns>
        private List<TableJoinInfo> ToBindingList(IEnumerable<TableJoinInfo> pobjJoinInfo)
        {
            // Null input gives a null list rather than an empty one, so callers of ListOfJoin must
            // handle null.
            List<TableJoinInfo> lobjBindingList = null;

            if (pobjJoinInfo != null)
            {
                lobjBindingList = new List<TableJoinInfo>();
                // Enumerating here is what runs the deferred parse in FromXML, so parse errors
                // surface at this point.
                foreach (TableJoinInfo info in pobjJoinInfo)
                {
                    lobjBindingList.Add(info);
                }
            }
            return lobjBindingList;
        }

        /// <summary>
        /// Populates the current collection of join objects from an XML string - such as when reconstructing a join scenario
        /// from saved information.
        /// </summary>
        /// <param name="pobjJoinInfoTable"></param>
        public void PopulateJoinInfo(DataTable pobjJoinInfoTable)
        {
            // Only the first cell of the first row is read; an empty table leaves ListOfJoin
            // unchanged, and extra rows or columns are ignored.
            if (pobjJoinInfoTable.Rows.Count > 0 && pobjJoinInfoTable.Columns.Count > 0)
            {
                string lstrJoinInfo = pobjJoinInfoTable.Rows[0][0].ToString();
                ListOfJoin = ToBindingList(TableJoinInfo.FromXML(lstrJoinInfo));
            }
        }

        /// <summary>
        /// Converts a generic collection of joins to a data table - which is ready for storage in the SHUTTLEQUERY data 
        /// module - for use when creating a mapping object.
        /// </summary>
        /// <returns></returns>
        public DataTable GetJoinInfoDatatable()
        {
            // The root is named VisualInfo and holds the JoinInfo elements, which is the shape
            // PopulateJoinInfo feeds back to FromXML. A null ListOfJoin throws inside ToXML.
            XElement rootNode = new XElement("VisualInfo"
                , TableJoinInfo.ToXML(this.ListOfJoin)
            );
            StringBuilder lobjStringBuilder = new StringBuilder();
            TextWriter lobjStreamWriter = new StringWriter(lobjStringBuilder);
            rootNode.Save(lobjStreamWriter);
            // Always one row with one string column, so PopulateJoinInfo can read it back from
            // cell [0][0].
            DataTable lobjJoinInfo = new DataTable(ShuttleQueryTableName.JoinInfo.ToString());
            lobjJoinInfo.Columns.Add("JoinInfo", typeof(string));
            DataRow loDataRow = lobjJoinInfo.NewRow();
            loDataRow[0] = lobjStringBuilder.ToString();
            lobjJoinInfo.Rows.Add(loDataRow);
            return lobjJoinInfo;
        }
    }
}
