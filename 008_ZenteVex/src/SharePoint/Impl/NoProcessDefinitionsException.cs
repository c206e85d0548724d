/*
 * An exception type that carries an optional message, is marked serializable and adds no data or
 * behavior.
 */
using System;

namespace ZenteVex.SharePoint.Impl
{
    [Serializable]
    public class NoProcessDefinitionsException : Exception
    {
        public NoProcessDefinitionsException()
        {
        }

        public NoProcessDefinitionsException(String message)
            : base(message)
        {
        }
    }
}
