namespace Talberen.Athena.AthenaEngine.QueryFieldList
{
    /// <summary>
    /// This class is wrapper class for all the fields those are there in _WinQueryFields 
    /// When we are executing mapping then there would be some fields those donot have 
    /// any associated conditions
    /// So we will not be able to find datatype and field size for such fields
    /// </summary>
    public class FieldInfo
    {
        /// <summary>
        /// Carries type and size for fields that may have no condition to read them from; both stay
        /// mutable after construction.
        /// </summary>
        QSDataTypes enumFieldType;

        int intFieldSize;

        public FieldInfo(QSDataTypes penumFieldType, int pintFieldSize)
        {
            enumFieldType = penumFieldType;
            intFieldSize = pintFieldSize;
        }

        public QSDataTypes FieldType
        {
            set { enumFieldType = value; }
            get { return enumFieldType; }
        }

        public int FieldSize
        {
            set { intFieldSize = value; }
            get { return intFieldSize; }
        }
    }
}
