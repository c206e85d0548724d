namespace Talberen.Solution
{
    using System;

    /// <summary>
    /// Indicates that the implementor has an identity because it is based on a GUID.
    /// </summary>
    public interface IGuidIdentifiable
    {
        /// <summary>
        /// A read-only Guid gives implementors a stable identity that survives renaming.
        /// </summary>
        Guid Id { get; }
    }
}
