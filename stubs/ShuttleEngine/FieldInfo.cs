// Stand-in for the transaction engine (ShuttleEngine): the field types of a transaction script's
// uploads and downloads, as BrineRio.Description reads them.
namespace ShuttleEngine
{
    public enum FieldDataType { STRING, INT, UCHAR, DOUBLE, MEMO, TYPED_TABLE_NUM, TYPED_TABLE_CURRENCY, TYPED_TABLE_DATE, TYPED_TABLE_TIME }

    public class FieldInfo
    {
        public string Name { get; set; }
        public FieldDataType FieldDataType { get; set; }
        /// <summary>List of values as XML: a header node, then one node per value holding FVal.</summary>
        public string XmlListofValues { get; set; }
    }
}
