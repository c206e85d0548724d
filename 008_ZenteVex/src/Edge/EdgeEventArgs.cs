using System;
using System.ComponentModel;

namespace ZenteVex.Edge
{
    // The event arguments of the asynchronous calls whose delegates stand in this folder.

    public partial class CopyFileCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// The constructors are internal, so only this assembly creates these completions. Other
        /// code reads Error, Cancelled and UserState from AsyncCompletedEventArgs.
        /// </summary>
        internal CopyFileCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class GetEdgeStateCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal GetEdgeStateCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class GetFileUrlCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal GetFileUrlCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class HelloWorldCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal HelloWorldCompletedEventArgs(Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
}
