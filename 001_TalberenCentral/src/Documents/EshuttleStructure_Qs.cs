/*
 * Groups a query file document with its input files, template, data dictionary and data file
 * documents.
 */
namespace Talberen.Central.Documents
{
    public struct EshuttleStructure_Qs
    {
        public QueryFileDoc QueryFileDoc;
        public QsInputFileDocs QsInputFileDocs;
        public QsTemplateDoc QsTemplateDoc;
        public QsDataDictionaryDoc QsDataDictionaryDoc;
        public QsDataFileDoc QsDataFileDoc;
    }
}
