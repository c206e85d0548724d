namespace ZenteVex.Service
{
    /// <summary>
    /// Possible results that the service executor can return
    /// </summary>
    public enum ServiceExecutorReturnResult : short
    {
        /// <summary>
        /// Values start at 1, so 0 is not a named result.
        /// </summary>
        OK = 1,
        Error = 2,
        Reschedule = 3,
    }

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
