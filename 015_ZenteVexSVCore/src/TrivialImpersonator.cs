/*
 * Implements the impersonator contract with no effect: Impersonate returns the same instance, and
 * Undo and Dispose do nothing.
 */
namespace ZenteVex.SVCore
{
    public class TrivialImpersonator : ISVCoreImpersonator
    {
        #region ISVCoreImpersonator Members

        public void Dispose()
        {
        }

        public ISVCoreImpersonator Impersonate()
        {
            return this;
        }

        public void Undo()
        {
        }
        #endregion
    }
}
