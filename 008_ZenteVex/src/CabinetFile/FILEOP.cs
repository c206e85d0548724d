/*
 * Three uint-backed file-operation codes with implicit values 0, 1 and 2.
 */
namespace CabinetFile
{
    public enum FILEOP : uint
    {
        // Fields
        FILEOP_ABORT,
        FILEOP_DOIT,
        FILEOP_SKIP
    }
}
