/*
 * A uint-backed choice between iterating (0) and extracting (1).
 */
namespace CabinetFile
{
    public enum SetupIterateCabinetAction : uint
    {
        Iterate = 0,
        Extract = 1
    }
}
