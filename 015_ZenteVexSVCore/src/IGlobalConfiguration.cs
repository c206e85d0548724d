using System;

namespace ZenteVex.SVCore {
    /// <summary>
    /// Interface to Global Configuration for the web application
    /// </summary>
    public interface IGlobalConfiguration {
        string GetPValue(String theKey);
        string GetValue(String theKey);
        /// <summary>
        /// This overload takes theDefault as a fallback for keys that have no value.
        /// </summary>
        string GetValue(String theKey, String theDefault);
        System.Collections.Hashtable GetHashtable();
        String GetPath();
        String GetInstallDirectory();
        /// <summary>
        /// IsValid and Invalidate let callers test and mark the configuration's state.
        /// </summary>
        Boolean IsValid();
        void Invalidate();
    }
} // end ZenteVex namespace
