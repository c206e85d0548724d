using System;

namespace CodePlex.SharePointInstaller
{
    /// <summary>
    /// Installer log, as LogManager.GetLogger hands it out.
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// Each level has an overload that also records an exception alongside the message.
        /// </summary>
        void Info(object message);
        void Info(object message, Exception t);
        void Warn(object message);
        void Warn(object message, Exception t);
        void Error(object message);
        void Error(object message, Exception t);
        void Fatal(object message);
        void Fatal(object message, Exception t);
    }
}
