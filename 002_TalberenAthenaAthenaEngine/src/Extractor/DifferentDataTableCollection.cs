/*
 * Holds one instance of each of eleven proxy table types and exposes whichever one carries data
 * through a single row count and row accessor. The constructor builds every table with the same
 * unicode factor, so none is null unless a setter replaces it. After the tables are filled,
 * SetDataTableType must be called: it records the first non-empty table in a fixed order, and
 * RowCount and GetRowData both switch on that recorded choice. Before that call the choice holds
 * the enum default, DATATABLE_S, so reads go to that table.
 */
namespace Talberen.Athena.AthenaEngine.Extractor
{
    public class DifferentDataTableCollection
    {
        #region DataViewMembers
        private ProxyWFM.DATA4010Table _dataTable_4010;
        private ProxyWFM.DATATable _dATATABLE_S;
        private ProxyWFM.DATA8Table _daTATABLE_8;
        private ProxyWFM.DATA16Table _daTATABLE_16;
        private ProxyWFM.DATA32Table _daTATABLE_32;
        private ProxyWFM.DATA64Table _dATATABLE_64;
        private ProxyWFM.DATA128Table _dATATABLE_128;
        private ProxyWFM.DATA256Table _dATATABLE_256;
        private ProxyWFM.DATA512Table _dATATABLE_512;
        private ProxyWFM.DATA1024Table _dATATABLE_1024;
        private ProxyWFM.DATA2048Table _dATATABLE_2048;
        #endregion DataViewMembers
        /// <summary>
        /// Tags which table SetDataTableType chose. DATATABLE_S is the first member, so it is also
        /// the value of a field that has never been set.
        /// </summary>
        private enum DataTableTypes
        {
            DATATABLE_S,
            DATATABLE_8,
            DATATABLE_16,
            DATATABLE_32,
            DATATABLE_64,
            DATATABLE_128,
            DATATABLE_256,
            DATATABLE_512,
            DATATABLE_1024,
            DATATABLE_2048,
            DATATABLE_4010
        }
        /// <summary>
        /// Written only by SetDataTableType. Replacing a table through a setter afterwards does not
        /// change it, so reads then go to the new instance of the same type without any recheck of
        /// which table has rows.
        /// </summary>
        private DataTableTypes _dataTableType;

        /// <summary>
        /// The factor is passed unchanged to all eleven table constructors.
        /// </summary>
        public DifferentDataTableCollection(int pintUnicodeFactor)
        {
            DATATABLE_S = new ProxyWFM.DATATable(pintUnicodeFactor);
            DATATABLE_8 = new ProxyWFM.DATA8Table(pintUnicodeFactor);
            DATATABLE_16 = new ProxyWFM.DATA16Table(pintUnicodeFactor);
            DATATABLE_32 = new ProxyWFM.DATA32Table(pintUnicodeFactor);
            DATATABLE_64 = new ProxyWFM.DATA64Table(pintUnicodeFactor);
            DATATABLE_128 = new ProxyWFM.DATA128Table(pintUnicodeFactor);
            DATATABLE_256 = new ProxyWFM.DATA256Table(pintUnicodeFactor);
            DATATABLE_512 = new ProxyWFM.DATA512Table(pintUnicodeFactor);
            DATATABLE_1024 = new ProxyWFM.DATA1024Table(pintUnicodeFactor);
            DATATABLE_2048 = new ProxyWFM.DATA2048Table(pintUnicodeFactor);
            DATATABLE_4010 = new ProxyWFM.DATA4010Table(pintUnicodeFactor);
         
        }    
        /// <summary>
        /// Each property only exposes its field. Assigning null to one makes RowCount, GetRowData
        /// or SetDataTableType throw when they reach that table.
        /// </summary>
        public ProxyWFM.DATATable DATATABLE_S
        {
            get { return _dATATABLE_S; }
            set { _dATATABLE_S = value; }
        }
        public ProxyWFM.DATA8Table DATATABLE_8
        {
            get { return _daTATABLE_8; }
            set { _daTATABLE_8 = value; }
        }
        
        public ProxyWFM.DATA16Table DATATABLE_16
        {
            get { return _daTATABLE_16; }
            set { _daTATABLE_16 = value; }
        }
        
        public ProxyWFM.DATA32Table DATATABLE_32
        {
            get { return _daTATABLE_32; }
            set { _daTATABLE_32 = value; }
        }
        
        public ProxyWFM.DATA64Table DATATABLE_64
        {
            get { return _dATATABLE_64; }
            set { _dATATABLE_64 = value; }
        }
        
        public ProxyWFM.DATA128Table DATATABLE_128
        {
            get { return _dATATABLE_128; }
            set { _dATATABLE_128 = value; }
        }
        
        public ProxyWFM.DATA256Table DATATABLE_256
        {
            get { return _dATATABLE_256; }
            set { _dATATABLE_256 = value; }
        }
        
        public ProxyWFM.DATA512Table DATATABLE_512
        {
            get { return _dATATABLE_512; }
            set { _dATATABLE_512 = value; }
        }
        
        public ProxyWFM.DATA1024Table DATATABLE_1024
        {
            get { return _dATATABLE_1024; }
            set { _dATATABLE_1024 = value; }
        }
       
        public ProxyWFM.DATA2048Table DATATABLE_2048
        {
            get { return _dATATABLE_2048; }
            set { _dATATABLE_2048 = value; }
        }
        
