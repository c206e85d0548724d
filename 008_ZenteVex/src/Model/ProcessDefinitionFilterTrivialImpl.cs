/*
 * Pass-through filter that returns the given array itself, unfiltered, even when it is null.
 */
namespace ZenteVex.Model
{
    public class ProcessDefinitionFilterTrivialImpl
        : IProcessDefinitionFilter
    {
        public ProcessDefinitionFilterTrivialImpl()
        {
        }

        public object[] FilterProcessDefs( object[] theProcessDefs )
        {
            return theProcessDefs;
        }
    }
}
