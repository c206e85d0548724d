/*
 * Two int-backed assignment styles, Interactive 1 and Predefined 2; zero matches neither.
 */
namespace ZenteVex.WorkFlow
{
    public enum WFAssignmentStyle
    {
        Interactive = 1,
        Predefined = 2
    }
}
