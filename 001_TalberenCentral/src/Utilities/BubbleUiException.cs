using System;

namespace Talberen.Central.Utilities
{
    /// <summary>
    /// Raised by the service proxies so the UI layer can show the message while the original
    /// exception stays attached as the inner exception.
    /// </summary>
    [Serializable]
    public class BubbleUiException : Exception
    {
        public BubbleUiException(string message)
            : base(message)
        {
        }

        public BubbleUiException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
