using System;

namespace ZenteVex.SVCore {

    /// <summary>
    /// interface ISVCoreImpersonator
    /// </summary>
    public interface ISVCoreImpersonator : IDisposable {
        /// <summary>
        /// The result is IDisposable, so callers can wrap it in a using block.
        /// </summary>
        ISVCoreImpersonator Impersonate();
        void Undo();
    }
} // end ZenteVex namespace
