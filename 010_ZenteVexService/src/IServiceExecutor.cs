namespace ZenteVex.Service
{
    /// <summary>
    /// Interface to be implemented by any service executor that is going to be used by the
    /// scheduler.
    /// </summary>
    public interface IServiceExecutor
    {
        /// <summary>
        /// Runs one queued job. The returned value reports the outcome to the scheduler.
        /// </summary>
        ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig);
        string GetDescription(bool start);
    }
}
