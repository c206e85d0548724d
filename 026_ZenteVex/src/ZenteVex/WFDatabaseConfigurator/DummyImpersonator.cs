using System;

namespace ZenteVex.WFDatabaseConfigurator
{
    /// <summary>
    /// Virtually would not do any Impersonation. Would be used to suppress the actual impersonation functions
    /// </summary>
    public class DummyImpersonator : IDisposable
    {
        public DummyImpersonator()
        { }

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
    }
}
