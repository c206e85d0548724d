using System;

namespace Talberen.Central.Utilities
{
    /// <summary>
    /// Tells a NotifyAction listener which action happened and with what message.
    /// </summary>
    public class NotifyActionEventArgs : EventArgs
    {
        public string Action { get; set; }

        public string Message { get; set; }
    }
}
