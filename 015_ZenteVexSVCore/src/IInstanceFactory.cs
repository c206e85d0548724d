using System;

namespace ZenteVex.SVCore {
    /// <summary>
    /// interface InstanceFactory
    /// </summary>
    public interface IInstanceFactory {
        /// <summary>
        /// Create instance object for type specified based on current web application
        /// </summary>
        /// <param name="theType">Name of the type to create</param>
        object CreateInstance(String theType);
    }
} // end ZenteVex namespace
