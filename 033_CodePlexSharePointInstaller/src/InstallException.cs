using System;

namespace CodePlex.SharePointInstaller
{
    public class InstallException : Exception
    {
        public InstallException(string message) : base(message)
        {
        }

        /// <summary>
        /// The cause is kept as InnerException.
        /// </summary>
        public InstallException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
