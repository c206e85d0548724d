/*
 * Data dictionary categories with explicit values 0 to 3, which keep the numbering fixed if
 * members are reordered.
 */
namespace Talberen.Central.Documents
{
    public enum DataDictionaryType
    {
        Tables = 0,
        Queries = 1,
        LDB = 2,
        Reports = 3
    }
}