        public ProxyWFM.DATA4010Table DATATABLE_4010
        {
            get { return _dataTable_4010; }
            set { _dataTable_4010 = value; }
        }
        /// <summary>
        /// Returns the row count of the chosen table; without a SetDataTableType call that is
        /// DATATABLE_S. The default branch returning -1 is reached only for a value outside the
        /// enum, which this class never assigns.
        /// </summary>
        public int RowCount
        {
            get
            {
                switch (_dataTableType)
                {
                    default:
                        return (-1);
                    case DataTableTypes.DATATABLE_S:
                        return (DATATABLE_S.RowCount);
                    case DataTableTypes.DATATABLE_8:
                        return (DATATABLE_8.RowCount);
                    case DataTableTypes.DATATABLE_16:
                        return (DATATABLE_16.RowCount);
                    case DataTableTypes.DATATABLE_32:
                        return (DATATABLE_32.RowCount);
                    case DataTableTypes.DATATABLE_64:
                        return (DATATABLE_64.RowCount);
                    case DataTableTypes.DATATABLE_128:
                        return (DATATABLE_128.RowCount);
                    case DataTableTypes.DATATABLE_256:
                        return (DATATABLE_256.RowCount);
                    case DataTableTypes.DATATABLE_512:
                        return (DATATABLE_512.RowCount);
                    case DataTableTypes.DATATABLE_1024:
                        return (DATATABLE_1024.RowCount);
                    case DataTableTypes.DATATABLE_2048:
                        return (DATATABLE_2048.RowCount);
                    case DataTableTypes.DATATABLE_4010:
                        return (DATATABLE_4010.RowCount);
                }
            }
            
        }
        /// <summary>
        /// Returns the WA value of row pintIndex in the chosen table. The index goes straight to
        /// that table's Rows with no range check here, so callers keep it between 0 and RowCount
        /// minus one.
        /// </summary>
        public string GetRowData(int pintIndex)
        {
            switch (_dataTableType)
            {
                
                default:
                    return (string.Empty);
                case DataTableTypes.DATATABLE_S:
                    return (DATATABLE_S.Rows[pintIndex].WA);
                case DataTableTypes.DATATABLE_8:
                    return (DATATABLE_8.Rows[pintIndex].WA);
                case DataTableTypes.DATATABLE_16:
                    return (DATATABLE_16.Rows[pintIndex].WA);
                case DataTableTypes.DATATABLE_32:
                    return (DATATABLE_32.Rows[pintIndex].WA);
                case DataTableTypes.DATATABLE_64:
                    return (DATATABLE_64.Rows[pintIndex].WA);
                case DataTableTypes.DATATABLE_128:
                    return (DATATABLE_128.Rows[pintIndex].WA);
                case DataTableTypes.DATATABLE_256:
                    return (DATATABLE_256.Rows[pintIndex].WA);
                case DataTableTypes.DATATABLE_512:
                    return (DATATABLE_512.Rows[pintIndex].WA);
                case DataTableTypes.DATATABLE_1024:
                    return (DATATABLE_1024.Rows[pintIndex].WA);
                case DataTableTypes.DATATABLE_2048:
                    return (DATATABLE_2048.Rows[pintIndex].WA);
                case DataTableTypes.DATATABLE_4010:
                    return (DATATABLE_4010.Rows[pintIndex].WA);
            }
        }
        /// <summary>
        /// Checks the tables from DATATABLE_8 up through DATATABLE_2048 and then DATATABLE_4010,
        /// and keeps the first with at least one row. For example, if DATATABLE_8 is empty and both
        /// DATATABLE_16 and DATATABLE_64 hold rows, DATATABLE_16 is chosen and DATATABLE_64 is
        /// never read. DATATABLE_S is never checked itself. It is the fallback when every other
        /// table is empty, even if it is empty too, and RowCount then returns whatever DATATABLE_S
        /// reports.
        /// </summary>
        public void SetDataTableType()
        {
            if (DATATABLE_8.RowCount > 0)
            {
                _dataTableType = DataTableTypes.DATATABLE_8;
            }
            else if (DATATABLE_16.RowCount > 0)
            {
                _dataTableType = DataTableTypes.DATATABLE_16;
            }
            else if (DATATABLE_32.RowCount > 0)
            {
                _dataTableType = DataTableTypes.DATATABLE_32;
            }
            else if (DATATABLE_64.RowCount > 0)
            {
                _dataTableType = DataTableTypes.DATATABLE_64;
            }
            else if (DATATABLE_128.RowCount > 0)
            {
                _dataTableType = DataTableTypes.DATATABLE_128;
            }
            else if (DATATABLE_256.RowCount > 0)
            {
                _dataTableType = DataTableTypes.DATATABLE_256;
            }
            else if (DATATABLE_512.RowCount > 0)
            {
                _dataTableType = DataTableTypes.DATATABLE_512;
            }
            else if (DATATABLE_1024.RowCount > 0)
            {
                _dataTableType = DataTableTypes.DATATABLE_1024;
            }
            else if (DATATABLE_2048.RowCount > 0)
            {
                _dataTableType = DataTableTypes.DATATABLE_2048;
            }
            else if (DATATABLE_4010.RowCount > 0)
            {
                _dataTableType = DataTableTypes.DATATABLE_4010;
            }
            else
            {
                _dataTableType = DataTableTypes.DATATABLE_S;
            }
        }
    }
}
