/*
 * Groups a shuttle file document with its data file document and template document.
 */
namespace Talberen.Central.Documents
{
    public struct EshuttleStructure
    {
        public ShuttleFileDoc ShuttleFileDoc;
        public TxDataFileDoc TxDataFileDoc;
        public TxTemplateDoc TxTemplateDoc;
    }
}
