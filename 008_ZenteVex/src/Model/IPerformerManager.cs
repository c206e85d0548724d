/*
 * Creates or fetches a performer UI by its long id.
 */
using ZenteVex.SVCore;

namespace ZenteVex.Model
{
    public interface IPerformerManager
    {
        IPerformerUI createPerformer(long theId);
        IPerformerUI getPerformer(long theId);
    }
}
